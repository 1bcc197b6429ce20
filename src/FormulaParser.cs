/*
 * Compiles formula text into an ordered list of DataProcess objects. CompileToFormula lower-cases
 * the text outside quoted paths and runs Compiler, which yields a symbol table and token arrays.
 * Each array is walked from its end; GenerateItem and the Handle* helpers turn tokens and pending
 * specifiers into a stack of CompileItems. GenerateProcesses then evaluates that stack in postfix
 * order. For each function, CheckOperands validates the operands, and AddProcess either folds
 * constant arithmetic or emits processes that point to earlier results by relative history
 * offsets. Every CompileToFormula call resets all per-formula state, and problems collect in
 * formulaProblems_.
 */
namespace TorleTo.DataProcessing {
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using TorleTo.DataStorage;
    using TorleTo.SensingDevices;
    using TorleTo.SupportServices.Validation;

    /// <summary>
    /// Each instance keeps the state of one compilation at a time in its fields, so concurrent
    /// calls on the same instance would share and overwrite that state.
    /// </summary>
    internal class FormulaParser {        
        #region Fields

        /// <summary>
        /// Built once in the static constructor and shared by all instances. ValidatePath uses it
        /// only for paths given to correctblemishes; every other function uses
        /// PathValidator.DefaultDataFile.
        /// </summary>
        private static PathValidator blemishValidator_;
        /// <summary>
        /// Case-insensitive match for a line whose first non-blank text is output, then optional
        /// spaces and an equals sign. For example '  Output = a' matches but 'x = output' does not.
        /// CountOutputs counts such lines.
        /// </summary>
        private static readonly Regex outputRegEx_;
        /// <summary>
        /// Created by the instance constructor and reused for every compilation. After Compile,
        /// CompileErrors is read from it to learn the failure code and line.
        /// </summary>
        private Compiler compiler_;
        /// <summary>
        /// Filled by Compile. The number stored next to each tag token in a line's array is an
        /// index into this table, which supplies names, values and ValAsgnd flags. CompileToFormula
        /// writes processID into an entry when that variable is assigned the result of a line.
        /// </summary>
        private SymTab[] symbolicTable_;
        /// <summary>
        /// Number of processes emitted so far across the whole formula, which is also the index the
        /// next process will get. Every relative history offset is measured against it.
        /// </summary>
        private int currentProcessId_;
        /// <summary>
        /// Source line reported in error details. It starts at 1 and advances once per token array
        /// and once per skipped empty source line.
        /// </summary>
        private int currentLineNumber_;
        /// <summary>
        /// Float value near Euler's number, used as the logarithm base for log. It serves both when
        /// a constant is folded and as the base passed to the Log process.
        /// </summary>
        private float e_ = 2.7182817f;
        /// <summary>
        /// Every problem found during compilation. Many steps stop producing items or processes
        /// once it is non-empty, and CompileToFormula returns null if anything is in it at the end.
        /// </summary>
        private List<StringFormulaSyntaxErrorDetails> formulaProblems_ = new List<StringFormulaSyntaxErrorDetails>();
        /// <summary>
        /// Names bound to the input keyword: the variable of a plain 'name = input' line, or the
        /// literal name input for any other use. GetSourceFromCompiledVariable turns these names
        /// into an offset one step before process 0.
        /// </summary>
        private List<string> assignedInputs_ = new List<string>();
        /// <summary>
        /// Process index to source line, filled in the same order processes are appended to
        /// processes_, with indexes starting at 0 in CompileToFormula.
        /// </summary>
        private Dictionary<int, int> processDictionary_ = new Dictionary<int, int>();
        /// <summary>
        /// Variable name to the CompiledVariable created when a quoted path is assigned to that
        /// name. Later uses of the name become data files or file sources carrying that path.
        /// </summary>
        private Dictionary<string, CompiledVariable> files_ = new Dictionary<string, CompiledVariable>();
        /// <summary>
        /// Specifiers pushed by the crop, ROI and frame handlers while a line is walked backward.
        /// AttachSpecifiers drains them onto the next operand built, and operator functions are
        /// constructed with this stack.
        /// </summary>
        private Stack<Specifier> specifierStack_ = new Stack<Specifier>();
        /// <summary>
        /// Processes from all completed lines, in emission order. It becomes the DataProcessFormula
        /// and is merged with the current line's processes whenever a binary process is built.
        /// </summary>
        private List<DataProcess> processes_ = new List<DataProcess>();

        #endregion

        /// <summary>
        /// Runs once before first use, so both static fields are ready for every instance.
        /// </summary>
        static FormulaParser() {
            blemishValidator_ = new PathValidator(default(PathValidationRules), "csv", true);
            outputRegEx_ = new Regex(@"^\s*output\s*=", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Each parser owns its own Compiler, so separate instances don't share compiler state.
        /// </summary>
        public FormulaParser() {
			compiler_ = new Compiler();
        }

        #region Properties

        /// <summary>
        /// Gets the compile errors, if any exist.
        /// </summary>
        public StringFormulaSyntaxFailure FormulaValidationResult {
            // Builds a new failure object over the current problem list on every read. Null means
            // the last compilation recorded no problems.
            get {
                if (formulaProblems_.Count > 0) return new StringFormulaSyntaxFailure(formulaProblems_);
                return null;
            }
        }

        /// <summary>
        /// gets the map of one-based process indexes to one-based formula lines
        /// </summary>
        public Dictionary<int, int> ProcessLineNumbers { get { return processDictionary_; } }
        #endregion

        #region Internal parsing

        /// <summary>
        /// joins the processes of the previous lines with the processes of the current line
        /// </summary>
        private List<DataProcess> Merge(List<DataProcess> complete, List<DataProcess> thisLine) {
            // Returns a fresh list with earlier-line processes first and the current line's after
            // them, leaving both inputs unchanged. For example, [p0,p1] and [p2] give [p0,p1,p2].
            List<DataProcess> merged = new List<DataProcess>();
            merged.AddRange(complete);
            merged.AddRange(thisLine);
            return merged;
        }

        /// <summary>
        /// counts the output statements in the string
        /// </summary>
        /// <param name="formulaString">the string to check</param>
        /// <returns>the number of output statement in the string</returns>
        private int CountOutputs(string formulaString) {
            // The counter holds the number of matching lines, not a position. Splitting on both
            // newline forms handles mixed line endings. For example 'output = a\nOutput=b' gives
            // 2, which CompileToFormula rejects.
            int lineNumber = 0;
            foreach (string line in formulaString.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.None).Reverse()) {
                if (outputRegEx_.Match(line).Success) lineNumber++;
            }
            return lineNumber;
        }

        /// <summary>
        /// Picks the validator by function name, then reduces the outcome to a single PathError
        /// detail for the given line and function. It returns null only when the validator itself
        /// returns null, and the individual PathError entries are not passed on.
        /// </summary>
        public StringFormulaSyntaxErrorDetails ValidatePath(string path, string functionName, int lineNumber) {
            IEnumerable<PathError> errors;
            if (functionName == "correctblemishes") {
                errors = blemishValidator_.ValidateFullPath(path);
            } else {
                errors = PathValidator.DefaultDataFile.ValidateFullPath(path);
            }
            if (errors == null) {
                return null;
            } else {
                return new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.PathError, lineNumber, functionName, null);
            }
        }

        /// <summary>
        /// Compiles an IQL formula string into a data process formula.
        /// </summary>
        /// <param name="formulaString">the IQL formula to be parsed</param>
        /// <returns>an instance of DataProcessFormula</returns>
        public DataProcessFormula CompileToFormula(string formulaString) {
            // One flag per source line, true only for a line that is exactly empty; a line of
            // spaces is not empty. The main loop consumes these flags to keep currentLineNumber_
            // aligned with the token arrays.
            List<bool> emptyLines = new List<bool>(from line in formulaString.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.None)
                                                   select line == string.Empty);

            // Clearing all per-formula state lets one instance compile several formulas in turn;
            // nothing from a previous call survives.
            formulaProblems_.Clear();
            assignedInputs_.Clear();
            processDictionary_.Clear();
            if (specifierStack_ != null) specifierStack_.Clear();
            files_.Clear();
            processes_.Clear();

