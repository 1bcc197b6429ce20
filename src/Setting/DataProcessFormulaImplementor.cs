/*
 * Keeps the text of a data processing formula and links it to a worker and a boolean enable
 * setting. Assigning new text compiles it with FormulaParser, hands the compiled formula to the
 * worker and raises both value events. The enable setting's events drive the rest. A dependence
 * change adds or removes the worker in the route through RouteUpdater, then recomputes relevance,
 * which is true only while the enable setting is both relevant and true. Dispose unhooks these
 * handlers.
 */
using System;

using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    internal class DataProcessFormulaImplementor : IStringImplementor
    {
        #region Fields

        // This value should persist even dependency changes.
        // If dependency changes, it changes the time ro refer
        // this field. 
        private CollectionSetting<bool> formulaEnable_;

        /// <summary>
        /// Stays false until the enable setting raises one of its events; the constructor does not
        /// compute it.
        /// </summary>
        private bool relevance_;

        private FormulaParser parser_;
        private string value_;

        #endregion

        #region Events

        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;
        public event EventHandler<PropertyChangedEventArgs<string>> TypedValueChanged;
        public event EventHandler<PropertyChangedEventArgs<string>> TypedValueChangedForDependence;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Raises IsRelevantChanged only when the computed value differs from the stored one. The
        /// new value is stored before the event is raised, so handlers reading IsRelevant see it.
        /// </summary>
        private void UpdateRelevance()
        {
            bool newRelevancy = IsRelevant;
            if (formulaEnable_.IsRelevant && formulaEnable_.Value)
            {
                newRelevancy = true;
            }
            else
            {
                newRelevancy = false;
            }

            if (newRelevancy != this.IsRelevant)
            {
                this.relevance_ = newRelevancy;

                var handler = this.IsRelevantChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs<bool>(IsRelevant));
                }
            }
        }

        private void formulaEnable__IsRelevantChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            UpdateRelevance();
        }

        /// <summary>
        /// The route is changed before relevance is recomputed. When e.Value is false and the
        /// worker is not in the route, RouteUpdater.UpdateRoute throws, and relevance is then left
        /// as it was.
        /// </summary>
        private void formulaEnable__TypedValueChangedForDependence(object sender, PropertyChangedEventArgs<bool> e)
        {
            RouteUpdater.UpdateRoute(Worker, e.Value);
            UpdateRelevance();
        }



        #endregion


        #region Properties

        // Value for Setting I/F

        
        public string Value
        {
            get
            {
                return value_;
            }
            set
            {
                // An unchanged value, including null while nothing has been set yet, returns
                // before compiling and raises no events.
                if (value_ == value)
                {
                    return;
                }

                // The string is compiled before it is stored, so if compiling throws, value_
                // keeps the old text that matches the worker's formula.
                var formula = parser_.CompileToFormula(value);
                this.value_ = value;
                OnValueChanged(formula);
            }
        }

        public bool IsRelevant
        {
            get { return relevance_; }
        }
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
        public bool SetValueAsync
        {
            set { throw new NotSupportedException("This property is not for this device."); }
        }
        public bool CanCancel
        {
            get { return false; }
        }
        public void Cancel()
        {
            throw new NotSupportedException("This property is not for this device.");
        }
        public bool IsBusy
        {
            get { return false; }
        }

        /// <summary>
        /// Subscribes to the enable setting here, so each instance must be disposed to stop it
        /// reacting to that setting.
        /// </summary>
        public DataProcessFormulaImplementor(RouteUpdater routeUpdater, CollectionSetting<bool> formulaEnable, DataProcessWorker worker)
        {
            RouteUpdater = routeUpdater;
            Worker = worker;
            parser_ = new FormulaParser();
            formulaEnable_ = formulaEnable;
            formulaEnable_.IsRelevantChanged += formulaEnable__IsRelevantChanged;
            formulaEnable_.TypedValueChangedForDependence += formulaEnable__TypedValueChangedForDependence;
        }

        public void Dispose()
        {
            formulaEnable_.IsRelevantChanged -= formulaEnable__IsRelevantChanged;
            formulaEnable_.TypedValueChangedForDependence -= formulaEnable__TypedValueChangedForDependence;
        }

        #endregion

        // source TorleTo Data Processing worker info.
        public DataProcessWorker Worker { get; private set; }

        internal RouteUpdater RouteUpdater { get; private set; }

        /// <summary>
        /// The worker gets the compiled formula before any listener is told, and both events carry
        /// the stored text rather than the formula.
        /// </summary>
        private void OnValueChanged(DataProcessFormula formula)
        {
            Worker.Value = formula;

            var handler = this.TypedValueChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs<string>(value_));
            }

            handler = this.TypedValueChangedForDependence;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs<string>(value_));
            }
        }
    }
}
