/*
 * Lets a possibly null string be tested for null, empty or whitespace through an extension call.
 */
namespace jalridex.mdcs.common
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string? value) => string.IsNullOrWhiteSpace(value);
    }
}
