/*
 * Builds and owns the named settings that configure a frame-processing route, tying each setting
 * to an implementor and a constraint manager. Many settings also get a worker, which is added to
 * the route at a fixed priority. BuildSystem must run first: it creates the settings in a fixed
 * order, because later builders fetch earlier settings by name with the dictionary indexer, and it
 * then initializes the validators and computes the frame stride. Each setting is kept in an
 * ordered list used for enumeration and disposal, and nearly every one is also kept in a
 * name-keyed dictionary used for lookups. Later calls that change the pixel format or the metadata
 * layout ask the route format updater to refresh, while Validate, GetSetting and the forwarded
 * worker events serve callers.
 */
namespace TorleTo.DataProcessing.Setting
{
    #region Using

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using TorleTo.DataStorage;
    using TorleTo.SensingDevices;

    #endregion

    public class DataProcessingSettingManager
    {
        /// <summary>
        /// Raised only by UpdateHack, with this manager as the sender.
        /// </summary>
        public event EventHandler<BobHackEventArgs> BobHackEvent;

        /// <summary>
        /// Packs its two arguments into a BobHackEventArgs and hands it to the current subscribers;
        /// with no subscribers it does nothing. The delegate is copied to a local first, so a
        /// subscriber removed on another thread between the null check and the call cannot turn the
        /// call into a null invocation.
        /// </summary>
        public void UpdateHack(bool isSequenceMode, long maxSequenceSteps)
        {
            var handler = this.BobHackEvent;
            if (handler != null)
            {
                handler(this, new BobHackEventArgs(isSequenceMode, maxSequenceSteps));
            }
        }

        #region Private Fields

        /// <summary>
        /// Built from Router.Route in the constructor. Each worker created during BuildSystem is
        /// added to it with its WorkerPriority, and many implementors receive it so they can act on
        /// that route. Its DataRoute supplies the input format handed to the validators and the
        /// route given to the pixel format and pixel depth outputs.
        /// </summary>
        private readonly RouteUpdater RouteUpdater_;
        /// <summary>
        /// Constructed with this manager itself. TryUpdate is called when the pixel format or the
        /// metadata block format changes, and once after BuildSystem has built every setting. It is
        /// also passed to the implementors of both active-area sizes, the result regions of
        /// interest and the input orientation.
        /// </summary>
        private readonly RouteFormatUpdater routeFormatUpdater_;
        /// <summary>
        /// Ordered list of every setting built, in creation order. Settings() exposes it, Dispose
        /// disposes each entry, and GetSetting falls back to scanning it. BuildSystem replaces it
        /// with a fresh collection, so before that call it holds only the empty collection from the
        /// field initializer.
        /// </summary>
        private Collection<Setting> settings_ = new Collection<Setting>();

        /// <summary>
        /// Kept as a field, unlike the other workers, because Dispose must detach
        /// GenericHookProcessModifyLiveData from this worker's ModifyLiveData event.
        /// </summary>
        private GenericHookWorker GenericHookWorker_;

        #endregion Private Fields

        #region Setting Fields

        /// <summary>
        /// Name-to-setting lookup filled alongside settings_. Dictionary.Add throws
        /// ArgumentException on a repeated key, so every name added here must be unique. It stays
        /// null until BuildSystem runs, so GetSetting and FindSetting need BuildSystem first. The
        /// intensity calibration normalization setting goes only into settings_, so lookups reach
        /// it through the list scan.
        /// </summary>
        private Dictionary<string, Setting> Settings_;

        /// <summary>
        /// Everything that Validate polls and that BuildSystem initializes with the settings
        /// dictionary and the route's input format. Entries come from the four correction-file
        /// constraint managers, the binning provider's constraint manager, the formula constraint
        /// manager and the four output-file-name constraint managers.
        /// </summary>
        private Collection<IFileValidatorImplementor> Validators_;

        /// <summary>
        /// This and the three date fields below back the read-only file date settings; each is
        /// built from a reference-file setting and its enable switch. Initialize disposes and
        /// clears them before a rebuild. RefreshSettingsFileDates calls into all four, so that
        /// method needs BuildSystem to have run.
        /// </summary>
        private GeneralFileDateReadOnlyImplementor FlatfieldCorrectionDate_;

        private GeneralFileDateReadOnlyImplementor BackgroundSubtractionDate_;

        private GeneralFileDateReadOnlyImplementor BlemishDate_;
        
        private GeneralFileDateReadOnlyImplementor IntensityCalibrationDate_;

        #endregion

        #region public Properties

        /// <summary>
        /// Backing value for PixelDataFormat; it stays Monochrome until a caller sets another
        /// format. BuildSystem reads it to compute the starting FrameStride.
        /// </summary>
        private PixelDataFormat PixelDataFormat_ = PixelDataFormat.Monochrome;

        public TorleTo.DataStorage.PixelDataFormat PixelDataFormat
        {
            get
            {
                return this.PixelDataFormat_;
            }

            // Assigning the current value returns early, so an unchanged format does not trigger a
            // route format update. A real change is stored before TryUpdate runs, so the updater
            // sees the new format.
            set
            {
                if (this.PixelDataFormat_ == value)
                {
                    return;
                }

                this.PixelDataFormat_ = value;

                this.routeFormatUpdater_.TryUpdate();
            }
        }

        #endregion

        #region Main Methods

        /// <summary>
        /// Router is assigned before RouteUpdater_ is built because RouteUpdater_ needs
        /// Router.Route; a null router throws NullReferenceException there. No settings exist until
        /// BuildSystem is called.
        /// </summary>
        public DataProcessingSettingManager(DataRouter router)
        {
            this.Router = router;
            this.RouteUpdater_ = new RouteUpdater(this.Router.Route);
            this.routeFormatUpdater_ = new RouteFormatUpdater(this);
        }
        /// <summary>
        /// Builds the system.
        /// </summary>
        /// <param name="defaultWorkingDirectoryValue">The default working directory value.</param>
        /// <param name="regsDelegate">The regs delegate.</param>
        public void BuildSystem(string defaultWorkingDirectoryValue, TorleTo.DataStorage.Metadata.Update regsDelegate)
        {
            // Initialize disposes any date implementors left from an earlier build. The list, the
            // validator list and the dictionary are then replaced with empty ones, so a second
            // call starts from no settings.
            this.Initialize();

            this.settings_ = new Collection<Setting>();

            this.Validators_ = new Collection<IFileValidatorImplementor>();
            
            this.Settings_ = new Dictionary<string, Setting>();

            // The builders must keep this order because several fetch earlier settings through the
            // dictionary indexer, which throws KeyNotFoundException when a name is missing.
            // Orientation needs the result regions of interest, and software binning needs the
            // experiment regions. Frame combination needs FramesCombined from the accumulation
            // builder, and the formula setting needs FramesToStore and the cross-section frame
            // size. Both file writers need the two active-area sizes, and the raw file writer
            // reuses AutomaticallySaveData from the file writer.
            this.CreateFramesToStore(this.settings_, this.Settings_);

            this.CreateActiveArea(this.settings_, this.Settings_);

            this.CreateRegionOfInterestCollection(this.settings_, this.Settings_);

            this.CreateOrientationSetting(this.settings_, this.Settings_);

            this.CreateBlemishSetting(this.settings_, defaultWorkingDirectoryValue);

            this.CreateBackgroundSubtractionSetting(this.settings_, defaultWorkingDirectoryValue);

            this.CreateFlatFieldSetting(this.settings_, defaultWorkingDirectoryValue);
            
            this.CreateCalibrationSetting(this.settings_, defaultWorkingDirectoryValue);

            this.CreateSoftwareBinningSetting(this.settings_);

            this.CreateCosmicRayCorrection();

            this.CreateCrossSection();

            this.CreateDiscardingFrames(this.Router);

            this.CreateShowIntermediateFrames();

            this.CreateAccumulationSetting();

            this.CreateFrameCombinationMethodSetting();

            this.CreateDataProcessSetting(this.settings_);

            this.CreateFileWriter(this.settings_, regsDelegate, this.Router.ResultWorker);

            this.CreateRawFileWriter(this.settings_, regsDelegate, this.Router.RawFileWorker);
            
            this.CreateGenericHook(this.settings_);

            // After all builders have run, the stride starts as the size of a FrameDataFormat made
            // from the current pixel format and the result regions value.
            // SetMetaDataTrackingComponents can replace the stride later. The metadata block
            // layout starts empty until that method supplies tracking components.
            var regionOfInterestCollectionResult = this.GetSetting<RegionsOfInterestSetting>("Camera.ReadoutControl.RegionsOfInterest.Result");
            this.FrameStride = new FrameDataFormat(this.PixelDataFormat, regionOfInterestCollectionResult.Value).Size;
            this.MetadataBlockFormat = MetadataBlockFormat.Empty;

            // Run initially
            this.routeFormatUpdater_.TryUpdate();

            // Recreate string check
            RouteDataFormat inputFormat = this.RouteUpdater_.DataRoute.InputFormat;
            // The input format is read after the TryUpdate call above, so validators receive
            // whatever route format that call leaves. Each validator gets the settings dictionary
            // as it stands at this point.
            foreach (var item in this.Validators_)
            {
                item.InitializeValues(this.Settings_, inputFormat);
            }

            // The pixel format and depth outputs are built last, after validator initialization,
            // and take their values from the route's DataRoute.
            this.CreatePixelDataFormatOutput(this.RouteUpdater_.DataRoute);
            this.CreatePixelDepthFormatOutput(this.RouteUpdater_.DataRoute);
        }

