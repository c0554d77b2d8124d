/*
 * Shared literals: a product header value, a log template and the path separator.
 */
namespace Jalridex.Mddso.SourceCode.Constants;

public static class SourceCodeConstants
{
    public const string MddsoProductHeader = "MDSecureSupplyChain";
    public const string ErrorMessageLogFormat = "{ErrorMessage}";
    public const char PathDelimiter = '/';
}
