/*
 * Compiles a small line-based formula language into postfix token codes, and evaluates each
 * assignment's right side to a number where every operand is known at compile time. Compile sets
 * the options and calls Z, which strips comments from each source line and runs a
 * recursive-descent parser (Parser_E, Parser_T, Parser_F). Scan and ParseOne feed that parser one
 * token at a time. The parser appends codes to the shared per-line buffer m_PS, and names, numbers
 * and strings go into the shared symbol table m_ST; each operand takes two codes, its symbol index
 * cast to TOKENS and then its kind, so the codes are read back from the end. After a clean line,
 * EvalPCode walks its codes backwards on the m_Temp stack and stores the result in the target's
 * symbol entry. After the first syntax error the remaining lines are only counted; on success
 * Compile copies the symbol table out and builds a reversed concatenation of all lines' codes for
 * the diagnostics dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Keeps all compiler state in fields, so an instance compiles one source at a time; Z resets
    /// the per-compile fields, and it clears the symbol table only by setting its count to zero.
    /// </summary>
    internal class Compiler : IDisposable
    {
        #region CONSTANT VARIABLES ------------------------------------------------------

        /// <summary>
        /// Letters that may begin an identifier; ParseOne reports any other leading character that
        /// is not a digit, dot, quote or minus as undefined.
        /// </summary>
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        /// <summary>
        /// Characters allowed after the first one in an identifier; GetNextChar also uses this list
        /// to reject two names separated only by spaces, as in "ab cd".
        /// </summary>
        private const string LegalVar = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_";
        /// <summary>
        /// Marker pushed on m_Temp for a value known only at run time, such as the input keyword;
        /// negating it is skipped because -double.MinValue would be double.MaxValue, an ordinary
        /// number.
        /// </summary>
        private const double VAR_FRAME = double.MinValue;

        /// <summary>
        /// Bits of the ErrorCheck mask given to Compile: 0x01 reports the first variable never read
        /// after its assignment, and 0x02 requires input to appear on some right side.
        /// </summary>
        private const int ERROR_UNUSED_VAR = 0x01;
        private const int ERROR_NO_KW_INPUT = 0x02;
        private const int ERROR_NO_KW_OUTPUT = 0x04;
        /// <summary>
        /// Keyword names; because ParseOne's search loop increments i once more after a match, a
        /// match at index i becomes TKN_KEYWORD_VAR + i + 1.
        /// </summary>
        private string[] PreDef = { "input", "output" };
        /// <summary>
        /// Built-in names, matched case-sensitively by ParseOne and mapped to TKN_BUILTIN_OP plus
        /// index plus one, so a name added here only parses if TOKENS has a value at that offset
        /// inside the range Parser_F accepts.
        /// </summary>
        private string[] Resrvd = { "average", "sum", "despecklefilter", "medianfilter", "forward",
            "reverse", "magnitude", "phase", "horizontalflip", "verticalflip", "horizontalfliprotate90",
            "verticalfliprotate90", "rotate90", "rotate180", "rotate270", "minimum", "maximum", "standarddeviation"};

        #endregion

        #region LOCAL VARIABLES ---------------------------------------------------------

        /// <summary>
        /// Counts every source line read so far, blank ones included, so it equals the 1-based
        /// number of the line being compiled; errors and new symbol entries record it.
        /// </summary>
        private int m_LineNumber;
        /// <summary>
        /// Unconsumed rest of the current line; scanning removes characters from its front.
        /// </summary>
        private string m_pLnBuf;
        /// <summary>
        /// Lookahead token produced by the most recent Scan.
        /// </summary>
        private TOKENS m_token;
        /// <summary>
        /// Number of codes written to m_PS for the current line, which is also the next free slot.
        /// </summary>
        private int m_pc;
        /// <summary>
        /// Count of live symbol entries; also the slot AddToSymTab fills next.
        /// </summary>
        private int m_NumSTEnt;
        /// <summary>
        /// Symbol index of the entry last found or added; PutTermToPS writes it, so it must come
        /// from the same scan that set m_token.
        /// </summary>
        private int m_STEnt;
        /// <summary>
        /// Symbol index of the OUTPUT entry, -1 until an output assignment is parsed.
        /// </summary>
        private int m_STOutput;
        /// <summary>
        /// Parenthesis depth: each '(' read by ParseOperator or ParseParameters adds one, each ')'
        /// read by ParseOperator subtracts one; Parser_F reports a ')' that takes it below zero as
        /// extra.
        /// </summary>
        private int m_PrCnt;
        /// <summary>
        /// Which bracketed list is being parsed (frame, spatial, parameter or region), or 0 outside
        /// any list; ParseOne and PutSpecifierToPS behave differently inside a frame list.
        /// </summary>
        private TOKENS m_ParseSpecial;
        /// <summary>
        /// Goes false at the first syntax error; most parser steps test it and stop.
        /// </summary>
        private bool m_NoError;
        /// <summary>
        /// True once '=' has been read on the current line, so it separates left-side from
        /// right-side handling.
        /// </summary>
        private bool m_Assignment;
        /// <summary>
        /// Only passed on to the diagnostics dumps.
        /// </summary>
        private bool m_Reverse;
        /// <summary>
        /// Mask of ERROR_* bits from Compile, tested after the last line.
        /// </summary>
        private int m_ErrorCheck;
        /// <summary>
        /// Bit 0x01 is set when input appears on a right side, and bit 0x02 when output appears on
        /// a left side; Compile clears it.
        /// </summary>
        private int m_InputOutput;
        /// <summary>
        /// Set during evaluation the first time input is pushed, and kept until the next compile.
        /// </summary>
        private bool m_KW_Input;
        /// <summary>
        /// Set by the first output assignment; a second one is an error.
        /// </summary>
        private bool m_KW_OutputUsed;
        /// <summary>
        /// Read index into m_PS during evaluation; it moves from the last code down towards index
        /// 3.
        /// </summary>
        private int m_ev;
        /// <summary>
        /// Number of values on the m_Temp evaluation stack.
        /// </summary>
        private int m_tmp;

        /// <summary>
        /// Name and parameter count of a function that EvalBasicFctn can evaluate at compile time.
        /// </summary>
        private struct SupFctn
        {
            public string Name;
            public int NumParam;

            public SupFctn(string name, int parameters)
            {
                Name = name;
                NumParam = parameters;
            }
        }

        /// <summary>
        /// Tells GetNextChar which kind of token has just ended, so it can pick the error for a
        /// second token that follows after spaces.
        /// </summary>
        private enum TYPE_CHECK
        {
            ALPHA_NUMERIC = 1,
            NUMERIC_ONLY = 2,
        }

        #endregion

        #region OBJECT DECLARATIONS -----------------------------------------------------

        /// <summary>
        /// Dump target for source lines, codes and the symbol table; Compile sets its
        /// DiagnosticMode from GenListings.
        /// </summary>
        private Diagnostics diagnostics_ = new Diagnostics();

        #endregion

        #region ARRAY DECLARATIONS ------------------------------------------------------

        /// <summary>
        /// Characters that may begin a number.
        /// </summary>
        private readonly string NumsWDot = "0123456789.";
        /// <summary>
        /// Characters that would continue a number; one found after spaces, as in "12 3", is an
        /// illegal-number error.
        /// </summary>
        private readonly string NmDotExp = "0123456789.e";
        private char[] m_LnBuf = new char[256];
        /// <summary>
        /// One PSrc per recorded line, in source order; SetupPCodeArray reads the list backwards.
        /// </summary>
        private List<PSrc> m_pCELFProg = new List<PSrc>();
        /// <summary>
        /// Postfix codes of the current line, with 100 fixed slots reused for every line.
        /// </summary>
        private TOKENS[] m_PS = new TOKENS[100];
        /// <summary>
        /// Symbol table shared by all lines of one compile, holding names, constants, literals,
        /// functions and OUTPUT in up to 100 entries; m_NumSTEnt counts the live ones.
        /// </summary>
        private SymTab[] m_ST = new SymTab[100];
        /// <summary>
        /// Last recorded error; its Code stays CMPLR_ERR_NONE while compilation is clean.
        /// </summary>
        private CompilerError m_ErrorIndicator = new CompilerError(CMPLR_ERROR.CMPLR_ERR_NONE, 0, 0);
        /// <summary>
        /// Value stack for compile-time evaluation, with 20 slots.
        /// </summary>
        private double[] m_Temp = new double[20];

        #endregion

        /// <summary>
        /// Starts with an empty program list; Z replaces it on every compile.
        /// </summary>
        public Compiler()
        {
            m_pCELFProg = new List<PSrc>();
        }

        /// <summary>
        /// Drops the compiled program list; Z creates a new one, so the instance can still compile
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            DelCELFProg();
        }

        /// <summary>
        /// Maps one punctuation character to its token without consuming it; Scan removes plain
        /// operators afterwards. Only '(' and ')' change m_PrCnt here, and any other character
        /// gives TKN_NOT_SET so that Scan passes it on to ParseOne.
        /// </summary>
        private void ParseOperator(char TChar)
        {
            switch (TChar)
            {
                case '+': m_token = TOKENS.TKN_PLUS; break;
                case '-': m_token = TOKENS.TKN_MINUS; break;
                case '*': m_token = TOKENS.TKN_STAR; break;
                case '/': m_token = TOKENS.TKN_SLASH; break;
                case '=': m_token = TOKENS.TKN_EQUAL; break;
                case ',': m_token = TOKENS.TKN_COMMA; break;
                case '"': m_token = TOKENS.TKN_DBLQT; break;
                case '(': m_token = TOKENS.TKN_L_PAR; m_PrCnt++; break;
                case ')': m_token = TOKENS.TKN_R_PAR; m_PrCnt--; break;
                case '<': m_token = TOKENS.TKN_L_PTBKT; break;
                case '^': m_token = TOKENS.TKN_HAT; break;
                case '>': m_token = TOKENS.TKN_R_PTBKT; break;
                case '[': m_token = TOKENS.TKN_L_SQBKT; break;
                case ']': m_token = TOKENS.TKN_R_SQBKT; break;
                case '{': m_token = TOKENS.TKN_L_CLBKT; break;
                case '}': m_token = TOKENS.TKN_R_CLBKT; break;
                default: m_token = TOKENS.TKN_NOT_SET; break;
            }
        }

        /// <summary>
        /// Compiles the whole source in one pass over lines split on "\n" or "\r\n"; each non-blank
        /// line is parsed on its own into m_PS, recorded as a PSrc and, if clean, evaluated.
        /// Returns one entry per line that produced codes, either its code array or null for a line
        /// that failed; blank lines and lines that emitted nothing add no entry, so list positions
        /// do not match source line numbers.
        /// </summary>
        private List<TOKENS[]> Z(string sourceToCompile)
        {
            // Break the code into individual lines
            var sourceLines = sourceToCompile.Split(new[] { "\n", "\r\n" }, StringSplitOptions.None);

            // Initialize variables used in compilation
            var FrOut = new List<TOKENS[]>();
            // Drops the previous program and starts a new list, so codes from an earlier Compile
            // never reach SetupPCodeArray.
            DelCELFProg();
            m_pCELFProg = new List<PSrc>();
            m_pLnBuf = string.Empty; /* Initialize buffer pLnBuf to empty */
            m_LineNumber = 0; /* Initialize line number counter to 0 */
            m_token = TOKENS.TKN_NOT_SET; /* Initialize token to TKN_NOT_SET */
            m_pc = 0; /* Initialize program counter in PLine of Parse */
            m_NumSTEnt = 0; /* Initialize symbol table structure array pointer */
            // No OUTPUT entry exists yet.
            m_STOutput = -1;
            m_NoError = true;                                         /* reset error flag */
            m_PrCnt = 0;                                              /* parenthesis counter */
            m_ErrorIndicator = new CompilerError(CMPLR_ERROR.CMPLR_ERR_NONE, m_LineNumber, 0);

            m_KW_Input = false;
            m_KW_OutputUsed = false;
            var dumpFile = diagnostics_.DumpOpenFile();

            // This loop operates on individual lines that are passed to the compiler from the formula
            // It checks each line in turn.
            foreach (var line in sourceLines)
            {
                // Comments are removed first, so a '#' outside quotes never reaches the scanner.
                m_pLnBuf = StripComment(line);

                m_pLnBuf = m_pLnBuf.Trim();

                /* If line is empty, do nothing */
                if (m_pLnBuf == string.Empty || m_ErrorIndicator.Code != CMPLR_ERROR.CMPLR_ERR_NONE)
                {
                    // Blank lines still count, so error line numbers match the source; once any
                    // error is recorded, every remaining line is only counted, not parsed.
                    m_LineNumber++;
                    continue;
                }

                m_LineNumber++;

                diagnostics_.DumpSrcCode(dumpFile, m_LineNumber, line);

                // m_pc and m_Assignment are per line; m_NoError is not reset here, because it only
                // goes false together with a recorded error, and after that lines are skipped.
                m_pc = 0; /* Reset program counter to zero */
                m_Assignment = false;
                // Sets the first lookahead token before entering the grammar; the line is parsed
                // as one expression, and Parser_F finds its '='.
                Scan(); /* Scan the line */
                Parser_E(); /* Call the parser */
                // Every line must be an assignment; a bare expression such as "a + 1" fails here.
                if (!m_Assignment)
                {
                    SyntaxError(CMPLR_ERROR.CMPLR_ERR_NO_ASSIGNMENT, m_LineNumber);
                }

                // Parsing stopped before the end of the line without an error of its own: a
                // leftover name, as in "x = 3 y", is reported as an illegal name, and anything
                // else as a grammar error.
                if ((m_token != TOKENS.TKN_EOL) && (m_ErrorIndicator.Code == CMPLR_ERROR.CMPLR_ERR_NONE))
                {
                    if (m_token == TOKENS.TKN_VARIABLE)
                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_ILGL_NAME, m_LineNumber);
                    else
                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_GRAMMAR, m_LineNumber);
                }

                // A line that failed before emitting any code is not recorded at all.
                if (m_pc == 0) continue;
                // If we got here, that means the line has compiled to something.

                PSrc srcLine; // Informatyion about the compilation for this line
                // ArSize keeps the code count even for a failed line, and SetupPCodeArray adds it
                // to the total.
                srcLine.ArSize = m_pc;
                srcLine.LineNum = m_LineNumber;
                srcLine.ErrorCode = m_ErrorIndicator.Code;

                // Add the line to the progam.
                if (m_ErrorIndicator.Code == CMPLR_ERROR.CMPLR_ERR_NONE)
                {
                    // Copies out of m_PS because the next line overwrites that buffer.
                    srcLine.PArry = new TOKENS[m_pc];
                    for (int i = 0; i < m_pc; i++)
                    {
                        srcLine.PArry[i] = m_PS[i];
                    }

                    FrOut.Add(srcLine.PArry);
                }
                else
                {
                    srcLine.PArry = null;
                    FrOut.Add(null);
                }

                diagnostics_.DumpPCode(dumpFile, m_Reverse, m_PS, m_pc, m_ErrorIndicator.Code);
                if (m_ErrorIndicator.Code == CMPLR_ERROR.CMPLR_ERR_NONE)
                {
                    // Evaluates the right side into the target's symbol entry; this is done line
                    // by line so later lines can read values assigned on earlier ones.
                    EvalPCode();
                }

                m_pCELFProg.Add(srcLine);
            }

            // Unused-variable check, run only while no error is recorded: entries are visited in
            // table order, and the first variable never read on a later line stops the loop with
            // an error at the line that created it. Constants, literals, functions and OUTPUT
            // start out marked used, so they never trigger it.
            if ((m_ErrorCheck & ERROR_UNUSED_VAR) != 0)
            {
                for (var i = 0; i < m_NumSTEnt && m_ErrorIndicator.Code == CMPLR_ERROR.CMPLR_ERR_NONE; i++)
                {
                    if (m_ST[i].Used)
                        m_ErrorIndicator = new CompilerError(CMPLR_ERROR.CMPLR_ERR_NONE, m_LineNumber, 0);
                    else
                        m_ErrorIndicator = new CompilerError(CMPLR_ERROR.CMPLR_ERR_VAR_NOT_USED, m_ST[i].EntLine, 0);
                }
            }

            // Input check: fails, reported at the last line number, when no right side used input,
            // unless an earlier error is already recorded.
            if ((m_ErrorCheck & ERROR_NO_KW_INPUT) != 0)
            {
                if ((m_InputOutput & 0x01) == 0)
                {
                    if (m_ErrorIndicator.Code == CMPLR_ERROR.CMPLR_ERR_NONE)
                        m_ErrorIndicator = new CompilerError(CMPLR_ERROR.CMPLR_ERR_NO_KW_INPUT, m_LineNumber, 0);
                }
            }

            // Recomputed from the indicator because the two checks above set it directly, without
            // SyntaxError.
            m_NoError = m_ErrorIndicator.Code == CMPLR_ERROR.CMPLR_ERR_NONE;
            diagnostics_.DumpSymTbl(dumpFile, m_ST);

            if (dumpFile != null) dumpFile.Close();
            // Return the token codes of each compiled line
            return FrOut;
        }

        /// <summary>
        /// Returns the last recorded error; its Code is CMPLR_ERR_NONE after a clean compile.
        /// </summary>
        public CompilerError CompileErrors()
        {
            return m_ErrorIndicator;
        }

        /// <summary>
        /// Entry point: sets the diagnostics mode, the reverse flag and the error-check mask,
        /// compiles through Z and returns true when no error was found. CodesPerLine always
        /// receives Z's per-line result and SrcLines the number of source lines read; SymbolTable
        /// stays null on failure and otherwise gets a copy of the live part of the symbol table.
        /// </summary>
        public bool Compile(string sourceToCompile, out int SrcLines, out SymTab[] SymbolTable, int GenListings,
            bool Reverse, int ErrorCheck, out List<TOKENS[]> CodesPerLine)
        {
            diagnostics_.DiagnosticMode = GenListings;
            m_Reverse = Reverse;
            m_ErrorCheck = ErrorCheck;
            // Cleared here rather than in Z, since each run starts through Compile.
            m_InputOutput = 0;
            SymbolTable = null;
           
            CodesPerLine = Z(sourceToCompile);

            if (m_NoError)                                          /* no errors found in compile, copy the symtab and token buffer */
            {
                // Copies field by field into new entries, so later compiles that overwrite m_ST
                // leave the caller's table unchanged.
                SymbolTable = new SymTab[m_NumSTEnt];                 /* make a non-volatile copy of symbol table */
                for (var i = 0; i < m_NumSTEnt; i++)
                {
                    var tmpSymTab = new SymTab();
                    tmpSymTab.DataType = m_ST[i].DataType;
                    tmpSymTab.EntLine = m_ST[i].EntLine;
                    tmpSymTab.Name = m_ST[i].Name;
                    tmpSymTab.Used = m_ST[i].Used;
                    tmpSymTab.ValAsgnd = m_ST[i].ValAsgnd;
                    tmpSymTab.Value = m_ST[i].Value;
                    SymbolTable[i] = tmpSymTab;
                }

                TOKENS[] PCode;
                // Builds the combined code array only for the diagnostics dump; it is not returned
                // to the caller.
                var stackSize = SetupPCodeArray(out PCode);
                
                diagnostics_.DumpPCodeStack(PCode, stackSize, Reverse, CMPLR_ERROR.CMPLR_ERR_NONE);
            }

            // Counts every source line, blank ones included.
            SrcLines = m_LineNumber;

            return m_NoError;
        }

        #region COMPILER SUPPORT FUNCTIONS ----------------------------------------------

        /// <summary>
        /// Produces the next token in m_token from the front of m_pLnBuf, or TKN_EOL when nothing
        /// is left. Plain operators, '-' among them, are consumed here, and names, numbers and
        /// quoted strings go to ParseOne. '[', '{' and '&lt;' hand the whole list to its parser,
        /// which writes the list's codes straight into m_PS and then scans again, so the parser
        /// never sees a token for the list itself.
        /// </summary>
        private void Scan()
        {
            m_token = TOKENS.TKN_NOT_SET;

            if (!string.IsNullOrEmpty(m_pLnBuf))
            {
                // Spaces between tokens are dropped here, so operators need no spaces around them.
                m_pLnBuf = m_pLnBuf.Trim();
                if (!string.IsNullOrEmpty(m_pLnBuf))
                {
                    var TChar = m_pLnBuf[0];
                    ParseOperator(TChar);

                    // A quote reaches ParseOne still at the front of the buffer, and ParseOne
                    // removes it.
                    if (m_token == TOKENS.TKN_NOT_SET || m_token == TOKENS.TKN_DBLQT)
                        ParseOne(TChar);
                    else if (m_token == TOKENS.TKN_L_SQBKT)
                        ParseSpatialList();
                    else if (m_token == TOKENS.TKN_L_CLBKT)
                        ParseFrameList();
                    else if (m_token == TOKENS.TKN_L_PTBKT)
                        ParseROIEntry();
                    else
                        m_pLnBuf = m_pLnBuf.Remove(0, 1);
                }
                else
                {
                    m_token = TOKENS.TKN_EOL;
                }
            }
            else
            {
                m_token = TOKENS.TKN_EOL;
            }
        }

        /*----------------------------------------------------------------------------*/
        /* Parser functions produce pseudo-cmpl code with post-fix notation */

        private void Parser_E()
        {
            TOKENS Ope;

            // Expression level: an optional leading minus, then terms joined by + or -, with each
            // operator written after its right term so that the codes are postfix. A leading minus
            // applies to the first term only: "-a+b" becomes a UMINUS b +.
            if (m_NoError)
            {
                if (m_token == TOKENS.TKN_MINUS)
                {
                    Ope = TOKENS.TKN_UMINUS;
                    Scan();
                    Parser_T();
                    m_PS[m_pc++] = Ope;
                }
                else
                {
                    Parser_T();
                }

                // Left-associative: "a-b+c" gives a b - c +.
                while (m_NoError && (m_token == TOKENS.TKN_PLUS || m_token == TOKENS.TKN_MINUS))
                {
                    Ope = m_token;
                    Scan();

                    // A run of signs collapses into one operator, each '-' flipping it: "a - -b"
                    // emits a b +, and "a + -b" emits a b -.
                    while (m_token == TOKENS.TKN_PLUS || m_token == TOKENS.TKN_MINUS)
                    {
                        if (m_token == TOKENS.TKN_MINUS)
                            Ope = Ope == TOKENS.TKN_MINUS ? TOKENS.TKN_PLUS : TOKENS.TKN_MINUS;
                        
                        Scan();
                    }

                    Parser_T();
                    m_PS[m_pc++] = Ope;
                }
            }
        }

        /// <summary>
        /// Term level: factors joined by *, / or ^, all at one precedence and left-associative, so
        /// "a^b*c" is evaluated as (a^b)*c.
        /// </summary>
        private void Parser_T()
        {
            TOKENS Ope;

            Parser_F();
            while (m_NoError && (m_token == TOKENS.TKN_STAR || m_token == TOKENS.TKN_SLASH || m_token == TOKENS.TKN_HAT))
            {
                Ope = m_token;
                Scan();
                // A minus right after *, / or ^ negates only the next factor, so "a*-b+c" keeps
                // the +c outside the right operand.
                if (m_token == TOKENS.TKN_MINUS)
                {
                    Scan();
                    Parser_F();
                    m_PS[m_pc++] = TOKENS.TKN_UMINUS;
                }
                else
                    Parser_F();
                m_PS[m_pc++] = Ope;
            }
        }

        /// <summary>
        /// Factor level: writes one operand, reserved word, function call or parenthesised
        /// expression, then handles what may follow it. An '=' after the first factor of a line
        /// makes that factor the assignment target and parses the whole right side recursively, so
        /// the right side's codes follow target, kind, '='. A stray closing bracket after a factor
        /// is reported here.
        /// </summary>
        private void Parser_F()
        {
            if (m_NoError)
            {
                if (m_token == TOKENS.TKN_VARIABLE || m_token == TOKENS.TKN_VAR_FRAME ||
                    m_token == TOKENS.TKN_CONST || m_token == TOKENS.TKN_LITERAL)
                {
                    // Constants and literals are written as symbol index plus kind.
                    if (m_token == TOKENS.TKN_CONST || m_token == TOKENS.TKN_LITERAL)
                        PutTermToPS();
                    else
                    {
                        // m_Assignment becomes true only after '=' is read, so this branch handles
                        // names on the right side: PutVarToPS requires them to have been created
                        // on an earlier line and marks them as read.
                        if (m_Assignment)
                        {
                            /* anything left of the equals sign is an assignment target. */
                            PutVarToPS();
                        }
                        else
                        {
                            // Before '=' the name is written without checks; it becomes the
                            // target.
                            PutTermToPS();
                        }
                    }

                    if (m_NoError)
                        Scan();
                }
                else if (m_token == TOKENS.TKN_FUNCTION)
                {
                    // The function name goes first, then ParseParameters appends each argument's
                    // codes, the count and TKN_PARAM_LST, so EvalBasicFctn meets the count before
                    // the arguments when reading backwards.
                    PutTermToPS();
                    ParseParameters(m_STEnt);
                    Scan();
                }
                else if ((m_token > TOKENS.TKN_BUILTIN_OP && m_token < TOKENS.TKN_BUILTIN_OP_COUNT) ||
                         (m_token > TOKENS.TKN_BUILTIN_IMAGE_OP && m_token < TOKENS.TKN_BUILTIN_IMAGE_OP_COUNT) ||
                         (m_token > TOKENS.TKN_KEYWORD_VAR && m_token < TOKENS.TKN_KEYWORD_VAR_COUNT))
                {
                    // input is allowed only on a right side and output only on a left side; each
                    // use sets its bit in m_InputOutput for the input check at the end of the
                    // compile.
                    if (m_token == TOKENS.TKN_INPUT)
                    {
                        if (m_Assignment)
                            m_InputOutput |= 0x01;
                        else
                            SyntaxError(CMPLR_ERROR.CMPLR_ERR_KW_INPUT_LSOE, m_LineNumber);
                    }
                    else if (m_token == TOKENS.TKN_OUTPUT)
                    {
                        if (!m_Assignment)
                            m_InputOutput |= 0x02;
                        else
                            SyntaxError(CMPLR_ERROR.CMPLR_ERR_KW_OUTPUT_RSOE, m_LineNumber);
                    }

                    if (m_NoError)
                    {
                        PutRsrvToPS();
                        Scan();
                    }
                }
                else if (m_token == TOKENS.TKN_L_PAR)
                {
                    // A parenthesised group is a full expression; the parentheses themselves emit
                    // no codes.
                    Scan();
                    Parser_E();
                    if (m_token != TOKENS.TKN_R_PAR)
                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_NOT_TKN_R_PAR, m_LineNumber);
                    else
                        Scan();
                }
                else
                {
                    // Any other token cannot start a factor; this is also the error for a line
                    // that ends right after an operator, as in "x = 3 +".
                    SyntaxError(CMPLR_ERROR.CMPLR_ERR_NOT_TKN_L_PAR, m_LineNumber);
                }

                if (m_NoError)
                {
                    if (m_token == TOKENS.TKN_EQUAL)
                    {
                        if (m_Assignment)
                            SyntaxError(CMPLR_ERROR.CMPLR_ERR_DBL_ASSIGNMENT, m_LineNumber);

                        if (m_NoError)
                        {
                            // Only a single term may be assigned: exactly two codes so far, from a
                            // variable or the output keyword. For "x = 1", m_PS holds x's index
                            // and TKN_VARIABLE, so TI is x's symbol index.
                            if (m_pc == 2 && (m_PS[1] == TOKENS.TKN_VARIABLE || m_PS[0] == TOKENS.TKN_OUTPUT))
                            {
                                int TI;
                                if (m_PS[1] == TOKENS.TKN_VARIABLE || m_PS[1] == TOKENS.TKN_VAR_FRAME)
                                {
                                    TI = (int)m_PS[0];
                                    // Defined starts false only for variables (see AddToSymTab),
                                    // so a second assignment to the same name on any line is
                                    // rejected.
                                    if (m_ST[TI].Defined)
                                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_REASSIGNMENT, m_LineNumber);
                                    else
                                        m_ST[TI].Defined = true;
                                }
                                else if (m_PS[0] == TOKENS.TKN_OUTPUT)
                                {
                                    if (m_KW_OutputUsed)
                                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_MULTIPLE_KW_OUTPUT, m_LineNumber);
                                    else
                                    {
                                        m_KW_OutputUsed = true;
                                        // OUTPUT gets its own symbol entry, and its index is kept
                                        // so EvalPCode can store the output value there.
                                        AddToSymTab(TOKENS.TKN_OUTPUT, "OUTPUT", -1.0);
                                        m_STOutput = m_STEnt;       /* KEYWORD, OUTPUT, get symtab entry directly */
                                    }
                                }

                                // Stops after a reassignment or repeated-output error, before '='
                                // is written.
                                if (m_ErrorIndicator.Code != CMPLR_ERROR.CMPLR_ERR_NONE) return;

                                // Everything scanned from here on belongs to the right side.
                                m_Assignment = true;
                                m_PS[m_pc++] = m_token;
                                Scan();

                                Parser_E();
                            }
                            else
                            {
                                SyntaxError(CMPLR_ERROR.CMPLR_ERR_ASSIGN_TO_NON_VAR, m_LineNumber);
                            }
                        }
                    }
                    else
                    {
                        // Closers with no matching opener: ')' counts only when the depth has gone
                        // negative, while ']', '}' and '>' are always extra because their list
                        // parsers consume their own closer.
                        if (m_token == TOKENS.TKN_R_PAR && m_PrCnt < 0)
                            SyntaxError(CMPLR_ERROR.CMPLR_ERR_EXTRA_R_PAR, m_LineNumber);
                        else if (m_token == TOKENS.TKN_R_SQBKT)
                            SyntaxError(CMPLR_ERROR.CMPLR_ERR_EXTRA_R_SQBKT, m_LineNumber);
                        else if (m_token == TOKENS.TKN_R_CLBKT)
                            SyntaxError(CMPLR_ERROR.CMPLR_ERR_EXTRA_R_CLBKT, m_LineNumber);
                        else if (m_token == TOKENS.TKN_R_PTBKT)
                            SyntaxError(CMPLR_ERROR.CMPLR_ERR_EXTRA_R_PTBKT, m_LineNumber);
                    }
                }
            }
        }

        /// <summary>
        /// Linear test of whether one character appears in a string.
        /// </summary>
        private bool IsDefinedChar(string listOfChars, char toCheck)
        {
            foreach (var TChar in listOfChars)
                if (toCheck == TChar)
                    return true;
            return false;
        }

        /// <summary>
        /// Reads one operand whose first character, TChar, is still at the front of m_pLnBuf, and
        /// sets m_token, with m_STEnt pointing at its symbol entry where it has one. A quoted
        /// string becomes a literal, a digit or dot starts a number, a letter starts a name, and
        /// '-' followed by a digit gives a negative number; only the list parsers reach that last
        /// case, since Scan consumes '-' as an operator.
        /// </summary>
        private void ParseOne(char TChar)
        {
            if (TChar == '"')
            {
                m_pLnBuf = m_pLnBuf.Remove(0, 1);
                var closingQuote = m_pLnBuf.IndexOf('\"');
                // The closing quote must be at index 1 or later once the opening quote is removed,
                // so an empty "" is reported as a missing quote.
                if (closingQuote > 0)
                {
                    m_token = TOKENS.TKN_LITERAL;
                    // The text between the quotes becomes the entry's name, so equal literals
                    // share one entry.
                    AddToSymTab(TOKENS.TKN_LITERAL, m_pLnBuf.Substring(0, closingQuote), -1);
                    m_pLnBuf = m_pLnBuf.Remove(0, closingQuote + 1);
                }
                else
                {
                    SyntaxError(CMPLR_ERROR.CMPLR_ERR_MISS_DBLQT, m_LineNumber);
                }
            }
            else if (NumsWDot.Contains(TChar))
            {
                ParseNumber(TChar, 1.0);
            }
            else if (TChar == '-')
            {
                // Spaces are allowed between the sign and the digits, as in "- 2".
                m_pLnBuf = m_pLnBuf.Remove(0, 1);
                m_pLnBuf = m_pLnBuf.Trim();
                if (NumsWDot.Contains(m_pLnBuf[0]))
                    ParseNumber(m_pLnBuf[0], -1.0);
                else
                    SyntaxError(CMPLR_ERROR.CMPLR_ERR_ILGL_NUMBER, m_LineNumber);
            }
            else if (IsDefinedChar(Alphabet, TChar))
            {
                var AsciiTxtToInterpret = string.Empty;
                AsciiTxtToInterpret += TChar;

                m_pLnBuf = m_pLnBuf.Remove(0, 1);
                // Collects the rest of the identifier, which ends at the first character outside
                // LegalVar.
                while (m_pLnBuf.Length > 0 && IsDefinedChar(LegalVar, m_pLnBuf[0]) && m_NoError)
                {
                    AsciiTxtToInterpret += m_pLnBuf[0];
                    m_pLnBuf = m_pLnBuf.Remove(0, 1);
                    TChar = m_pLnBuf.Length > 0 ? m_pLnBuf[0] : '\0';
                }

                // Peeks at the following character without consuming it: '(' marks a function call
                // below, and before '=' anything other than '=' directly after the name is an
                // error.
                TChar = GetNextChar(TYPE_CHECK.ALPHA_NUMERIC);

                if (m_NoError)
                {
                    var match = false;

                    var i = 0;
                    // Lookup order is keywords, then t inside a frame list, then existing symbols,
                    // then built-in names, and only then a new symbol. Each for loop increments i
                    // once more after a match, so input yields TKN_KEYWORD_VAR + 1.
                    for (var count = PreDef.Length; i < count && !match; i++)
                        match = string.Compare(PreDef[i], AsciiTxtToInterpret) == 0;

                    if (match)
                        m_token = TOKENS.TKN_KEYWORD_VAR + i;
                    else
                    {
                        // t is a keyword only inside a frame list; anywhere else it is an ordinary
                        // name.
                        if (m_ParseSpecial == TOKENS.TKN_FRAME_LST)
                        {
                            var LocStrng = "t";
                            for (i = 0; i < 1 && !match; i++)
                                match = string.Compare(LocStrng, AsciiTxtToInterpret) == 0;
                            if (match)
                                m_token = TOKENS.TKN_RELATIVE_T;
                        }

                        if (!match)
                        {
                            i = 0;
                            // Existing symbols are matched on name alone, whatever their kind, so
                            // the first entry with that name decides the token.
                            for (var count = m_NumSTEnt; i < count && !match; i++)
                                match = string.Compare(m_ST[i].Name, AsciiTxtToInterpret) == 0;

                            if (match)
                            {
                                // Undoes the extra increment of i.
                                m_STEnt = i - 1;
                                m_token = m_ST[m_STEnt].DataType;
                            }
                            else
                            {
                                i = 0;
                                for (var count = Resrvd.Length; i < count && !match; i++)
                                    match = string.Compare(Resrvd[i], AsciiTxtToInterpret) == 0;
                                if (match)
                                    m_token = TOKENS.TKN_BUILTIN_OP + i;
                                else
                                {
                                    // An unknown name followed, possibly after spaces, by '(' is a
                                    // function; otherwise it is a new variable.
                                    m_token = TChar == '(' ? TOKENS.TKN_FUNCTION : TOKENS.TKN_VARIABLE;
                                    AddToSymTab(m_token, AsciiTxtToInterpret, -1.0);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                SyntaxError(CMPLR_ERROR.CMPLR_ERR_UNDEF_CHAR, m_LineNumber);
            }
        }

        /// <summary>
        /// Characters accepted while a number continues; 'E' passes here, but only lowercase 'e'
        /// takes a following sign and counts as an exponent.
        /// </summary>
        private bool ValidNumeric(char toTest)
        {
            switch (toTest)
            {
                case '.':
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                case 'E':
                case 'e':
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a number that starts with TChar, multiplies it by DNum (1 or -1 for a sign) and
        /// enters it as a constant named by its text without the sign. Example: "2.5e-3" collects
        /// the text 2.5e-3 and parses it to 0.0025; a leading '-' inside a list makes the entry's
        /// value -0.0025 under the same name.
        /// </summary>
        private void ParseNumber(char TChar, double DNum)
        {
            var AsciiTxtToInterpret = string.Empty;
            // A leading dot counts as the first decimal point, so ".5.1" fails at the second dot.
            var cntPnts = TChar == '.' ? 1 : 0;
            var cntExps = 0;

            AsciiTxtToInterpret += TChar;
            m_pLnBuf = m_pLnBuf.Remove(0, 1);

            TChar = GetNextChar(TYPE_CHECK.NUMERIC_ONLY);
            while (ValidNumeric(TChar) && m_NoError && m_pLnBuf.Length > 0)
            {
                AsciiTxtToInterpret += TChar;
                if (TChar == '.')
                {
                    cntPnts++;
                    if (cntPnts > 1)
                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_ILGL_NUMBER, m_LineNumber);
                }
                else if (TChar == 'e')
                {
                    cntExps++;
                    if (cntExps > 1)
                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_ILGL_NUMBER, m_LineNumber);
                    // An exponent sign belongs to the number: the sign is appended and the 'e'
                    // dropped, and the removal below then drops the sign.
                    if (m_pLnBuf.Length > 1 && (m_pLnBuf[1] == '-' || m_pLnBuf[1] == '+'))
                    {
                        AsciiTxtToInterpret += m_pLnBuf[1];
                        m_pLnBuf = m_pLnBuf.Remove(0, 1);
                    }
                }

                // continue goes back to the loop condition, which now fails on m_NoError.
                if (!m_NoError) continue;

                m_pLnBuf = m_pLnBuf.Remove(0, 1);
                TChar = GetNextChar(TYPE_CHECK.NUMERIC_ONLY);
            }

            if (m_NoError)
            {
                m_token = TOKENS.TKN_CONST;
                double valueOut;
                // The invariant culture keeps '.' as the decimal point on every machine; a failed
                // parse is reported as an illegal number.
                if (!double.TryParse(AsciiTxtToInterpret, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out valueOut))
                {
                    SyntaxError(CMPLR_ERROR.CMPLR_ERR_ILGL_NUMBER, m_LineNumber);
                }

                DNum *= valueOut;
                // Constants are matched by name and value, so "3" and a negative "3" from a list
                // get separate entries.
                AddToSymTab(TOKENS.TKN_CONST, AsciiTxtToInterpret, DNum);
            }
        }

        /// <summary>
        /// Returns the character after the token just read without consuming it, or '\0' at the end
        /// of the line. After spaces it skips them and rejects a character that would continue the
        /// same kind of token, as in "12 3" or "ab cd". With no space in between, any character but
        /// '=' is an error until '=' has been read, so "f(x) = 1" fails while "x=1" passes.
        /// </summary>
        private char GetNextChar(TYPE_CHECK Type)
        {
            var RetChar = '\0';

            if (m_pLnBuf.Length > 0)
            {
                if (m_pLnBuf[0] == ' ')
                {
                    m_pLnBuf = m_pLnBuf.Trim();
                    RetChar = m_pLnBuf[0];
                    if (Type == TYPE_CHECK.NUMERIC_ONLY)
                    {
                        if (RetChar != '\0' && NmDotExp.Contains(RetChar))
                            SyntaxError(CMPLR_ERROR.CMPLR_ERR_ILGL_NUMBER, m_LineNumber);
                    }
                    else if (Type == TYPE_CHECK.ALPHA_NUMERIC)
                    {
                        if (RetChar != '\0' && LegalVar.Contains(RetChar))
                            SyntaxError(CMPLR_ERROR.CMPLR_ERR_ILGL_NAME, m_LineNumber);
                    }
                }
                else
                {
                    RetChar = m_pLnBuf[0];
                    if ((!m_Assignment) && RetChar != '=')
                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_ILGL_CHAR_LSOE, m_LineNumber);
                }
            }

            return RetChar;
        }

        /// <summary>
        /// Parses the argument list of the function whose symbol index is STEnt; m_pLnBuf must
        /// begin with '(' because ParseOne only peeked at it. Each argument is a full expression
        /// whose codes are appended in order, and the loop ends when a Scan returns ')'. The
        /// function's entry Value records the count: "f(1, 2)" gives f-index FUNCTION, 1-index
        /// CONST, 2-index CONST, 2, PARAM_LST.
        /// </summary>
        private void ParseParameters(int STEnt)
        {
            var TChar = m_pLnBuf[0];
            m_pLnBuf = m_pLnBuf.Remove(0, 1);

            if (TChar == '(')
            {                                        /* ( Found as expected, parse it out */
                m_PrCnt++;
                var noOfParameters = 0;
                m_ParseSpecial = TOKENS.TKN_PARAM_LST;
                do
                {
                    m_pLnBuf = m_pLnBuf.Trim();
                    if (m_pLnBuf.Count() > 0)
                    {
                        TChar = m_pLnBuf[0];
                        // A ')' found here, as in the empty list "f()", is only noted in m_token
                        // and left in the buffer.
                        if (TChar == ')')
                            m_token = TOKENS.TKN_R_PAR;
                        else if (TChar == ',')
                            m_pLnBuf = m_pLnBuf.Remove(0, 1);
                        else
                        {
                            noOfParameters++;
                            Scan();
                            Parser_E();
                        }
                    }
                    else
                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_FCTN_PARAM_LIST, m_LineNumber);
                } while (m_pLnBuf.Count() > 0 && m_NoError && m_token != TOKENS.TKN_R_PAR);

                if (m_NoError)
                {
                    if (m_token != TOKENS.TKN_R_PAR)
                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_FCTN_MISS_CLS_BRKT, m_LineNumber);
                }

                if (m_NoError)
                {
                    m_ST[STEnt].Value = noOfParameters;

                    m_PS[m_pc++] = (TOKENS)noOfParameters;
                    m_PS[m_pc++] = TOKENS.TKN_PARAM_LST;
                    // With no arguments the ')' is still in the buffer, because no Scan consumed
                    // it; otherwise the last argument's Scan already removed it.
                    if (noOfParameters == 0)
                        m_pLnBuf = m_pLnBuf.Remove(0, 1);
                }
                m_ParseSpecial = 0;
            }
            else
                SyntaxError(CMPLR_ERROR.CMPLR_ERR_FCTN_MISS_OPN_BRKT, m_LineNumber);
        }

        /// <summary>
        /// Parses a square-bracket list such as "[2:5]" into each item's codes, the item count and
        /// TKN_SPACE_LST, then resumes scanning after the ']'. Items are separated by ',' or ':',
        /// the latter rewritten to ',' first, and each must be a number or a variable: "[2:5]"
        /// emits 2-index CONST, 5-index CONST, 2, SPACE_LST.
        /// </summary>
        private void ParseSpatialList()
        {
            var cls_spat_cnt = m_pLnBuf.IndexOf(']');
            if (cls_spat_cnt > 0)
            {
                var parmCounter = 0;
                // The text after the ']' is saved and restored once the list is done.
                var lnBufSave = m_pLnBuf.Substring(cls_spat_cnt + 1, m_pLnBuf.Length - (cls_spat_cnt + 1));
                m_pLnBuf = m_pLnBuf.Remove(0, 1);

                m_ParseSpecial = TOKENS.TKN_SPACE_LST;

                // Copies cls_spat_cnt characters starting after the '['; they run through the ']'
                // itself, so the bracket, not the end of the text, stops the last item.
                var cvtSpLst = new char[cls_spat_cnt];
                int i;
                for (i = 0; i < cls_spat_cnt; i++)
                {
                    if (m_pLnBuf[i] != ':')
                        cvtSpLst[i] = m_pLnBuf[i];
                    else
                        cvtSpLst[i] = ',';
                }

                m_pLnBuf = new string(cvtSpLst);

                var noCommas = 0;
                do
                {
                    m_pLnBuf = m_pLnBuf.Trim();
                    if (m_pLnBuf.Length > 0)
                    {
                        // Each pass handles the text before the next comma; once none is left,
                        // IndexOf gives -1, the loop ends and the last item is parsed below.
                        // ParseOne reads the item from its first character, then the buffer jumps
                        // to the text after the comma.
                        noCommas = m_pLnBuf.IndexOf(',');
                        var nxtTxt = m_pLnBuf.Substring(noCommas + 1, m_pLnBuf.Length - (noCommas + 1));
                        if (noCommas > 0)
                        {
                            parmCounter++;
                            ParseOne(m_pLnBuf[0]);
                            if (m_NoError)
                            {
                                CheckKeyword(parmCounter);
                                if (m_NoError)
                                {
                                    PutSpecifierToPS();
                                    m_pLnBuf = nxtTxt;
                                }
                            }
                        }
                    }
                    else
                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_SPECIFIER_LIST, m_LineNumber);
                } while (noCommas > 0 && m_NoError);

                if (m_NoError)
                {
                    parmCounter++;
                    ParseOne(m_pLnBuf[0]);
                    if (m_NoError)
                    {
                        CheckKeyword(parmCounter);
                        if (m_NoError)
                        {
                            PutSpecifierToPS();

                            // The count and the list kind follow the items, the same layout
                            // ParseParameters uses.
                            m_PS[m_pc++] = (TOKENS)parmCounter;
                            m_PS[m_pc++] = m_ParseSpecial;
                            m_ParseSpecial = 0;

                            m_pLnBuf = lnBufSave;
                            Scan();
                        }
                    }
                }
            }
            else
                SyntaxError(CMPLR_ERROR.CMPLR_ERR_MISS_CLS_SQBKT, m_LineNumber);
        }

        /// <summary>
        /// Parses a brace list such as "{t+1}" into item codes, the item count and TKN_FRAME_LST.
        /// Inside it t is a keyword allowed only as the first item, ':' is a counted TKN_STEP_SIZE
        /// item and '+' is skipped, while numbers, signed ones included, and variables are items.
        /// Example: "{t+1}" emits TKN_RELATIVE_T RESERVED, 1-index CONST, 2, FRAME_LST.
        /// </summary>
        private void ParseFrameList()
        {
            var cls_curly_cnt = m_pLnBuf.IndexOf('}');
            if (cls_curly_cnt > 0)
            {
                var parmCounter = 0;
                m_pLnBuf = m_pLnBuf.Remove(0, 1);

                if (m_pLnBuf.Length > 0)
                {
                    m_ParseSpecial = TOKENS.TKN_FRAME_LST;
                    do
                    {
                        m_pLnBuf = m_pLnBuf.Trim();
                        if (m_pLnBuf.Length > 0)
                        {
                            // Reset so that a skipped '+' adds no item; only a token produced in
                            // this pass is counted.
                            m_token = TOKENS.TKN_NOT_SET;
                            var TChar = m_pLnBuf[0];
                            // The closing brace ends the list and is removed after the loop.
                            if (TChar == '}')
                                break;

                            if (TChar == '+')
                                m_pLnBuf = m_pLnBuf.Remove(0, 1);
                            else if (TChar == ':')
                            {
                                m_token = TOKENS.TKN_STEP_SIZE;
                                m_pLnBuf = m_pLnBuf.Remove(0, 1);
                            }
                            else
                                ParseOne(TChar);

                            if (m_token != TOKENS.TKN_NOT_SET && m_NoError)
                            {
                                parmCounter++;
                                CheckKeyword(parmCounter);
                                if (m_NoError)
                                {
                                    PutSpecifierToPS();
                                }
                            }
                        }
                        else
                            SyntaxError(CMPLR_ERROR.CMPLR_ERR_SPECIFIER_LIST, m_LineNumber);
                    } while (m_pLnBuf.Length > 0 && m_NoError && m_token != TOKENS.TKN_R_CLBKT);

                    if (m_NoError)
                    {
                        m_PS[m_pc++] = (TOKENS)parmCounter;
                        m_PS[m_pc++] = m_ParseSpecial;
                        // Removes the '}' that ended the loop.
                        m_pLnBuf = m_pLnBuf.Remove(0, 1);
                        m_ParseSpecial = 0;
                        Scan();
                    }
                }
            }
            else
                SyntaxError(CMPLR_ERROR.CMPLR_ERR_MISS_CLS_CLBKT, m_LineNumber);
        }

        /// <summary>
        /// Parses an angle-bracket list into item codes, the item count and TKN_ROI_SPEC, then
        /// resumes scanning after the '&gt;'. Items are read one after another by ParseOne, with
        /// leading spaces trimmed, and each must be a number or a variable: "&lt;5&gt;" emits
        /// 5-index CONST, 1, ROI_SPEC, while "&lt;&gt;" emits nothing at all, not even a zero
        /// count.
        /// </summary>
        private void ParseROIEntry()
        {
            var cls_caret_cnt = m_pLnBuf.IndexOf('>');
            if (cls_caret_cnt > 0)
            {
                var parmCounter = 0;
                var lnBufSave = m_pLnBuf.Substring(cls_caret_cnt + 1, m_pLnBuf.Length - (cls_caret_cnt + 1));
                // The text between the brackets becomes the whole buffer, so items cannot run past
                // the '>'.
                m_pLnBuf = m_pLnBuf.Substring(1, cls_caret_cnt - 1);

                m_ParseSpecial = TOKENS.TKN_ROI_SPEC;

                while (m_pLnBuf.Length > 0 && m_NoError)
                {
                    m_pLnBuf = m_pLnBuf.Trim();
                    if (m_pLnBuf.Length > 0)
                    {
                        parmCounter++;
                        ParseOne(m_pLnBuf[0]);
                        if (m_NoError)
                        {
                            PutSpecifierToPS();
                        }
                    }
                    else
                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_SPECIFIER_LIST, m_LineNumber);
                }

                if (m_NoError)
                {
                    if (parmCounter > 0)
                    {
                        m_PS[m_pc++] = (TOKENS)parmCounter;
                        m_PS[m_pc++] = m_ParseSpecial;
                    }

                    m_ParseSpecial = 0;

                    m_pLnBuf = lnBufSave;
                    Scan();
                }
            }
            else
                SyntaxError(CMPLR_ERROR.CMPLR_ERR_MISS_CLS_PTBKT, m_LineNumber);
        }

        /// <summary>
        /// Inside a frame list, t is accepted only as the first item; other lists have nothing to
        /// check here.
        /// </summary>
        private void CheckKeyword(int ParmCounter)
        {
            var KwNotRecognized = false;
            if (m_ParseSpecial == TOKENS.TKN_FRAME_LST)
                KwNotRecognized = (m_token == TOKENS.TKN_RELATIVE_T && !(ParmCounter == 1));
            if (KwNotRecognized)
                SyntaxError(CMPLR_ERROR.CMPLR_ERR_KW_USAGE, m_LineNumber);
        }

        /// <summary>
        /// Writes an operand as two codes, its symbol index cast to TOKENS and then its kind;
        /// evaluation walks backwards, so it meets the kind first.
        /// </summary>
        private void PutTermToPS()
        {
            m_PS[m_pc++] = (TOKENS)m_STEnt;
            m_PS[m_pc++] = m_token;
        }

        private void PutVarToPS()
        {
            if (m_ST[m_STEnt].EntLine < m_LineNumber)
            {
                PutTermToPS();
                m_ST[m_STEnt].Used = true;
            }
            else
                SyntaxError(CMPLR_ERROR.CMPLR_ERR_VAR_UNDEFINED, m_LineNumber);
        }

        /// <summary>
        /// Reserved words take the same two slots as operands, but the token sits where an index
        /// would and TKN_RESERVED marks the pair, which PopToTempStck relies on.
        /// </summary>
        private void PutRsrvToPS()
        {
            m_PS[m_pc++] = m_token;
            m_PS[m_pc++] = TOKENS.TKN_RESERVED;
        }

        /// <summary>
        /// Writes one parameter by kind: constants, literals and functions as plain terms,
        /// variables through the earlier-line check, keywords and built-ins as reserved pairs;
        /// anything else is a parameter-type error.
        /// </summary>
        private void PutParamToPS()
        {
            if (m_NoError)
            {
                if (m_token == TOKENS.TKN_CONST || m_token == TOKENS.TKN_LITERAL || m_token == TOKENS.TKN_FUNCTION)
                    PutTermToPS();
                else if (m_token == TOKENS.TKN_VARIABLE)
                    PutVarToPS();
                else if ((m_token > TOKENS.TKN_KEYWORD_VAR && m_token < TOKENS.TKN_KEYWORD_VAR_COUNT) ||
                         (m_token > TOKENS.TKN_BUILTIN_OP && m_token < TOKENS.TKN_BUILTIN_OP_COUNT))
                    PutRsrvToPS();
                else
                    SyntaxError(CMPLR_ERROR.CMPLR_ERR_FCTN_PARAM_TYPE, m_LineNumber);
            }
        }

        /// <summary>
        /// Writes one list item: numbers as terms, variables through PutVarToPS, and inside a frame
        /// list t and ':' as reserved pairs. Outside a frame list any other item is a
        /// specifier-type error; inside one, other kinds are skipped without an error.
        /// </summary>
        private void PutSpecifierToPS()
        {
            if (m_NoError)
            {
                if (m_token == TOKENS.TKN_CONST)
                {
                    PutTermToPS();
                }
                else if (m_token == TOKENS.TKN_VARIABLE)
                    PutVarToPS();
                else
                {
                    if (m_ParseSpecial == TOKENS.TKN_FRAME_LST)
                    {
                        if (m_token == TOKENS.TKN_RELATIVE_T || m_token == TOKENS.TKN_STEP_SIZE)
                            PutRsrvToPS();
                    }
                    else
                        SyntaxError(CMPLR_ERROR.CMPLR_ERR_SPECIFIER_TYPE, m_LineNumber);
                }
            }
        }

        /// <summary>
        /// Drops the program list reference; code that needs a list creates a new one.
        /// </summary>
        private void DelCELFProg()
        {
            if (m_pCELFProg == null) return;
            m_pCELFProg = null;
        }

        /// <summary>
        /// Records the error and stops parsing; the indicator always holds the most recent call's
        /// code and line.
        /// </summary>
        private void SyntaxError(CMPLR_ERROR ErrorCode, int lineNumber)
        {
            m_ErrorIndicator = new CompilerError(ErrorCode, lineNumber, 0);
            m_NoError = false;
        }

        /// <summary>
        /// Finds or adds a symbol entry and leaves its index in m_STEnt. An existing entry matches
        /// on name and kind, and a constant must also match on value. New variables start
        /// undefined, unassigned and unused, while every other kind starts with all three set, so
        /// only variables face the reassignment, undefined-read and unused checks.
        /// </summary>
        private void AddToSymTab(TOKENS DType, string Name, double Value)
        {
            var match = false;

            for (var i = 0; i < m_NumSTEnt && !match; i++)
            {
                match = string.Compare(m_ST[i].Name, Name) == 0 && m_ST[i].DataType == DType &&
                        (DType == TOKENS.TKN_CONST ? m_ST[i].Value == Value : true);
                if (!match) continue;
                
                m_STEnt = i;
                return;
            }

            m_ST[m_NumSTEnt].DataType = DType;
            m_ST[m_NumSTEnt].Value = Value;
            m_ST[m_NumSTEnt].EntLine = m_LineNumber;
            m_ST[m_NumSTEnt].Used = DType != TOKENS.TKN_VARIABLE;
            m_ST[m_NumSTEnt].ValAsgnd = DType != TOKENS.TKN_VARIABLE;
            m_ST[m_NumSTEnt].Name = Name;
            m_ST[m_NumSTEnt].Defined = DType != TOKENS.TKN_VARIABLE;
            m_STEnt = m_NumSTEnt;
            m_NumSTEnt++;
        }

        /// <summary>
        /// Concatenates every recorded line's codes into one array, last source line first, with
        /// each line's own codes kept in order; lines with errors are skipped, but their sizes
        /// still count toward the total returned. Example: lines with 5 and 7 codes give a 12-code
        /// array with the second line in slots 0-6 and the first in slots 7-11.
        /// </summary>
        private int SetupPCodeArray(out TOKENS[] PCode)
        {
            int i;
            var ArrayUsed = 0;

            foreach (var PSrc in m_pCELFProg)
                ArrayUsed += PSrc.ArSize;
            PCode = new TOKENS[ArrayUsed];

            if (m_pCELFProg.Count <= 0) return ArrayUsed;

            var total = ArrayUsed;
            ArrayUsed = 0;

            for (var j = m_pCELFProg.Count - 1; j >= 0; j--)
            {
                var PSrc = m_pCELFProg[j];
                
                if (PSrc.ErrorCode == CMPLR_ERROR.CMPLR_ERR_NONE)
                {
                    for (i = 0; i < PSrc.ArSize; i++)
                        PCode[ArrayUsed++] = PSrc.PArry[i];
                }
                // Reports the first failing line met in this backward walk, which is the last one
                // in source order, unless an error is already known.
                if (!m_NoError || PSrc.ErrorCode == CMPLR_ERROR.CMPLR_ERR_NONE) continue;

                m_ErrorIndicator = new CompilerError(PSrc.ErrorCode, PSrc.LineNum, 0);
                m_NoError = false;
            }

            return total;
        }

        /// <summary>
        /// Pushes the value of one operand whose kind, pop1, has already been read; the next code
        /// down is its symbol index, or the token itself for a reserved word. Constants and
        /// assigned variables push their Value, and the first input pushes VAR_FRAME and sets
        /// m_KW_Input. Anything else, including a second input, an unassigned variable or a
        /// literal, returns false, which stops evaluation of the line.
        /// </summary>
        private bool PopToTempStck(TOKENS pop1)
        {
            var NoErr = true;
            var TI = m_PS[m_ev--];

            if (pop1 == TOKENS.TKN_CONST)                                   /* Push const var to temporary stack */
                m_Temp[m_tmp++] = m_ST[(int)TI].Value;
            else if (pop1 == TOKENS.TKN_VARIABLE && m_ST[(int)TI].ValAsgnd)      /* Push attributeless var to temporary stack */
                m_Temp[m_tmp++] = m_ST[(int)TI].Value;
            else if (pop1 == TOKENS.TKN_RESERVED)
            {
                switch (TI)
                {
                    case TOKENS.TKN_INPUT:                      /* Push input to temporary stack */
                        if (!m_KW_Input)
                        {
                            // The marker stands for the input value, which is unknown at compile
                            // time.
                            m_Temp[m_tmp++] = VAR_FRAME;
                            m_KW_Input = true;
                        }
                        else
                            NoErr = false;
                        break;
                    default:
                        NoErr = false;
                        break;
                }
            }
            else
                NoErr = false;

            return NoErr;
        }

        /// <summary>
        /// Evaluates the right side of a line that begins with target index, VARIABLE or VAR_FRAME,
        /// '=' or with OUTPUT, RESERVED, '='. Codes are consumed from the last one down to index 3,
        /// the first right-side code, and the value on top of m_Temp goes into the OUTPUT entry or
        /// the target entry, which is marked assigned. Example: "x = 8 / 2" pops '/', then 2, then
        /// 8, and stores 4 in x.
        /// </summary>
        private void EvalPCode()
        {
            if (!m_NoError) return;

            if ((m_PS[1] == TOKENS.TKN_VARIABLE && m_PS[2] == TOKENS.TKN_EQUAL) ||
                (m_PS[1] == TOKENS.TKN_VAR_FRAME && m_PS[2] == TOKENS.TKN_EQUAL) ||
                (m_PS[0] == TOKENS.TKN_OUTPUT && m_PS[1] == TOKENS.TKN_RESERVED && m_PS[2] == TOKENS.TKN_EQUAL))
            {
                var NoErr = true;
                // The loop body is empty: EvalOne runs as the increment step, after the condition
                // has tested m_ev and the previous result.
                for (m_ev = (m_pc - 1), m_tmp = 0; m_ev >= 3 && NoErr != false; NoErr = EvalOne()) ;
                if (NoErr)
                {
                    if (m_PS[0] == TOKENS.TKN_OUTPUT)
                    {
                        m_ST[m_STOutput].Value = m_Temp[m_tmp - 1];
                        m_ST[m_STOutput].ValAsgnd = true;
                    }
                    else
                    {
                        var TI = (int)m_PS[0];

                        // Once any line has used input, variable targets stop receiving evaluated
                        // values for the rest of the compile, and only their kind is set to
                        // TKN_VARIABLE.
                        if (!m_KW_Input)
                        {
                            m_ST[TI].Value = m_Temp[m_tmp - 1];
                            m_ST[TI].ValAsgnd = true;
                        }
                        else
                        {
                            if (m_PS[1] == TOKENS.TKN_VARIABLE)
                            {
                                m_ST[TI].DataType = TOKENS.TKN_VARIABLE;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates one subexpression that ends at m_ev and leaves its value on m_Temp: an
        /// operator recurses for its operands, TKN_PARAM_LST evaluates a function call, and any
        /// other code is an operand kind.
        /// </summary>
        private bool EvalOne()
        {
            var NoErr = true;
            var pop1 = m_PS[m_ev--];

            if (pop1 == TOKENS.TKN_MINUS || pop1 == TOKENS.TKN_UMINUS || pop1 == TOKENS.TKN_PLUS ||
                     pop1 == TOKENS.TKN_STAR || pop1 == TOKENS.TKN_SLASH || pop1 == TOKENS.TKN_HAT)
                NoErr = EvalBasicCalc(pop1);
            else if (pop1 == TOKENS.TKN_PARAM_LST)
                NoErr = EvalBasicFctn();
            else
                NoErr = PopToTempStck(pop1);

            return NoErr;
        }

        /// <summary>
        /// Applies one arithmetic operator after evaluating its one or two operands with EvalOne.
        /// Operands are read backwards, so the left one is evaluated last and ends on top; T1 is
        /// the left value and T2 the right, and "7 - 2" gives T1 = 7 and a result of 5. Division by
        /// zero gives 0, and VAR_FRAME in either operand makes the result VAR_FRAME.
        /// </summary>
        private bool EvalBasicCalc(TOKENS Ope)
        {
            var calcNoErr = true;

            var numOpe = Ope == TOKENS.TKN_UMINUS ? 1 : 2;

            var i = 0;
            // Stops early if the codes run out before index 3; i then stays short and no result is
            // computed.
            while (m_ev >= 3 && (i < numOpe && calcNoErr != false))
            {
                calcNoErr = EvalOne();
                if (calcNoErr)
                    i++;
            }

            if (calcNoErr && i == numOpe)
            {
                if (Ope == TOKENS.TKN_UMINUS)
                {
                    if (m_Temp[m_tmp - 1] != VAR_FRAME)
                    {
                        m_Temp[m_tmp - 1] *= (-1.0);
                    }
                }
                else if (m_tmp > 1 && m_Temp[m_tmp - 1] != VAR_FRAME && m_Temp[m_tmp - 2] != VAR_FRAME)
                {
                    var T1 = m_Temp[m_tmp - 1];
                    var T2 = m_Temp[m_tmp - 2];
                    m_tmp -= 2;
                    switch (Ope)
                    {
                        case TOKENS.TKN_MINUS:
                            m_Temp[m_tmp++] = (T1 - T2);
                            break;
                        case TOKENS.TKN_PLUS:
                            m_Temp[m_tmp++] = (T1 + T2);
                            break;
                        case TOKENS.TKN_STAR:
                            m_Temp[m_tmp++] = (T1 * T2);
                            break;
                        case TOKENS.TKN_SLASH:
                            m_Temp[m_tmp++] = (T2 != 0.0 ? T1 / T2 : 0.0);
                            break;
                        case TOKENS.TKN_HAT:
                            m_Temp[m_tmp++] = (Math.Pow(T1, T2));
                            break;
                    }
                }
                else if (m_tmp > 1)
                {
                    m_tmp -= 2;
                    m_Temp[m_tmp++] = VAR_FRAME;
                }
            }
            return calcNoErr;
        }

        /// <summary>
        /// Returns the largest of three values.
        /// </summary>
        private double FnA(double P1, double P2, double P3)
        {
            double Ret = (P1 > P2) ? P1 : P2;
            Ret = (Ret > P3) ? Ret : P3;

            return Ret;
        }

        /// <summary>
        /// Returns the smaller of two values.
        /// </summary>
        private double FnB(double P1, double P2)
        {
            double Ret = (P1 < P2) ? P1 : P2;

            return Ret;
        }

        /// <summary>
        /// Returns the negated value.
        /// </summary>
        private double FnC(double P1)
        {
            double Ret = -P1;

            return Ret;
        }

        /// <summary>
        /// Always returns 4.
        /// </summary>
        private double FnD()
        {
            double Ret = 4;

            return Ret;
        }

        /// <summary>
        /// Always returns 5.
        /// </summary>
        private double FnE()
        {
            double Ret = 5;

            return Ret;
        }

        /// <summary>
        /// Evaluates a function call when its name and argument count match a SupFctn entry: reads
        /// the count stored before TKN_PARAM_LST, evaluates that many arguments, then expects
        /// TKN_FUNCTION and the function's symbol index. Only the first five table entries are
        /// searched, and TI is reused, changing from a symbol index to a table index. An unknown
        /// name or a wrong count returns false, which stops the line's evaluation.
        /// </summary>
        private bool EvalBasicFctn()
        {
            var SupFctns = new[] { new SupFctn("FnA", 3), new SupFctn("FnB", 2),
                new SupFctn("FnC", 1), new SupFctn("FnD", 0), new SupFctn("FnE", 0),
                new SupFctn("Sqrt", 1), new SupFctn("StdDev", 1) } ;

            var FctnNoErr = true;

            // ParseParameters wrote the count as (TOKENS)noOfParameters.
            var NumParam = (int)m_PS[m_ev--];

            var i = 0;

            bool isSup;
            while (m_ev >= 3 && (i < NumParam && FctnNoErr != false))
            {
                var pop1 = m_PS[m_ev--];
                if (pop1 == TOKENS.TKN_MINUS || pop1 == TOKENS.TKN_UMINUS || pop1 == TOKENS.TKN_PLUS ||
                         pop1 == TOKENS.TKN_STAR || pop1 == TOKENS.TKN_SLASH || pop1 == TOKENS.TKN_HAT)
                    FctnNoErr = EvalBasicCalc(pop1);
                else if (pop1 == TOKENS.TKN_PARAM_LST)
                    FctnNoErr = EvalBasicFctn();
                else
                    FctnNoErr = PopToTempStck(pop1);

                if (FctnNoErr)
                    i++;
            }

            // Fewer arguments than the count means the codes ran out, so nothing is evaluated.
            if (!(FctnNoErr && i == NumParam)) return FctnNoErr;
            
            var pop = m_PS[m_ev--];

            if (pop != TOKENS.TKN_FUNCTION) return FctnNoErr;
            
            var TI = (int)m_PS[m_ev--];

            isSup = false;
            
            i = 0;
            while (i < 5 && !isSup)
            {
                isSup = (string.Compare(SupFctns[i].Name, m_ST[TI].Name) == 0) && (SupFctns[i].NumParam == NumParam);
                if (isSup)
                    TI = i;
                i++;
            }

            if (isSup)
            {
                // Three slots cover the largest supported arity. Arguments were pushed last-first,
                // so P[0] is the first argument in source order: for "FnB(4, 9)" P[0] is 4 and
                // P[1] is 9, and 4 replaces both on m_Temp.
                var P = new double[3];
                for (i = 0; i < NumParam; i++)
                    P[i] = m_Temp[(m_tmp - 1) - i];
                m_tmp -= NumParam;
                switch (TI)
                {
                    case 0:
                        m_Temp[m_tmp++] = FnA(P[0], P[1], P[2]);
                        break;
                    case 1:
                        m_Temp[m_tmp++] = FnB(P[0], P[1]);
                        break;
                    case 2:
                        m_Temp[m_tmp++] = FnC(P[0]);
                        break;
                    case 3:
                        m_Temp[m_tmp++] = FnD();
                        break;
                    case 4:
                        m_Temp[m_tmp++] = FnE();
                        break;
                }
            }
            else
                FctnNoErr = false;

            return FctnNoErr;
        }

        #endregion

        #region Helper Functions ----------------------------------------------

        /// <summary>
        /// The first alternative matches a whole quoted string, so a '#' inside it is consumed
        /// there; the second alternative runs from a '#' outside quotes to the end of the line.
        /// </summary>
        private static readonly Regex stripCommentRegEx_ = new Regex("(?:\".*?\")|(#.*$)");

        // Strip comments from a line.
        //
        // Our current syntax for comments is that everything after a '#' is a comment.
        // However, strings could contain # characters.   To handle this, we define a regex
        // that matches quoted strings or forms starting with # and continuing to the end of
        // the line.     If we find a # form, then we remove it.      Otherwise we return
        // the original string.
        private static string StripComment(string line)
        {
            // Only the '#' alternative can produce a match starting with '#', and it runs to the
            // end of the line, so there is at most one such match and SingleOrDefault cannot
            // throw. An unclosed quote does not shield a '#': in x = "a#b the quoted alternative
            // fails and "#b" is removed, while x = "a#b" # note keeps the quoted part and loses "
            // # note" onward.
            var allMatches = stripCommentRegEx_.Matches(line).Cast<Match>();
            const string commentMarker_ = "#";
            var matchStartingWithComment = allMatches.
                SingleOrDefault( m => m.Value.StartsWith ( commentMarker_ ) );

            if ( matchStartingWithComment == null )
            {
                return line;
            }

            var stripped = line.Remove ( matchStartingWithComment.Index );
            return stripped;
        }

        #endregion
    }
}