        /// <summary>
        /// Disposes the settings and the router.
        /// </summary>
        public void Dispose()
        {
            // The null checks let Dispose run even when BuildSystem never assigned the workers or
            // the hook. Handlers are detached before the settings and the router are disposed.
            // Each setting appears in settings_ exactly once, so disposing the list also covers
            // the settings held in the dictionary.
            if (this.FileWorker != null)
            {
                this.FileWorker.EditSpeXml -= this.OnFileManagerEditSpeXml;
            }

            if (this.RawFileWorker != null)
            {
                this.RawFileWorker.EditSpeXml -= this.OnFileManagerEditSpeXml;
            }
            
            if (this.GenericHookWorker_ != null)
            {
                this.GenericHookWorker_.ModifyLiveData -= this.GenericHookProcessModifyLiveData;
            }

            foreach (var item in this.settings_)
            {
                item.Dispose();
            }
            
            // The router is disposed last, after every setting built on its route.
            this.Router.Dispose();
        }

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <returns>The failed validation results.</returns>
        public ReadOnlyCollection<ValidationResult> Validate()
        {
            // Each validator returns null when it passes and a ValidationResult otherwise. Only
            // the non-null results are kept, in validator order, so an empty collection means
            // every validator passed. Validators_ is null before BuildSystem, so calling this
            // earlier throws NullReferenceException.
            var incorrectIQL = new List<ValidationResult>();

            foreach (var item in this.Validators_)
            {
                var temp = item.Validate();

                if (temp != null)
                {
                    incorrectIQL.Add(temp);
                }
            }

            return new ReadOnlyCollection<ValidationResult>(incorrectIQL);
        }

        #endregion Main Methods

        #region PIXEL DATA FORMAT SETTING - and depth

        /// <summary>
        /// Read-only output whose implementor is given the data route, so its value comes from the
        /// route rather than from a stored field.
        /// </summary>
        private void CreatePixelDataFormatOutput(DataRoute dataRoute)
        {
            var settingName = "Camera.Experiment.Acquisition.PixelFormat";

            var implementor = new PixelDataFormatImplementor(dataRoute);
            var pixelDataFormatSetting = new ReadOnlySetting<PixelDataFormat>(settingName, implementor);

            this.settings_.Add(pixelDataFormatSetting);
            this.Settings_.Add(settingName, pixelDataFormatSetting);
        }

        /// <summary>
        /// Same pattern as the pixel format output, exposing the route's pixel depth as a read-only
        /// int setting.
        /// </summary>
        private void CreatePixelDepthFormatOutput(DataRoute dataRoute)
        {
            var settingName = "Camera.Experiment.Acquisition.PixelDepth";

            var implementor = new PixelDepthImplementor(dataRoute);
            var pixelDepthSetting = new ReadOnlySetting<int>(settingName, implementor);

            this.settings_.Add(pixelDepthSetting);
            this.Settings_.Add(settingName, pixelDepthSetting);
        }

        #endregion

        #region Cosmic Ray Correction

        /// <summary>
        /// Builds three linked settings: an on/off switch, a filter method whose implementor
        /// receives the switch, and a kernel size whose implementor receives the route updater, the
        /// worker and both earlier settings. The worker is created and added to the route, at
        /// CosmicRayCorrectionProcess priority, only in the kernel-size step. The name variable is
        /// reassigned before each setting, and each Add uses its value at that point, so the three
        /// keys differ.
        /// </summary>
        private void CreateCosmicRayCorrection()
        {
            // COSMIC RAY CORRECTION ON/OFF
            var cosmicRayEnable = "Camera.Experiment.OnlineCorrections.CosmicRayCorrection.Enabled";
            var cosmicRayEnableList = new ReadOnlyCollection<bool>(new bool[] { true, false });
            var cosmicRayEnableImpl = new CosmicRayEnableCollectionImplementor(cosmicRayEnableList);
            CollectionSetting<bool> cosmicRayEnableCollectionSetting = this.CreateGenericCollectionSetting(cosmicRayEnable, cosmicRayEnableList, cosmicRayEnableImpl);
            this.settings_.Add(cosmicRayEnableCollectionSetting);
            this.Settings_.Add(cosmicRayEnable, cosmicRayEnableCollectionSetting);

            // COSMIC RAY FILTER ON/OFF
            var cosmicRayEnableFilterList = new ReadOnlyCollection<CosmicRayCorrectionMethod>(new List<CosmicRayCorrectionMethod> { CosmicRayCorrectionMethod.Median, CosmicRayCorrectionMethod.Slider });
            var cosmicRayEnableFilterImpl = new CosmicRayFilterCollectionImplementor(cosmicRayEnableFilterList, cosmicRayEnableCollectionSetting);
            cosmicRayEnable = "Camera.Experiment.OnlineCorrections.CosmicRayCorrection.Method";
            var cosmicRayEnableFilterCollectionSetting = this.CreateGenericCollectionSetting(cosmicRayEnable, cosmicRayEnableFilterList, cosmicRayEnableFilterImpl);
            this.settings_.Add(cosmicRayEnableFilterCollectionSetting);
            this.Settings_.Add(cosmicRayEnable, cosmicRayEnableFilterCollectionSetting);

            // COSMIC RAY FILTER WIDTH
            cosmicRayEnable = "Camera.Experiment.OnlineCorrections.CosmicRayCorrection.KernelSize";
            // Kernel sizes offered are 3, 5 and 7. The same list goes both to the implementor and
            // to the collection constraint built by CreateGenericCollectionSetting.
            var cosmicRayFilterWidthList = new ReadOnlyCollection<int>(new List<int> { 3, 5, 7 });
            var cosmicRayCorrectionProcess = new CosmicRayCorrectionWorker();
            this.RouteUpdater_.AddWorker(WorkerPriority.CosmicRayCorrectionProcess, cosmicRayCorrectionProcess);
            var cosmicRayEnableFilterSizeImpl = new CosmicRayFilterWidthCollectionImplementor(this.RouteUpdater_, cosmicRayCorrectionProcess, cosmicRayFilterWidthList, cosmicRayEnableCollectionSetting, cosmicRayEnableFilterCollectionSetting);
            CollectionSetting<int> cosmicRayCorrectionProcessCollectionSetting = this.CreateGenericCollectionSetting(cosmicRayEnable, cosmicRayFilterWidthList, cosmicRayEnableFilterSizeImpl);
            this.settings_.Add(cosmicRayCorrectionProcessCollectionSetting);
            this.Settings_.Add(cosmicRayEnable, cosmicRayCorrectionProcessCollectionSetting);
        }
        #endregion Cosmic Ray Correction

        #region Constraint Management

        /// <summary>
        /// Disposes each file date implementor that exists and then nulls the field, so a rebuild
        /// does not reuse the previous instances. On the first BuildSystem call all four fields are
        /// null and are skipped.
        /// </summary>
        private void Initialize()
        {
            if (this.IntensityCalibrationDate_ != null)
            {
                this.IntensityCalibrationDate_.Dispose();
            }

            this.IntensityCalibrationDate_ = null;

            if (this.FlatfieldCorrectionDate_ != null)
            {
                this.FlatfieldCorrectionDate_.Dispose();
            }

            this.FlatfieldCorrectionDate_ = null;

            if (this.BackgroundSubtractionDate_ != null)
            {
                this.BackgroundSubtractionDate_.Dispose();
            }

            this.BackgroundSubtractionDate_ = null;

            if (this.BlemishDate_ != null)
            {
                this.BlemishDate_.Dispose();
            }

            this.BlemishDate_ = null;
        }

        #endregion   Constraint Management

        #region Cross section

