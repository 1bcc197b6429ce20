/*
 * Supplies fixed capability answers shared by cross-section settings: read-write access,
 * value-only dynamics, no asynchronous or online setting, no cancellation, and never busy.
 */
using System;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary> CrossSectionの基底クラス </summary>
    internal class CrossSectionBase
    {
        #region Implementations
        public ValueAccess Access
        {
            get { return ValueAccess.ReadWrite; }
        }

        public SettingDynamics Dynamics
        {
            get { return SettingDynamics.Value; }
        }

        public bool CanSetValueAsync
        {
            get { return false; }
        }

        public bool CanSetValueOnline
        {
            get { return false; }
        }

        public bool CanCancel
        {
            get { return false; }
        }

        /// <summary>
        /// CanCancel reports false, and calling this always throws NotSupportedException, so no
        /// cancel path should reach it.
        /// </summary>
        public void Cancel()
        {
            throw new NotSupportedException("This property is not for this device.");
        }

        public bool IsBusy
        {
            get { return false; }
        }
        #endregion
    }
}
