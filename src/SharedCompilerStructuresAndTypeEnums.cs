using System;
using System.Collections.Generic;


namespace TorleTo.DataProcessing
{
  #region Grammar NT Types
  /// <summary>
  /// The trailing numbers are the ordinal values, so reordering changes every stored or compared
  /// token.
  /// </summary>
  internal enum NT_TOKENS
  {
    NT_ASSIGNMENT,                  //	0
    NT_CLOSE_BRACE,                 //	1
    NT_CLOSE_BRACKET,               //	2
    NT_CLOSE_PAREN,                 //	3
    NT_COMMA,                       //	4
    NT_DOUBLE_QUOTE,                //	5
    NT_EXP,                         //	6
    NT_F_EXP,                       //	7
    NT_ID_ARR,                      //	8
    NT_ID_NAME,                     //	9
    NT_ITERATION,                   //	10
    NT_KEYWORD_INPUT,               //	11
    NT_KEYWORD_OUTPUT,              //	12
    NT_LINE_SEQ,                    //	13
    NT_NUMBER,                      //	14
    NT_OPEN_BRACE,                  //	15
    NT_OPEN_BRACKET,                //	16
    NT_OPEN_PAREN,                  //	17
    NT_PROCESS,                     //	18
    NT_R_PROCESS,                   //	19
    NT_R_SEQUENCE,                  //	20
    NT_R_SPECIFIER_LIST,            //	21
    NT_S_EXP,                       //	22
    NT_S_OPERATOR,                  //	23
    NT_SEQUENCE,                    //	24
    NT_SPECIFIER_LIST,              //	25
    NT_SPECIFIER_TYPE,              //	26
    NT_STRING,                      //	27
    NT_THE_END,                   //	28
    NT_TITLE,                       //	29
    NT_TOK_1,                       //	30
    NT_TOK_2,                       //	31
    NT_TOK_3,                       //	32
    NT_TOKEN                        //	33
  }
  #endregion

  #region Parser Structures used in Plugin for Searching Parser Results
  /// <summary>
  /// Symbol table entry for a name from the formula parser.
  /// </summary>
  internal struct SymTab
  {
    public TOKENS DataType;
    public Int32 EntLine;
    public Boolean Used;
    public String Name;
    public Double Value;
    public Boolean ValAsgnd;
    /// <summary>
    /// Null when the symbol is tied to no process.
    /// </summary>
    public int? processID;
    public Boolean Defined;
  }

  /// <summary>
  /// Holds one parsed line: a token array, the count of tokens used, the line number and its error.
  /// </summary>
  [System.Reflection.Obfuscation(ApplyToMembers=true, Feature="btrplk")]
  internal struct PSrc
  {
    internal TOKENS[] PArry;
    internal Int32 ArSize;
    internal Int32 LineNum;
    internal CMPLR_ERROR ErrorCode;
  }
  #endregion

  #region Parser Error Codes
  /// <summary>
  /// Compiler error codes, with specific errors numbered in sequence from 100; new codes go before
  /// CMPLR_ERR_UNKNOWN so the existing numbers stay the same.
  /// </summary>
  internal enum CMPLR_ERROR
  {
    CMPLR_ERR_NONE = 0,				// No error

    CMPLR_ERR_GRAMMAR = 20,			// grammar is not LALR(1)

    /* Specific Compiler Errors */  /* These are compiler specific error codes and should be in the range of 100 - 200. */
    CMPLR_ERR_SPECIFIC = 100,

    /* Errors for the tokenizer */
    CMPLR_ERR_ILGL_NUMBER,			// 101 Illegal number  (eg 123.435.234.5)
    CMPLR_ERR_MISS_DBLQT,			// 102 String not terminated with a double quote

    /* Errors for the Parser */
    // any token
    CMPLR_ERR_MISS_CLS_SQBKT,			// 103 Missing a close square bracket
    CMPLR_ERR_MISS_CLS_CLBKT,			// 104 Missing a close curly bracket
    CMPLR_ERR_MISS_CLS_PTBKT,			// 105 Missing a close peren bracket

    CMPLR_ERR_SPECIFIER_TYPE,			// 106 Speciefier Type Error
    CMPLR_ERR_SPECIFIER_LIST,			// 107 Speciefier List Error(s) within the list