        /// <summary>
        /// A single CrossSectionWorker is shared by all four settings and is added to the route
        /// once, at CrossSectionWorker priority. The enable implementor gets the route updater and
        /// the worker. The direction, method and frame-size implementors get the enable setting and
        /// the worker, and the frame-size implementor also gets the direction setting.
        /// </summary>
        private void CreateCrossSection()
        {
            var crossSectionWorker = new CrossSectionWorker();

            this.RouteUpdater_.AddWorker(WorkerPriority.CrossSectionWorker, crossSectionWorker);

            // This feature Turns Cross Section On/Off
            var crossSectionsName = "Camera.Experiment.OnlineProcessing.CrossSection.Enabled";
            var crossSectionsValues = new ReadOnlyCollection<bool>(new List<bool> { true, false });
            var crossSectionsImpl = new CrossSectionEnableCollectionImplementor(this.RouteUpdater_, crossSectionWorker, crossSectionsValues);
            CollectionSetting<bool> crossSectionsCollectionSetting = this.CreateGenericCollectionSetting(crossSectionsName, crossSectionsValues, crossSectionsImpl);
            this.settings_.Add(crossSectionsCollectionSetting);
            this.Settings_.Add(crossSectionsName, crossSectionsCollectionSetting);

            // This feature changes the direction of the Cross Section
            var crossSectionDirectionName = "Camera.Experiment.OnlineProcessing.CrossSection.Direction";
            var crossSectionDirectionValues = new ReadOnlyCollection<CrossSectionDirection>(new List<CrossSectionDirection> { CrossSectionDirection.Both, CrossSectionDirection.Vertical, CrossSectionDirection.Horizontal });
            var crossSectionDirectionImpl = new CrossSectionDirectionCollectionImplementor(crossSectionDirectionValues, crossSectionsCollectionSetting, crossSectionWorker);
            CollectionSetting<CrossSectionDirection> crossSectionDirectionCollectionSetting = this.CreateGenericCollectionSetting(crossSectionDirectionName, crossSectionDirectionValues, crossSectionDirectionImpl);
            this.settings_.Add(crossSectionDirectionCollectionSetting);
            this.Settings_.Add(crossSectionDirectionName, crossSectionDirectionCollectionSetting);

            // This feature changes the method of combining the pixels in the cross section. Select Sum or Average
            var crossSectionMethodName = "Camera.Experiment.OnlineProcessing.CrossSection.Method";
            var crossSectionMethodValues = new ReadOnlyCollection<CrossSectionMethod>(new List<CrossSectionMethod> { CrossSectionMethod.Mean, CrossSectionMethod.Total });
            var crossSectionMethodImpl = new CrossSectionMethodCollectionImplementor(crossSectionMethodValues, crossSectionsCollectionSetting, crossSectionWorker);
            CollectionSetting<CrossSectionMethod> crossSectionMethodCollectionSetting = this.CreateGenericCollectionSetting(crossSectionMethodName, crossSectionMethodValues, crossSectionMethodImpl);
            this.settings_.Add(crossSectionMethodCollectionSetting);
            this.Settings_.Add(crossSectionMethodName, crossSectionMethodCollectionSetting);

            // This feature limits how often the cross sections are updated.
            var crossSectionFrameName = "Camera.Experiment.OnlineProcessing.CrossSection.FrameCrossSectionSize";
            // The frame-size setting is constrained to the range 1 to 10000 in steps of 1. These
            // are passed in the same min, max, increment order that BuildGenericRangeSetting uses.
            // It is a RangeSetting<int>, and the formula builder later fetches it with exactly
            // that type.
            var crossSectionFramesImplementor = new CrossSectionFramesImplementor(10, crossSectionsCollectionSetting, crossSectionDirectionCollectionSetting, crossSectionWorker);
            var crossSectionFrameIntervalConstraintmanagerImplementor = new GenericRangeConstraintsManagerImplementor<int>(1, 10000, 1, false, new ReadOnlyCollection<int>(new List<int>()), new ReadOnlyCollection<int>(new List<int>()));
            var crossSectionFrameIntervalConstraintmanager = new ConstraintManager<RangeConstraint<int>, int>(crossSectionFrameIntervalConstraintmanagerImplementor, true);
            var crossSectionFrameIntervalrangeSetting = new RangeSetting<int>(crossSectionFrameName, crossSectionFramesImplementor, crossSectionFrameIntervalConstraintmanager);
            this.settings_.Add(crossSectionFrameIntervalrangeSetting);
            this.Settings_.Add(crossSectionFrameName, crossSectionFrameIntervalrangeSetting);
        }

        #endregion Cross section

        #region BlemishCorrection
        
        /// <summary>
        /// The four correction-file constraint builders share one shape: they create a
        /// type-specific implementor from the worker and the enable switch, register it in
        /// Validators_, and wrap it in a ConstraintManager. The cast throws InvalidCastException if
        /// the implementor type does not implement IFileValidatorImplementor. Validators_ must
        /// already exist, which BuildSystem ensures before any builder runs.
        /// </summary>
        private ConstraintManager<StringConstraint, string> CreateBlemishConstraintManager(BlemishCorrectionWorker blemishCorrectionProcess, CollectionSetting<bool> blemishEnable)
        {
            IConstraintManagerImplementor<StringConstraint, string> cm = new BlemishCorrectionConstraintManagerImplementor(blemishCorrectionProcess, blemishEnable);

            this.Validators_.Add((IFileValidatorImplementor)cm);

            return new ConstraintManager<StringConstraint, string>(cm, true);
        }

        #endregion

        #region Background Subtraction - From generic file name

        /// <summary>
        /// Same shape as the blemish constraint builder, for the background subtraction worker and
        /// its enable switch.
        /// </summary>
        private ConstraintManager<StringConstraint, string> CreateBackGroundSubtractionConstraintManager(BackGroundSubtractionWorker dataWorker, CollectionSetting<bool> settingEnable)
        {
            IConstraintManagerImplementor<StringConstraint, string> cm = new BackGroundConstraintManagerImplementor(dataWorker, settingEnable);

            this.Validators_.Add((IFileValidatorImplementor)cm);

            return new ConstraintManager<StringConstraint, string>(cm, true);
        }

        #endregion   Background Subtraction

        #region FlatFieldCollection

        /// <summary>
        /// Same shape again, for the flat-field worker and its enable switch.
        /// </summary>
        private ConstraintManager<StringConstraint, string> CreateFlatFieldConstraintManager(FlatFieldWorker dataWorker, CollectionSetting<bool> settingEnable)
        {
            IConstraintManagerImplementor<StringConstraint, string> cm = new FlatFieldConstraintManagerImplementor(dataWorker, settingEnable);

            this.Validators_.Add((IFileValidatorImplementor)cm);

            return new ConstraintManager<StringConstraint, string>(cm, true);
        }

        #endregion

        #region InensityCalibration

        /// <summary>
        /// Same shape, for the intensity calibration worker and the calibration switch.
        /// </summary>
        private ConstraintManager<StringConstraint, string> CreateIntensityCalibrationConstraintManager(IntensityCalibrationProcess dataWorker, CollectionSetting<bool> settingEnable)
        {
            IConstraintManagerImplementor<StringConstraint, string> cm = new IntensityCalibrationConstraintManagerImplementor(dataWorker, settingEnable);

            this.Validators_.Add((IFileValidatorImplementor)cm);

            return new ConstraintManager<StringConstraint, string>(cm, true);
        }

        #endregion

        #region Generic Collection

        /// <summary>
        /// Creates the generic collection constraint manager.
        /// </summary>
        /// <typeparam name="T"> generic constraints managers </typeparam>
        /// <param name="name"> name of setting</param>
        /// <param name="dataCollection">Potential values</param>
        /// <returns>Return a constraint manager for the generic type</returns>
        private ConstraintManager<CollectionConstraint<T>, T> CreateGenericCollectionConstraintManager<T>(string name, ReadOnlyCollection<T> dataCollection)
        {
            // Unlike the two collection-setting builders below, this one registers its implementor
            // as a validator and returns only the constraint manager; the caller decides where
            // that manager goes. Only the software binning builder calls it.
            IConstraintManagerImplementor<CollectionConstraint<T>, T> cm = new GenericCollectionConstraintsManagerImplementor<T>(name, dataCollection);
            ConstraintManager<CollectionConstraint<T>, T> cs = new ConstraintManager<CollectionConstraint<T>, T>(cm, true);

            this.Validators_.Add((IFileValidatorImplementor)cm);

            return cs;
        }

        /// <summary>
        /// Creates the generic collection setting.
        /// </summary>
        /// <typeparam name="T">Generic Collection Setting </typeparam>
        /// <param name="settingName">Name of setting</param>
        /// <param name="dataCollection">Potential values</param>
        /// <param name="implementor">Implementer for this collection</param>
        /// <returns>Return a Collection setting</returns>
        private CollectionSetting<T> CreateGenericCollectionSetting<T>(string settingName, ReadOnlyCollection<T> dataCollection, ICollectionImplementor<T> implementor)
        {
            // Wraps a CollectionConstraintsManagerImplementor over the allowed values in a
            // constraint manager and builds the setting from it. Nothing is added to Validators_,
            // settings_ or Settings_, so each caller registers the result itself.
            IConstraintManagerImplementor<CollectionConstraint<T>, T> cm = new CollectionConstraintsManagerImplementor<T>(settingName, dataCollection);
            ConstraintManager<CollectionConstraint<T>, T> cs = new ConstraintManager<CollectionConstraint<T>, T>(cm, true);

            CollectionSetting<T> result = new CollectionSetting<T>(settingName, implementor, cs);

            return result;
        }
        
        private CollectionSetting<T> GenericCollectionBuild<T>(string settingName, ReadOnlyCollection<T> dataCollection, ICollectionImplementor<T> implementor)
        {
            // Differs from CreateGenericCollectionSetting only in using
            // GenericCollectionConstraintsManagerImplementor for the constraint. The manual
            // orientation, calibration normalization, binning provider and live-data hook settings
            // are built through it. Like that method, it registers nothing.
            IConstraintManagerImplementor<CollectionConstraint<T>, T> cm = new GenericCollectionConstraintsManagerImplementor<T>(settingName, dataCollection);
            ConstraintManager<CollectionConstraint<T>, T> cs = new ConstraintManager<CollectionConstraint<T>, T>(cm, true);
            CollectionSetting<T> result = new CollectionSetting<T>(settingName, implementor, cs);

            return result;
        }

        #endregion

        #region Setting Extractor

        /// <summary>
        /// Tries the dictionary first, then scans the ordered list by Name, which finds settings
        /// held only in the list. If neither matches, it throws ArgumentException. If a match is
        /// not a TSetting, the cast throws InvalidCastException. For example,
        /// GetSetting&lt;RangeSetting&lt;long&gt;&gt; with the FramesToStore name succeeds, while
        /// asking for RangeSetting&lt;int&gt; under that name throws.
        /// </summary>
        public TSetting GetSetting<TSetting>(string name)
            where TSetting : Setting
        {
            Setting item;
            if (this.Settings_.TryGetValue(name, out item))
            {
                return (TSetting)item;
            }

            foreach (Setting setting in this.settings_)
            {
                if (name == setting.Name)
                {
                    return (TSetting)setting;
                }
            }

            throw new ArgumentException("The setting was not found");
        }

