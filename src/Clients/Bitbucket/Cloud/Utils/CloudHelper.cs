namespace Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud.Utils;

/// <summary>
/// Path and query parts of Bitbucket Cloud addresses.
/// </summary>
public static class CloudHelper
{
    /// <summary>
    /// Escapes each segment of a path, keeping the slashes between them.
    /// </summary>
    public static string? EncodePath(string path) =>
        string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));

    /// <summary>
    /// The limit and start query parameters; a page number, when given, gives the start.
    /// </summary>
    public static string GeneratePaginationQueryParam(int? page, int start, int limit) =>
        $"limit={limit}&start={(page > 0 ? (page.Value - 1) * limit : start)}";
}
