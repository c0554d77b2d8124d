/*
 * Declares the SVN operations, a PROPFIND request returning a string and a connection check, both
 * taking credentials on each call.
 */
using Jalridex.Mddso.SourceCode.Models.Svn;

namespace Jalridex.Mddso.SourceCode.Clients.Svn;

public interface ISvnClient
{
    Task<string> SendPropFindRequest(SvnCredentialsMessage credentials, string path, CancellationToken cancellationToken = default);

    Task<bool> CheckConnection(SvnCredentialsMessage credentials, CancellationToken cancellationToken = default);
}
