/*
 * Internal contract for a file validator: InitializeValues takes a string-keyed settings
 * dictionary and an input format, and Validate returns a ValidationResult.
 */
using System.Collections.Generic;
using TorleTo.SensingDevices;
using TorleTo.SupportServices.Validation;
using MediaCy.IQL.Engine;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
    internal interface IFileValidatorImplementor
    {
        void InitializeValues(Dictionary<string, Setting> DPSettings, RouteDataFormat inputFormat);
        ValidationResult Validate();
    }
}