        /// <summary>
        /// Same lookup order as GetSetting, but a missing name returns default(TSetting) instead of
        /// throwing. A match of the wrong type still throws at the cast.
        /// </summary>
        public TSetting FindSetting<TSetting>(string name)
            where TSetting : Setting
        {
            Setting item;
            if (this.Settings_.TryGetValue(name, out item))
            {
                return (TSetting)item;
            }

            foreach (Setting setting in this.settings_)
            {
                if (name == setting.Name)
                {
                    return (TSetting)setting;
                }
            }

            return default(TSetting);
        }

        #endregion

        #region User Interfact

        /// <summary>
        /// Refreshes the settings file dates.
        /// </summary>
        public void RefreshSettingsFileDates()
        {
            // Asks each of the four date implementors to refresh its value. All four are created
            // only by BuildSystem, so before that call the fields are null and the first line
            // throws NullReferenceException.
            this.FlatfieldCorrectionDate_.RefreshDateValue();
            this.BackgroundSubtractionDate_.RefreshDateValue();
            this.BlemishDate_.RefreshDateValue();
            this.IntensityCalibrationDate_.RefreshDateValue();
        }

        /// <summary>
        /// ReadOnlyCollection wraps the current list without copying it, so settings added later to
        /// that list show through. BuildSystem replaces the list, so a wrapper obtained before a
        /// rebuild keeps showing the old settings.
        /// </summary>
        public ReadOnlyCollection<Setting> Settings()
        {
            return new ReadOnlyCollection<Setting>(this.settings_);
        }
        #endregion

        #region OrientationSetting

        /// <summary>
        /// Builds five orientation settings, the first four of them plain collection settings. The
        /// manual orientation implementor receives all four plus the result regions of interest,
        /// along with a new OrientationWorker added at OrientationProcess priority. The regions
        /// lookup uses the dictionary indexer, so CreateRegionOfInterestCollection must run first.
        /// All orientation-valued settings share one eight-entry value list.
        /// </summary>
        private void CreateOrientationSetting(Collection<Setting> settings, Dictionary<string, Setting> settinglist)
        {
            // Creates the Orientation Settings
            var orientationSettingValues = new List<ImageOrientation>();
            // The allowed orientations are the ImageOrientation values for 0 through 7, produced
            // by cast; casting an int to an enum does not check it against the declared members.
            for (int i = 0; i < 8; ++i)
            {
                orientationSettingValues.Add((ImageOrientation)i);
            }

            var orientationValues = new ReadOnlyCollection<ImageOrientation>(orientationSettingValues);

            var orientationSetting = "Camera.Experiment.Acquisition.Orientation.Result";
            var resultOrientationImplementor = new ResultantOrientationImpl();
            CollectionSetting<ImageOrientation> resultOrientationCollectionSetting = this.CreateGenericCollectionSetting(orientationSetting, orientationValues, resultOrientationImplementor);
            settings.Add(resultOrientationCollectionSetting);
            settinglist.Add(orientationSetting, resultOrientationCollectionSetting);

            // Creates the Output Normalization for orientation
            orientationSetting = "Camera.Acquisition.NormalizeOrientation";
            var orientationNormalizeOrientationValues = new ReadOnlyCollection<bool>(new List<bool> { true, false });

            // The normalize and enable switches get a GenericCollectionImplementor with a null
            // argument. The input orientation below gets the route format updater in that place
            // instead.
            var normalizeOrientationImplementor = new GenericCollectionImplementor<bool>(null);
            CollectionSetting<bool> normalizeOrientationCollectionSetting = this.CreateGenericCollectionSetting(orientationSetting, orientationNormalizeOrientationValues, normalizeOrientationImplementor);
            settings.Add(normalizeOrientationCollectionSetting);
            settinglist.Add(orientationSetting, normalizeOrientationCollectionSetting);

            // Creates the Orientation Correction Enable
            orientationSetting = "Camera.Experiment.OnlineCorrections.OrientationCorrection.Enabled";
            var onlineCorrectionOrientationValues = new ReadOnlyCollection<bool>(new List<bool> { true, false });
            var onlineCorrectionOrientationImplementor = new GenericCollectionImplementor<bool>(null);
            CollectionSetting<bool> onlineCorrectionOrientationCollectionSetting = this.CreateGenericCollectionSetting(orientationSetting, onlineCorrectionOrientationValues, onlineCorrectionOrientationImplementor);
            settings.Add(onlineCorrectionOrientationCollectionSetting);
            settinglist.Add(orientationSetting, onlineCorrectionOrientationCollectionSetting);

            // Creates the Input Orientation
            orientationSetting = "Acquisition.DataProcessing.OnlineCorrection.InputOrientation";
            var inputOrientationImplementor = new GenericCollectionImplementor<ImageOrientation>(this.routeFormatUpdater_);
            CollectionSetting<ImageOrientation> inputOrientationCollectionSetting = this.CreateGenericCollectionSetting(orientationSetting, orientationValues, inputOrientationImplementor);
            settings.Add(inputOrientationCollectionSetting);
            settinglist.Add(orientationSetting, inputOrientationCollectionSetting);
            
            // Creates the corrected Orientation
            orientationSetting = "Camera.ReadoutControl.RegionsOfInterest.Result";
            var roicolletion = (RegionsOfInterestSetting)settinglist[orientationSetting];

            orientationSetting = "Experiment.Acquisition.OnlineCorrection.ManualOrientation";
            var manualOrientationWorker = new OrientationWorker();
            this.RouteUpdater_.AddWorker(WorkerPriority.OrientationProcess, manualOrientationWorker);

            var manualOrientationImplementor = new ManualOrientationImpl<ImageOrientation>(this.RouteUpdater_, manualOrientationWorker, resultOrientationCollectionSetting, onlineCorrectionOrientationCollectionSetting, normalizeOrientationCollectionSetting, inputOrientationCollectionSetting, roicolletion);
            // Built through GenericCollectionBuild rather than CreateGenericCollectionSetting, so
            // its constraint comes from the generic constraint implementor.
            CollectionSetting<ImageOrientation> manualOrientationCollectionSetting = this.GenericCollectionBuild(orientationSetting, orientationValues, manualOrientationImplementor);
            settings.Add(manualOrientationCollectionSetting);
            settinglist.Add(orientationSetting, manualOrientationCollectionSetting);
        }

        #endregion

        #region BlemishCorrection
        /// <summary>
        /// Creates the blemish switch, then the definition-file string setting, then a read-only
        /// date setting that follows that file. The file implementor starts from a path under the
        /// working directory, and the constraint manager built between them is registered as a
        /// validator. BlemishDate_ is assigned here, and RefreshSettingsFileDates later reads it.
        /// </summary>
        private void CreateBlemishSetting(Collection<Setting> settings, string defaultWorkingDirectoryValue)
        {
            var values = new List<bool> { true, false };

            var blemishCorrectionEnable = "Camera.Experiment.OnlineCorrections.BlemishCorrection.Enabled";
            var blemishCorrectionEnableRange = new ReadOnlyCollection<bool>(values);
            var blemishCorrectionEnableImplementor = new GenericCollectionImplementor<bool>(null);

            CollectionSetting<bool> blemishCorrectionCollectionSetting = this.CreateGenericCollectionSetting(blemishCorrectionEnable, blemishCorrectionEnableRange, blemishCorrectionEnableImplementor);
            this.Settings_.Add(blemishCorrectionEnable, blemishCorrectionCollectionSetting);
            settings.Add(blemishCorrectionCollectionSetting); // Create a setting app. with the right features

            // Path.Combine joins the parts with the platform directory separator. With a working
            // directory named Work, the default is Work, then Correction Files, then
            // BlemishCorrection.CSV. A null directory makes Path.Combine throw
            // ArgumentNullException.
            var tempFileName = System.IO.Path.Combine(defaultWorkingDirectoryValue, "Correction Files", "BlemishCorrection.CSV");

            var blemishCorrectionProcess = new BlemishCorrectionWorker();
            this.RouteUpdater_.AddWorker(WorkerPriority.BlemishCorrectionProcess, blemishCorrectionProcess);

            var blemishCollectionImplementor = new GenericCorrectionFileNameStringImplementor(this.RouteUpdater_, blemishCorrectionProcess, blemishCorrectionCollectionSetting, tempFileName);

            ConstraintManager<StringConstraint, string> blemishRconstraintManager = this.CreateBlemishConstraintManager(blemishCorrectionProcess, blemishCorrectionCollectionSetting);

            blemishCorrectionEnable = "Camera.Experiment.OnlineCorrections.BlemishCorrection.DefinitionFile";
            var blemishCollectionSetting = new StringSetting(blemishCorrectionEnable, blemishCollectionImplementor, blemishRconstraintManager);

            this.Settings_.Add(blemishCorrectionEnable, blemishCollectionSetting);
            settings.Add(blemishCollectionSetting);
            this.BlemishDate_ = new GeneralFileDateReadOnlyImplementor(blemishCollectionSetting, blemishCorrectionCollectionSetting);
            
            blemishCorrectionEnable = "Camera.Experiment.OnlineCorrections.BlemishCorrection.DefinitionFileDate";

            var blemishFileDateSetting = new ReadOnlySetting<DateTimeOffset>(blemishCorrectionEnable, this.BlemishDate_);
            this.Settings_.Add(blemishCorrectionEnable, blemishFileDateSetting);
            settings.Add(blemishFileDateSetting);     
        }

        #endregion BlemishCorrection

