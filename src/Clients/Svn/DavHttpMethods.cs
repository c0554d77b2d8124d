/*
 * Holds the WebDAV PROPFIND verb, which HttpMethod has no built-in property for.
 */
namespace Jalridex.Mddso.SourceCode.Clients.Svn;

public static class DavHttpMethods
{
    public static readonly HttpMethod PropFind = new HttpMethod("PROPFIND");
}
