using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// The steps of a compiled formula, in the order they run; the last step's result is the
    /// formula's output.
    /// </summary>
    public sealed class DataProcessFormula : IReadOnlyList<DataProcess>
    {
        private static readonly DataProcessFormula empty_ = new DataProcessFormula(Enumerable.Empty<DataProcess>());
        private readonly ReadOnlyCollection<DataProcess> processes_;

        public DataProcessFormula(IEnumerable<DataProcess> processes)
        {
            processes_ = new ReadOnlyCollection<DataProcess>(processes.ToList());
            FrameFlow = Trace(processes_, null, null).Last().FrameFlow;
        }

        public static DataProcessFormula Empty
        {
            get { return empty_; }
        }

        public int Count
        {
            get { return processes_.Count; }
        }

        public DataProcess this[int index]
        {
            get { return processes_[index]; }
        }

        /// <summary>
        /// How the formula's output frames follow from its input frames.
        /// </summary>
        public FrameFlow FrameFlow { get; private set; }

        /// <summary>
        /// The output frame and sensor format for the given input formats.
        /// </summary>
        public Tuple<FrameDataFormat, SensorDataFormat> GetOutputInfo(FrameDataFormat inputFrameFormat, SensorDataFormat inputSensorFormat)
        {
            var output = Trace(processes_, inputFrameFormat, inputSensorFormat).Last();
            return Tuple.Create(output.FrameFormat, output.SensorFormat);
        }

        public IEnumerator<DataProcess> GetEnumerator()
        {
            return processes_.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Walks the steps the way DataProcessWorker connects their workers. Entry 0 is the
        /// formula's input and entry k + 1 the result of step k. Without an input frame format
        /// only the flows are worked out. Before a step's formats are worked out, accept (when
        /// given) sees the step's index and its operands' results; a step it refuses, or one
        /// whose operands are unknown, gives an unknown format.
        /// </summary>
        internal static List<StepResult> Trace(IList<DataProcess> processes, FrameDataFormat inputFrameFormat, SensorDataFormat inputSensorFormat,
                                               Func<int, StepResult, StepResult, bool> accept = null)
        {
            var results = new List<StepResult> { new StepResult(inputFrameFormat, inputSensorFormat, FrameFlow.Normal) };
            for (int k = 0; k < processes.Count; k++)
            {
                var process = processes[k];
                var binary = process as BinaryDataProcess;
                var primary = SourceResult(process.PrimaryInputSource, results);
                var secondary = binary != null ? SourceResult(binary.SecondaryInputSource, results) : null;

                var flow = primary.FrameFlow;
                if (binary != null)
                {
                    flow = flow.TryJoin(secondary != null ? secondary.FrameFlow : FrameFlow.Normal);
                }
                flow = flow != null ? flow.Combine(process.FrameFlow) : FrameFlow.Normal;

                FrameDataFormat frameFormat = null;
                SensorDataFormat sensorFormat = null;
                bool known = primary.FrameFormat != null && (secondary == null || secondary.FrameFormat != null);
                if (known && (accept == null || accept(k, primary, secondary)))
                {
                    var output = binary != null ? binary.GetOutputFormats(primary, secondary) : null;
                    frameFormat = output != null ? output.FrameFormat
                        : process.GetOutputFrameFormat(primary.FrameFormat, inputFrameFormat, inputSensorFormat);
                    sensorFormat = output != null ? output.SensorFormat
                        : process.GetOutputSensorFormat(primary.SensorFormat, inputFrameFormat, inputSensorFormat);
                }
                results.Add(new StepResult(frameFormat, sensorFormat, flow));
            }
            return results;
        }

        /// <summary>
        /// The result an operand reads, from the results so far (see Trace): an earlier step's,
        /// the formula input's for an offset reaching before the first step, or a data file's
        /// (the formula input's formats if the file cannot be read). Null for a constant.
        /// </summary>
        internal static StepResult SourceResult(DataProcessSource source, IList<StepResult> results)
        {
            var historic = source as HistoricDataProcessDataSource;
            if (historic != null)
            {
                return results[Math.Max(0, results.Count + historic.HistoricProcessOffset)];
            }
            var file = source as DataFileDataSource;
            if (file == null)
            {
                return null;
            }
            DataFileInfo info;
            if (results[0].FrameFormat != null && DataFileInfo.TryGet(file.DataFileFullPath, out info) == DataFileInfoError.None)
            {
                return new StepResult(info.FrameFormat, info.SensorFormat, FrameFlow.Normal);
            }
            return new StepResult(results[0].FrameFormat, results[0].SensorFormat, FrameFlow.Normal);
        }
    }
}
