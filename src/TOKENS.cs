/*
 * Internal token codes, all negative and grouped into bands; each band opens with a head value,
 * its members count up by one from it, and some bands close with an _END marker.
 */
namespace TorleTo.DataProcessing
{
    enum TOKENS
    {
        TKN_NOT_SET = -4096,
        TKN_VARIABLE = -4095,
        TKN_CONST = -4094,
        TKN_LITERAL = -4093,
        TKN_FUNCTION = -4092,
        TKN_RESERVED = -4091,

        TKN_VAR_FRAME = -4090,

        TKN_LST = -4080,
        TKN_PARAM_LST = -4079,
        TKN_SPACE_LST = -4078, 
        TKN_FRAME_LST = -4077, 
        TKN_ROI_SPEC = -4076, 

        TKN_OPERATION = -3840,
        TKN_MINUS = -3839,
        TKN_UMINUS = -3838,
        TKN_PLUS = -3837,
        TKN_STAR = -3836,
        TKN_SLASH = -3835,
        
        TKN_HAT = -3834,
        
        /// <summary>
        /// TKN_EQUAL sits at -275, so it does not lie between TKN_OPERATION at -3840 and TKN_HAT at
        /// -3834.
        /// </summary>
        TKN_EQUAL = -275,

        TKN_PREDEFINED = -3584,
        TKN_INPUT = -3583,
        TKN_OUTPUT = -3582,
        TKN_PREDEFINED_END = -3581,

        TKN_RESERVED_PARM = -3328,
        TKN_AVERAGE = -3327,
        TKN_SUM = -3326,
        TKN_DESPECKLE = -3325,
        TKN_MEDIAN = -3324,
        
        TKN_FORWARD = -3323, 
        TKN_REVERSE = -3322,
        TKN_MAGNITUDE = -3321,
        TKN_PHASE = -3320,
        
        TKN_HORIZONTALFLIP = -3319,
        TKN_VERTICALFLIP = -3318,
        TKN_HORIZONTALFLIPROTATE90 = -3317,
        TKN_VERTICALFLIPROTATE90 = -3316,
        TKN_ROTATE90 = -3315,
        TKN_ROTATE180 = -3314,
        TKN_ROTATE270 = -3313,
        
        TKN_MINIMUM = -3312,
        TKN_MAXIMUM = -3311,
        TKN_STANDARDDEVIATION = -3310,

        TKN_RESERVED_PARM_END = -3309,

        TKN_SPECIAL_WORD = -3072,
        TKN_RELATIVE_T = -3071,
        TKN_STEP_SIZE = -3070,
        TKN_SPECIAL_WORD_END = -3069,

        TKN_SYMBOLS = -256,
        TKN_L_PAR = -255,
        TKN_R_PAR = -254,
        TKN_L_SQBKT = -253,
        TKN_R_SQBKT = -252,
        TKN_L_CLBKT = -251,
        TKN_R_CLBKT = -250,
        TKN_L_PTBKT = -249,
        TKN_R_PTBKT = -248,
        TKN_COMMA = -247,
        TKN_COLON = -246,
        TKN_DBLQT = -245,

        TKN_EOL = -1314,
        TKN_END = -1313,

        /// <summary>
        /// The names the compiler gives the predefined-word and reserved-parameter bands; the
        /// image-operator band is empty.
        /// </summary>
        TKN_KEYWORD_VAR = TKN_PREDEFINED,
        /// <summary>
        /// The _COUNT aliases hold a band's _END value rather than a count: keyword members lie
        /// strictly between -3584 and -3581, namely TKN_INPUT and TKN_OUTPUT.
        /// </summary>
        TKN_KEYWORD_VAR_COUNT = TKN_PREDEFINED_END,
        /// <summary>
        /// These aliases share values with other members, so ToString on such a value may return
        /// either name.
        /// </summary>
        TKN_BUILTIN_OP = TKN_RESERVED_PARM,
        TKN_BUILTIN_OP_COUNT = TKN_RESERVED_PARM_END,
        TKN_BUILTIN_IMAGE_OP = -2048,
        TKN_BUILTIN_IMAGE_OP_COUNT = -2047,
    }
}
