/*
 * Writes compiler debugging output to text files in the current working directory, with each kind
 * gated by a bit of DiagnosticMode tested against DebugTypes flags. DumpOpenFile opens one shared
 * listing file. The caller passes that writer to DumpSrcCode, the public DumpPCode and DumpSymTbl,
 * each of which does nothing for a null writer or a clear bit, and the caller must close it.
 * DumpPCodeStack instead opens, fills and closes its own file. Both P-code dumps print entries
 * through DumpOneEntry, and ErrorToString turns a compiler error code into its name.
 */
using System;
using System.Linq;
using System.IO;

namespace TorleTo.DataProcessing
{
    class Diagnostics
    {

        /// <summary>
        /// Maps an error code to its enum name. The four extra-closing-bracket codes also append
        /// the quoted bracket, e.g. CMPLR_ERR_EXTRA_R_PAR gives CMPLR_ERR_EXTRA_R_PAR ")".
        /// </summary>
        public static string ErrorToString(CMPLR_ERROR compilerError)
        {

            switch (compilerError)
            {
                case CMPLR_ERROR.CMPLR_ERR_GRAMMAR:
                    return "CMPLR_ERR_GRAMMAR";
                case CMPLR_ERROR.CMPLR_ERR_SPECIFIC:
                    return "CMPLR_ERR_SPECIFIC";
                case CMPLR_ERROR.CMPLR_ERR_ILGL_NUMBER:
                    return "CMPLR_ERR_ILGL_NUMBER";
                case CMPLR_ERROR.CMPLR_ERR_MISS_DBLQT:
                    return "CMPLR_ERR_MISS_DBLQT";
                case CMPLR_ERROR.CMPLR_ERR_MISS_CLS_SQBKT:
                    return "CMPLR_ERR_MISS_CLS_SQBKT";
                case CMPLR_ERROR.CMPLR_ERR_MISS_CLS_CLBKT:
                    return "CMPLR_ERR_MISS_CLS_CLBKT";
                case CMPLR_ERROR.CMPLR_ERR_MISS_CLS_PTBKT:
                    return "CMPLR_ERR_MISS_CLS_PTBKT";
                case CMPLR_ERROR.CMPLR_ERR_SPECIFIER_TYPE:
                    return "CMPLR_ERR_SPECIFIER_TYPE";
                case CMPLR_ERROR.CMPLR_ERR_SPECIFIER_LIST:
                    return "CMPLR_ERR_SPECIFIER_LIST";
                case CMPLR_ERROR.CMPLR_ERR_NOT_TKN_L_PAR:
                    return "CMPLR_ERR_NOT_TKN_L_PAR";
                case CMPLR_ERROR.CMPLR_ERR_NOT_TKN_R_PAR:
                    return "CMPLR_ERR_NOT_TKN_R_PAR";
                case CMPLR_ERROR.CMPLR_ERR_FCTN_MISS_OPN_BRKT:
                    return "CMPLR_ERR_FCTN_MISS_OPN_BRKT";
                case CMPLR_ERROR.CMPLR_ERR_FCTN_MISS_CLS_BRKT:
                    return "CMPLR_ERR_FCTN_MISS_CLS_BRKT";
                case CMPLR_ERROR.CMPLR_ERR_FCTN_PARAM_TYPE:
                    return "CMPLR_ERR_FCTN_PARAM_TYPE";
                case CMPLR_ERROR.CMPLR_ERR_FCTN_PARAM_LIST:
                    return "CMPLR_ERR_FCTN_PARAM_LIST";
                case CMPLR_ERROR.CMPLR_ERR_DBL_ASSIGNMENT:
                    return "CMPLR_ERR_DBL_ASSIGNMENT";
                case CMPLR_ERROR.CMPLR_ERR_ASSIGN_TO_NON_VAR:
                    return "CMPLR_ERR_ASSIGN_TO_NON_VAR";
                case CMPLR_ERROR.CMPLR_ERR_VAR_UNDEFINED:
                    return "CMPLR_ERR_VAR_UNDEFINED";
                case CMPLR_ERROR.CMPLR_ERR_VAR_NOT_USED:
                    return "CMPLR_ERR_VAR_NOT_USED";
                case CMPLR_ERROR.CMPLR_ERR_NO_KW_INPUT:
                    return "CMPLR_ERR_NO_KW_INPUT";
                case CMPLR_ERROR.CMPLR_ERR_KW_INPUT_LSOE:
                    return "CMPLR_ERR_KW_INPUT_LSOE";
                case CMPLR_ERROR.CMPLR_ERR_NO_KW_OUTPUT:
                    return "CMPLR_ERR_NO_KW_OUTPUT";
                case CMPLR_ERROR.CMPLR_ERR_KW_OUTPUT_RSOE:
                    return "CMPLR_ERR_KW_OUTPUT_RSOE";
                case CMPLR_ERROR.CMPLR_ERR_KW_USAGE:
                    return "CMPLR_ERR_KW_USAGE";
                case CMPLR_ERROR.CMPLR_ERR_EXTRA_R_PAR:
                    return "CMPLR_ERR_EXTRA_R_PAR \")\"";
                case CMPLR_ERROR.CMPLR_ERR_EXTRA_R_SQBKT:
                    return "CMPLR_ERR_EXTRA_R_SQBKT \"]\"";
                case CMPLR_ERROR.CMPLR_ERR_EXTRA_R_CLBKT:
                    return "CMPLR_ERR_EXTRA_R_CLBKT \"}\"";
                case CMPLR_ERROR.CMPLR_ERR_EXTRA_R_PTBKT:
                    return "CMPLR_ERR_EXTRA_R_PTBKT \">\"";
                case CMPLR_ERROR.CMPLR_ERR_REASSIGNMENT:
                    return "CMPLR_ERR_REASSIGNMENT";
                case CMPLR_ERROR.CMPLR_ERR_MULTIPLE_KW_OUTPUT:
                    return "CMPLR_ERR_MULTIPLE_KW_OUTPUT";
                case CMPLR_ERROR.CMPLR_ERR_ILGL_NAME:
                    return "CMPLR_ERR_ILGL_NAME";
                case CMPLR_ERROR.CMPLR_ERR_ILGL_CHAR_LSOE:
                    return "CMPLR_ERR_ILGL_CHAR_LSOE";
                case CMPLR_ERROR.CMPLR_ERR_UNDEF_CHAR:
                    return "CMPLR_ERR_UNDEF_CHAR";
                case CMPLR_ERROR.CMPLR_ERR_NO_ASSIGNMENT:
                    return "CMPLR_ERR_NO_ASSIGNMENT";
            }
            // Any code without a case falls through to this text, trailing spaces included.
            return "UNKNOWN Error     ";
        }

