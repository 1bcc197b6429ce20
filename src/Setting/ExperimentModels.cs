/*
 * Internal flags, each a power of two, so CameraImaging combined with Velocimetry gives 12.
 */
using System;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    [Flags]
    enum ExperimentModels
    {
        None = 0,
        SpetrometerSpectroscopy = 1,
        ApplicationPreferences = 2,
        CameraImaging = 4,
        Velocimetry = 8,
        Trivista = 16
    }
}