            // The compiler is given lower-cased text, except between double quotes on a line, so
            // a file path keeps its case. Every function name and keyword compared in this class
            // is lower case.
            string lowerFormulaString = Regex.Replace(formulaString, "\"[^\"\r\n]*\"|[^\"]+",
                                                      m => m.Value[0] == '"' ? m.Value : m.Value.ToLower());
            int tokenSp;
            List<TOKENS[]> linesOut;
            try {
                // The literal arguments are passed through unchanged. On success Compile supplies
                // the symbol table and the list of token arrays that the loop below pairs with
                // non-empty source lines.
                compiler_.Compile(lowerFormulaString,
                                  out tokenSp,
                                  out symbolicTable_,
                                  0,
                                  true,
                                  7,
                                  out linesOut);
            } catch (Exception) {
                // Any exception from Compile ends compilation with exactly one problem. That
                // problem is the compiler's recorded code and line when it has one, otherwise an
                // unknown error at line -1.
                CompilerError compilerError = compiler_.CompileErrors();
                if (compilerError.Code != default(CMPLR_ERROR)) {
                    formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(ConvertEnum(compilerError.Code),
                                                                             compilerError.LineNumber));
                } else {
                    formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(ConvertEnum(CMPLR_ERROR.CMPLR_ERR_UNKNOWN),
                                                                             -1));
                }
                return null;
            }

            // Counted on the original text; the case of output does not matter because the regex
            // ignores case.
            int linesOutput = CountOutputs(formulaString);
            // Continues only when the compiler reported no error and exactly one output line
            // exists. Otherwise every applicable problem is recorded together and null is returned
            // with no processes built.
            if (compiler_.CompileErrors().Code != default(CMPLR_ERROR) || linesOutput != 0x01) {
                CompilerError compilerError = compiler_.CompileErrors();
                // A missing-input error is reported at line -1 instead of the line the compiler
                // gave.
                if (compilerError.Code == CMPLR_ERROR.CMPLR_ERR_NO_KW_INPUT) compilerError = new CompilerError(compilerError.Code, -1, 0);
                if (compilerError.Code != default(CMPLR_ERROR)) formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(ConvertEnum(compilerError.Code), compilerError.LineNumber));
                if (linesOutput == 0) {
                    formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.MissingOutputAssignment,
                                                                               -1));
                } else if (linesOutput > 1) {
                    formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidMultipleOutputAssignment,
                                                                               -1));
                }
                return null;
            }

            //the current process ID is 1 less than the process index to allow for easier indexing later (process ID 0 will be index 1)
            currentProcessId_ = 0;

            //Line number is used to make error messages more sane for the user, the first processing line is line number 2 after the "rem" line
            currentLineNumber_ = 1;

            //We need to keep track of the process numbers to line numbers, so that later modules can understand which line of the formula it was processed from.
            int processIndex = 0; //process index is used internally to make sure we dont have a dictionary conflict between the process indexes and formula line numbers

            // Each iteration first skips flagged empty lines so the line number matches the token
            // array. Once any problem exists, later arrays are still stepped through for line
            // counting but produce no items or processes.
            foreach (TOKENS[] codes in linesOut) {
				while(emptyLines[0]){
					currentLineNumber_++;
					emptyLines.RemoveAt(0);
				}
                if (codes != null && formulaProblems_.Count == 0) {
                    //Get the operands, operations, and tokens that created this line's processes
                    //An operand can be a constant, a variable, a data source, or a data process result from another line
                    Stack<CompileItem> processStack = new Stack<CompileItem>();
                    // The array is walked from its last element. GenerateItem returns the lowest
                    // position it consumed, and the loop's decrement then lands on the next tag.
                    // Items are pushed last-token-first, so popping processStack gives them front
                    // to back for postfix evaluation.
                    for (int index = codes.Length - 1; index >= 0; index--) {
                        index = GenerateItem(processStack, codes[index], index, codes);
                    }

                    // BuildProcesses advances currentProcessId_ by the number of processes it
                    // emits, which the assignment bookkeeping below depends on.
                    List<DataProcess> processes = BuildProcesses(processStack);
                    foreach (DataProcess process in processes) {
                        //update process/line number dictionary
                        processDictionary_.Add(processIndex, currentLineNumber_);
                        processIndex++;
                    }

                    processes_.AddRange(processes);
                    //If we got a new variable assigned by a process, that processes last process (for now) should be set to assign to the variable
                    //ie. foo = bar scalar 0.5   We should make sure somewhere the last DP's target is "foo" and not just an unnamed display
                    //foo = bar scalar 0.5    "foo" will then be an IQL repository variable pointing at (for now) an Image dataset
                    if (codes.Length >= 4) {
                        // Layout tested: codes[0] holds the target's symbol index, codes[1] the
                        // variable tag and codes[2] the equals sign. The target's processID
                        // becomes the process count after this line, e.g. 3 after processes 0..2.
                        // GetSourceFromCompiledVariable later resolves that to process 2.
                        if (codes[2] == TOKENS.TKN_EQUAL &&
                            codes[1] == TOKENS.TKN_VARIABLE &&
                            codes[3] != TOKENS.TKN_INPUT &&
                            codes[0] != TOKENS.TKN_OUTPUT) {
                            symbolicTable_[(int)codes[0]].processID = currentProcessId_;
                        }

                        // An input assignment gets a processID only when its specifiers produced
                        // processes on this line. A plain 'name = input' keeps none and is
                        // resolved through assignedInputs_ instead.
                        if (codes[2] == TOKENS.TKN_EQUAL &&
                            codes[1] == TOKENS.TKN_VARIABLE &&
                            codes[3] == TOKENS.TKN_INPUT &&
                            codes[0] != TOKENS.TKN_OUTPUT &&
                            processes.Count > 0) {
                            symbolicTable_[(int)codes[0]].processID = currentProcessId_;
                        }
                    }
                }
                // Advanced for every token array, including skipped ones, so later error lines
                // stay aligned with the source.
                currentLineNumber_++;
                emptyLines.RemoveAt(0);
            }

            // Problems found while building processes, such as path or operand errors, discard the
            // whole formula, not only the failing line.
            if (formulaProblems_.Count > 0) return null;
            return new DataProcessFormula(processes_);
        }

        /// <summary>
        /// Collects into a new list the processes that one line's item stack produces. The stack is
        /// emptied, or left partly consumed when an operation fails its checks.
        /// </summary>
        public List<DataProcess> BuildProcesses(Stack<CompileItem> originalStack) {
            var processes = new List<DataProcess>();
            GenerateProcesses(originalStack, processes);
            return processes;
        }

        /// <summary>
        /// Evaluates the item stack in postfix order. Operands collect on itemStack, and each
        /// CompiledFunction pops its Parameters operands, so operands[0] is the one pushed last.
        /// function.ProcessID is set to currentProcessId_ before AddProcess so offsets can be
        /// measured from it. currentProcessId_ then grows by the processes added: 0 for a folded
        /// constant, 2 when divide or subtract is split, otherwise 1.
        /// </summary>
        public void GenerateProcesses(Stack<CompileItem> processStack, List<DataProcess> processes){
            var itemStack = new Stack<CompileItem>();
                while (processStack.Count > 0) {
                    CompileItem item = processStack.Pop();
                    // Every non-function item is an operand and waits on itemStack; an item of any
                    // other type is dropped.
                    if (item is CompiledConstant) {
                        itemStack.Push(item);
                    } else if (item is CompiledVariable) {
                        itemStack.Push(item);
                    } else if (item is CompiledDataFile) {
                        itemStack.Push(item);
                    } else if (item is CompiledHistoryItem) {
                        itemStack.Push(item);
                    } else if (item is CompiledKeyword) {
                        itemStack.Push(item);
                    } else if (item is CompiledCropAreas) {
                        itemStack.Push(item);
                    } else if (item is CompiledHistoricalProcessItem) {
                        itemStack.Push(item);
                    } else if (item is CompiledFunction) {
                        CompiledFunction function = (CompiledFunction)item;
                        int parameters = function.Parameters;
                        // Too few operands records InvalidParameterCount and moves on to the next
                        // item without popping anything.
                        if (itemStack.Count >= parameters) /* make sure we have enough operands for this operation */ {
                            List<CompileItem> operands = new List<CompileItem>();

                            for (int i = 0; i < parameters; i++) {
                                CompileItem operand = itemStack.Pop();
                                // Exclude any previous operation used temporarily for arithmetic
                                while (operand is CompiledFunction && ((CompiledFunction)operand).ExcludeAsOperand) {
                                    operand = itemStack.Pop();
                                }
                                operands.Add(operand);
                            }

                            // this loop explicitly used to set the process id's in order to account for inputs
                            // as ordering is done differently in the dp stack vs. the IQL representation
                            // setting them in this order allows us to later us the same 'set output to previous item'
                            // logic for compiled output assignments from the middle of an IQL stack
                            function.ProcessID = currentProcessId_;

                            int processCountBefore = processes.Count;
                            // A null result stops work on the rest of this line's stack. Whether
                            // the formula then fails depends on whether CheckOperands recorded a
                            // problem.
                            CompileItem added = AddProcess(operands, processes, parameters, function);
                            if (added == null) {
                                return; //no additional processes can be found after we get an error
                            }

                            // The test is on the function being evaluated, not on the returned
                            // item. Operator functions from GenerateItem carry a specifier stack;
                            // their pending specifiers become new items on processStack, and their
                            // result is not pushed. Named calls from HandleFunctionParameters
                            // carry none, so their result, a process function or a folded
                            // constant, goes onto itemStack for later functions.
                            if (function.SpecifierStack != null) {
                                while (function.SpecifierStack.Count > 0) {
                                    Specifier specifier = function.SpecifierStack.Pop();
                                    specifier.CreateProcessItems(processStack);
                                }
                            } else {
                                itemStack.Push(added);
                            }
                            int processCountAfter = processes.Count;
                            //the input will not generate a process, making the above logic off by one if we dont account for it.
                            currentProcessId_ += (processCountAfter - processCountBefore);
                        } else {
                            // Reported against the current line. The function is dropped and
                            // evaluation continues with the next item.
                            formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterCount,
                                                                                     currentLineNumber_, function.Name));
                        }
                    }
                }
            }

        #endregion

        #region Convert from IQL Types To Process Types

        /// <summary>
        /// The symbol table is searched first by name, and only an entry with a processID counts. A
        /// variable holding a value becomes a constant, or a file when it resolves to a path.
        /// Otherwise it becomes an offset to the last process of the line that assigned it. With no
        /// such entry, the fallbacks in order are input names, numeric values, paths, and finally
        /// null.
        /// </summary>
        private DataProcessSource GetSourceFromCompiledVariable(CompiledVariable cv) {
            foreach (SymTab userVar in symbolicTable_) {
                if (cv.Name == userVar.Name) {
                    if (userVar.processID != null) {
                        if (cv.HasValue) {
                            if (cv.Value != null) {
                                return new CompiledConstant((double)cv.Value, cv.Id).Source;
                            } else if (IsFileSource(cv)) {
                                return new CompiledDataFile(cv.SValue).Source;
                            }
                        }
                        // Example: processID 3 while building process 5 gives 3 - 6 = -3, and 5 -
                        // 3 reaches process 2, the last one emitted before the variable was
                        // assigned.
                        int relativeHistoryLocation = (int)userVar.processID - (currentProcessId_ + 1);
                        return new CompiledHistoricalProcessItem(relativeHistoryLocation).Source;
                    }
                }
            }
            // For example, building process 2 gives -3, which from index 2 reaches one step before
            // process 0.
            if (assignedInputs_.Contains(cv.Name)) {
                return new CompiledHistoricalProcessItem(-(currentProcessId_ + 1)).Source;
            } else if (cv.HasValue) {
                return new CompiledConstant((double)cv.Value, cv.Id).Source;
            } else if (!string.IsNullOrEmpty(cv.SValue)) {
                return new CompiledDataFile(cv.SValue).Source;
            }
            return null;
        }

        /// <summary>
        /// Both ProcessIDs are absolute process indexes, so their difference is a backward offset.
        /// An operand computed at process 3, used while building process 5, gives -2.
        /// </summary>
        private DataProcessSource GetSourceFromCompiledFunction(CompileItem operand, CompiledFunction function) {
            CompiledFunction parsedFunction = (CompiledFunction)operand;
            int relativeHistoryLocation = parsedFunction.ProcessID - function.ProcessID;
            return new CompiledHistoricalProcessItem(relativeHistoryLocation).Source;
        }

        /// <summary>
        /// Keywords, crop areas and CompiledHistoryItem operands have no source form and give null.
        /// </summary>
        private DataProcessSource OperandToSource(CompileItem operand, CompiledFunction function) {
            if (operand is CompiledConstant) {
                return ((CompiledConstant)operand).Source;
            } else if (operand is CompiledDataFile) {
                return ((CompiledDataFile)operand).Source;
            } else if (operand is CompiledHistoricalProcessItem) {
                return ((CompiledHistoricalProcessItem)operand).Source;
            } else if (operand is CompiledVariable) {
                return GetSourceFromCompiledVariable((CompiledVariable)operand);
            } else if (operand is CompiledFunction) {
                return GetSourceFromCompiledFunction(operand, function);
            }
            return null;
        }

        #endregion

        #region Operand Generation For Processes, Operand Type Checking For Syntax



        /// <summary>
        /// operands[1] is the first parameter and operands[0] the second. Callers build the process
        /// from (Item2, Item1), so a lone constant always lands in the second slot: a data source
        /// with 2 and 2 with a data source both give (data, 2). Two non-constants keep parameter
        /// order (first, second).
        /// </summary>
        private Tuple<DataProcessSource, DataProcessSource> GetDataSourcesConstantToSecondary(List<CompileItem> operands, List<DataProcess> processes, int parameters, CompiledFunction function) {
            DataProcessSource primary = null;
            DataProcessSource secondary = null;
            primary = OperandToSource(operands[1], function);
            secondary = OperandToSource(operands[0], function);
            if (primary is ConstantValueDataSource && !(secondary is ConstantValueDataSource)) {
                return new Tuple<DataProcessSource, DataProcessSource>(primary, secondary);
            }
            return new Tuple<DataProcessSource, DataProcessSource>(secondary, primary);
        }

        /// <summary>
        /// Truncates toward zero: 2.9 gives 2 and -2.9 gives -2. Every call in this class comes
        /// after IsConstant or a stricter check; any non-constant reaching it throws
        /// InvalidProgramException.
        /// </summary>
        private int GetOperandValueInt(CompileItem operand) {
            CompiledConstant operandConstant = operand as CompiledConstant;
            if (operandConstant != null) {
                return (int)(operandConstant.Value);
            }
            CompiledVariable operandVariable = operand as CompiledVariable;
            if (operandVariable != null && operandVariable.HasValue) {
                return (int)(operandVariable.Value.Value);
            }
            throw new InvalidProgramException("GetOperandValueInt expected a value!");
        }

        /// <summary>
        /// Narrows to float, so folded results start from single-precision inputs; for example 0.1
        /// is held as about 0.1000000015.
        /// </summary>
        private float GetOperandValueFloat(CompileItem operand) {
            CompiledConstant operandConstant = operand as CompiledConstant;
            if (operandConstant != null) {
                return (float)(operandConstant.Value);
            }
            CompiledVariable operandVariable = operand as CompiledVariable;
            if (operandVariable != null && operandVariable.HasValue) {
                return (float)(operandVariable.Value.Value);
            }
            throw new InvalidProgramException("GetOperandValueFloat expected a value!");
        }

        /// <summary>
        /// True for data files, history items, function results and variables with no numeric
        /// value. Constants, valued variables, keywords and crop areas give false, so no operand is
        /// both this and IsConstant.
        /// </summary>
        private bool IsDataSource(CompileItem operand) {
            bool isDataSource = false;
            if (operand is CompiledDataFile || operand is CompiledHistoricalProcessItem || operand is CompiledFunction) {
                isDataSource = true;
            } else if (operand is CompiledVariable) {
                CompiledVariable operandVariable = (CompiledVariable)operand;
                if (operandVariable.HasValue) isDataSource = false;
                else isDataSource = true;
            }
            return isDataSource;
        }

        /// <summary>
        /// Only data files can carry modifiers: a frame, a non-zero historic offset or windowing
        /// makes this false. A zero offset or a false windowing flag counts as no modifier. The
        /// correction functions use this to reject modified file sources.
        /// </summary>
        private bool HasNoModifiers(CompileItem operand) {
            if (operand is CompiledDataFile) {
                var dataFile = (CompiledDataFile)operand;
                if ((dataFile.Frame != null) || (dataFile.HistoricOffset != null && dataFile.HistoricOffset != 0) || (dataFile.IsWindowed != null && dataFile.IsWindowed == true)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Besides testing, this copies the registered path from files_ onto a variable that lacks
        /// one. Later reads of its SValue, as in AddProcess for the correction functions, then see
        /// the path.
        /// </summary>
        private bool IsFileSource(CompileItem operand) {
            CompiledVariable operandVariable;
            if (operand is CompiledDataFile){
                return true;
            } else if(operand is CompiledVariable && !string.IsNullOrEmpty(((CompiledVariable)operand).SValue)){
                return true;
            }
            operandVariable = operand as CompiledVariable;
            if (operandVariable != null && files_.ContainsKey(operandVariable.Name)) {
                operandVariable.SValue = files_[operandVariable.Name].SValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only data-file operands are checked; anything else passes. On failure the problem is
        /// recorded here, so callers testing the result add no second entry for it.
        /// </summary>
        private bool ValidateDataSourcePath(CompileItem operand, string functionName) {
            if (operand is CompiledDataFile) {
                var problem = ValidatePath(((CompiledDataFile)operand).Path, functionName, currentLineNumber_);
                if (problem != null) {
                    formulaProblems_.Add(problem);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finds the path the same way IsFileSource does, including copying it from files_. If no
        /// path is found there is nothing to check, and it returns true.
        /// </summary>
        private bool ValidateFileSourcePath(CompileItem operand, string functionName) {
            string path = null;
            CompiledVariable operandVariable = operand as CompiledVariable;
            if (operand is CompiledDataFile) {
                path = ((CompiledDataFile)operand).Path;
            } else if (operandVariable != null) {
                if (!string.IsNullOrEmpty(operandVariable.SValue)) {
                    path = operandVariable.SValue;
                } else if (files_.ContainsKey(operandVariable.Name)) {
                    operandVariable.SValue = files_[operandVariable.Name].SValue;
                    path = operandVariable.SValue;
                }
            }
            if (path != null) {
                var problem = ValidatePath(path, functionName, currentLineNumber_);
                if (problem != null) {
                    formulaProblems_.Add(problem);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Constants and valued variables count; this is the complement of IsDataSource among those
        /// operand types.
        /// </summary>
        private bool IsConstant(CompileItem operand) {
            if (operand is CompiledConstant || (operand is CompiledVariable && ((CompiledVariable)operand).HasValue)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Passes only whole numbers greater than zero: 3 passes, while 2.5, 0 and -2 fail.
        /// </summary>
        private bool IsConstantAndNonZeroInteger(CompileItem operand) {
            double? val = null;
            if (operand is CompiledConstant) {
                val = ((CompiledConstant)operand).Value;
            } else if (operand is CompiledVariable && ((CompiledVariable)operand).HasValue) {
                val = ((CompiledVariable)operand).Value;
            }
            if (val != null && val == Math.Truncate((double)val) && (double)val > 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the operands fit the function. Otherwise it records a problem for each
        /// bad operand with a parameter position and returns false. Path checks run inside the
        /// tests and record their own problems, so one call can add several. A name with no case
        /// here returns false and records nothing.
        /// </summary>
        private bool CheckOperands(List<CompileItem> operands, int parameters, CompiledFunction function) {
            switch (function.Name) {
                case "log10":
                case "log2":
                case "log":
                case "sqrt":
                    // A constant argument is accepted and later folded by AddProcess. A data
                    // source must also pass its path check.
                    if (IsConstant(operands[0]) || (IsDataSource(operands[0]) && ValidateDataSourcePath(operands[0], function.Name))) return true;
                    if (!IsConstant(operands[0]) && !IsDataSource(operands[0])) formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterType, currentLineNumber_, function.Name, 1));
                    break;

                case "power":
                    // operands[0] is the exponent and must be constant. The base in operands[1]
                    // may be constant or a data source. The two problem checks below are
                    // independent, so one call can add both.
                    if (IsConstant(operands[0]) && IsConstant(operands[1])) return true;
                    if (IsConstant(operands[0]) && IsDataSource(operands[1]) && ValidateDataSourcePath(operands[1], function.Name)) return true;
                    if (!IsConstant(operands[0])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidConstantParameter, currentLineNumber_, function.Name, 1));
                    }
                    if (!IsDataSource(operands[1])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFunctionParameters, currentLineNumber_, function.Name, 2));
                    }
                    break;

                case "exp":
                    if (IsConstant(operands[0]) || (IsDataSource(operands[0]) && ValidateDataSourcePath(operands[0], function.Name))) return true;
                    if (!IsConstant(operands[0]) && !IsDataSource(operands[0])) formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterType, currentLineNumber_, function.Name, 1));
                    break;

                case "as16bit":
                case "as32bit":
                case "as32bitfloat":
                case "inversefft":
                    // Type conversions and the inverse transform accept only a data source; a
                    // constant here is rejected.
                    if (IsDataSource(operands[0]) && ValidateDataSourcePath(operands[0], function.Name)) return true;
                    if (!IsDataSource(operands[0])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFunctionParameters, currentLineNumber_, function.Name, 1));
                    }
                    break;

                case "max":
                case "min":
                case "divide":
                case "subtract":
                case "add":
                case "multiply":
                    // Both sides are tested before either is reported, so a single call can record
                    // a path problem for each side.
                    bool secondValid = IsConstant(operands[1]) || (IsDataSource(operands[1]) && ValidateDataSourcePath(operands[1], function.Name));
                    bool firstValid = IsConstant(operands[0]) || (IsDataSource(operands[0]) && ValidateDataSourcePath(operands[0], function.Name));
                    if (secondValid && firstValid) {
                        return true;
                    }
                    if (!IsConstant(operands[1]) && !IsDataSource(operands[1])) formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterType, currentLineNumber_, function.Name, 1));
                    if (!IsConstant(operands[0]) && !IsDataSource(operands[0])) formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterType, currentLineNumber_, function.Name, 2));
                    break;
                case "threshold":
                    // operands[0] may be a constant or a data source, and operands[1] must be a
                    // data source. Each data file among them must pass its path check.
                    if (IsConstant(operands[0]) || IsDataSource(operands[0])) {
                        if (ValidateDataSourcePath(operands[0], function.Name) && IsDataSource(operands[1]) && ValidateDataSourcePath(operands[1], function.Name)) {
                            return true;
                        }
                    }
                    if (!IsDataSource(operands[1])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFunctionParameters, currentLineNumber_, function.Name, 1));
                    }
                    if (!IsConstant(operands[0])) {
                        if (!IsDataSource(operands[0])) {
                            formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterType, currentLineNumber_, function.Name, 2));
                        }
                    }
                    break;
                case "extract":
                    // operands[1] must be constant because AddProcess reads it as an integer.
                    // operands[0] must be a data source.
                    if (IsConstant(operands[1]) && IsDataSource(operands[0]) && ValidateDataSourcePath(operands[0], function.Name)) {
                        return true;
                    }
                    if (!IsDataSource(operands[0])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFunctionParameters, currentLineNumber_, function.Name, 1));
                    }
                    if (!IsConstant(operands[1])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidConstantParameter, currentLineNumber_, function.Name, 2));
                    }
                    break;
                case "framehistory":
                    // operands[0] must be a data source and operands[1] a CompiledHistoryItem
                    // carrying the frame selection.
                    if (IsDataSource(operands[0]) && ValidateDataSourcePath(operands[0], function.Name) && operands[1] is CompiledHistoryItem) {
                        return true;
                    }
                    if (!IsDataSource(operands[0])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFunctionParameters, currentLineNumber_, function.Name, 1));
                    }
                    if (!(operands[1] is CompiledHistoryItem)) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidConstantParameter, currentLineNumber_, function.Name, 2));
                    }
                    break;
                case "crop":
                    // Only the data source in operands[0] is checked here; AddProcess reads the
                    // areas from operands[1].
                    if (IsDataSource(operands[0]) && ValidateDataSourcePath(operands[0], function.Name)) {
                        return true;
                    }
                    if (!IsDataSource(operands[0])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFunctionParameters, currentLineNumber_, function.Name, 5));
                    }
                    break;

                case "reduce":
                case "differentiate":
                case "fft":
                case "correctorientation":
                    // operands[0] must be a keyword and operands[1] a data source. Which keyword
                    // is accepted is decided in AddProcess, where an unlisted one records its own
                    // problem.
                    if (operands[0] is CompiledKeyword && IsDataSource(operands[1]) && ValidateDataSourcePath(operands[1], function.Name)) {
                        return true;
                    }
                    if (!IsDataSource(operands[1])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFunctionParameters, currentLineNumber_, function.Name, 1));
                    }
                    if (!(operands[0] is CompiledKeyword)) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterTokenOrder, currentLineNumber_, function.Name, 2));
                    }
                    break;

                case "combineframes":
                case "correctcosmicrays":
                    // The count in operands[0] must be a whole number above zero, operands[1] a
                    // keyword and operands[2] a data source. A count of 0 or 2.5 is reported as
                    // InvalidParameterValue at position 3.
                    if (IsConstantAndNonZeroInteger(operands[0]) && operands[1] is CompiledKeyword && IsDataSource(operands[2]) && ValidateDataSourcePath(operands[2], function.Name)) {
                        return true;
                    }
                    if (!IsDataSource(operands[2])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFunctionParameters, currentLineNumber_, function.Name, 1));
                    }
                    if (!(operands[1] is CompiledKeyword)) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterTokenOrder, currentLineNumber_, function.Name, 2));
                    }
                    if (!IsConstantAndNonZeroInteger(operands[0])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterValue, currentLineNumber_, function.Name, 3));
                    }
                    break;

                case "correctbackground":
                case "correctflatfield":
                case "correctblemishes":
                    // operands[1] is the data being corrected. operands[0] is the correction file:
                    // a path literal, or a variable holding or registered with a path, without
                    // frame, offset or windowing. Its path goes through ValidatePath, which uses
                    // the blemish validator only for correctblemishes.
                    if (IsDataSource(operands[1]) && ValidateDataSourcePath(operands[1], function.Name) && IsFileSource(operands[0]) && HasNoModifiers(operands[0]) && ValidateFileSourcePath(operands[0], function.Name)) {
                        return true;
                    }
                    if (!IsDataSource(operands[1])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFunctionParameters, currentLineNumber_, function.Name, 1));
                    }
                    if (!IsFileSource(operands[0]) || !HasNoModifiers(operands[0])) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFileSourceParameter, currentLineNumber_, function.Name, 2));
                    }
                    break;
                case "softwarebin":
                    // The data source sits at operands[Parameters-1]; every other operand belongs
                    // to a pair of binning value and region. The even check below keeps Parameters
                    // odd, which the pairing loop in AddProcess needs to stop exactly at 1.
                    int dataIndex = function.Parameters-1;
                    int binningParams = function.Parameters - 3;
                    bool isValidNumParams = true;
                    // Parameters - 3 must be even. For example, 5 parameters give 2, which
                    // passes, while 4 give 1 and 2 give -1, which are rejected.
                    if (binningParams%2!=0) {
                        isValidNumParams = false;
                    }
                    // goodConstants must reach Parameters-1, meaning every non-data operand is a
                    // constant above zero. With 5 parameters, all of operands[0..3] must pass.
                    int goodConstants = 0;
                    for(int i=0; i<function.Parameters-1; i++){
                        if(IsConstant(operands[i])){
                            if(GetOperandValueFloat(operands[i])>0){
                                goodConstants++;
                            }
                        }
                    }
                    if(IsDataSource(operands[dataIndex]) && ValidateDataSourcePath(operands[dataIndex],function.Name) && goodConstants==function.Parameters-1){
                        if(isValidNumParams){
                            return true;
                        }
                    }
                    if(!isValidNumParams){
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterCount,currentLineNumber_,function.Name));
                    }
                    if(!IsDataSource(operands[dataIndex])){
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFunctionParameters,currentLineNumber_,function.Name,1));
                    }
                    // Each bad operand is reported at position Parameters-i. Even i are binning
                    // values and odd i are regions, matching the pairs AddProcess reads. A zero at
                    // operands[2] of 5 parameters gives InvalidBinningStatement at position 3.
                    for(int i=0; i<function.Parameters-1; i++){
                        if(!IsConstant(operands[i])){
                            formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidConstantParameter,currentLineNumber_,function.Name,function.Parameters-i));
                        } else {
                            if(GetOperandValueFloat(operands[i])<=0){
                                if(i%2==0){
                                    formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidBinningStatement, currentLineNumber_, function.Name, function.Parameters-i));
                                } else {
                                    formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidBinnedRegion,currentLineNumber_,function.Name,function.Parameters-i));
                                }
                            }
                        }
                    }
                    break;
            }
            return false;
        }

        #endregion

        #region Processing item types and converting IQL to DataProcesses

        /// <summary>
        /// Returns null when CheckOperands fails, and a CompiledConstant when constant arithmetic
        /// is folded, with no process added. Split divide and subtract return a new
        /// CompiledFunction; otherwise the function itself is returned after its process is
        /// appended. A name with no case appends nothing and still returns the function.
        /// </summary>
        private CompileItem AddProcess(List<CompileItem> operands, List<DataProcess> processes, int parameters, CompiledFunction function) {
            if (!CheckOperands(operands, parameters, function)) return null;
            //For unary type constants, we check to see if its foldable and inline it
            switch (function.Name) {
                    case "log10":
                        // Folding applies Math to the float-narrowed value and keeps function.Id
                        // as the constant's id. A zero or negative constant gives Math's usual
                        // negative infinity or NaN instead of a recorded problem.
                        if (IsConstant(operands[0])) {
                            var constant = (float)GetOperandValueFloat(operands[0]);
                            return new CompiledConstant(Math.Log10(constant), function.Id);
                        }
                        processes.Add(new PointwiseUnaryDataProcess(PointwiseUnaryOperation.Log, (float?)10f, OperandToSource(operands[0], function)));
                        break;
                    
                    case "log2":
                        if (IsConstant(operands[0])) {
                            var constant = (float)GetOperandValueFloat(operands[0]);
                            return new CompiledConstant(Math.Log(constant,2), function.Id);
                        }
                        processes.Add(new PointwiseUnaryDataProcess(PointwiseUnaryOperation.Log, (float?)2f, OperandToSource(operands[0], function)));
                        break;

                    case "log":
                        if (IsConstant(operands[0])) {
                            var constant = (float)GetOperandValueFloat(operands[0]);
                            // Math.Log with base e_ gives close to the natural logarithm, e.g.
                            // about 1 for a constant of 2.718.
                            return new CompiledConstant(Math.Log(constant, e_), function.Id);
                        }
                        processes.Add(new PointwiseUnaryDataProcess(PointwiseUnaryOperation.Log, (float?)e_, OperandToSource(operands[0], function)));
                        break;

                    case "sqrt":
                        if (IsConstant(operands[0])) {
                            var constant = (float)GetOperandValueFloat(operands[0]);
                            return new CompiledConstant(Math.Sqrt(constant), function.Id);
                        }
                        processes.Add(new PointwiseUnaryDataProcess(PointwiseUnaryOperation.Sqrt, (float?)(null), OperandToSource(operands[0], function)));
                        break;

                    case "power":
                        // Folding raises operands[1] to the power operands[0]: with operands[0]=3
                        // and operands[1]=2 it gives 8.
                        if (IsConstant(operands[0]) && IsConstant(operands[1])) {
                            var constant = (float)GetOperandValueFloat(operands[1]);
                            return new CompiledConstant(Math.Pow(constant, (float)GetOperandValueFloat(operands[0])), function.Id);
                        }
                        // Otherwise the constant exponent becomes the unary parameter, and the
                        // base becomes the source.
                        processes.Add(new PointwiseUnaryDataProcess(PointwiseUnaryOperation.Pow, (float)GetOperandValueFloat(operands[0]), OperandToSource(operands[1], function)));
                        break;

                    case "exp":
                        if (IsConstant(operands[0])) {
                            var constant = (float)GetOperandValueFloat(operands[0]);
                            return new CompiledConstant(Math.Exp(constant), function.Id);
                        }
                        processes.Add(new PointwiseUnaryDataProcess(PointwiseUnaryOperation.Exp, (float?)(null), OperandToSource(operands[0], function)));
                        break;

                    case "as16bit":
                        // Each promotion maps to a fixed PixelDataFormat. There is no folding
                        // because CheckOperands already required a data source.
                        processes.Add(new DataPromotionDataProcess(PixelDataFormat.OneTwoByte, OperandToSource(operands[0], function)));
                        break;

                    case "as32bit":
                        processes.Add(new DataPromotionDataProcess(PixelDataFormat.ThreeFourByte, OperandToSource(operands[0], function)));
                        break;

                    case "as32bitfloat":
                        processes.Add(new DataPromotionDataProcess(PixelDataFormat.FloatingPointSingle, OperandToSource(operands[0], function)));
                        break;

                case "max":
                        // Two constants fold to their larger value, e.g. 3 and 7 give 7, with no
                        // process emitted.
                        if (IsConstant(operands[0]) && IsConstant(operands[1])) {
                            var first = (float)GetOperandValueFloat(operands[0]);
                            var second = (float)GetOperandValueFloat(operands[1]);
                            return new CompiledConstant(Math.Max(first, second), function.Id);
                        }
                        // A lone constant is moved to the second slot. Merge hands the process
                        // every process built so far, earlier lines first.
                        Tuple<DataProcessSource, DataProcessSource> dataSources = GetDataSourcesConstantToSecondary(operands, processes, parameters, function);
                        processes.Add(new PointwiseBinaryDataProcess(PointwiseBinaryOperation.Max, dataSources.Item2, dataSources.Item1, Merge(processes_, processes)));
                        break;

                    case "min":
                        if (IsConstant(operands[0]) && IsConstant(operands[1])) {
                            var first = (float)GetOperandValueFloat(operands[0]);
                            var second = (float)GetOperandValueFloat(operands[1]);
                            return new CompiledConstant(Math.Min(first,second), function.Id);
                        }
                        Tuple<DataProcessSource, DataProcessSource> minDataSources = GetDataSourcesConstantToSecondary(operands, processes, parameters, function);
                        processes.Add(new PointwiseBinaryDataProcess(PointwiseBinaryOperation.Min, minDataSources.Item2, minDataSources.Item1, Merge(processes_, processes)));
                        break;

                    case "divide":
                        // Two constants fold through InlineProcess, e.g. 10 and 4 give 2.5.
                        // divPrim is the dividend from operands[1], and divSec is the divisor from
                        // operands[0].
                        if (IsConstant(operands[0]) && IsConstant(operands[1])) return InlineProcess(function.Name, function.Id, operands);
                        DataProcessSource divPrim = OperandToSource(operands[1], function);
                        DataProcessSource divSec = OperandToSource(operands[0], function);
                        // A constant dividend with a data divisor becomes two processes. First
                        // comes a RationalConstant unary process on the divisor, then a
                        // multiplication of that result (offset -1) by the constant. The returned
                        // function's ProcessID is the index of the multiplication, and
                        // currentProcessId_ grows by 2.
                        if (divPrim is ConstantValueDataSource) {
                            //operands have to be processes in reverse order.
                            processes.Add(new PointwiseUnaryDataProcess(PointwiseUnaryOperation.RationalConstant, null, divSec));
                            //have to set a dummy process with the new processID
                            CompiledFunction dummiedFunction = new CompiledFunction("multiply",default(int),2,false,null);
                            dummiedFunction.ProcessID = currentProcessId_ + 1;
                            processes.Add(new PointwiseBinaryDataProcess(PointwiseBinaryOperation.Multiplication, new HistoricDataProcessDataSource(-1), divPrim, Merge(processes_, processes)));
                            return dummiedFunction;
                        }
                        // Otherwise the process takes the dividend then the divisor, so a constant
                        // divisor stays in the second slot.
                        processes.Add(new PointwiseBinaryDataProcess(ConvertFromName(function.Name), divPrim, divSec, Merge(processes_, processes)));
                        break;

                    case "subtract":
                        if (IsConstant(operands[0]) && IsConstant(operands[1])) return InlineProcess(function.Name, function.Id, operands);
                        DataProcessSource subPrim = OperandToSource(operands[1],function);
                        DataProcessSource subSec = OperandToSource(operands[0], function);
                        // A constant minuend becomes the data operand multiplied by -1, then an
                        // addition of the constant to that result (offset -1). For example, 5
                        // minus x becomes (x * -1) + 5, and the returned function points at the
                        // addition.
                        if (subPrim is ConstantValueDataSource) {
                            //operands have to be processed in reverse order
                            processes.Add(new PointwiseBinaryDataProcess(PointwiseBinaryOperation.Multiplication, subSec, ConstantValueDataSource.Create(-1), Merge(processes_, processes)));
                            CompiledFunction dummiedFunction = new CompiledFunction("add",default(int), 2, false, null);
                            dummiedFunction.ProcessID = currentProcessId_ + 1;
                            processes.Add(new PointwiseBinaryDataProcess(PointwiseBinaryOperation.Addition, new HistoricDataProcessDataSource(-1), subPrim, Merge(processes_, processes)));
                            return dummiedFunction;
                        }
                        // Otherwise the first parameter minus the second; x minus 5 stays a single
                        // Subtraction(x, 5).
                        processes.Add(new PointwiseBinaryDataProcess(ConvertFromName(function.Name), subPrim, subSec, Merge(processes_, processes)));
                        break;

                    case "add":
                    case "multiply":
                        // Two constants fold, e.g. add with 2 and 3 gives 5. Otherwise any lone
                        // constant is moved to the second slot as for max and min.
                        if (IsConstant(operands[0]) && IsConstant(operands[1])) return InlineProcess(function.Name, function.Id, operands);
                        Tuple<DataProcessSource, DataProcessSource> parsedNames = GetDataSourcesConstantToSecondary(operands, processes, parameters, function);
                        processes.Add(new PointwiseBinaryDataProcess(ConvertFromName(function.Name), parsedNames.Item2, parsedNames.Item1, Merge(processes_, processes)));
                        break;
                
                case "threshold":
                    // The data source in operands[1] is the first source; operands[0], constant or
                    // data, is the second.
                    processes.Add(new ThresholdDataProcess(OperandToSource(operands[1], function), OperandToSource(operands[0], function)));
                    break;

                case "extract":
                    // The integer comes from operands[1], truncated by GetOperandValueInt if the
                    // constant has a fraction.
                    processes.Add(new RegionExtractionDataProcess(GetOperandValueInt(operands[1]), OperandToSource(operands[0], function)));
                    break;

                case "crop":
                    CompiledCropAreas spaceList = (CompiledCropAreas)operands[1];
                    // The areas listed in the CompiledCropAreas operand are passed to one
                    // CropDataProcess over the source.
                    processes.Add(new CropDataProcess(spaceList.CroppingAreas, OperandToSource(operands[0], function)));
                    break;

                case "framehistory":
                    CompiledHistoryItem frameList = (CompiledHistoryItem)operands[1];

                    // Absolute frame, relative frame and windowing are copied from the history
                    // item unchanged.
                    processes.Add(new FrameHistoryDataProcess(frameList.AbsoluteFrame, frameList.RelativeFrame, frameList.Windowed, OperandToSource(operands[0], function)));
                    break;

                case "reduce":
                    CompiledKeyword keyword = (CompiledKeyword)operands[0];
                    // An unknown keyword records InternalError but a process is still appended
                    // with the default operation. The recorded problem then makes CompileToFormula
                    // return null.
                    ReductionOperation reductionOp = default(ReductionOperation);
                    switch (keyword.Name) {
                        case "maximum":
                            reductionOp = ReductionOperation.Maximum;
                            break;
                        case "minimum":
                            reductionOp = ReductionOperation.Minimum;
                            break;
                        case "average":
                            reductionOp = ReductionOperation.Average;
                            break;
                        case "sum":
                            reductionOp = ReductionOperation.Sum;
                            break;
                        case "standarddeviation":
                            reductionOp = ReductionOperation.StandardDeviation;
                            break;
                        default:
                            formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InternalError, currentLineNumber_, function.Name));
                            break;
                    }
                    processes.Add(new ReductionDataProcess(reductionOp, OperandToSource(operands[1], function)));
                    break;

                case "differentiate":
                    CompiledKeyword diffKeyword = (CompiledKeyword)operands[0];
                    switch (diffKeyword.Name) {
                        // Unlike reduce, an unknown method records a problem and appends nothing.
                        case "forward": processes.Add(new DerivativeDataProcess(DerivativeMethod.Forward, OperandToSource(operands[1], function))); break;
                        case "reverse": processes.Add(new DerivativeDataProcess(DerivativeMethod.Reverse, OperandToSource(operands[1], function))); break;
                        case "average": processes.Add(new DerivativeDataProcess(DerivativeMethod.Average, OperandToSource(operands[1], function))); break;
                        default:
                            formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidDifferentiationMethodArgument,currentLineNumber_,function.Name));
                            break;
                    }
                    break;

                case "combineframes":                    
                    CompiledKeyword cfKeyword = (CompiledKeyword)operands[1];
                    // The count from operands[0] is widened to long. Any keyword other than
                    // average or sum records a problem and appends nothing.
                    if(cfKeyword.Name=="average"){
                        processes.Add(new FrameCombinationDataProcess(FrameCombinationMethod.Average,(long)GetOperandValueInt(operands[0]), OperandToSource(operands[2],function)));
                    } else if(cfKeyword.Name=="sum") {
                        processes.Add(new FrameCombinationDataProcess(FrameCombinationMethod.Sum,(long)GetOperandValueInt(operands[0]), OperandToSource(operands[2],function)));
                    } else{
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidCombineFramesMethod,currentLineNumber_,function.Name));
                    }
                    break;

                case "correctorientation":
                    CompiledKeyword orientKeyword = (CompiledKeyword)operands[0];
                    // Starts at None, so an unknown keyword still yields a process alongside the
                    // recorded problem.
                    ImageOrientation orientationMode = ImageOrientation.None;
                    switch (orientKeyword.Name) {
                        case "horizontalflip":
                            orientationMode = ImageOrientation.HorizontalFlip;
                            break;
                        case "verticalflip":
                            orientationMode = ImageOrientation.VerticalFlip;
                            break;
                        case "horizontalfliprotate90":
                            orientationMode = ImageOrientation.HorizontalFlipRotate90;
                            break;
                        case "verticalfliprotate90":
                            orientationMode = ImageOrientation.VerticalFlipRotate90;
                            break;
                        case "rotate90":
                            orientationMode = ImageOrientation.Rotate90;
                            break;
                        case "rotate180":
                            orientationMode = ImageOrientation.Rotate180;
                            break;
                        case "rotate270":
                            orientationMode = ImageOrientation.Rotate270;
                            break;
                        default:
                            formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidCorrectOrientationArgument,currentLineNumber_,function.Name));
                            break;
                    }
                    processes.Add(new OrientationCorrectionDataProcess(orientationMode,OperandToSource(operands[1],function)));
                    break;


                case "correctbackground":
                    // CheckOperands already ensured operands[0] is a variable or a data file. A
                    // variable's SValue was filled from files_ there if it lacked one.
                    string bgFilename = operands[0] is CompiledVariable ? ((CompiledVariable)operands[0]).SValue : ((CompiledDataFile)operands[0]).Path;
                    processes.Add(new BackgroundCorrectionDataProcess(bgFilename,OperandToSource(operands[1], function)));
                    break;

                case "correctflatfield":
                    string ffFilename = operands[0] is CompiledVariable ? ((CompiledVariable)operands[0]).SValue : ((CompiledDataFile)operands[0]).Path;
                    processes.Add(new FlatfieldCorrectionDataProcess(ffFilename, OperandToSource(operands[1],function)));
                    break;

                case "correctblemishes":
                    string cbFilename = operands[0] is CompiledVariable ? ((CompiledVariable)operands[0]).SValue : ((CompiledDataFile)operands[0]).Path;
                    processes.Add(new BlemishCorrectionDataProcess(cbFilename,OperandToSource(operands[1],function)));
                    break;

                case "correctcosmicrays":
                    CompiledKeyword ccKeyword = (CompiledKeyword)operands[1];
                    if(ccKeyword.Name=="despecklefilter"){
                        // The integer from operands[0] is passed as the filter's numeric argument.
                        // Any keyword other than the two filters records a problem and appends
                        // nothing.
                        processes.Add(new CosmicRayCorrectionDataProcess(CosmicRayCorrectionMethod.Despeckle,GetOperandValueInt(operands[0]),OperandToSource(operands[2], function)));
                    } else if(ccKeyword.Name=="medianfilter"){
                        processes.Add(new CosmicRayCorrectionDataProcess(CosmicRayCorrectionMethod.Median,GetOperandValueInt(operands[0]),OperandToSource(operands[2], function)));
                    } else {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidCosmicRayCorrectionMethod,currentLineNumber_,function.Name));
                    }
                    break;

                case "softwarebin":
                    // Reads operands in pairs from index 0, binning value then region, until one
                    // operand, the data source, remains. With 5 parameters it reads pairs (0,1)
                    // and (2,3) and takes the source from operands[4].
                    List<SoftwareBinning> binList = new List<SoftwareBinning>();
                    int index = 0;
                    for(int parametersLeft = function.Parameters; parametersLeft!=1; parametersLeft-=2){
                        int binning = GetOperandValueInt(operands[index++]);
                        int region = GetOperandValueInt(operands[index++]);
                        binList.Add(new SoftwareBinning(region,binning));
                    }
                    // Pairs were read starting from the last parameter, so reversing puts them
                    // back in parameter order.
                    binList.Reverse();
                    processes.Add(new SoftwareBinningDataProcess(binList,OperandToSource(operands[index],function)));
                    break;

                case "fft":
                    CompiledKeyword fftKeyword = (CompiledKeyword)operands[0];
                     // Only phase and magnitude are accepted; any other keyword records a problem,
                     // but a process is still appended with the default output.
                     FastFourierTransformOutput fftOutput = default(FastFourierTransformOutput);
                     switch(fftKeyword.Name){
                        case "phase":
                             fftOutput = FastFourierTransformOutput.Phase;
                             break;
                         case "magnitude":
                             fftOutput = FastFourierTransformOutput.Magnitude;
                             break;
                         default:
                            formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFastFourierTransformOutputType,currentLineNumber_,function.Name));
                             break;
                    }
                    processes.Add(new FastFourierTransformDataProcess(fftOutput,OperandToSource(operands[1],function)));
                    break;

                case "inversefft":
                    processes.Add(new FastFourierTransformDataProcess(FastFourierTransformOutput.Inverse,OperandToSource(operands[0],function)));
                    break;

                default:
                    break;
            }

            return function;
        }

        /// <summary>
        /// operands[1] is the left value and operands[0] the right. Subtract with operands[1]=10
        /// and operands[0]=4 gives 6; divide gives 2.5. Values pass through float first. A zero
        /// divisor follows double rules and gives infinity or NaN, recording no problem. Only the
        /// four arithmetic names are handled; any other throws.
        /// </summary>
        private CompiledConstant InlineProcess(string processName, int processId, List<CompileItem> operands) {
            double aValue = GetOperandValueFloat(operands[0]);
            double bValue = GetOperandValueFloat(operands[1]);
            switch (processName) {
                case "add": return new CompiledConstant(bValue + aValue, processId);
                case "subtract": return new CompiledConstant(bValue - aValue, processId);
                case "divide": return new CompiledConstant(bValue / aValue, processId);
                case "multiply": return new CompiledConstant(bValue * aValue, processId);
            }
            throw new ArgumentOutOfRangeException("Invalid token for InlineProcess function!");
        }

        #endregion

        #region Specifier Handling

        /// <summary>
        /// Reads one or more crop areas ending at a TKN_SPACE_LST tag. codes[index-1] must be 4,
        /// and the four values sit at index-9, -7, -5 and -3 as symbol-table indexes. After each
        /// area index moves back 9; if the element before is another TKN_SPACE_LST, one more area
        /// is read. All areas go into one CroppingSpecifier, and the lowest consumed position is
        /// returned.
        /// </summary>
        private int HandleSpacialSpecifiers(TOKENS[] codes, int index) {
            List<CroppingArea> spacialBoundsList = new List<CroppingArea>();
            bool isSpaceStatementList = false;
            do {
                int binAny = (int)codes[index - 1];
                isSpaceStatementList = false;

                if (binAny == 4) {
                    int countX = (int)codes[index - 3]; // totNumCol
                    int startX = (int)codes[index - 5]; // colStart
                    int countY = (int)codes[index - 7]; //totNumRow
                    int startY = (int)codes[index - 9]; //rowStart

                    // Starts must be at least 0 and counts at least 1. All four are tested, so one
                    // area can record several problems.
                    if ((int)symbolicTable_[startY].Value < 0) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidXLocation, currentLineNumber_));
                    }
                    if ((int)symbolicTable_[startX].Value < 0) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidYLocation, currentLineNumber_));
                    }
                    if ((int)symbolicTable_[countY].Value < 1) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidWidth, currentLineNumber_));
                    }
                    if ((int)symbolicTable_[countX].Value < 1) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidHeight, currentLineNumber_));
                    }
                    index -= 9;

                    // Any problem recorded so far, including earlier on this line, ends the loop
                    // before a partial area is added.
                    if (formulaProblems_.Count > 0) break;

                    spacialBoundsList.Add(new CroppingArea(
                        (int)symbolicTable_[startY].Value,
                        (int)symbolicTable_[startX].Value,
                        (int)symbolicTable_[countY].Value,
                        (int)symbolicTable_[countX].Value));
                    if (index > 0 && codes[index - 1] == TOKENS.TKN_SPACE_LST) {
                        isSpaceStatementList = true;
                        index--;
                    }
                } else {
                    // A count other than 4 is reported as a crop parameter-count problem, and the
                    // list ends there.
                    formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterCount, currentLineNumber_, "crop"));
                    break;
                }
            } while (isSpaceStatementList);
            if (spacialBoundsList.Count > 0) specifierStack_.Push(new CroppingSpecifier(spacialBoundsList));
            return index;
        }

        /// <summary>
        /// Only type 1 is read: its single value at index-3 must be at least 1 and is stored one
        /// lower, so 2 becomes an ExtractionSpecifier of 1. Other types consume nothing and return
        /// index unchanged.
        /// </summary>
        private int HandleROISpecifier(TOKENS[] codes, int index) {
            int ROIType = (int)codes[index - 1];

            if (ROIType == 1) {

                int ROITKN_1 = (int)codes[index - 3];

                if ((int)symbolicTable_[ROITKN_1].Value < 1) {
                    formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidROI, currentLineNumber_));
                } else {
                    specifierStack_.Push(new ExtractionSpecifier((int)symbolicTable_[ROITKN_1].Value - 1 /*ROI is a 1 based value to the user*/));
                }
                index -= 3;
            }
            return index;
        }

        /// <summary>
        /// The count in codes[index-1] selects the layout. Type 1 reads one value at index-3. Type
        /// 2 is a relative offset that must be zero or negative and is pushed as windowed. Type 4
        /// is a start and a count with start at most 0 and count equal to |start| + 1, pushed as
        /// not windowed. Types 2 and 4 are read only when every tag is where expected.
        /// </summary>
        private int HandleFrameSpecifier(TOKENS[] codes, int index) {
            int FrameType = (int)codes[index - 1];
            if (FrameType == 1) {
                TOKENS FrameTKN_1 = codes[index - 3];
                // A relative-time token alone pushes no specifier but still consumes three
                // positions. Otherwise an absolute frame of at least 1 is pushed unchanged.
                if (FrameTKN_1 != TOKENS.TKN_RELATIVE_T) {
                    if ((int)symbolicTable_[(int)FrameTKN_1].Value < 1) {
                        formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFrameHistoryCondition, currentLineNumber_));
                    } else {
                        specifierStack_.Push(new FrameHistorySpecifier((int)symbolicTable_[(int)FrameTKN_1].Value /*no offset needed*/, null, null, null));
                    }

                }
                index -= 3;
            }
            if (FrameType == 2 &&
                codes[index - 2] == TOKENS.TKN_CONST &&
                codes[index - 4] == TOKENS.TKN_RESERVED &&
                codes[index - 5] == TOKENS.TKN_RELATIVE_T) {
                // The value's symbol index sits between the constant tag and the reserved token.
                int value = (int)codes[index - 3];
                int realValue = (int)symbolicTable_[value].Value;

                if (realValue > 0) {
                    formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFrameHistoryCondition, currentLineNumber_));
                } else {
                    specifierStack_.Push(new FrameHistorySpecifier(null, realValue, null, true));
                }
                index -= 5;
            }
            if (FrameType == 4 &&
                codes[index - 2] == TOKENS.TKN_CONST &&
                codes[index - 4] == TOKENS.TKN_RESERVED &&
                codes[index - 6] == TOKENS.TKN_CONST &&
                codes[index - 8] == TOKENS.TKN_RESERVED &&
                codes[index - 5] == TOKENS.TKN_STEP_SIZE &&
                codes[index - 9] == TOKENS.TKN_RELATIVE_T) {

                int frameCount = (int)symbolicTable_[(int)codes[index - 3]].Value;
                int startFrame = (int)symbolicTable_[(int)codes[index - 7]].Value;

                if (startFrame > 0) {
                    formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFrameHistoryCondition, currentLineNumber_));
                }
                // For example, start -2 with count 3 passes. Start -2 with count 2, or start 1
                // with any count, records a problem.
                if (frameCount != (Math.Abs(startFrame) + 1)) {
                    formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidFrameHistoryStepSizeHasBadStartOrStartAndCountMismatch, currentLineNumber_));
                }
                // Unlike types 1 and 2, the specifier is withheld if any problem exists, including
                // ones recorded earlier.
                if (formulaProblems_.Count == 0) {
                    specifierStack_.Push(new FrameHistorySpecifier(null, startFrame, frameCount, false));
                }
                index -= 9;
            }
            return index;
        }

        #endregion

        #region TokenTranslations

        /// <summary>
        /// Fixed argument counts for named calls. -1 marks an unknown name, which
        /// HandleFunctionParameters reports as BadFunctionCall. softwarebin accepts whatever count
        /// was written and leaves the checks to CheckOperands.
        /// </summary>
        private int ExpectedParameters(string functionName, int actualArguments) {
            switch (functionName) {
                case "as16bit":
                case "as32bit":
                case "as32bitfloat":
                case "exp":
                case "inversefft":
                case "log2":
                case "log10":
                case "log":
                case "sqrt":
                case "applyintensitycalibration":
                    return 1; //a symbol, variable, or statement resulting in a double

                case "min":
                case "max":
                case "threshold":
                case "correctbackground":
                case "correctblemishes":
                case "correctflatfield":
                case "correctorientation":
                case "differentiate":
                case "fft":
                case "reduce":
                    return 2;

                case "combineframes":
                case "correctcosmicrays":
                    return 3;

                case "softwarebin":
                    return actualArguments;
            }
            return -1;
        }

        /// <summary>
        /// Entered at a TKN_PARAM_LST tag, with the written argument count just before it.
        /// Parameters are built into a separate stack by walking back until TKN_FUNCTION, whose
        /// preceding slot holds the name's symbol index. The function item is pushed first, and the
        /// parameters go on top in the order they were built. Popping processStack therefore yields
        /// them before the function, as postfix evaluation needs.
        /// </summary>
        private int HandleFunctionParameters(TOKENS[] codes, int index, Stack<CompileItem> items) {
            int parameterCount = (int)codes[index - 1]; //Parameter Count
            index -= 2; //Skip Symbol

            Stack<CompileItem> paramHolderStack = new Stack<CompileItem>();
            int originalIndex;
            do {
                originalIndex = index;
                index = GenerateItem(paramHolderStack, codes[index], index, codes);
                // GenerateItem returns the same index for positions it does not consume, such as
                // symbol-index slots. Stepping one keeps the loop moving.
                if (originalIndex == index) { index--; }
            } while (codes[index] != TOKENS.TKN_FUNCTION);

            int functionNameIndex = (int)codes[index - 1];
            index--;

            // A count mismatch records a problem, but the function is still pushed with the
            // expected count, so GenerateProcesses pops that many operands. With -1 none are
            // popped, and CheckOperands finds no case for the name.
            int expectedParams = ExpectedParameters(symbolicTable_[functionNameIndex].Name,parameterCount);

            if(expectedParams<0){
                formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.BadFunctionCall,currentLineNumber_,symbolicTable_[functionNameIndex].Name));
            } else if(expectedParams != parameterCount){
                formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.InvalidParameterCount,currentLineNumber_,symbolicTable_[functionNameIndex].Name));
            }

            CompiledFunction function = new CompiledFunction(symbolicTable_[functionNameIndex].Name, functionNameIndex, expectedParams, false, null);
            items.Push(function);

            Stack<CompileItem> operandStack = new Stack<CompileItem>();
            while (paramHolderStack.Count() > 0) {
                operandStack.Push(paramHolderStack.Pop());
            }
            while (operandStack.Count() > 0) {
                items.Push(operandStack.Pop());
            }
            return index;
        }

        /// <summary>
        /// Scans the whole line for arithmetic operators, ROI and crop specifiers, and any frame
        /// specifier other than a type-1 relative-time one. True means an input or path on this
        /// line takes part in processing instead of being a plain name binding.
        /// </summary>
        private bool StackHasProcess(TOKENS[] codes) {
            for (int i = codes.Length - 1; i >= 0; i--) {
                if (codes[i] == TOKENS.TKN_PLUS ||
                    codes[i] == TOKENS.TKN_MINUS ||
                    codes[i] == TOKENS.TKN_STAR ||
                    codes[i] == TOKENS.TKN_SLASH ||
                    codes[i] == TOKENS.TKN_HAT ||
                    codes[i] == TOKENS.TKN_ROI_SPEC ||
                    codes[i] == TOKENS.TKN_SPACE_LST) {
                    return true;
                }

                if (codes[i] == TOKENS.TKN_FRAME_LST) {
                    int FrameType = (int)codes[i - 1];
                    TOKENS FrameTKN_1 = codes[i - 3];
                    if (FrameType != 1 || FrameTKN_1 != TOKENS.TKN_RELATIVE_T) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A 'name = input' line with nothing else to compute binds name to the input: the variable
        /// is pushed or wrapped by pending specifiers, and name is recorded. Any other use is
        /// recorded under input. The index comes back unchanged; the TKN_EQUAL step in GenerateItem
        /// skips the equals sign and the variable tag before it.
        /// </summary>
        private int HandleVariableInput(TOKENS[] codes, int index, Stack<CompileItem> items) {
            if (codes[index - 1] == TOKENS.TKN_EQUAL &&
                            codes[index - 2] == TOKENS.TKN_VARIABLE &&
                            !StackHasProcess(codes)) {
                string name = symbolicTable_[(int)codes[index - 3]].Name;
                CompiledVariable variable = new CompiledVariable(name, default(int), (double?)null, null);
                if (!AttachSpecifiers(variable, items))
                    items.Push(variable);
                assignedInputs_.Add(name);
            } else {
                assignedInputs_.Add("input");
                //This is so we can 'name' the input later
                CompiledVariable variable = (new CompiledVariable("input", default(int), (double?)null, null));
                if (!AttachSpecifiers(variable, items)) items.Push(variable);
            }
            return index;
        }

        /// <summary>
        /// Turns the tag at codes[index] into zero or more items and returns the lowest position
        /// consumed, so the caller's next step reaches the next tag. A tag's value is the
        /// symbol-table index at index-1. A unary minus negates only a following constant or
        /// variable value. Unrecognised tags return index unchanged.
        /// </summary>
        private int GenerateItem(Stack<CompileItem> items, TOKENS token, int index, TOKENS[] codes) {
            if (token == TOKENS.TKN_EQUAL) {
                // Stepping over the element before the equals sign, the variable tag of the
                // target, keeps the assignment target from being pushed as an operand.
                index--;
            }
            var functionName = string.Empty;
            bool negate = false;
            // After a unary minus the real tag is read from index-1, and consumed positions are
            // counted from there.
            if (token == TOKENS.TKN_UMINUS) {
                negate = true;
                index--;
                token = codes[index];
            }
            if (token == TOKENS.TKN_CONST) {
                int constantsIndex = (int)codes[index - 1];
                // The symbol index becomes the constant's id; a negated 2.5 is pushed as -2.5.
                items.Push(new CompiledConstant(negate ? -symbolicTable_[constantsIndex].Value : symbolicTable_[constantsIndex].Value, constantsIndex));
                index--;
            }else if(token == TOKENS.TKN_LITERAL) {
				int literalsIndex = (int)codes[index-1];
				// A literal is a data operand unless the line is a plain path assignment to a
				// variable. The operand cases are: no equals sign two back, assignment to output,
				// or processing elsewhere on the line. Each of these yields a CompiledDataFile
				// checked with PathValidator.Default.
				if (codes[index - 2] != TOKENS.TKN_EQUAL ||
					codes[index - 4] == TOKENS.TKN_OUTPUT ||
					StackHasProcess(codes)) {
					var path = symbolicTable_[literalsIndex].Name;
					var error = PathValidator.Default.ValidateFullPath(path);
					if (error == null) {
						var dataFile = new CompiledDataFile(path);
						if (!AttachSpecifiers(dataFile, items)) {
							items.Push(dataFile);
						}
					} else {
						formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.PathError,currentLineNumber_));
					}	
					index -= 1;
				} else {
					// A plain name = path line registers the path under the variable's name and
					// consumes the whole assignment (the name sits at index-4), so nothing else on
					// the line is visited.
					var path = symbolicTable_[literalsIndex].Name;

					if (PathValidator.Default.ValidateFullPath(path) == null) {
						//Input Source Assignment to Symbol
						int symbol = (int)codes[index - 4];
						var compiledVariable = new CompiledVariable(symbolicTable_[symbol].Name, literalsIndex, (double?)null, path);
						// Dictionary.Add throws ArgumentException if a path was already assigned
						// to this name earlier in the formula.
						files_.Add(symbolicTable_[symbol].Name, compiledVariable);
						if (!AttachSpecifiers(compiledVariable, items)) {
							items.Push(compiledVariable);
						}
					} else {
						formulaProblems_.Add(new StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError.PathError, currentLineNumber_));
					}
					index -= 5;
				}
			}else if (token == TOKENS.TKN_VARIABLE) {
                int variablesIndex = (int)codes[index - 1];
                double? value = null;
                // ValAsgnd decides whether the variable carries a numeric value; without one it
                // counts as a data operand in IsDataSource.
                if (symbolicTable_[variablesIndex].ValAsgnd) value = negate ? -symbolicTable_[variablesIndex].Value : symbolicTable_[variablesIndex].Value;
                // A name registered in files_ becomes a CompiledDataFile of its path, so path
                // checks and specifiers apply to it as to a literal.
                if (files_.ContainsKey(symbolicTable_[variablesIndex].Name)) {
                    CompiledDataFile dataFile = new CompiledDataFile(files_[symbolicTable_[variablesIndex].Name].SValue);
                    if (!AttachSpecifiers(dataFile, items))
                        items.Push(dataFile);
                } else {
                    var variable = new CompiledVariable(symbolicTable_[variablesIndex].Name, variablesIndex, value, null);
                    if (!AttachSpecifiers(variable, items) ) 
                        items.Push(variable);
                }
                index--;
            } else if (token == TOKENS.TKN_INPUT) {
                index = HandleVariableInput(codes, index, items);
            } else if (IsOperation(token, out functionName)) {
                // Operators always take exactly 2 operands and are given specifierStack_, which
                // GenerateProcesses checks when the operator is evaluated.
                items.Push(new CompiledFunction(functionName, default(int), 2, false, specifierStack_));
            } else if (token == TOKENS.TKN_PARAM_LST) {
                index = HandleFunctionParameters(codes, index, items);
            } else if (token == TOKENS.TKN_SPACE_LST) {
                index = HandleSpacialSpecifiers(codes, index);
            } else if (token == TOKENS.TKN_ROI_SPEC) {
                index = HandleROISpecifier(codes, index);
            } else if (token == TOKENS.TKN_FRAME_LST) {
                index = HandleFrameSpecifier(codes, index);
            } else if ((int)token > -3328 && (int)token < -3309) {
                switch (token) {
                    case TOKENS.TKN_AVERAGE:
                        items.Push(new CompiledKeyword("average"));
                        break;
                    case TOKENS.TKN_SUM:
                        items.Push(new CompiledKeyword("sum"));
                        break;
                    case TOKENS.TKN_DESPECKLE:
                        items.Push(new CompiledKeyword("despecklefilter"));
                        break;
                    case TOKENS.TKN_MEDIAN:
                        items.Push(new CompiledKeyword("medianfilter"));
                        break;
                    case TOKENS.TKN_FORWARD:
                        items.Push(new CompiledKeyword("forward"));
                        break;
                    case TOKENS.TKN_REVERSE:
                        items.Push(new CompiledKeyword("reverse"));
                        break;
                    case TOKENS.TKN_MAGNITUDE:
                        items.Push(new CompiledKeyword("magnitude"));
                        break;
                    case TOKENS.TKN_PHASE:
                        items.Push(new CompiledKeyword("phase"));
                        break;
                    case TOKENS.TKN_HORIZONTALFLIP:
                        items.Push(new CompiledKeyword("horizontalflip"));
                        break;
                    case TOKENS.TKN_VERTICALFLIP:
                        items.Push(new CompiledKeyword("verticalflip"));
                        break;
                    case TOKENS.TKN_HORIZONTALFLIPROTATE90:
                        items.Push(new CompiledKeyword("horizontalfliprotate90"));
                        break;
                    case TOKENS.TKN_VERTICALFLIPROTATE90:
                        items.Push(new CompiledKeyword("verticalfliprotate90"));
                        break;
                    case TOKENS.TKN_ROTATE90:
                        items.Push(new CompiledKeyword("rotate90"));
                        break;
                    case TOKENS.TKN_ROTATE180:
                        items.Push(new CompiledKeyword("rotate180"));
                        break;
                    case TOKENS.TKN_ROTATE270:
                        items.Push(new CompiledKeyword("rotate270"));
                        break;
                    case TOKENS.TKN_MINIMUM:
                        items.Push(new CompiledKeyword("minimum"));
                        break;
                    case TOKENS.TKN_MAXIMUM:
                        items.Push(new CompiledKeyword("maximum"));
                        break;
                    case TOKENS.TKN_STANDARDDEVIATION:
                        items.Push(new CompiledKeyword("standarddeviation"));
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported keyword!");
                }

                index--;
            }
            return index;
        }

        /// <summary>
        /// Maps the five operator tags to the function names that CheckOperands and AddProcess
        /// switch on.
        /// </summary>
        private bool IsOperation(TOKENS token, out string operationName) {
            switch (token) {
                case TOKENS.TKN_PLUS: operationName = "add"; return true;
                case TOKENS.TKN_MINUS: operationName = "subtract"; return true;
                case TOKENS.TKN_STAR: operationName = "multiply"; return true;
                case TOKENS.TKN_SLASH: operationName = "divide"; return true;
                case TOKENS.TKN_HAT: operationName = "power"; return true;
            }
            operationName = string.Empty;
            return false;
        }

        /// <summary>
        /// Only the four names AddProcess passes here are mapped; any other name throws
        /// ArgumentException.
        /// </summary>
        public static PointwiseBinaryOperation ConvertFromName(string name) {
            switch (name) {
                case "add": return PointwiseBinaryOperation.Addition;
                case "subtract": return PointwiseBinaryOperation.Subtraction;
                case "multiply": return PointwiseBinaryOperation.Multiplication;
                case "divide": return PointwiseBinaryOperation.Division;
                default: throw new ArgumentException("Bad Token Type For Conversion");
            }
        }

        /// <summary>
        /// Translates each compiler code into the syntax error given to callers. An unmapped code
        /// throws ArgumentException out of CompileToFormula, including from inside its catch block.
        /// </summary>
        private static StringFormulaSyntaxError ConvertEnum(CMPLR_ERROR error) {
            switch (error) {
                case CMPLR_ERROR.CMPLR_ERR_GRAMMAR:
                    return StringFormulaSyntaxError.Grammer;
                case CMPLR_ERROR.CMPLR_ERR_ILGL_NUMBER:
                    return StringFormulaSyntaxError.InvalidConstantNumber;
                case CMPLR_ERROR.CMPLR_ERR_MISS_DBLQT:
                    return StringFormulaSyntaxError.MissingSingleQuote;
                case CMPLR_ERROR.CMPLR_ERR_MISS_CLS_SQBKT:
                    return StringFormulaSyntaxError.MissingClosingSquareBracket;
                case CMPLR_ERROR.CMPLR_ERR_MISS_CLS_CLBKT:
                    return StringFormulaSyntaxError.MissingClosingCurlyBracket;
                case CMPLR_ERROR.CMPLR_ERR_MISS_CLS_PTBKT:
                    return StringFormulaSyntaxError.MissingClosingPointyBracket;
                case CMPLR_ERROR.CMPLR_ERR_SPECIFIER_TYPE:
                    return StringFormulaSyntaxError.InvalidSpecifierType;
                case CMPLR_ERROR.CMPLR_ERR_SPECIFIER_LIST:
                    return StringFormulaSyntaxError.InvalidSpecifierList;
                case CMPLR_ERROR.CMPLR_ERR_FCTN_MISS_OPN_BRKT:
                    return StringFormulaSyntaxError.MissingOpeningParenthesis;
                case CMPLR_ERROR.CMPLR_ERR_FCTN_MISS_CLS_BRKT:
                    return StringFormulaSyntaxError.MissingClosingParenthesis;
                case CMPLR_ERROR.CMPLR_ERR_FCTN_PARAM_TYPE:
                    return StringFormulaSyntaxError.NonConstantFunctionParameter;
                case CMPLR_ERROR.CMPLR_ERR_FCTN_PARAM_LIST:
                    return StringFormulaSyntaxError.InvalidParameterList;
                case CMPLR_ERROR.CMPLR_ERR_DBL_ASSIGNMENT:
                    return StringFormulaSyntaxError.InvalidDoubleAssignmentAccess;
                case CMPLR_ERROR.CMPLR_ERR_ASSIGN_TO_NON_VAR:
                    return StringFormulaSyntaxError.FunctionAssignedToLiteral;
                case CMPLR_ERROR.CMPLR_ERR_VAR_UNDEFINED:
                    return StringFormulaSyntaxError.VariableCalledWithoutValue;
                case CMPLR_ERROR.CMPLR_ERR_VAR_NOT_USED:
                    return StringFormulaSyntaxError.InvalidUnusedVariable;
                case CMPLR_ERROR.CMPLR_ERR_NO_KW_INPUT:
                    return StringFormulaSyntaxError.MissingInputAssignment;
                case CMPLR_ERROR.CMPLR_ERR_KW_INPUT_LSOE:
                    return StringFormulaSyntaxError.MultipleCompetingInputs;
                case CMPLR_ERROR.CMPLR_ERR_NO_KW_OUTPUT:
                    return StringFormulaSyntaxError.MissingOutputAssignment;
                case CMPLR_ERROR.CMPLR_ERR_KW_OUTPUT_RSOE:
                    return StringFormulaSyntaxError.InvalidOutputAssignment;
                case CMPLR_ERROR.CMPLR_ERR_KW_USAGE:
                    return StringFormulaSyntaxError.InvalidKeywordUsage;
                case CMPLR_ERROR.CMPLR_ERR_EXTRA_R_PAR:
                    return StringFormulaSyntaxError.UnbalancedParentheses;
                case CMPLR_ERROR.CMPLR_ERR_EXTRA_R_SQBKT:
                    return StringFormulaSyntaxError.UnbalancedSquareBrackets;
                case CMPLR_ERROR.CMPLR_ERR_EXTRA_R_CLBKT:
                    return StringFormulaSyntaxError.UnbalancedCurlyBrackets;
                case CMPLR_ERROR.CMPLR_ERR_EXTRA_R_PTBKT:
                    return StringFormulaSyntaxError.UnbalancedPointyBrackets;
                case CMPLR_ERROR.CMPLR_ERR_NOT_TKN_L_PAR:
                    return StringFormulaSyntaxError.ExpectedLeftParenthesis;
                case CMPLR_ERROR.CMPLR_ERR_NOT_TKN_R_PAR:
                    return StringFormulaSyntaxError.ExpectedRightParenthesis;
                case CMPLR_ERROR.CMPLR_ERR_REASSIGNMENT :
                    return StringFormulaSyntaxError.InvalidOutputStatement;
                case CMPLR_ERROR.CMPLR_ERR_MULTIPLE_KW_OUTPUT:
                    return StringFormulaSyntaxError.InvalidMultipleOutputAssignment;
                case CMPLR_ERROR.CMPLR_ERR_ILGL_NAME:
                    return StringFormulaSyntaxError.BadCharacterInVariableName;
                case CMPLR_ERROR.CMPLR_ERR_UNDEF_CHAR:
                    return StringFormulaSyntaxError.InvalidCharacter;
                case CMPLR_ERROR.CMPLR_ERR_ILGL_CHAR_LSOE:
                    return StringFormulaSyntaxError.InvalidCharacterWithLineSpace;
                case CMPLR_ERROR.CMPLR_ERR_NO_ASSIGNMENT:
                    return StringFormulaSyntaxError.UnassignedVariable;
                case CMPLR_ERROR.CMPLR_ERR_UNKNOWN:
                    return StringFormulaSyntaxError.UnknownError;
                default:
                    throw new ArgumentException("No handler for unexpected CMPLR_ERROR code!");
            }
        }
        #endregion
        /// <summary>
        /// Adds any specifiers to the data (input or from previous lines) to apply to the operations
        /// </summary>
        /// <param name="specifierInput">CompileItem to apply spatial/frame specifiers to</param>
        /// <param name="items">Stack of CompiledItems to push new specifier items to</param>
        /// <returns>TRUE if specifiers found, change specifierInput and items, FALSE if it did nothing</returns>
        private bool AttachSpecifiers(CompileItem specifierInput, Stack<CompileItem> items) {
            // With nothing pending, callers push their bare item themselves.
            if (specifierStack_ == null || specifierStack_.Count == 0) return false;
            var specifierStack = new Stack<List<CompileItem>>();
            // Specifiers are applied most recent first. Each CreateItems call receives the item
            // returned by the previous one, and the final argument tells the last call that it is
            // last. When this returns true, callers do not push the bare item.
            while ( specifierStack_.Count > 0) {
                var itemsWithSpecifier = new List<CompileItem>();
                var specifier = specifierStack_.Pop();
                specifierInput = specifier.CreateItems(specifierInput, itemsWithSpecifier, specifierStack_.Count == 0);
                specifierStack.Push(itemsWithSpecifier);
            }

            // Lists go onto items in the reverse of their creation. Items from the first specifier
            // applied therefore end on top and are popped first in GenerateProcesses, each list
            // keeping its own order.
            while (specifierStack.Count > 0) {
                var items2 = specifierStack.Pop();
                foreach (CompileItem item in items2) {
                    items.Push(item);
                }
            }

            specifierStack_.Clear();

            return true;
        }
    }
}
