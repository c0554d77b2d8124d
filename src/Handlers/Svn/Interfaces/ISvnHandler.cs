using Jalridex.Mddso.SourceCode.Models.Svn;

namespace Jalridex.Mddso.SourceCode.Handlers.Svn.Interfaces;

/// <summary>
/// ValidateSvnCredentials returns false on failure, while EnumerateRepositoryContent rethrows.
/// </summary>
public interface ISvnHandler
{
    Task<bool> ValidateSvnCredentials(SvnCredentialsMessage svnCredentials, CancellationToken cancellationToken);
    
    Task<List<SvnFile>> EnumerateRepositoryContent(SvnCredentialsMessage credentials, string path = "",
        CancellationToken cancellationToken = default);
}
