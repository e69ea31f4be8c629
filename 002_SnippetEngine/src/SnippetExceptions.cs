/*
 * Declares the engine's shared callback signatures and two enums: flag values for error states and
 * numbered expression kinds.
 */
namespace SnippetEngine
{
    public delegate object CallExternalFunction(params object[] Params);

    public delegate CompilationDelegateResult CompilationLogEntry(string message, CompilationErrorPosition position);

    [System.Flags]
    public enum ErrorStats
    {
        err_None = 0,
        err_getUnkownVar = 2,
        err_cannotSolveType = 4
    }

    /// <summary>
    /// Members without a value follow the one before them, so etGet is 97, etMinus to etMod are 34
    /// to 37, etLess 105, etLessEqual 113, etXor 9 and etCall 146.
    /// </summary>
    public enum ExpressionType
    {
        etUnknown = 0,
        etSet = 96,
        etGet,
        etEqual = 101,
        etNotEqual = 103,
        etNot = 17,
        etPlus = 33,
        etMinus,
        etMult,
        etDiv,
        etMod,
        etMore = 104,
        etLess,
        etMoreEqual = 112,
        etLessEqual,
        etAnd = 0x7,
        etOr = 8,
        etXor,
        etConst = 145,
        etCall

    }
}
