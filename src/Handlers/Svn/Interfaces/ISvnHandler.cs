using Jalridex.Mddso.SourceCode.Constants;
using Jalridex.Mddso.SourceCode.Models.Svn;

namespace Jalridex.Mddso.SourceCode.Handlers.Svn.Interfaces;

/// <summary>
/// ValidateSvnCredentials returns false on failure, while EnumerateRepositoryContent rethrows.
/// </summary>
public interface ISvnHandler
{
    /// <summary>
    /// Returns false for rejected credentials instead of throwing.
    /// </summary>
    Task<bool> ValidateSvnCredentials(SvnCredentialsMessage svnCredentials, CancellationToken cancellationToken);
    
    /// <summary>
    /// By default, repository content enumeration is for the repository root folder going a depth
    /// of 1 in conjunction with <see cref="SvnConstants.DefaultDepth" />. For more details to PROPFIND
    /// requests with Depth <=> 1, see @https://deploy-preview-651--tigris-polarsys.netlify.app/svn/svn_ch07#svn-ch-7-sect-2.4.1.
    /// </summary>
    Task<List<SvnFile>> EnumerateRepositoryContent(SvnCredentialsMessage credentials, string path = "",
        CancellationToken cancellationToken = default);
}
