/*
 * Internal enum of five members, implicitly valued zero through four in declared order.
 */
namespace SolbeTor
{
    internal enum ElementProcessingResult
    {
        New,
        Continue,
        Finish,
        DoubleFinish,
        FinishAndNew
    }
}
