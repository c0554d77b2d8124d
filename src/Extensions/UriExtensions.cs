namespace Jalridex.Mddso.SourceCode.Extensions;

public static class UriExtensions
{
    /// <summary>
    /// Gets the repository name from a given domain url
    /// </summary>
    /// <param name="domainUrl">The domainUrl</param>
    /// <returns>The repository name from domain</returns>
    public static string GetRepositoryName(this string domainUrl)
    {
        try
        {
            var domainUri = new Uri(domainUrl);
            return $"{domainUri.Host}{domainUri.AbsolutePath}".Trim('/');
        }
        catch
        {
            return "";
        }
    }

}
