using Microsoft.Extensions.Logging;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Handlers.Svn.Interfaces;
using Jalridex.Mddso.SourceCode.Models.Svn;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Handlers.Svn;

/// <summary>
/// Checks SVN credentials for a connection test and maps the result to an RPC result type.
/// </summary>
internal class SvnTestConnectionStrategy(
    ISvnHandler svnHandler,
    ILogger<SvnTestConnectionStrategy> logger) : ITestConnectionStrategy
{
    private readonly ISvnHandler _svnHandler = svnHandler;
    private readonly ILogger<SvnTestConnectionStrategy> _logger = logger;
    
    public async Task<TestConnectionCommandResponse> TestConnection(TestConnectionCommandRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        
        // A wrong credentials type throws here, outside the try block, so it reaches the caller
        // instead of becoming an Error response.
        var svnCredMsg = request.Credentials as SvnCredentialsMessage ?? throw new InvalidOperationException("Invalid credentials type for SVN.");
        
        try
        {
            // A request with no service is rejected before any network call is made.
            if(request.Service is  null)
            {
                _logger.LogError("Could not retrieve Service name based on the given credentials during connection update");
                return new TestConnectionCommandResponse
                {
                    Result = RpcResponse.ResultType.Failure,
                    ResponseMessage = "Could not retrieve Service name based on the given credentials during connection update"
                };
            }
            // ValidateSvnCredentials already turns its own errors into false, so a plain Failure here
            // usually comes from that path, and no message is attached.
            var result = await _svnHandler.ValidateSvnCredentials(svnCredMsg, cancellationToken);
            return new TestConnectionCommandResponse
            {
                Result = result ? RpcResponse.ResultType.Success : RpcResponse.ResultType.Failure,
            };
        }
        catch (Exception ex)
        {
            // Errors thrown outside the handler call end up here and return Error, which
            // is a different result from Failure.
            _logger.LogError(ex, "Unexpected error occured when trying to validate SVN service credentials.");
            return new TestConnectionCommandResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = "Unexpected error occured when trying to validate SVN service credentials. Error: " + ex.Message
            };
        }
    }
}
