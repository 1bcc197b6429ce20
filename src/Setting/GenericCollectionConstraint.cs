/*
 * A collection constraint whose typed validity check runs a list of setting validators and records
 * the error and warning settings reported by each one that fails, for callers to read after the
 * check.
 */
using System.Collections.Generic;

using System.Collections.ObjectModel;

namespace TorleTo.DataProcessing.Setting
{
    public class GenericCollectionConstraint<T> : CollectionConstraint<T>
    {
        internal GenericCollectionConstraint(ConstraintScope scope,
            ConstraintSeverity severity,
            ReadOnlyCollection<T> values,
            ReadOnlyCollection<ISettingValidator> validators)
            : base(scope, severity, values)
        {
            ErrorSettings = new List<Setting>();
            WarningSettings = new List<Setting>();
            Validators = validators;

            Clear();
        }

        internal ReadOnlyCollection<ISettingValidator> Validators;
        
        protected override sealed bool OnIsValidTypedCore(T value)
        {
            bool valid = true;
            Clear();
            // Every validator runs with no early exit, so the lists gather settings from all
            // failures; they are cleared first so that they describe only this value. With no
            // validators the value is valid.
            foreach (ISettingValidator sv in Validators)
            {
                if (!sv.IsValid(value))
                {
                    ErrorSettings.AddRange(sv.ErrorSettings);
                    WarningSettings.AddRange(sv.WarningSettings);
                    valid = false;
                }
            }

            return valid;
        }

        internal List<Setting> ErrorSettings { get; private set; }

        internal List<Setting> WarningSettings { get; private set; }

        private void Clear()
        {
            ErrorSettings.Clear();
            WarningSettings.Clear();
        }
    }
}
