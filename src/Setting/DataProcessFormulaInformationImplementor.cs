/*
 * Exposes a read-only DataProcessFormulaInfo built from a formula implementor's worker value and
 * its input frame and sensor formats. The constructor subscribes to formula, input-format and
 * relevance events. The first two rebuild the info and raise both value events, while the third is
 * forwarded as this setting's own relevance change. Dispose removes the same three handlers.
 */
using System;
using TorleTo.DataProcessing;

namespace TorleTo.DataProcessing.Setting
{
    using PixelFormat = TorleTo.DataStorage.PixelDataFormat;

    internal class DataProcessFormulaInformationImplementor : IReadOnlyImplementor<DataProcessFormulaInfo>
    {
        private DataProcessFormulaImplementor formulaImplementor_;
        /// <summary>
        /// Null until the first rebuild with a non-null worker value.
        /// </summary>
        private DataProcessFormulaInfo information_;

        public DataProcessFormulaInformationImplementor(
            DataProcessFormulaImplementor formulaImplementor)
        {
            formulaImplementor_ = formulaImplementor;

            formulaImplementor_.TypedValueChangedForDependence += FormulaChanged;
            formulaImplementor_.Worker.InputFormatChanged += InputFormatChanged;
            formulaImplementor_.IsRelevantChanged += FormulaRelevanceChanged;
        }

        private void UpdateInformation()
        {
            // With no worker value, the previous info stays and no events are raised.
            if (formulaImplementor_.Worker.Value == null)
            {
                return;
            }

            information_ = new DataProcessFormulaInfo(
                formulaImplementor_.Worker.Value,
                formulaImplementor_.Worker.InputFormat.FrameFormat,
                formulaImplementor_.Worker.InputFormat.SensorFormat);

            // Each event gets its own args object carrying the new info.
            ValueChanged?.Invoke(this, new PropertyChangedEventArgs<DataProcessFormulaInfo>(information_));
            TypedValueChangedForDependence?.Invoke(this, new PropertyChangedEventArgs<DataProcessFormulaInfo>(information_));
        }

        private void FormulaRelevanceChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            IsRelevantChanged?.Invoke(this, new PropertyChangedEventArgs<bool>(formulaImplementor_.IsRelevant));
        }

        private void InputFormatChanged(object sender, EventArgs e)
        {
            UpdateInformation();
        }

        private void FormulaChanged(object sender, PropertyChangedEventArgs<string> e)
        {
            UpdateInformation();
        }

        public DataProcessFormulaInfo Value
        {
            get
            {
                return information_;
            }
        }

        public event EventHandler<PropertyChangedEventArgs<DataProcessFormulaInfo>> ValueChanged;
        public event EventHandler<PropertyChangedEventArgs<DataProcessFormulaInfo>> TypedValueChangedForDependence;

        public bool IsRelevant
        {
            get
            {
                // Relevance is read through from the formula implementor rather than cached here.
                return formulaImplementor_.IsRelevant;
            }
        }

        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

        #region IBaseSetting implementation
        public ValueAccess Access
        {
            get { return ValueAccess.ReadOnly; }
        }

        public SettingDynamics Dynamics
        {
            get { return SettingDynamics.ValueAccess; }
        }

        public void Dispose()
        {
            // Unsubscribing releases the references that the source events hold to this instance.
            formulaImplementor_.TypedValueChangedForDependence -= FormulaChanged;
            formulaImplementor_.Worker.InputFormatChanged -= InputFormatChanged;
            formulaImplementor_.IsRelevantChanged -= FormulaRelevanceChanged;
        }
        #endregion
    }
}