        /// <summary>
        /// Bit mask of DebugTypes values, where zero turns every dump off. Several bits can be set
        /// together, e.g. source and symbol table both go into the one shared file.
        /// </summary>
        public int DiagnosticMode { get; set; }

        StreamWriter OpenStreamWriter(string name)
        {
            // The path is relative to the process's current directory, and this StreamWriter
            // constructor overwrites any file already there.
            return new StreamWriter(Path.Combine(Directory.GetCurrentDirectory(), name));
        }

        public StreamWriter DumpOpenFile()
        {
            StreamWriter fileStream;
            // The file is opened when either the source bit or the symbol-table bit is set. A mode
            // with only DEBUG_P_CODE gets null here, so the shared-file dumps write nothing.
            if ((DiagnosticMode & ((int)DebugTypes.DEBUG_SRC_CODE | (int)DebugTypes.DEBUG_SYMBL_TBL)) != 0)
                fileStream = OpenStreamWriter("@@CompiledCelf.txt");
            else
                fileStream = null;

            // The header goes out only with the source bit, so a file opened for the symbol table
            // alone begins directly with the Symbol Table heading.
            if ((DiagnosticMode & (int)DebugTypes.DEBUG_SRC_CODE) != 0 && fileStream != null)
                fileStream.WriteLine("CELF Listings-------------");
            return fileStream;
        }

        public void DumpSrcCode(StreamWriter dumpFile, int lineNumber, string code)
        {
            // Writes one listing line as "number: code". A null writer, which DumpOpenFile returns
            // when neither bit is set, is skipped.
            if (dumpFile != null)
                if ((DiagnosticMode & (int)DebugTypes.DEBUG_SRC_CODE) != 0)
                    dumpFile.WriteLine("{0}: {1}", lineNumber, code);
        }

