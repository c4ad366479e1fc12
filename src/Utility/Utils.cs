/*
 * Swaps two variables in place through ref parameters.
 */
namespace PdfiumLiteWPFExtensions.Utility
{
    static class Utils
    {
        public static void Swap<T>(ref T lhs, ref T rhs)
        {
            var lhsValue = lhs;
            lhs = rhs;
            rhs = lhsValue;
        }
    }
}
