/*
 * Sets up a post-process that rebins each region in software. Assigning Regions passes the chosen
 * output regions to the worker, the validator and the output file. OnLoad puts the binning worker
 * into the route and records the output-to-input binning ratio of each region as metadata.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;


namespace TorleTo.DataProcessing
{
    public class SoftwareBinningPostProcess : PostProcessBase
    {
        private SoftwareBinningWorker softwareBinningWorker_; 
        public SoftwareBinningPostProcess() : base("SoftwareBinning")
        {
           Validator_ = new SoftwareBinningValidator();
            outputFilePostProcess_.SoftwareBinning = true; //so it does NOT set the camera's hardware (if any) 
            //software binning ony applies afterwards to INPUT from a camera
            softwareBinningWorker_ = new SoftwareBinningWorker(); 
        }



        public RegionOfInterestCollection InputRegions { get { return inputRegions_; } }


        /// <summary>
        /// Passes the same collection to the worker, the output file and the validator, then gives
        /// the worker one binning entry per region, in the same order.
        /// </summary>
        public RegionOfInterestCollection Regions
        {
            get { return Regions_; }
            set
            {
                softwareBinningWorker_.OutputRegion = value;
                Regions_ = value;
                outputRegions_ = value;
                outputFilePostProcess_.PostProcessResultantRegionOfInterestCollection = value;
                Validator_.Regions = value;
  
                List<TorleTo.DataProcessing.SoftwareBinning> listsb = new List<SoftwareBinning>();

                foreach (RegionOfInterest roi in Regions)
                {
                    listsb.Add(new SoftwareBinning(roi));
                }
                softwareBinningWorker_.Binning = new ReadOnlyCollection<SoftwareBinning>(listsb); 
            }
        }

        protected override  ValidationResults OnValidate(bool DoItOrTryIt)
        {
            return Validator_.Validate();
        }

        /// <summary>
        /// CreateRegions reapplies the current regions to the output file before the worker joins
        /// the cleared route.
        /// </summary>
        protected override void OnLoad()
        {
           CreateRegions();
           PostProcessEngine_.Router.Route.Add(softwareBinningWorker_);
            outputFilePostProcess_.PostProcess = this;
            DataModified = CreateMetaDataString(); 
        }

        protected override void OnCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
        }

        /// <summary>
        /// For each region, the output binning is divided by the input binning, giving "x,y" pairs
        /// separated by spaces. For example, input 1x1 and output 2x4 in two regions give "2,4
        /// 2,4". inputRegions_ must hold at least as many regions as outputRegions_.
        /// </summary>
        Dictionary<string,object> CreateMetaDataString()
        {
            Dictionary<string,object> dic = new Dictionary<string, object>();
            dic.Add("format","XYBinningValues");
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < outputRegions_.Count; i++)
            {
                
                builder.Append(outputRegions_[i].XBinning/inputRegions_[i].XBinning);
                builder.Append(",");
                builder.Append(outputRegions_[i].YBinning/inputRegions_[i].YBinning);
                builder.Append(" ");
            }
            
            dic.Add("##CONTENT##", builder.ToString().Trim());
            return dic;
        }   

        /// <summary>
        /// Returns the same collection that Regions holds.
        /// </summary>
        private RegionOfInterestCollection CreateRegions()
        {
            outputRegions_ = Regions;
            outputFilePostProcess_.PostProcessResultantRegionOfInterestCollection = Regions;
            return Regions;
        }
    }
}