        #region Background Subtraction

        /// <summary>
        /// Same three-step shape as the blemish builder: switch, reference-file setting, date
        /// setting. The worker is added at BackGroundSubtractionProcess priority. Here the
        /// constraint manager is made before the file implementor, which changes neither one's
        /// arguments.
        /// </summary>
        private void CreateBackgroundSubtractionSetting(Collection<Setting> settings, string defaultWorkingDirectoryValue)
        {
            var values = new List<bool> { true, false };

            var backGroundSubtraction = "Camera.Experiment.OnlineCorrections.BackgroundCorrection.Enabled";
            var backGroundSubtractionEnableRange = new ReadOnlyCollection<bool>(values);
            var backGroundSubtractionEnableImpl = new GenericCollectionImplementor<bool>(null);
            CollectionSetting<bool> backGroundSubtractionCollectionSetting = this.CreateGenericCollectionSetting(backGroundSubtraction, backGroundSubtractionEnableRange, backGroundSubtractionEnableImpl);
            this.Settings_.Add(backGroundSubtraction, backGroundSubtractionCollectionSetting);
            settings.Add(backGroundSubtractionCollectionSetting);

            backGroundSubtraction = "Camera.Experiment.OnlineCorrections.BackgroundCorrection.ReferenceFile";
            var tempFileName = System.IO.Path.Combine(defaultWorkingDirectoryValue, "Correction files", "BackgroundReference.spe");

            var backGroundSubtractionWorker = new BackGroundSubtractionWorker();
            this.RouteUpdater_.AddWorker(WorkerPriority.BackGroundSubtractionProcess, backGroundSubtractionWorker);
            var constraintManager = this.CreateBackGroundSubtractionConstraintManager(backGroundSubtractionWorker, backGroundSubtractionCollectionSetting);
            
            var backGroundSubtractionCollectionImplementor = new GenericCorrectionFileNameStringImplementor(this.RouteUpdater_, backGroundSubtractionWorker, backGroundSubtractionCollectionSetting, tempFileName);
            var backGroundSubtractionSetting = new StringSetting(backGroundSubtraction, backGroundSubtractionCollectionImplementor, constraintManager);
            
            this.Settings_.Add(backGroundSubtraction, backGroundSubtractionSetting);
            settings.Add(backGroundSubtractionSetting); // Create a setting app. with the right features

            backGroundSubtraction = "Camera.Experiment.OnlineCorrections.BackgroundCorrection.ReferenceFileDate";
            this.BackgroundSubtractionDate_ = new GeneralFileDateReadOnlyImplementor(backGroundSubtractionSetting, backGroundSubtractionCollectionSetting);
            var backGroundSubtractionFileDateSetting = new ReadOnlySetting<DateTimeOffset>(backGroundSubtraction, this.BackgroundSubtractionDate_);
            
            settings.Add(backGroundSubtractionFileDateSetting);
            this.Settings_.Add(backGroundSubtraction, backGroundSubtractionFileDateSetting);
        }

        #endregion
        
        #region FlatField

        /// <summary>
        /// Same shape again, with a FlatFieldWorker at FlatFieldProcess priority and a
        /// FlatfieldReference.spe default under the working directory. FlatfieldCorrectionDate_ is
        /// assigned here.
        /// </summary>
        private void CreateFlatFieldSetting(Collection<Setting> settings, string defaultWorkingDirectoryValue)
        {
            var values = new List<bool> { true, false };

            var flatFieldSetting = "Camera.Experiment.OnlineCorrections.FlatfieldCorrection.Enabled";
            var flatFieldRange = new ReadOnlyCollection<bool>(values);
            var flatFieldImpl = new GenericCollectionImplementor<bool>(null);

            CollectionSetting<bool> flatFieldCollectionSetting = this.CreateGenericCollectionSetting(flatFieldSetting, flatFieldRange, flatFieldImpl);

            this.Settings_.Add(flatFieldSetting, flatFieldCollectionSetting);
            settings.Add(flatFieldCollectionSetting);

            flatFieldSetting = "Camera.Experiment.OnlineCorrections.FlatfieldCorrection.ReferenceFile";
            var tempFileName = System.IO.Path.Combine(defaultWorkingDirectoryValue, "Correction files", "FlatfieldReference.spe");

            var flatFieldWorker = new FlatFieldWorker();
            this.RouteUpdater_.AddWorker(WorkerPriority.FlatFieldProcess, flatFieldWorker);

            var flatFieldCollectionImpl = new GenericCorrectionFileNameStringImplementor(this.RouteUpdater_, flatFieldWorker, flatFieldCollectionSetting, tempFileName);
            var constraintManager = this.CreateFlatFieldConstraintManager(flatFieldWorker, flatFieldCollectionSetting); 
            var flatFieldSettingVar = new StringSetting(flatFieldSetting, flatFieldCollectionImpl, constraintManager);

            this.Settings_.Add(flatFieldSetting, flatFieldSettingVar);
            settings.Add(flatFieldSettingVar); // Create a setting app. with the right features 
            
            flatFieldSetting = "Camera.Experiment.OnlineCorrections.FlatfieldCorrection.ReferenceFileDate";
            this.FlatfieldCorrectionDate_ = new GeneralFileDateReadOnlyImplementor(flatFieldSettingVar, flatFieldCollectionSetting);

            var flatFieldFileDateSetting = new ReadOnlySetting<DateTimeOffset>(flatFieldSetting, this.FlatfieldCorrectionDate_);
            
            this.Settings_.Add(flatFieldSetting, flatFieldFileDateSetting);
            settings.Add(flatFieldFileDateSetting);
        }

        #endregion FlatField

        #region InensityCalibration

        /// <summary>
        /// Follows the same shape, with three differences. The switch name starts with Spectrometer
        /// rather than Camera. The file implementor receives the working directory itself rather
        /// than a file path inside it. A fourth setting for normalization is added. The date
        /// implementor is created after the normalization setting, from the reference-file setting
        /// and the calibration switch.
        /// </summary>
        private void CreateCalibrationSetting(Collection<Setting> settings, string defaultWorkingDirectoryValue)
        {
            var values = new ReadOnlyCollection<bool>(new List<bool>() { true, false });
            
            var settingName = "Spectrometer.Experiment.IntensityCalibration.Enabled";
            CollectionSetting<bool> intensityCalibrationEnable = this.CreateGenericCollectionSetting(settingName, values, new GenericCollectionImplementor<bool>(null));

            this.Settings_.Add(settingName, intensityCalibrationEnable);
            settings.Add(intensityCalibrationEnable);

            settingName = "Camera.Experiment.OnlineCorrections.IntensityCalibration.ReferenceFile";

            CollectionSetting<bool> backGroundSettingEnable = (CollectionSetting<bool>)this.Settings_["Camera.Experiment.OnlineCorrections.BackgroundCorrection.Enabled"];
            var dataWorker = new IntensityCalibrationProcess();
            this.RouteUpdater_.AddWorker(WorkerPriority.IntensityCalibrationProcess, dataWorker);
            var constraintManager = this.CreateIntensityCalibrationConstraintManager(dataWorker, intensityCalibrationEnable);
            var collectionImplementator = new GenericCorrectionFileNameStringImplementor(this.RouteUpdater_, dataWorker, intensityCalibrationEnable, defaultWorkingDirectoryValue);
            var collectionSetting = new StringSetting(settingName, collectionImplementator, constraintManager);

            this.Settings_.Add(settingName, collectionSetting);
            settings.Add(collectionSetting);

            // Offers three normalization choices. The implementor gets the calibration switch and
            // the same IntensityCalibrationProcess worker as the reference file. The result goes
            // only into settings_, not into Settings_, so name lookups find it through the list
            // scan in GetSetting or FindSetting.
            var values2 = new ReadOnlyCollection<IntensityCalibrationNormalization>(new List<IntensityCalibrationNormalization> { IntensityCalibrationNormalization.Off, IntensityCalibrationNormalization.NormalizeWithExposureTime, IntensityCalibrationNormalization.NormalizeWithGain });

            settingName = "Spectrometer.Experiment.IntensityCalibration.Normalization";
            var dataNormalizeCollectionImpl = new NormalizeDataCollectionImplementor(intensityCalibrationEnable, dataWorker);
            var dataNormalizeCollectionSetting = this.GenericCollectionBuild(settingName, values2, dataNormalizeCollectionImpl);
            settings.Add(dataNormalizeCollectionSetting);

            this.IntensityCalibrationDate_ = new GeneralFileDateReadOnlyImplementor(collectionSetting, intensityCalibrationEnable);

            settingName = "Camera.Experiment.OnlineCorrections.IntensityCalibration.ReferenceFileDate";

            var intensityCalibrationDateSetting = new ReadOnlySetting<DateTimeOffset>(settingName, this.IntensityCalibrationDate_);

            this.Settings_.Add(settingName, intensityCalibrationDateSetting);
            settings.Add(intensityCalibrationDateSetting);
        }

        #endregion

        #region SoftwareBinning

