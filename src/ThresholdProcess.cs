/*
 * Thresholds every region image of each frame in a primary work item. The threshold is a constant
 * taken from the data process, a per-frame value read from a secondary item whose regions are all
 * single pixels, or 0.0 when neither applies. OnPrepareWorkSpace must run before OnProcess because
 * it creates the spectrum operator that does the thresholding; OnTearDownWorkspace drops that
 * operator. The frame flow and the output format both come from ThresholdDataProcess, based on the
 * secondary input source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaCy.IQL.Engine;
using MediaCy.IQL.Filters;
using MediaCy.IQL.Spectral;
using TorleTo.DataStorage;
using System.Diagnostics;

namespace TorleTo.DataProcessing
{
	internal class ThresholdProcess : DataWorker
	{
		private enum Reduction
		{
			None,
			Primary,
			Secondary
		}

		private McSpectrum thresholdOperator_;
		private int frameMetaDataSize_;

		public ThresholdProcess(ThresholdDataProcess dataProcess) : base("Threshold")
		{
			DataProcess = dataProcess;
			UpdateFrameFlow();
		}

		internal override void OnTearDownWorkspace()
		{
			thresholdOperator_ = null;
		}

		internal override void OnPrepareWorkSpace()
		{
			frameMetaDataSize_ = OutputFormat.FrameFormat.MetadataFormat.Stride;
			thresholdOperator_ = (McSpectrum)RouterEngine.CreateOperator("McSpectrum", null);
		}

		/// <summary>
		/// Returns the first pixel of a given frame and region as a double. The byte offset is the
		/// sum of the strides of the earlier regions plus the frame index times the frame stride. A
		/// single-region item always reads region 0.
		/// </summary>
		double ReduceToValue(DataWorkItem itemToReduce, int frame, int region)
		{
			//slightly inefficient, but less code.  Should be off frame loop, but speed isn't the goal here
			if (itemToReduce.RouteFormat.FrameFormat.RegionFormats.Count == 1)
			{
				region = 0;
			}

			int offset = 0;
			for (int i = 0; i < region; ++i)
			{
				offset += itemToReduce.RouteFormat.FrameFormat.RegionFormats[i].Stride;
			}
			// Example: region strides of 8 and 4 with a frame stride of 12, frame 2, region 1,
			// give an offset of 8 and a frameOffset of 2*12+8 = 32.
			int frameOffset = frame * itemToReduce.RouteFormat.FrameFormat.Stride + offset;
			// Only 32-bit float, 32-bit unsigned and 16-bit unsigned pixels are read; any other
			// format falls through to the exception below.
			switch (itemToReduce.RouteFormat.FrameFormat.PixelFormat)
			{
				case PixelDataFormat.Float32:
					return BitConverter.ToSingle(itemToReduce.Data, frameOffset);
				case PixelDataFormat.UnsignedInt32:
					return BitConverter.ToUInt32(itemToReduce.Data, frameOffset);
				case PixelDataFormat.UnsignedInt16:
					return BitConverter.ToUInt16(itemToReduce.Data, frameOffset);
				//no default as whole reduction process assumes no byte or 64 bit integer pixels
			}
			 // This should be an error condition that should be bracked up the call stack
			 //ie. - if we don't get back a double to here, something bad has happened
			throw new InvalidOperationException("ReduceToValue: Illegal Pixel Format Encountered!");
		}

		Reduction ReduceRequired(DataWorkItem primary, DataWorkItem secondary)
		{
			if (primary != null && secondary != null)
			{
				// Region lists that are the same object, or that match element by element under
				// the layout comparer, need no reduction.
				bool sameLayouts = ReferenceEquals(primary.RouteFormat.FrameFormat.RegionFormats, secondary.RouteFormat.FrameFormat.RegionFormats) ||
				                   primary.RouteFormat.FrameFormat.RegionFormats.SequenceEqual(
				                   	secondary.RouteFormat.FrameFormat.RegionFormats, RegionDataFormat.SameLayoutComparer);
				// If the layouts differ, the side whose regions are all 1x1 is the one to reduce,
				// and the secondary is checked first. If neither side is 1x1, the method throws.
				if (!sameLayouts)
				{
					//this can't be done properly
					if (
						secondary.RouteFormat.FrameFormat.RegionFormats.All(
							p => p.Width == 1 && p.Height == 1))
					{
						return Reduction.Secondary;
					}
					if (
						primary.RouteFormat.FrameFormat.RegionFormats.All(
							p => p.Width == 1 && p.Height == 1))
					{
						return Reduction.Primary;
					}
					throw new InvalidProgramException("Region Formats for Threshold Process are incorrect!");
				}
			}
			return Reduction.None;
		}

		public override DataWorkItem OnProcess(DataWorkItem primaryItem, DataWorkItem secondaryItem = null)
		{
			//create starting frame format per region
			List<bool> newFrameFlow = new List<bool>(primaryItem.Frames);

			//see if we can simplify the threshold process
			Reduction reduction = Reduction.None;
			if (secondaryItem != null)
			{
				reduction = ReduceRequired(primaryItem, secondaryItem);
			}

			ThresholdDataProcess thresholdDataProcess = (ThresholdDataProcess)DataProcess;
			double thresholdValue = 0.0;
			// A constant secondary source fixes one threshold for the whole item; otherwise it
			// stays 0.0 unless a secondary reduction replaces it per frame and region.
			if (thresholdDataProcess.SecondaryInputSource is ConstantValueDataSource)
			{
				thresholdValue = Convert.ToDouble(((ConstantValueDataSource)thresholdDataProcess.SecondaryInputSource).ConstantValue);
			}
			for (int frame = 0; frame < primaryItem.Frames; ++frame)
			{
				// A frame is kept for output only if it is not intermediate in the primary item
				// and, when there is one, not intermediate in the secondary item either.
				bool outputFrame = !primaryItem.IsIntermediateFrame(frame);
				//anytime either input is an intermediate frame the frame is not output
				if (secondaryItem != null)
				{
					if (secondaryItem.IsIntermediateFrame(frame) || primaryItem.IsIntermediateFrame(frame))
					{
						outputFrame = false;
					}
				}
				newFrameFlow.Add(outputFrame);

				for (int region = 0; region < primaryItem.RouteFormat.FrameFormat.RegionFormats.Count; ++region)
				{
					var p = primaryItem.Images[region];
					// The active frame is set only for multi-frame items, so a single-frame image
					// is used as it is.
					if (primaryItem.Frames > 1)
					{
						p.ActiveFrameRange = frame;
					}
					// Only a Secondary reduction changes the threshold inside the loop, reading
					// the value from the secondary item's matching frame and region.
					if (reduction == Reduction.Secondary) //this is correct, we are extracting reduction info from the secondary item
					{
						thresholdValue = ReduceToValue(secondaryItem, frame, region);
					}
					thresholdOperator_.Thresholding(thresholdValue, p);
				}
			}
			// The secondary item is recycled once thresholding is done, because only the primary
			// item is returned.
			if (secondaryItem != null)
			{
				secondaryItem.Recycle();
			}
			// The per-frame flags gathered above replace the primary item's intermediate-frame
			// interpretation before it is returned.
			primaryItem.ReinterpretIntermediateFrames(IntermediateFramePredicates.NormalIsAdHoc(newFrameFlow));
			return primaryItem;
		}
		
		private void UpdateFrameFlow()
		{
			FrameFlow = ThresholdDataProcess.GetFrameFlow(((ThresholdDataProcess) DataProcess).SecondaryInputSource);
		}

		protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
		{
			FrameDataFormat outputFormat = ThresholdDataProcess.GetOutputFrameFormat(
				((ThresholdDataProcess)DataProcess).SecondaryInputSource,
				format.FrameFormat, null);
			// A missing sensor format stays null; otherwise ThresholdDataProcess derives it from
			// the secondary input source.
			var outputSensorFormat = format.SensorFormat == null ? null : ThresholdDataProcess.GetOutputSensorFormat(
				((ThresholdDataProcess) DataProcess).SecondaryInputSource,
			        		format.SensorFormat);
			return format.With(outputSensorFormat, null, null, null, outputFormat, null);
		}
	}
}
