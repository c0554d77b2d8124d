/*
 * Checks SVN credentials and lists repository folder content through an injected SVN client,
 * leaving XML parsing to a pagination helper. ValidateSvnCredentials logs any client failure and
 * answers false, so callers see such failures only as false. EnumerateRepositoryContent sends a
 * PROPFIND for a trimmed path, parses the multistatus reply into SvnFile entries, and logs then
 * rethrows any error.
 */
using Microsoft.Extensions.Logging;
using Jalridex.Mddso.SourceCode.Clients.Svn;
using Jalridex.Mddso.SourceCode.Handlers.Svn.Interfaces;
using Jalridex.Mddso.SourceCode.Helpers.Svn;
using Jalridex.Mddso.SourceCode.Models.Svn;

namespace Jalridex.Mddso.SourceCode.Handlers.Svn;

public sealed class SvnHandler(
    ISvnClient svnClient,
    ISvnPaginationHelper paginationHelper,
    ILogger<SvnHandler> logger) : ISvnHandler
{
    private readonly ISvnClient _client = svnClient;
    private readonly ISvnPaginationHelper _paginationHelper = paginationHelper;
    private readonly ILogger<SvnHandler> _logger = logger;
    public async Task<bool> ValidateSvnCredentials(SvnCredentialsMessage svnCredentials,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            return await _client.CheckConnection(svnCredentials, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error ocured while updating a SVN Connection. Exception details: {ExceptionDetails}",
                ex.Message);
            return false;
        }
    }
    
    public async Task<List<SvnFile>> EnumerateRepositoryContent(SvnCredentialsMessage credentials, string path = "", CancellationToken cancellationToken = default)
    {
        // Null becomes empty and "/trunk/src/" becomes "trunk/src". The same trimmed value goes to
        // both the request and the parser.
        var relativePath = path?.Trim('/') ?? string.Empty;

        try
        {
            var xmlResponse = await _client.SendPropFindRequest(credentials, relativePath, cancellationToken);
            
            return _paginationHelper.ParseSvnFilesFromMultiStatusResponse(xmlResponse, relativePath, exitAtFirstFileFound: false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "An error occurred while enumerating SVN repository content at path: {Path}. Exception details: {ExceptionDetails}",
                path, ex.Message);
            // A bare throw keeps the original stack trace after logging.
            throw;
        }
    }
}
