/*
 * Reads per-frame metadata through a SpeReader: the exposure-start and exposure-end timestamps, a
 * frame tracking number, and the gate and modulation tracking components. FillMetaData passes
 * frameProcessor to the reader's image data for one frame. frameProcessor matches the frame set's
 * first metaformat ID against the format XML and copies attribute details into StartStamp,
 * EndStamp and FrameTag. It then builds the tracking component lists and reads the 8-byte values
 * that follow the frame data. The results live in instance fields, so they describe only the frame
 * most recently processed. FeaturePresent and FeatureValue answer similar questions from the
 * metablock XML for a given frame and region, without reading the stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    internal class LFMetaData
    {
        /// <summary>
        /// Describes one exposure timestamp: the string fields come from a TimeStamp element's
        /// attributes, and value holds the raw 64-bit number read from the frame stream.
        /// </summary>
        internal struct LFTimeStamp
        {
            public string type;
            public string bitDepth;
            public string resolution;
            public string absoluteTime;
            public string kind;
            public ulong value;

            /// <summary>
            /// The evt argument is stored in kind, the field that frameProcessor fills from the
            /// event attribute.
            /// </summary>
            internal LFTimeStamp(string ty, string bd, string res, string evt, string absTime, ulong val)
            {
                this.type = ty;
                this.bitDepth = bd;
                this.resolution = res;
                this.kind = evt;
                this.absoluteTime = absTime;
                this.value = val;
            }
        }

        internal DateTimeOffset absTime;
        /// <summary>
        /// Filled by frameProcessor; the fields of a stamp that the current frame's format does not
        /// declare keep whatever an earlier frame left in them.
        /// </summary>
        internal LFTimeStamp StartStamp, EndStamp;

        /// <summary>
        /// Describes the frame tracking number: type and bitDepth come from the FrameTrackingNumber
        /// element, and value is read from the stream.
        /// </summary>
        internal struct LFFrameTag
        {
            public string type;
            public string bitDepth;
            public ulong value;

            internal LFFrameTag(string ty, string bd, ulong val)
            {
                this.type = ty;
                this.bitDepth = bd;
                this.value = val;
            }
        }

        internal LFFrameTag FrameTag;

        /// <summary>
        /// frameProcessor clears Start, End and FrameTrack on every call. The two tracking flags
        /// are written only when a matching format is found, so otherwise they keep their earlier
        /// values.
        /// </summary>
        internal bool Start, End, FrameTrack, gateTrack_, modulationTrack_;

        /// <summary>
        /// Reports whether the last matched format declared at least one GateTracking element;
        /// frameProcessor writes the backing field directly.
        /// </summary>
        public bool GateTracking
        {
            get
            {
                return gateTrack_;
            }
            private set
            {
                gateTrack_ = value;
            }
        }

        public bool ModulationTracking
        {
            get
            {
                return modulationTrack_;
            }
            private set
            {
                modulationTrack_ = value;
            }
        }

        SpeReader Spr;

        XElement xMetaFormats;
        /// <summary>
        /// MetaBlock children of the reader's metaformat data, captured once in the constructor and
        /// searched by FeaturePresent and FeatureValue.
        /// </summary>
        List<XElement> xMetaBlocks;
        XNamespace xn = "http://www.vendor.example/spe/2009";

        /// <summary>
        /// FillMetaData replaces both lists with new ones on every call, so a reference kept from
        /// an earlier frame still points at that frame's components.
        /// </summary>
        public List<TrackingComponent> GateTrackingComponents, ModulationTrackingComponents;

        // Intilaization
        public LFMetaData(SpeReader spr)
        {
            Spr = spr;
            xMetaFormats = spr.MetaFormatData;
            // Starts empty, so the feature queries simply find nothing when the reader has no
            // metaformat data.
            xMetaBlocks = new List<XElement>();

            GateTrackingComponents = new List<TrackingComponent>();
            ModulationTrackingComponents = new List<TrackingComponent>();

            // If there are any "MetaBlock" elements in the metadata formats
            if (xMetaFormats != null && xMetaFormats.Elements(xn + "MetaBlock") != null)
                xMetaBlocks = xMetaFormats.Elements(xn + "MetaBlock").ToList();

        }

        /// <summary>
        /// Clears the tracking lists, then passes frameProcessor as the callback that reads
        /// frameId's metadata into this object's fields.
        /// </summary>
        public void FillMetaData(Int64 frameId)
        {
            GateTrackingComponents = new List<TrackingComponent>();
            ModulationTrackingComponents = new List<TrackingComponent>();
            Spr.ImageData.ProcessFrame(frameProcessor, frameId);
            return;
        }

        /// <summary>
        /// Callback for one frame. It moves the stream fsi.Size bytes forward, parses the format
        /// XML for the frame set's first metaformat ID, and then reads one 8-byte unsigned value
        /// each for the start stamp, the end stamp and the frame tag. It reads them in that fixed
        /// order and only for those declared. Example: a format with both timestamps and a tracking
        /// number consumes 24 bytes after the skip. It returns true whenever it does not throw.
        /// </summary>
        private bool frameProcessor(Stream s, FrameSetInfo fsi, Int64 currentFrame)
        {
            XNamespace xn = "http://www.vendor.example/spe/2009";

            FrameSetInfo fsinfo = fsi;
            var frameSize = fsinfo.Size;

            // BinaryReader reads the values below as little-endian from the position set next.
            BinaryReader br = new BinaryReader(s);
            try
            {
                // Know where we are.
                s.Position += fsinfo.Size;
            }
            catch (EndOfStreamException ex)
            {
                throw new Exception("Read beyond end of allowable stream, metadata error" + ex.Message);
            }
            catch (Exception)
            {
                // Any other failure while moving the position is reported with this fixed message,
                // and the caught exception is not attached.
                throw new Exception("Currently only handles up to Int per frame size");
            }

            Boolean metaLoc = false;
            // Cleared per frame, so a format without timestamps or a tracking number causes no
            // reads from the stream.
            FrameTrack = false;
            Start = false; End = false;
            Int32 meta_indicators = 0;

            // for each metaformat in the metadata
            if (Spr.Formats != null)
                if (fsinfo.MetaFormatIDs.Count() > 0)
                {
                    // Only the first metaformat ID of the frame set is used; any further IDs are
                    // not looked at.
                    long id = fsinfo.MetaFormatIDs[0];
                    XElement xFormat = Spr.Formats;

                    foreach (XElement xs in xFormat.Elements())
                    {

                        // Each child of the formats element whose id attribute equals that ID is
                        // processed, and its TimeStamp, FrameTrackingNumber, GateTracking and
                        // ModulationTracking children drive everything that follows.
                        if ((Int64)xs.Attribute("id") == id)
                        {
                            var xTimeStamp = xs.Elements(xn + "TimeStamp").ToList();
                            foreach (XElement timestamp in xTimeStamp)
                            {
                                // A TimeStamp whose event is ExposureStarted fills StartStamp and
                                // one with ExposureEnded fills EndStamp. Any other event value is
                                // ignored, and if an event appears twice the later element's
                                // attributes win.
                                if (timestamp.Attribute("event").Value == "ExposureStarted")
                                {
                                    Start = true; //ExposureStarted was found, yes

                                    meta_indicators++;

                                    StartStamp.kind = timestamp.Attribute("event").Value;
                                    StartStamp.bitDepth = timestamp.Attribute("bitDepth").Value;
                                    StartStamp.type = timestamp.Attribute("type").Value;
                                    StartStamp.resolution = timestamp.Attribute("resolution").Value;
                                    StartStamp.absoluteTime = timestamp.Attribute("absoluteTime").Value;
                                }

                                if (timestamp.Attribute("event").Value == "ExposureEnded")
                                {
                                    End = true;

                                    meta_indicators++;

                                    EndStamp.kind = timestamp.Attribute("event").Value;
                                    EndStamp.bitDepth = timestamp.Attribute("bitDepth").Value;
                                    EndStamp.type = timestamp.Attribute("type").Value;
                                    EndStamp.resolution = timestamp.Attribute("resolution").Value;
                                    EndStamp.absoluteTime = timestamp.Attribute("absoluteTime").Value;
                                }
                            }

                            // Only the first FrameTrackingNumber element is used. Its value is not
                            // set here but read from the stream after the timestamps.
                            var Frametrack = xs.Element(xn + "FrameTrackingNumber");
                            if (Frametrack != null)
                            {
                                FrameTrack = true; // true - also we are in that frame that has the frame tagging property

                                FrameTag.bitDepth = Frametrack.Attribute("bitDepth").Value;
                                FrameTag.type = Frametrack.Attribute("type").Value;
                            }

                            var xGateTracking = xs.Elements(xn + "GateTracking").ToList();
                            // True when at least one GateTracking element exists; with none, the
                            // list stays empty.
                            gateTrack_ = (xGateTracking.Count() > 0) ? true : false;
                            foreach (XElement gtm in xGateTracking)
                            {
                                var bitDepth = (int)gtm.Attribute("bitDepth");
                                var component = gtm.Attribute("component").Value;

                                TrackingComponent tc;

                                // With exactly two GateTracking elements, the Delay component gets
                                // -16 (that is -1 * 8 * 2) as its fourth argument and the other
                                // component gets -8. With one element, even a Delay one, the value
                                // is -8. Every component is created with true and the string
                                // Double.
                                if (xGateTracking.Count() == 2 && component == "Delay")
                                {
                                    var jj = (-1) * (8 * 2);
                                    tc = new TrackingComponent(component, bitDepth, true, jj, "Double");
                                }
                                else
                                    tc = new TrackingComponent(component, bitDepth, true, (-1) * 8, "Double");

                                GateTrackingComponents.Add(tc);
                            }

                            // Modulation components get -8 whatever their count. A missing
                            // component attribute gives a null name here, because the attribute is
                            // read by cast rather than through .Value.
                            var xModulationTracking = xs.Elements(xn + "ModulationTracking").ToList();
                            modulationTrack_ = (xModulationTracking.Count() > 0) ? true : false;
                            foreach (XElement mtm in xModulationTracking)
                            {
                                var bitDepth = (int)mtm.Attribute("bitDepth");
                                var component = (string)mtm.Attribute("component");

                                TrackingComponent tc = new TrackingComponent(component, bitDepth, true, (-1) * 8, "Double");

                                ModulationTrackingComponents.Add(tc);
                            }

                        }
                    }
                }
            try
            {
                // The timestamp values are read when either exposure timestamp is declared.
                metaLoc = Start || End;
                if (metaLoc)
                {
                    // The reads run in the order start, end, frame tag. With only End and
                    // FrameTrack declared, for example, the end value is taken from the first 8
                    // bytes and the tag from the next 8.
                    if (Start) StartStamp.value = br.ReadUInt64();
                    if (End) EndStamp.value = br.ReadUInt64();
                }
                // The frame number is read as an 8-byte unsigned value from the position reached
                // past the pixel data and any timestamps.
                if (FrameTrack)
                {
                    FrameTag.value = br.ReadUInt64();
                }
            }
            catch (EndOfStreamException ex)
            {
                // A stream too short for the declared values surfaces as a general Exception
                // carrying the end-of-stream message.
                throw new Exception("Metadata not found at end of stream " + ex.Message);
            }

            return true;

        }
      
        /// <summary>
        /// Answers whether the given frame's region declares a feature in its metablocks.
        /// FrameTrackingNumber checks for that element, and StartTimeStamp checks for a TimeStamp
        /// whose event is ExposureStarted. Any other string is taken as the end stamp and checks
        /// for ExposureEnded. Frame sets come from spr, while metablocks come from the reader given
        /// to the constructor. Returns false when no frame, region or matching metablock is found.
        /// </summary>
        internal bool FeaturePresent(SpeReader spr, Int64 frame, Int32 region, string property) {
            string nodeName = (property == "FrameTrackingNumber") ? property : "TimeStamp" ;
            XNamespace xn = "http://www.vendor.example/spe/2009";

            // for descending frame id we need a little extra
            foreach (FrameSetInfo fsi in spr.FrameSets)
                if (fsi.ID == frame)
                {
                    // get metaformat id for this region for this framenumber to check for contents
                    foreach (RegionInfo reg in fsi.Regions)
                        if (reg.ID == region)
                        {
                            // copy it so we can compare contents
                            long[] formats = new long[reg.MetaFormats.Count()];
                            // The region's metaformat IDs are copied into an array, and each
                            // metablock id is compared with every one of them. Example: region
                            // formats {2, 5} and a metablock with id 5 holding a
                            // FrameTrackingNumber child give true for FrameTrackingNumber.
                            reg.MetaFormats.CopyTo(formats, 0);
                            // looking for metablock child nodes with attribute of id grabbed above with the property of frametrackingnumber or timestamp
                            foreach (XElement xele in xMetaBlocks)
                            {
                                // Metablocks without an id attribute are skipped.
                                if (xele.Attribute("id") != null)
                                    foreach (long meta_id in formats)
                                    {
                                        if (((long)xele.Attribute("id") == meta_id) && (xele.Elements(xn + nodeName) != null))
                                            if (property == "FrameTrackingNumber")
                                            {
                                                if (xele.Elements(xn + nodeName).Count() > 0)
                                                    return true;
                                                else
                                                    continue;
                                            }
                                            else
                                            {
                                                // need to look for what time stamp regarding trigger in or out and that is stored as an attribute so xpath is not applicable... for now
                                                var xele_ts = xele.Elements(xn + "TimeStamp").ToList();
                                                foreach (XElement xele_stamp in xele_ts)
                                                    if (property == "StartTimeStamp")
                                                    {
                                                        if (xele_stamp.Attribute("event") != null && xele_stamp.Attribute("event").Value == "ExposureStarted")
                                                            return true;
                                                        else
                                                            continue;
                                                    }
                                                    else
                                                    {
                                                        // TimeStamp elements without an event attribute
                                                        // never match, and the search moves on to the next
                                                        // element.
                                                        if (xele_stamp.Attribute("event") != null && xele_stamp.Attribute("event").Value == "ExposureEnded")
                                                            return true;
                                                    }
                                            }
                                    }
                            }
                        }
                }
            return false;
        }

        /// <summary>
        /// Runs the same search as FeaturePresent but returns the value of the attribute named by
        /// propertyDetail on the first matching element, for example its bitDepth.
        /// </summary>
        internal string FeatureValue(SpeReader spr, Int64 frame, Int32 region, string property, string propertyDetail) {
            string nodeName = (property == "FrameTrackingNumber") ? property : "TimeStamp";
            // for descending frame id we need a little extra
            foreach (FrameSetInfo fsi in spr.FrameSets)
                if (fsi.ID == frame)
                {
                    // get metaformat id for this region for this framenumber to check for contents
                    foreach (RegionInfo reg in fsi.Regions)
                        if (reg.ID == region)
                        {
                            // copy it so we can compare contents
                            long[] formats = new long[reg.MetaFormats.Count()];
                            reg.MetaFormats.CopyTo(formats, 0);
                            // looking for metablock child nodes with attribute of id grabbed above with the property of frametrackingnumber or timestamp
                            foreach (XElement xele in xMetaBlocks)
                            {
                                if (xele.Attribute("id") != null)
                                    foreach (long meta_id in formats)
                                    {
                                        if (((long)xele.Attribute("id") == meta_id) && (xele.Elements(xn + nodeName) != null))
                                            if (property == "FrameTrackingNumber")
                                            {
                                                if (xele.Elements(xn + nodeName).Count() > 0 && xele.Element(xn + nodeName) != null)
                                                {
                                                    // The attribute is taken from the first
                                                    // FrameTrackingNumber element of the matching
                                                    // metablock.
                                                    string norm_val = xele.Element(xn + nodeName).Attribute(propertyDetail).Value;
                                                    return norm_val;
                                                }
                                                else
                                                    continue;
                                            }
                                            else
                                            {
                                                // need to look for what time stamp regarding trigger in or out and that is stored as an attribute so xpath is not applicable... for now
                                                var xele_ts = xele.Elements(xn + "TimeStamp").ToList();
                                                foreach (XElement xele_stamp in xele_ts)
                                                    if (property == "StartTimeStamp")
                                                    {
                                                        if (xele_stamp.Attribute("event") != null && xele_stamp.Attribute("event").Value == "ExposureStarted")
                                                        {
                                                            string start_val = xele_stamp.Attribute(propertyDetail).Value;
                                                            return start_val;
                                                        }
                                                        else
                                                            continue;
                                                    }
                                                    else
                                                    {
                                                        if (xele_stamp.Attribute("event") != null && xele_stamp.Attribute("event").Value == "ExposureEnded")
                                                        {
                                                            string end_val = xele_stamp.Attribute(propertyDetail).Value;
                                                            return end_val;
                                                        }
                                                    }
                                            }
                                    }
                            }
                        }
                }
            // An empty string means that no frame, region or matching metablock was found.
            return "";
        }

    }
}