        /// <summary>
        /// Offers Hardware or Software as the binning provider. The implementor gets the route
        /// updater, a SoftwareBinningWorker added at SoftwareBinningProcess priority, the
        /// validator-registered constraint manager and the experiment regions of interest. The
        /// setting itself gets a separate constraint manager from GenericCollectionBuild. The
        /// regions lookup needs CreateRegionOfInterestCollection to have run.
        /// </summary>
        private void CreateSoftwareBinningSetting(Collection<Setting> settings)
        {
            // Create the binning provider collection setting
            var settingName = "Camera.ReadoutControl.RegionsOfInterest.BinningProvider";
            var temproi = (RegionsOfInterestSetting)this.Settings_["Camera.Acquisition.ResultantRegionsOfInterestFromExperiment"];
            var hardwareList = new ReadOnlyCollection<FeatureProvider>(new List<FeatureProvider>() { FeatureProvider.Hardware, FeatureProvider.Software });
            var constraintManager = this.CreateGenericCollectionConstraintManager(settingName, hardwareList);
            var softwareBinningWorker = new SoftwareBinningWorker();
            this.RouteUpdater_.AddWorker(WorkerPriority.SoftwareBinningProcess, softwareBinningWorker);
            var implementor = new BinningProviderImplementor(this.RouteUpdater_, softwareBinningWorker, constraintManager, temproi);
            var setting = this.GenericCollectionBuild(settingName, hardwareList, implementor);

            this.Settings_.Add(settingName, setting);
            settings.Add(setting);
        }

        #endregion

        #region Regions of Interest

        /// <summary>
        /// Holds one starting region and a null updater in place of the route format updater that
        /// the result regions receive. It is created first so the result regions builder and the
        /// binning provider can rely on it.
        /// </summary>
        private void CreateExperimentRegionOfInterestCollection(Collection<Setting> settings, Dictionary<string, Setting> settinglist)
        {
            var temproiCollection = new List<RegionOfInterest>();
            var temproiCollectionElement = new RegionOfInterest(0, 1, 1, 0, 1, 1);
            temproiCollection.Add(temproiCollectionElement);
            var cameraReadoutAreaImplementor = new RegionOfInterestImplementor(new RegionOfInterestCollection(temproiCollection), null);
            var regionOfInterestOriginal = new RegionOfInterestConstraintManagerImplementor();
            var regionOfInterestConstraintManagerSetting = new ConstraintManager<RegionOfInterestConstraint, RegionOfInterestCollection>(regionOfInterestOriginal, true);

            var setting1 = "Camera.Acquisition.ResultantRegionsOfInterestFromExperiment";
            var regionOfInterestSetting = new RegionsOfInterestSetting(setting1, cameraReadoutAreaImplementor, regionOfInterestConstraintManagerSetting);
            settings.Add(regionOfInterestSetting);
            settinglist.Add(setting1, regionOfInterestSetting);
        }

        /// <summary>
        /// Builds the experiment regions first, then a second regions setting with the same
        /// starting region but with the route format updater. This second one is the setting
        /// BuildSystem reads to size frames and the orientation builder indexes. The two settings
        /// each get their own constraint manager.
        /// </summary>
        private void CreateRegionOfInterestCollection(Collection<Setting> settings, Dictionary<string, Setting> settinglist)
        {
            this.CreateExperimentRegionOfInterestCollection(settings, settinglist);

            var temproiCollection = new List<RegionOfInterest>();
            var temproiCollectionElement = new RegionOfInterest(0, 1, 1, 0, 1, 1);
            temproiCollection.Add(temproiCollectionElement);
            var cameraReadoutAreaImplementor = new RegionOfInterestImplementor(new RegionOfInterestCollection(temproiCollection), this.routeFormatUpdater_);
            var regionOfInterestOriginal = new RegionOfInterestConstraintManagerImplementor();
            var regionOfInterestConstraintManagerSetting = new ConstraintManager<RegionOfInterestConstraint, RegionOfInterestCollection>(regionOfInterestOriginal, true);

            var setting1 = "Camera.ReadoutControl.RegionsOfInterest.Result";
            var regionOfInterestSetting = new RegionsOfInterestSetting(setting1, cameraReadoutAreaImplementor, regionOfInterestConstraintManagerSetting);
            settings.Add(regionOfInterestSetting);
            settinglist.Add(setting1, regionOfInterestSetting);
        }

        #endregion

        #region Generic Range Setting

        /// <summary>
        /// T is inferred from the literal arguments, so int literals give an int range setting and
        /// long literals a long one; callers that later cast the result must use that same type.
        /// The returned object is a RangeSetting&lt;T&gt; typed as Setting&lt;T&gt;, so casts to
        /// either type succeed. The updater defaults to null, and only the active-area sizes pass
        /// one.
        /// </summary>
        private Setting<T> BuildGenericRangeSetting<T>(string name, T min, T max, T inc, T value, RouteFormatUpdater updater = null)
            where T : struct
        {
            GenericRangeImplementor<T> imp1 = new GenericRangeImplementor<T>(name, value, updater);

            var constraintV = new GenericRangeConstraintsManagerImplementor<T>(
                            min,
                            max,
                            inc,
                            false,
                            new ReadOnlyCollection<T>(new List<T>()),
                            new ReadOnlyCollection<T>(new List<T>()));

            var constraint = new ConstraintManager<RangeConstraint<T>, T>(constraintV, true);
            return new RangeSetting<T>(name, imp1, constraint);
        }

        #endregion

        #region Acquisition

        #region Frames To Store Setting

        private void CreateFramesToStore(Collection<Setting> settings, Dictionary<string, Setting> settinglist)
        {
            var setting = "Camera.Experiment.Acquisition.FramesToStore";

            // Allows 1 up to long.MaxValue in steps of 1, starting at 1. It is a long setting
            // because the formula builder casts it to RangeSetting<long>.
            var setting1 = this.BuildGenericRangeSetting(setting, 1L, long.MaxValue, 1L, 1L);
            settings.Add(setting1);
            settinglist.Add(setting, setting1);
        }

        #endregion

        #region Discarding Frames

        /// <summary>
        /// The implementor is given the router and starts at 0. The range is 0 to 1000000 in steps
        /// of 1, so zero is an allowed value here, unlike for FramesToStore.
        /// </summary>
        private void CreateDiscardingFrames(DataRouter router)
        {
            //////////// Create the Output discarding frames feature

            var setting = "Camera.Experiment.Acquisition.FramesToInitiallyDiscard";
            var discardingFramesSetting = new InitialDiscardImplementer(router, 0L);
            var discardingFramesConstraint = new GenericRangeConstraintsManagerImplementor<long>(0L, 1000000L, 1L, false, new ReadOnlyCollection<long>(new List<long>()), new ReadOnlyCollection<long>(new List<long>()));
            var discardingFramesConstraintManager = new ConstraintManager<RangeConstraint<long>, long>(discardingFramesConstraint, true);
            var discardingFramesLongRangeSetting = new RangeSetting<long>(setting, discardingFramesSetting, discardingFramesConstraintManager);

            this.settings_.Add(discardingFramesLongRangeSetting);
            this.Settings_.Add(setting, discardingFramesLongRangeSetting);
        }

        #endregion

        #region Show Intermediate Frames

        /// <summary>
        /// Builds inline the same parts that GenericCollectionBuild would, with an implementor that
        /// receives the router. Nothing is added to Validators_.
        /// </summary>
        private void CreateShowIntermediateFrames()
        {
            var setting = "Camera.Experiment.Acquisition.EnableIntermediateFrameUpdates";
            var enableValues = new ReadOnlyCollection<bool>(new List<bool> { true, false });
            var showIntermediateFrames = new ShowIntermediateFramesImplementor(this.Router);

            IConstraintManagerImplementor<CollectionConstraint<bool>, bool> cm = new GenericCollectionConstraintsManagerImplementor<bool>(setting, enableValues);
            ConstraintManager<CollectionConstraint<bool>, bool> cs = new ConstraintManager<CollectionConstraint<bool>, bool>(cm, true);

            CollectionSetting<bool> showIntermediateFramesSetting = new CollectionSetting<bool>(setting, showIntermediateFrames, cs);

            this.settings_.Add(showIntermediateFramesSetting);
            this.Settings_.Add(setting, showIntermediateFramesSetting);
        }

        #endregion

        #region Active Area

        /// <summary>
        /// Width and height are int settings from 1 to 100000, starting at 1, and each receives the
        /// route format updater. Both file writers cast these entries to Setting&lt;int&gt;, so
        /// changing the literals to long would make those casts throw InvalidCastException.
        /// </summary>
        private void CreateActiveArea(Collection<Setting> settings, Dictionary<string, Setting> settinglist)
        {
            var setting1 = this.BuildGenericRangeSetting("Camera.Sensor.Layout.ActiveArea.Width", 1, 100000, 1, 1, this.routeFormatUpdater_);
            settings.Add(setting1);
            settinglist.Add("Camera.Sensor.Layout.ActiveArea.Width", setting1);

            var setting2 = this.BuildGenericRangeSetting("Camera.Sensor.Layout.ActiveArea.Height", 1, 100000, 1, 1, this.routeFormatUpdater_);
            settings.Add(setting2);
            settinglist.Add("Camera.Sensor.Layout.ActiveArea.Height", setting2);
        }
        #endregion

        #region Accumulation
        /// <summary>
        /// FramesCombined allows 1 to 1000000 in steps of 1. It is a long setting because the frame
        /// combination builder casts it to RangeSetting&lt;long&gt;.
        /// </summary>
        private void CreateAccumulationSetting()
        {
            var settingName = "Camera.Experiment.OnlineProcessing.FrameCombination.FramesCombined";

            var setting1 = this.BuildGenericRangeSetting(settingName, 1L, 1000000L, 1L, 1L);

            this.settings_.Add(setting1);
            this.Settings_.Add(settingName, setting1);
        }

        #endregion

        #region Frame Combination Method

