using System;
using System.Collections.Generic;

namespace TorleTo.DataProcessing
{
    ///<summary>
    /// Compile item abstract class.</summary>
    internal abstract class CompileItem
    {
        /// <summary>
        /// The id is fixed for the item's life. Subclasses pass a symbol table id, 0 when they have
        /// none, or -1 for keywords.
        /// </summary>
        public CompileItem(int id)
        {
            this.Id = id;
        }

        public int Id { get; private set; }
    }

    ///<summary>
    /// Compiled crop area structure.</summary>
    internal class CompiledCropAreas : CompileItem
    {
        public List<CroppingArea> CroppingAreas { get; private set; }

        public CompiledCropAreas(List<CroppingArea> cropAreas)
            : base(0)
        {
            this.CroppingAreas = cropAreas;
        }
    }

    ///<summary>
    /// Compiled function structure.</summary>
    internal class CompiledFunction : CompileItem
    {
        ///<summary>
        /// Specifier stack for function.</summary>
        public Stack<Specifier> SpecifierStack { get; private set; }
        /// <summary>
        /// Specifies whether the function can be used as an operand in other expressions.
        /// </summary>
        public bool ExcludeAsOperand { get; set; }
        /// <summary>
        /// Not set by the constructor; it stays 0 until a caller assigns it.
        /// </summary>
        public int ProcessID { get; set; }

        /// <summary>
        /// When the passed stack is null or empty, SpecifierStack stays null rather than empty.
        /// </summary>
        public CompiledFunction(string name, int symbolTableId, int expectedParameters, bool excludeAsOperand = false, Stack<Specifier> specifierStack = null)
            : base(symbolTableId)
        {
            this.Name = name;
            this.Parameters = expectedParameters;
            this.ExcludeAsOperand = excludeAsOperand;

            if (specifierStack != null && specifierStack.Count > 0)
            {
                //create a copy of the stack in the same order
                this.SpecifierStack = new Stack<Specifier>();
                // Both loops pop from the caller's stack, leaving it empty afterwards. Pushing
                // twice restores the original order, e.g. top A over B ends as top A over B again.
                Stack<Specifier> reverseStack = new Stack<Specifier>();

                // place stack in opposite order
                while (specifierStack.Count > 0)
                    reverseStack.Push(specifierStack.Pop());

                // store properly ordered stack
                while (reverseStack.Count > 0)
                    this.SpecifierStack.Push(reverseStack.Pop());
            }
        }

        public string Name { get; private set; }

        public int Parameters { get; private set; }
    }

    ///<summary>
    /// Compiled constant structure.</summary>
    internal class CompiledConstant : CompileItem
    {
        // Constant value data source.
        private ConstantValueDataSource constantValueSource_;

        /// <summary>
        /// Initializes a new instance of the <see cref="CompiledConstant"/> class.
        /// </summary>
        /// <param name="value">Value of constant.</param>
        /// <param name="symbolTableId">Symbol table ID.</param>
        public CompiledConstant(Double value, int symbolTableId)
            : base(symbolTableId)
        {
            // init constant data source with value
            constantValueSource_ = ConstantValueDataSource.Create(value);

            // Kept beside the data source so callers can read the number without going through it.
            this.Value = value;
        }

        /// <summary>
        /// Gets the constant value data source.
        /// </summary>
        /// <value>The constant value data source.</value>
        public ConstantValueDataSource Source
        {
            get { return constantValueSource_; }
        }

        public Double Value { get; private set; }
    }

    ///<summary>
    /// Compiled data file structure.</summary>
    internal class CompiledDataFile : CompileItem
    {
        internal int? Frame { get; private set; }

        internal int? HistoricOffset { get; private set; }

        internal bool? IsWindowed { get; private set; }

        /// <summary>
        /// A null frame is allowed, while the offset and window flag default to 0 and false instead
        /// of null.
        /// </summary>
        public CompiledDataFile(string path, int? frame = null, int? historicOffset = 0, bool? isWindowed = false)
            : base(0)
        {
            this.Path = path;

            this.Frame = frame;
            this.HistoricOffset = historicOffset;
            this.IsWindowed = isWindowed;
        }

        /// <summary>
        /// Gets the data file data source.
        /// </summary>
        /// <value>A new data file data source.</value>
        public DataFileDataSource Source
        {
            // A new DataFileDataSource is made on every read, so two reads never return the same
            // instance.
            get
            {
                return new DataFileDataSource(this.Path);
            }
        }

        public string Path { get; private set; }
    }

    ///<summary>
    /// Compiled history item structure.</summary>
    internal class CompiledHistoryItem : CompileItem
    {
        internal int? AbsoluteFrame { get; private set; }

        internal int? RelativeFrame { get; private set; }

        internal bool? Windowed { get; private set; }

        /// <summary>
        /// Any of the three values may be null; they are stored as given.
        /// </summary>
        public CompiledHistoryItem(int? frameNumber, int? historicFrameOffset, bool? isHistoryWindowed)
            : base(0)
        {
            this.AbsoluteFrame = frameNumber;
            this.RelativeFrame = historicFrameOffset;
            this.Windowed = isHistoryWindowed;
        }

        /// <summary>
        /// Gets the frame history data source.
        /// </summary>
        /// <value>Always <c>null</c>.</value>
        public FrameHistoryDataProcess Source
        {
            // This getter always returns null, whatever the stored frames.
            get { return null; }
        }
    }

    ///<summary>
    /// Compiled historical process item structure.</summary>
    internal class CompiledHistoricalProcessItem : CompileItem
    {
        /// <summary>
        /// Built once in the constructor, so every read of Source returns the same instance.
        /// </summary>
        HistoricDataProcessDataSource processSource_;

        internal int ProcessesBack { get; private set; }

        public CompiledHistoricalProcessItem(int processesBack)
            : base(0)
        {
            this.ProcessesBack = processesBack;
            processSource_ = new HistoricDataProcessDataSource(processesBack);
        }

        /// <summary>
        /// Gets the historical process data source.
        /// </summary>
        /// <value>The historical process data source.</value>
        public HistoricDataProcessDataSource Source
        {
            get { return processSource_; }
        }
    }

    ///<summary>
    /// Compiled variable structure.</summary>
    internal class CompiledVariable : CompileItem
    {
        /// <summary>
        /// Gets a value indicating whether the variable has value.
        /// </summary>
        /// <value><c>true</c> if the variable has value; otherwise, <c>false</c>.</value>
        public bool HasValue
        {
            // Only Value counts here; a variable holding only SValue reports false.
            get
            {
                if (this.Value.HasValue)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// The specifier stack is not set by the constructor and stays null until assigned.
        /// </summary>
        public CompiledVariable(string name, int symbolTableId, Double? value, string svalue = null)
            : base(symbolTableId)
        {
            this.Name = name;
            this.Value = value;
            this.SValue = svalue;
        }

        public string Name { get; private set; }

        public Double? Value { get; private set; }

        public string SValue { get; set; }

        // Stores variable start stacks
        public Stack<Specifier> SpecifierStack { get; set; }
    }

    ///<summary>
    /// Compiled keyword structure.</summary>
    internal class CompiledKeyword : CompileItem
    {
        /// <summary>
        /// Keywords have no symbol table entry and always use id -1.
        /// </summary>
        public CompiledKeyword(string name)
            : base(-1)
        {
            Name = name;
        }
        public string Name { get; private set; }
    }
}