        public void DumpPCodeStack(TOKENS[] PCStack, int SizeOfPCStack, bool Reverse, CMPLR_ERROR errorCode)
        {
            // Unlike the shared listing, this dump uses its own file, which is overwritten on
            // every call and closed before returning.
            if ((DiagnosticMode & (int)DebugTypes.DEBUG_P_CODE) != 0)
            {
                StreamWriter fileStream = DiagnosticMode != 0 ? OpenStreamWriter("@@PCodeStackDump.txt"): null;

                if (fileStream != null)
                {
                    fileStream.WriteLine("CELF Listings-------------");
                    // An empty array or a zero size writes the empty-stack marker instead of the
                    // table. SizeOfPCStack bounds the loop, so only that many leading entries are
                    // printed even if the array is longer.
                    if (PCStack.Count() > 0 && SizeOfPCStack > 0)
                        DumpPCode(fileStream, PCStack, SizeOfPCStack, Reverse, errorCode);
                    else
                        fileStream.WriteLine("***** Stack Empty");
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Writes into the shared listing file and is gated by the source-code bit, not
        /// DEBUG_P_CODE. Its parameter order, with the bool second, is what separates it from the
        /// private overload below.
        /// </summary>
        public void DumpPCode(StreamWriter fileStream, bool Reverse, TOKENS[] PCStack, int SizeOfPCStack, CMPLR_ERROR errorCode)
        {
            if (fileStream != null && (DiagnosticMode & ((int)DebugTypes.DEBUG_SRC_CODE)) != 0)
                DumpPCode(fileStream, PCStack, SizeOfPCStack, Reverse, errorCode);
        }

        /// <summary>
        /// Expects a non-null writer, which both callers check before calling.
        /// </summary>
        void DumpPCode(StreamWriter fileStream, TOKENS[] PCStack, int SizeOfPCStack, bool Reverse, CMPLR_ERROR errorCode)
        {
            // Zero means no compile error. Any other code prints a single syntax-error line with
            // the error name instead of the table.
            if (errorCode == 0)
            {
                fileStream.WriteLine("    PN[]: Entry      : Description");
                fileStream.WriteLine("   -----------------------------------------------");
                // Reverse walks from the top of the stack down, e.g. with size 3 the printed
                // indices are 2, 1, 0; otherwise they are 0, 1, 2.
                if (Reverse)
                {
                    for (int ptr = SizeOfPCStack - 1; ptr >= 0; ptr--)
                        DumpOneEntry(fileStream, PCStack, ptr);
                }
                else
                {
                    for (int j = 0; j < SizeOfPCStack; j++)
                        DumpOneEntry(fileStream, PCStack, j);
                }
                fileStream.WriteLine("   -----------------------------------------------");
                fileStream.WriteLine("    Size: {0}", SizeOfPCStack);
            }
            else
                fileStream.WriteLine("   ***** Syntax Error: {0}", ErrorToString(errorCode));
        }


        /// <summary>
        /// Labels one stack entry: known tokens get fixed text, and any other value is explained by
        /// the token that follows it.
        /// </summary>
        public void DumpOneEntry(StreamWriter fileStream, TOKENS[] PCStack, int idx)
        {
            string descr;
            int composit = 0;

            // A negative value is a token code. A non-negative value is an operand whose meaning
            // comes from the next entry: before a symbol-table kind it is a symbol-table index,
            // and before a list kind it is a parameter count. Because this reads idx + 1, a
            // non-negative entry needs a following element in the array.
            if ((int)PCStack[idx] < 0)      //  Not an index. Therefore, no Lookahead 
                composit = 0;
            else if (PCStack[idx + 1] == TOKENS.TKN_VARIABLE ||
                     PCStack[idx + 1] == TOKENS.TKN_CONST ||
                     PCStack[idx + 1] == TOKENS.TKN_LITERAL ||
                     PCStack[idx + 1] == TOKENS.TKN_FUNCTION)
            //  Lookahead is an index to Symbol Table
            {
                composit = 1;
            }

            else if (PCStack[idx + 1] == TOKENS.TKN_PARAM_LST || 
                     PCStack[idx + 1] == TOKENS.TKN_SPACE_LST ||
                     PCStack[idx + 1] == TOKENS.TKN_FRAME_LST || 
                     PCStack[idx + 1] == TOKENS.TKN_ROI_SPEC)
            {
                composit = 2;
            }

            // composit only matters in the default branch, since a value that matches a named
            // token is labelled by that token.
            switch (PCStack[idx])
            {
                // *******  Symbol Table stuff
                case TOKENS.TKN_VARIABLE:
                    descr = "Variable";
                    break;
                case TOKENS.TKN_CONST:
                    descr = "Constant";
                    break;
                case TOKENS.TKN_LITERAL:
                    descr = "Literal";
                    break;
                case TOKENS.TKN_FUNCTION:
                    descr = "Function";
                    break;
                // ******* List ID
                case TOKENS.TKN_PARAM_LST:
                    descr = "Function parameters ()";
                    break;
                case TOKENS.TKN_SPACE_LST:
                    descr = "Spatial Domain List []";
                    break;
                case TOKENS.TKN_FRAME_LST:
                    descr = "Time Domain List    {}";
                    break;
                case TOKENS.TKN_ROI_SPEC:
                    descr = "ROI Specifier       <>";
                    break;

                //*********  Arithmetic Operators
                case TOKENS.TKN_MINUS:
                    descr = "Minus";
                    break;
                case TOKENS.TKN_UMINUS:
                    descr = "Uni-minus";
                    break;
                case TOKENS.TKN_PLUS:
                    descr = "Plus";
                    break;
                case TOKENS.TKN_STAR:
                    descr = "Multiplication";
                    break;
                case TOKENS.TKN_SLASH:
                    descr = "Division";
                    break;
                case TOKENS.TKN_HAT:
                    descr = "Power";
                    break;
                case TOKENS.TKN_EQUAL:
                    descr = "Assignment";
                    break;

                // *********  RESERVED Words
                case TOKENS.TKN_INPUT:
                    descr = "  Input";
                    break;
                case TOKENS.TKN_OUTPUT:
                    descr = "  Output";
                    break;
                case TOKENS.TKN_RELATIVE_T:
                    descr = "  Relative to Current";
                    break;
                case TOKENS.TKN_STEP_SIZE:
                    descr = "  Frame Step Size";
                    break;
                case TOKENS.TKN_AVERAGE:
                    descr = "  Average";
                    break;
                case TOKENS.TKN_SUM:
                    descr = "  Sum";
                    break;
                case TOKENS.TKN_DESPECKLE:
                    descr = "  DespeckleFilter";
                    break;
                case TOKENS.TKN_MEDIAN:
                    descr = "  MedianFilter";
                    break;
                case TOKENS.TKN_FORWARD:
                    descr = "  Forward";
                    break;
                case TOKENS.TKN_REVERSE:
                    descr = "  Reverse";
                    break;
                case TOKENS.TKN_MAGNITUDE:
                    descr = "  Magnitude";
                    break;
                case TOKENS.TKN_PHASE:
                    descr = "  Phase";
                    break;

                case TOKENS.TKN_HORIZONTALFLIP:
                    descr = "   Horizontalflip";
                    break;
                case TOKENS.TKN_VERTICALFLIP:
                    descr = "   Verticalflip";
                    break;
                case TOKENS.TKN_HORIZONTALFLIPROTATE90:
                    descr = "   Horizontalfliprotate90";
                    break;
                case TOKENS.TKN_VERTICALFLIPROTATE90:
                    descr = "   Verticalfliprotate90";
                    break;
                case TOKENS.TKN_ROTATE90:
                    descr = "   Rotate90";
                    break;
                case TOKENS.TKN_ROTATE180:
                    descr = "   Rotate180";
                    break;
                case TOKENS.TKN_ROTATE270:
                    descr = "   Rotate270";
                    break;
                case TOKENS.TKN_MINIMUM:
                    descr = "   Minimum";
                    break;
                case TOKENS.TKN_MAXIMUM:
                    descr = "   Maximum";
                    break;
                case TOKENS.TKN_STANDARDDEVIATION:
                    descr = "   StandardDeviation";
                    break;

                case TOKENS.TKN_RESERVED:
                    // Looks back at the previous entry, so idx must be at least 1. Only the values
                    // -3583 and -3582 pass the strict bounds and give Predefined Keyword; anything
                    // else gives Reserved Param.
                    descr = ((int)PCStack[idx - 1] > -3584
                        && (int)PCStack[idx - 1] < -3581)
                        ? "Predefined Keyword" : "Reserved Param";
                    break;

                // *********** Other Stuff

                case TOKENS.TKN_L_PAR:
                    descr = "*** Left braket";
                    break;
                case TOKENS.TKN_R_PAR:
                    descr = "*** Right braket";
                    break;

                case TOKENS.TKN_L_SQBKT:
                    descr = "*** Left square bracket";
                    break;
                case TOKENS.TKN_R_SQBKT:
                    descr = "*** Right square bracket";
                    break;
                case TOKENS.TKN_L_CLBKT:
                    descr = "*** Left Curly bracket";
                    break;

                case TOKENS.TKN_R_CLBKT:
                    descr = "*** Right Curly bracket";
                    break;
                case TOKENS.TKN_L_PTBKT:
                    descr = "*** Left Point bracket ";
                    break;
                case TOKENS.TKN_R_PTBKT:
                    descr = "*** Right Point bracket";
                    break;
                case TOKENS.TKN_COMMA:
                    descr = "*** Comma";
                    break;
                case TOKENS.TKN_COLON:
                    descr = "*** Colon";
                    break;
                case TOKENS.TKN_DBLQT:
                    descr = "*** Double quote";
                    break;

                // Reached by operands and by token codes without a case. Negative values keep
                // composit 0 and print as an unknown token.
                default:
                    switch (composit)
                    {
                        case 1: descr = "  Index to Symbol Table"; break;
                        case 2: descr = "  Num. of Parameters"; break;
                        default: descr = "  Unknown Token"; break;
                    }
                    break;
            }

            // Prints the index, the raw value as eight lowercase hex digits, and the label.
            // Negative values show in two's complement, e.g. -2 prints as fffffffe.
            fileStream.WriteLine(string.Format("{0}: {1:x8} : {2}", idx, (int)PCStack[idx], descr));
        }

        /// <summary>
        /// Lists symbol-table entries into the shared listing file when the symbol-table bit is
        /// set. Each entry gets a block with its type, its use flag, its name and a value line
        /// chosen by type.
        /// </summary>
        public void DumpSymTbl(StreamWriter fileStream, SymTab[] symbolTable)
        {
            if (fileStream != null && (DiagnosticMode & (int)DebugTypes.DEBUG_SYMBL_TBL) != 0)
            {
                // Declared outside the loop, so an entry whose DataType has no case below keeps
                // the index of the entry before it, or 0 (Variable) for the first entry.
                int type = 0;

                // Indexed by type; TKN_OUTPUT maps to 5, which is the Reserved label.
                string[] desc = {"Variable","Variable (Frame)","Constant","Literal","Function","Reserved"};

                // Separates the symbol table from a source listing written earlier to the same
                // file.
                if ((DiagnosticMode & (int)DebugTypes.DEBUG_SRC_CODE) !=0)
                    fileStream.WriteLine("");

                fileStream.WriteLine("Symbol Table");
                fileStream.WriteLine("-------------------------");

                for (int j = 0; j < symbolTable.Count(); j++)
                {
                    switch (symbolTable[j].DataType)
                    {
                        case TOKENS.TKN_VARIABLE:
                            type = 0;
                            break;
                        case TOKENS.TKN_VAR_FRAME:
                            type = 1;
                            break;
                        case TOKENS.TKN_CONST:
                            type = 2;
                            break;
                        case TOKENS.TKN_LITERAL:
                            type = 3;
                            break;
                        case TOKENS.TKN_FUNCTION:
                            type = 4;
                            break;
                        case TOKENS.TKN_OUTPUT:
                            type = 5;
                            break;
                        default:
                            break;
                    }
                    fileStream.Write("Entry {0}:   Type: {1}", j, desc[type]);
                    if (symbolTable[j].Used)
                        fileStream.WriteLine("");
                    else
                        fileStream.WriteLine(" (Not Used)");
                    // Constants print no Name line, only their value.
                    if (type != 2)
                    fileStream.WriteLine("Name: {0}", symbolTable[j].Name);

                    switch (type)
                    {
                        case 2: //  CONSTANT
                            fileStream.WriteLine("Val: {0}", symbolTable[j].Value);
                            break;
                        // For functions the Value field is printed as the parameter count.
                        case 4: //  FUNCTION

                            fileStream.WriteLine("#Parameters: {0}", symbolTable[j].Value);
                            break;
                        case 0: //  VARIABLE
                            // For plain variables and reserved entries, ValAsgnd decides between
                            // printing the stored value and printing TBD.
                            if (symbolTable[j].ValAsgnd)
                                fileStream.WriteLine("Val: {0}", symbolTable[j].Value);
                            else
                                fileStream.WriteLine("Val: TBD");
                            break;
                        case 1: //  VARIABLE (Associated with a Frame)

                            // Frame variables print INPUT followed by two extra blank lines;
                            // reserved entries also end with these blank lines.
                            fileStream.WriteLine("Val: INPUT\n\n");
                            break;
                        case 5:   //  Reserved
                            if (symbolTable[j].ValAsgnd)
                                fileStream.WriteLine("Val: %g\n\n", symbolTable[j].Value);
                            else
                                fileStream.WriteLine("Val: TBD\n\n");
                            break;
                        default: fileStream.WriteLine("");

                            break;
                    }
                    // Printing stops after the first entry whose Used flag is false, so later
                    // entries never appear. For example, with entries 0 and 2 used and entry 1
                    // unused, only entries 0 and 1 are listed.
                    if (!symbolTable[j].Used) break;
                 }
            }
        }
    }
}
