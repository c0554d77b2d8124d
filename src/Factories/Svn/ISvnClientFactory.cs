/*
 * Supplies an HttpClient for SVN access; it takes no credentials.
 */
namespace Jalridex.Mddso.SourceCode.Factories.Svn;

public interface ISvnClientFactory
{
    HttpClient CreateClient();
}