    CMPLR_ERR_NOT_TKN_L_PAR,			//108 <function>-function missing open '('
    CMPLR_ERR_NOT_TKN_R_PAR,			//109 <function>-function missing close ')'

    CMPLR_ERR_FCTN_MISS_OPN_BRKT,		//110 <function>-function missing open "["  open bracket.
    CMPLR_ERR_FCTN_MISS_CLS_BRKT,		//111 <function>-function missing close "]" close bracket.
    CMPLR_ERR_FCTN_PARAM_TYPE,			//112 <function>-function missing RValue
    CMPLR_ERR_FCTN_PARAM_LIST,			//113 <function>-function no parameters in parameter list.
    CMPLR_ERR_DBL_ASSIGNMENT,			//114 '=' with no '=' just before it.
    CMPLR_ERR_ASSIGN_TO_NON_VAR,		//115 LHS of '=' must be a variable.
    CMPLR_ERR_VAR_UNDEFINED,			//116 Varaible References before Assignment
    /// <summary>
    /// This code is a warning and not an error.
    /// </summary>
    CMPLR_ERR_VAR_NOT_USED,			//117 Assigned Variable(s) not used. (Warning)
    CMPLR_ERR_NO_KW_INPUT,			//118 missing keyword "INPUT".
    CMPLR_ERR_KW_INPUT_LSOE, 			//119 keyword "INPUT" , no LSOE found.
    CMPLR_ERR_NO_KW_OUTPUT,			//120 No keyword "OUTPUT", no default assumed by provided
    CMPLR_ERR_KW_OUTPUT_RSOE, 			//121 keyword "OUTPUT", no RSOE provided.
    CMPLR_ERR_KW_USAGE,				//122 Bad or unknown keyword found (KW keywords are lower case)
    CMPLR_ERR_EXTRA_R_PAR,			//123 Extra ')' , too many for function
    CMPLR_ERR_EXTRA_R_SQBKT,			//124 Extra ']' , too many
    CMPLR_ERR_EXTRA_R_CLBKT,			//125 Extra '}' , too many
    CMPLR_ERR_EXTRA_R_PTBKT,			//126 Extra ')' , too many

    CMPLR_ERR_REASSIGNMENT,			// 127 < variable >  previously defined.
    CMPLR_ERR_MULTIPLE_KW_OUTPUT,		// 128 "OUTPUT" keyword can only be used once.

    /* Errors for the tokenizer re: naming */
    CMPLR_ERR_ILGL_NAME,			//129 Illegal Name/ID (name conflict should never occure)
    CMPLR_ERR_ILGL_CHAR_LSOE,			//130 illegal use of LSOE as part of a specified
    CMPLR_ERR_UNDEF_CHAR,			//131 Undefined char in the alphabet

    /* Errors for the parsing and tokenizing of process specifiers. */
    /*(psCommaValueStr,psCloseBrktValueStr,psCloseBrktValueStr) */

    CMPLR_ERR_NO_ASSIGNMENT,			//132 no assignment done within a line, no last variable def
    CMPLR_ERR_UNKNOWN = 9999			// 9999 unknown error, should never happen
  }
  #endregion

  #region Other Defined Driver Enums

  /// <summary>
  /// Used in blemish mapping.
  /// </summary>
  internal enum DefectMapType
  {
    Column,
    Row,
    Pixel,
    Clusters
  }

  /// <summary>
  /// General use enum for defining what failure mode has occured in executing a method.
  /// </summary>
  [Flags]
  public enum Failure
  {
    /// <summary>
    /// One or more conditions were met that highlight a condition that may or may not be part of "normal" operation, but doesn't necessarily stop
    /// normal operation.
    /// </summary>
    Warning = 1 << 0,
    /// <summary>
    /// One or more conditions were met that highlight an unrecoverable condition or conditions that occured while trying to execute and abort
    /// execution of a given task.
    /// </summary>
    Error = 1 << 1,
    /// <summary>
    /// No Failure Occurred.  A function failed or succeeded but no error or warning was reported.
    /// </summary>
    None = 0
  }


  #endregion
}
