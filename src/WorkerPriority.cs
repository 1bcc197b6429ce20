/*
 * A plain enum rather than flags, giving each worker kind a distinct integer: 20 to 80 in tens,
 * then 100, 110, 120, 121 and 122.
 */
namespace TorleTo.DataProcessing
{
    enum WorkerPriority
    {
        None = 0,
        CosmicRayCorrectionProcess = 20,
        BlemishCorrectionProcess = 30,
        OrientationProcess = 40,
        BackGroundSubtractionProcess = 50,
        FlatFieldProcess = 60,
        IntensityCalibrationProcess = 70,
        SoftwareBinningProcess = 80,
        SynchronousProcess = 100,
        GenericHookProcess = 110,
        DataProcessCollection = 120,
        AccumulateAverageProcess = 121,
        CrossSectionWorker = 122
    }
}
