/*
 * Builds a fixed registry of post-process instances when constructed. Seven post processes are
 * created in a set order and kept in PostProcessList in that order. They are then indexed by their
 * Name in PostProcessMap. Both views share the same instances, so a lookup by name and a walk
 * through the list reach the same objects.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// this is PostProcess gardian, all post process should registed here
    /// It stores all the PostProcess instances, mapped by name.
    /// </summary>
    public class AtariPostProcessor
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AtariPostProcessor()
        {
            Initailize();
        }

        /// <summary>
        /// Keyed by each post process's Name. The map is filled with Dictionary.Add, so two
        /// instances with the same name would make construction throw.
        /// </summary>
        internal Dictionary<string, PostProcessBase> PostProcessMap
        {
            get { return postProcessMap_; }
        }
        internal Collection<PostProcessBase> PostProcessList
        {
            get;
            private set;
        }
        /// <summary>
        /// Runs from the constructor; postProcessMap_ already exists here because field
        /// initializers run before the constructor body. The list is filled first and the map is
        /// built from it, so the map's content follows the list.
        /// </summary>
        private void Initailize()
        {
            PostProcessList = new Collection<PostProcessBase>();

            AccumulationPostProcess accumulation = new AccumulationPostProcess();
            PostProcessList.Add(accumulation);
            BackGroundPostProcess background = new BackGroundPostProcess();
            PostProcessList.Add(background);
            BlemishPostProcess blemish = new BlemishPostProcess();
            PostProcessList.Add(blemish);
            CrossSectionPostProcess crosssection = new CrossSectionPostProcess("CrossSection");
            PostProcessList.Add(crosssection);
            FlatFieldPostProcess flatfield = new FlatFieldPostProcess();
            PostProcessList.Add(flatfield);
            OrientationPostProcess orientation = new OrientationPostProcess();
            PostProcessList.Add(orientation);
            SoftwareBinningPostProcess binning = new SoftwareBinningPostProcess();
            PostProcessList.Add(binning);


            foreach (var item in PostProcessList)
            {
                postProcessMap_.Add(item.Name, item);
            }
        }

        Dictionary<string, PostProcessBase> postProcessMap_ = new Dictionary<string, PostProcessBase>();
    }
}