        /// <summary>
        /// Creates the frame combination method setting.
        /// </summary>
        private void CreateFrameCombinationMethodSetting()
        {
            // Reads the FramesCombined setting, so CreateAccumulationSetting must run first. The
            // method implementor receives that setting together with a FrameCombinationWorker
            // added at AccumulateAverageProcess priority. The name variable is then reused for the
            // Method setting.
            var name = "Camera.Experiment.OnlineProcessing.FrameCombination.FramesCombined";

            var accumulateFramesSetting = (RangeSetting<long>)this.Settings_[name];

            var accumulateAverageMethod = new List<FrameCombinationMethod> { FrameCombinationMethod.Average, FrameCombinationMethod.Accumulate };
            var accumulateAverageMethodConstraint = new ReadOnlyCollection<FrameCombinationMethod>(accumulateAverageMethod);
            var frameCombinationWorker = new FrameCombinationWorker();
            this.RouteUpdater_.AddWorker(WorkerPriority.AccumulateAverageProcess, frameCombinationWorker);

            var frameCombinationMethodImp1 = new FrameCombinationMethodImplementor(this.RouteUpdater_, frameCombinationWorker, accumulateFramesSetting);

            name = "Camera.Experiment.OnlineProcessing.FrameCombination.Method";
            var frameCombinationMethodSetting = this.CreateGenericCollectionSetting(name, accumulateAverageMethodConstraint, frameCombinationMethodImp1);

            this.settings_.Add(frameCombinationMethodSetting);
            this.Settings_.Add(name, frameCombinationMethodSetting);
        }
        #endregion
        #endregion Acquisition

        #region DataProcess

        /// <summary>
        /// Builds a formulas switch, the formula string setting and a read-only information
        /// setting. The formula implementor gets the route updater, the switch and a
        /// DataProcessWorker added at DataProcessCollection priority. Its constraint implementor
        /// also receives FramesToStore, the cross-section frame size and this manager, so both of
        /// those builders must run first.
        /// </summary>
        private void CreateDataProcessSetting(Collection<Setting> settings)
        {
            var dataProcess = "Camera.Experiment.OnlineProcessing.Formulas.Enabled";
            var onOffOptions = new ReadOnlyCollection<bool>(new List<bool> { true, false });
            var dataProcessImplementor = new GenericCollectionImplementor<bool>(null);
            CollectionSetting<bool> dataProcessCollectionSetting = this.CreateGenericCollectionSetting(dataProcess, onOffOptions, dataProcessImplementor);
            this.Settings_.Add(dataProcess, dataProcessCollectionSetting);
            settings.Add(dataProcessCollectionSetting);

            dataProcess = "Camera.Experiment.OnlineProcessing.Formulas.CustomFormula";
            var dataProcessWorker = new DataProcessWorker();
            this.RouteUpdater_.AddWorker(WorkerPriority.DataProcessCollection, dataProcessWorker);

            var dataProcessFormulaCollectionImplementor = new DataProcessFormulaImplementor(this.RouteUpdater_, dataProcessCollectionSetting, dataProcessWorker);

            var framesToStoreSetting = (RangeSetting<long>)this.Settings_["Camera.Experiment.Acquisition.FramesToStore"];
            var crossSectionFrameIntervalSetting = (RangeSetting<int>)this.Settings_["Camera.Experiment.OnlineProcessing.CrossSection.FrameCrossSectionSize"];

            var dataProcessFormulaCollectionConstraintManagerImplementor1 = new DataProcessConstraintManagerImplementor(dataProcessFormulaCollectionImplementor, framesToStoreSetting, crossSectionFrameIntervalSetting, this);
            var dataProcessFormulaCollectionStringConstraintManager = new ConstraintManager<StringConstraint, string>(dataProcessFormulaCollectionConstraintManagerImplementor1, true);
            var dataProcessFormulaCollectionSetting = new DataProcessCollectionSetting(dataProcess, dataProcessFormulaCollectionImplementor, dataProcessFormulaCollectionStringConstraintManager);
            // Added without a cast, unlike the correction-file constraint implementors, because
            // the collection accepts this implementor type directly.
            this.Validators_.Add(dataProcessFormulaCollectionConstraintManagerImplementor1);
            this.Settings_.Add(dataProcess, dataProcessFormulaCollectionSetting);
            settings.Add(dataProcessFormulaCollectionSetting);

            dataProcess = "Camera.Experiment.OnlineProcessing.Formulas.ProcessingInformation";
            // Built from the same formula implementor as the formula setting, so both read one
            // shared implementor.
            var dataProcessInformationImp = new DataProcessFormulaInformationImplementor(dataProcessFormulaCollectionImplementor);
            var dataProcessInformationSetting = new ReadOnlySetting<DataProcessFormulaInfo>(dataProcess, dataProcessInformationImp);
            this.Settings_.Add(dataProcess, dataProcessInformationSetting);
            settings.Add(dataProcessInformationSetting);
        }

        #endregion

        /// <summary>
        /// Rejects null components and a zero frame stride, then stores the stride. It hands the
        /// components to the file worker and, when present, to the raw file worker, then builds the
        /// metadata layout and asks the route format updater to refresh. The stride is stored
        /// before the FileWorker check, so if BuildSystem has not set FileWorker the call throws
        /// with the new stride already in place.
        /// </summary>
        public MetadataBlockFormat SetMetaDataTrackingComponents(MetaDataTrackingComponents metaDataTrackingComponents)
        {
            if (metaDataTrackingComponents == null)
            {
                throw new ArgumentNullException("DataProcessingSettingManager::SetMetaDataTrackingComponents");
            }

            if (metaDataTrackingComponents.FrameStride == 0)
            {
                throw new ArgumentException("Frame Stride is incorrect");
            }

            this.FrameStride = metaDataTrackingComponents.FrameStride;

            if (this.FileWorker == null || metaDataTrackingComponents == null)
            {
                throw new ArgumentNullException("DataProcessingSettingManager::SetMetaDataTrackingComponents");
            }

            this.FileWorker.SetMetaDataTrackingComponents(metaDataTrackingComponents);

            if (this.RawFileWorker != null)
            {
                this.RawFileWorker.SetMetaDataTrackingComponents(metaDataTrackingComponents);
            }

            // Formats are appended in a fixed group order: time stamps, frame tracking number,
            // gate tracking, modulation phase. Within a group they follow input order, unknown
            // tags are skipped, and a repeated tag is added again. For example, time stamps tagged
            // ExposureStarted and Other, frame tracking enabled, and gate tags Width then Delay
            // give four entries. These are the ExposureStarted time stamp, FrameTrackingNumber,
            // GateTrackingWidth and GateTrackingDelay.
            var metaDataFormatList = new List<MetadataFormat>();

            if (metaDataTrackingComponents.ListOfTimeStamps.Count > 0)
            {
                foreach (var item in metaDataTrackingComponents.ListOfTimeStamps)
                {
                    // Only these two tags become time stamp formats, each carrying the item's
                    // resolution and dateTimeOffset.
                    if (item.Tag == "ExposureStarted" || item.Tag == "ExposureEnded")
                    {
                        metaDataFormatList.Add(new TimeStampMetadataFormat(item.Tag, item.Resolution, item.dateTimeOffset));
                    }
                }
            }

            if (metaDataTrackingComponents.FrameTracking.Enabled)
            {
                metaDataFormatList.Add(MetadataFormat.FrameTrackingNumber);
            }

            if (metaDataTrackingComponents.ListOfGateTracking.Count > 0)
            {
                foreach (var item in metaDataTrackingComponents.ListOfGateTracking)
                {
                    if (item.Tag == "Delay")
                    {
                        metaDataFormatList.Add(MetadataFormat.GateTrackingDelay);
                    }
                    else if (item.Tag == "Width")
                    {
                        metaDataFormatList.Add(MetadataFormat.GateTrackingWidth);
                    }
                }
            }

            if (metaDataTrackingComponents.ListOfModulationTracking.Count > 0)
            {
                foreach (var item in metaDataTrackingComponents.ListOfModulationTracking)
                {
                    if (item.Tag == "Phase")
                    {
                        metaDataFormatList.Add(MetadataFormat.ModulationTrackingPhase);
                    }
                }
            }

            {
                // The layout is stored before TryUpdate runs, so the updater sees the new layout.
                // The same object is returned to the caller.
                MetadataBlockFormat frameDescriptionBlockFormat = new MetadataBlockFormat(metaDataFormatList);
                this.MetadataBlockFormat = frameDescriptionBlockFormat;
                this.routeFormatUpdater_.TryUpdate();
                return frameDescriptionBlockFormat;
            }
        }

        #region File Writer

        /// <summary>
        /// Set by CreateRawFileWriter from the router's raw file worker.
        /// SetMetaDataTrackingComponents treats it as optional, and Dispose detaches from it only
        /// when it is set.
        /// </summary>
        internal ResultantWorker RawFileWorker { get; private set; }

        /// <summary>
        /// Set by CreateFileWriter from the router's result worker. SetMetaDataTrackingComponents
        /// throws when it is null.
        /// </summary>
        internal ResultantWorker FileWorker { get; private set; }

        #endregion

        #region EditSpeXml
        
        /// <summary>
        /// Relays the EditSpeXml events of both file workers, replacing the sender with this
        /// manager and passing the original event args through unchanged.
        /// </summary>
        public event EventHandler<EditSpeXmlEventArgs> EditSpeXml;

        private void OnFileManagerEditSpeXml(object sender, EditSpeXmlEventArgs e)
        {
            var handler = this.EditSpeXml;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion EditSpeXml

        #region FILE MANAGER

        /// <summary>
        /// Creates the save-data and automatic-save switches, then the result output-file setting
        /// and the temporary file-name setting, each with its own constraint implementor registered
        /// as a validator. FileWorker is taken from the argument and subscribed before its
        /// implementors are built; a null worker throws NullReferenceException at the subscription.
        /// The output-file implementor also receives both active-area sizes, which must already
        /// exist as int settings.
        /// </summary>
        private void CreateFileWriter(Collection<Setting> settings, TorleTo.DataStorage.Metadata.Update regsDelegate, ResultantWorker fileWorker)
        {
            //" Create the SaveData dropbox
            var values = new List<bool> { true, false };
            var dataProcessNameString = "Camera.Acquisition.Enable";
            var saveDataDropBox = this.CreateGenericCollectionSetting(dataProcessNameString, new ReadOnlyCollection<bool>(values), new GenericCollectionImplementor<bool>(null));

            this.Settings_.Add(dataProcessNameString, saveDataDropBox);
            settings.Add(saveDataDropBox);

            // Create the automatic save dropbox
            dataProcessNameString = "Camera.Experiment.AutomaticallySaveData";
            var autoSaveFileCollectionSetting = this.CreateGenericCollectionSetting(dataProcessNameString, new ReadOnlyCollection<bool>(values), new GenericCollectionImplementor<bool>(null));

            this.Settings_.Add(dataProcessNameString, autoSaveFileCollectionSetting);
            settings.Add(autoSaveFileCollectionSetting);

            dataProcessNameString = "Camera.Experiment.Acquisition.OutputFiles.Result";
            // - Create the main Output Filename
            var fileNameConstraintImplementor = new FileWorkerConstraintsManagerImplementor(dataProcessNameString);
            this.Validators_.Add(fileNameConstraintImplementor);
            var fileNameStringConstraintManagerSetting = new ConstraintManager<StringConstraint, string>(fileNameConstraintImplementor, true);

            // - Create the saveFileInformation setting
            this.FileWorker = fileWorker;
            this.FileWorker.EditSpeXml += this.OnFileManagerEditSpeXml;
            
            var autoSaveString = new AcquisitionOutputFileInfoImpl(this.RouteUpdater_, this.FileWorker, fileNameStringConstraintManagerSetting, saveDataDropBox, autoSaveFileCollectionSetting, (Setting<int>)this.Settings_["Camera.Sensor.Layout.ActiveArea.Width"], (Setting<int>)this.Settings_["Camera.Sensor.Layout.ActiveArea.Height"]);
            var tempFileSetting = new StringSetting(dataProcessNameString, autoSaveString, fileNameStringConstraintManagerSetting);

            this.Settings_.Add(dataProcessNameString, tempFileSetting);
            settings.Add(tempFileSetting);

            /////////Create the temporary Output Filename
            dataProcessNameString = "Camera.Experiment.FileNameGeneration.TempResultantFileName";

            var tempResultantFileNameConstraintImplementor = new FileWorkerConstraintsManagerImplementor(dataProcessNameString);
            this.Validators_.Add(tempResultantFileNameConstraintImplementor);
            var tempResultantFileNameStringConstraintManagerSetting = new ConstraintManager<StringConstraint, string>(tempResultantFileNameConstraintImplementor, true);

            // The temporary file-name implementor shares the file worker and both switches with
            // the output-file setting above, but receives neither the route updater nor the
            // active-area sizes.
            var tempFileName = new AcquisitionOutputTempFilenameImpl(this.FileWorker, saveDataDropBox, autoSaveFileCollectionSetting);

            var tempFileNameSetting = new StringSetting(dataProcessNameString, tempFileName, tempResultantFileNameStringConstraintManagerSetting);
            this.Settings_.Add(dataProcessNameString, tempFileNameSetting);
            settings.Add(tempFileNameSetting);
        }
        #endregion FILE MANAGER

        #region ZeusRawDataFileManager

        /// <summary>
        /// Mirrors CreateFileWriter for raw data, with its own save switch and its own output and
        /// temporary file-name settings. It reuses the AutomaticallySaveData switch created by
        /// CreateFileWriter, fetched by name, so it must run after that builder.
        /// </summary>
        private void CreateRawFileWriter(Collection<Setting> settings, TorleTo.DataStorage.Metadata.Update regsDelegate, ResultantWorker rawFileWorker)
        {
            //" Create the SaveRawData dropbox
            var values = new List<bool> { true, false };
            var dataProcessNameString = "Camera.Experiment.FileNameGeneration.SaveRawData";
            var saveDataDropBox = this.CreateGenericCollectionSetting(dataProcessNameString, new ReadOnlyCollection<bool>(values), new GenericCollectionImplementor<bool>(null));

            this.Settings_.Add(dataProcessNameString, saveDataDropBox);
            settings.Add(saveDataDropBox);

            var autoSaveFileCollectionSetting = (CollectionSetting<bool>)this.Settings_["Camera.Experiment.AutomaticallySaveData"];
            
            dataProcessNameString = "Camera.Experiment.Acquisition.OutputFiles.ResultRaw";
            // - Create the main Output Filename
            var fileNameConstraintImplementor = new FileWorkerConstraintsManagerImplementor(dataProcessNameString);
            this.Validators_.Add(fileNameConstraintImplementor);
            var fileNameStringConstraintManagerSetting = new ConstraintManager<StringConstraint, string>(fileNameConstraintImplementor, true);

            // - Create the saveFileInformation setting
            this.RawFileWorker = rawFileWorker;
            this.RawFileWorker.EditSpeXml += this.OnFileManagerEditSpeXml;

            var autoSaveString = new AcquisitionOutputFileInfoImpl(this.RouteUpdater_, this.RawFileWorker, fileNameStringConstraintManagerSetting, saveDataDropBox, autoSaveFileCollectionSetting, (Setting<int>)this.Settings_["Camera.Sensor.Layout.ActiveArea.Width"], (Setting<int>)this.Settings_["Camera.Sensor.Layout.ActiveArea.Height"]);
            var tempFileSetting = new StringSetting(dataProcessNameString, autoSaveString, fileNameStringConstraintManagerSetting);

            this.Settings_.Add(dataProcessNameString, tempFileSetting);
            settings.Add(tempFileSetting);

            /////////Create the temporary Raw Data Output Filename
            dataProcessNameString = "Camera.Experiment.FileNameGeneration.TempResultantRawFileName";

            var tempResultantFileNameConstraintImplementor = new FileWorkerConstraintsManagerImplementor(dataProcessNameString);
            this.Validators_.Add(tempResultantFileNameConstraintImplementor);
            var tempResultantFileNameConstraintManagerSetting = new ConstraintManager<StringConstraint, string>(tempResultantFileNameConstraintImplementor, true);

            var tempFileName = new AcquisitionOutputTempFilenameImpl(this.RawFileWorker, saveDataDropBox, autoSaveFileCollectionSetting);

            var tempFileNameSetting = new StringSetting(dataProcessNameString, tempFileName, tempResultantFileNameConstraintManagerSetting);
            this.Settings_.Add(dataProcessNameString, tempFileNameSetting);
            settings.Add(tempFileNameSetting);
        }

        #endregion ZeusRawDataFileManager

        #region Generic Hook

        /// <summary>
        /// The live-data hook worker is stored in GenericHookWorker_, added to the route at
        /// GenericHookProcess priority, and subscribed so its ModifyLiveData events reach this
        /// manager's subscribers. Its name, unlike the other setting names here, has no dotted
        /// prefix.
        /// </summary>
        private void CreateGenericHook(Collection<Setting> settings)
        {
            var values = new List<bool> { true, false };

            var dataProcessNameString = "ExperimentAcquisitionLiveDataEnable";
            this.GenericHookWorker_ = new GenericHookWorker();
            this.RouteUpdater_.AddWorker(WorkerPriority.GenericHookProcess, this.GenericHookWorker_);
            this.GenericHookWorker_.ModifyLiveData += this.GenericHookProcessModifyLiveData;
            var imp1 = new GenericHookImplementator(this.RouteUpdater_, this.GenericHookWorker_);
            var liveDataHook = this.GenericCollectionBuild(dataProcessNameString, new ReadOnlyCollection<bool>(values), imp1);

            this.Settings_.Add(dataProcessNameString, liveDataHook);
            settings.Add(liveDataHook);
        }

        /// <summary>
        /// Raised with this manager as the sender whenever the hook worker raises its own
        /// ModifyLiveData; the event args are passed on unchanged.
        /// </summary>
        public event EventHandler<GenericHookEventArgs> ModifyLiveData;

        private void GenericHookProcessModifyLiveData(object sender, GenericHookEventArgs e)
        {
            var handler = this.ModifyLiveData;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion Generic Hook

        #region User interface methods

        /// <summary>
        /// Set only by the constructor. BuildSystem reads its Route, ResultWorker and
        /// RawFileWorker, and Dispose disposes it.
        /// </summary>
        public DataRouter Router { get; private set; }

        /// <summary>
        /// Starts as the size computed in BuildSystem and is replaced by
        /// SetMetaDataTrackingComponents, which accepts only a nonzero stride.
        /// </summary>
        internal int FrameStride { get; private set; }
        /// <summary>
        /// Empty after BuildSystem until SetMetaDataTrackingComponents builds one from the tracking
        /// components.
        /// </summary>
        internal MetadataBlockFormat MetadataBlockFormat { get; private set; }

        #endregion
    }
}
