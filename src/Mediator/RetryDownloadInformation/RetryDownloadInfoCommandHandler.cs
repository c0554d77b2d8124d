/*
 * Rebuilds download information for one source-code object when an earlier attempt needs retrying,
 * as a MediatR request handler. Handle picks a provider branch from the request's protocol type.
 * Each branch parses the object-storage metadata JSON carried on the event and checks that the
 * storage message holds credentials for that provider. It then builds a client through the
 * injected factory and passes the credentials and object location to the retriever helper. A
 * non-null helper result becomes a Success response and a null one becomes an Error response.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using Mddso.Common.Events;
using Mddso.Common.Models;
using Octokit;
using jalridex.mdcs.common;
using Jalridex.Mddso.SourceCode.Constants;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Factories.GitHub;
using Jalridex.Mddso.SourceCode.Helpers;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using System.Web;

namespace Jalridex.Mddso.SourceCode.Mediator.RetryDownloadInformation;

internal class RetryDownloadInfoCommandHandler:
    IRequestHandler<RetryDownloadInfoCommandRequest, RetryDownloadInfoCommandResponse>
{
    private readonly IGitHubClientFactory _gitHubClientFactory;
    private readonly IBitbucketClientFactory _bitbucketClientFactory;
    private readonly IRetrieverHandlerHelper _retrieverHandlerHelper;
    private readonly ILogger<RetryDownloadInfoCommandHandler> _logger;

    public RetryDownloadInfoCommandHandler(IGitHubClientFactory gitHubClientFactory,
        IBitbucketClientFactory bitbucketClientFactory,
        IRetrieverHandlerHelper retrieverHandlerHelper,
        ILogger<RetryDownloadInfoCommandHandler> logger)
    {
        _gitHubClientFactory = gitHubClientFactory;
        _bitbucketClientFactory = bitbucketClientFactory;
        _retrieverHandlerHelper = retrieverHandlerHelper;
        _logger = logger;
    }

    public async Task<RetryDownloadInfoCommandResponse> Handle(RetryDownloadInfoCommandRequest request,
        CancellationToken cancellationToken)
    {
        // Stops before any provider work if the caller already cancelled; this exception leaves
        // unwrapped, unlike failures inside the provider branches.
        cancellationToken.ThrowIfCancellationRequested();

        // Only GitHub and Bitbucket are served; any other protocol throws
        // InvalidOperationException straight out of Handle, while exceptions from the two branches
        // arrive wrapped in DownloadInformationRetrieverException.
        DownloadObjectInformation downloadInformation = request.ProtocolType switch
        {
            ProtocolType.GitHub => await RegenerateGitHubFileDownloadLink(request.GenerateDownloadObjectInformationEvent,
                request.StorageMessage, cancellationToken),
            ProtocolType.Bitbucket => await RegenerateBitbucketFileDownloadLink(request.GenerateDownloadObjectInformationEvent,
                request.StorageMessage, cancellationToken),
            
            _ => throw new InvalidOperationException(
                $"Unsupported protocol type provided for resilient retry: {request.ProtocolType}")
        };


        // A null from the retriever helper is reported as an Error response rather than thrown, so
        // callers must check Result before reading DownloadInformation.
        if (downloadInformation is not null)
        {
            return new RetryDownloadInfoCommandResponse
            {
                DownloadInformation = downloadInformation,
                Result = HandlerResponse.ResultType.Success
            };
        }
        else
        {
            return new RetryDownloadInfoCommandResponse
            {
                DownloadInformation = null,
                Result = HandlerResponse.ResultType.Error,
                ResponseMessage = $"Fatal error. Could not receive download information for the requested protcol type [{request.ProtocolType}"
            };
        }
        
    }
    
    /// <summary>
    /// Looks up the object's repository through the GitHub API, then asks the helper for REST
    /// download information using the client's token, the repository URL and the object path from
    /// the event.
    /// </summary>
    private async Task<DownloadObjectInformation> RegenerateGitHubFileDownloadLink(GenerateDownloadObjectInformationRpcEvent requestEvent,
        SourceCodeDiscoveryStorageMessage storageMessage,
        CancellationToken cancellationToken)
    {
        try
        {
             // The metadata arrives as a JSON string on the event; a null parse result becomes a
             // JsonException, which the catch below wraps.
             var gitHubMetadata =
                    JsonParser<GitHubSdkObjectStorageMetadata>.Deserialize(requestEvent.ObjectStorageMetadata) ??
                    throw new JsonException($"Could not deserialize object storage metadata for {requestEvent.ObjectStorageMetadata}");

                var gitHubObjectMetadata = new GitHubObjectDownloadMetadata
                {
                    ObjectId = gitHubMetadata.Path,
                    RepositoryId = gitHubMetadata.RepositoryId,
                    ObjectPath = requestEvent.ObjectPath,
                    ObjectSize = requestEvent.ObjectSize
                };

                // Requires the generic storage message carrying GitHub credentials; a base message
                // or one with another credential type is logged and rejected.
                if (storageMessage is SourceCodeDiscoveryStorageMessage<GitHubCredentialsMessage> directGitHubConfiguration)
                {
                    var gitHubClient = _gitHubClientFactory.CreateGitHubClient(directGitHubConfiguration.Credentials, cancellationToken);
                    var token = gitHubClient.Connection.Credentials.GetToken();
                    // Fetches the repository by id and blocks on the task to read its API URL,
                    // which the helper uses as the base for its lookup.
                    var repositoryUri =  gitHubClient.Repository.Get(gitHubObjectMetadata.RepositoryId).Result.Url;
                    return await _retrieverHandlerHelper.GetGitHubRestDownloadInformation(token, repositoryUri, gitHubObjectMetadata.ObjectPath, cancellationToken);
                }
                else
                {
                    _logger.LogError("Error during resilient retry on GitHubSdk: Invalid storageMessage provided!"); 
                    throw new InvalidOperationException("Error during resilient retry on GitHubSdk: Invalid storageMessage provided!");
                }
        }
        catch (Exception ex)
        {
            // Every failure here, including the deliberate InvalidOperationException and
            // JsonException, leaves as DownloadInformationRetrieverException, with the original
            // kept as inner exception and its message appended.
            throw new DownloadInformationRetrieverException("Could not retrieve download information. Details: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Waits first and makes no API round trip: the self link already stored in the metadata goes
    /// to the helper together with the object size.
    /// </summary>
    private async Task<DownloadObjectInformation> RegenerateBitbucketFileDownloadLink(GenerateDownloadObjectInformationRpcEvent requestEvent, 
        SourceCodeDiscoveryStorageMessage storageMessage,
        CancellationToken cancellationToken)
    {
        try
        {
            
            // Waits the fixed Bitbucket retry interval before doing anything; a cancellation
            // during the wait raises TaskCanceledException, which the catch converts like any
            // other failure.
            await Task.Delay(BitbucketConstants.RetryWaitTime, cancellationToken);
            var bitbucketMetadata =
                    JsonParser<BitbucketSdkObjectStorageMetadata>.Deserialize(requestEvent.ObjectStorageMetadata) ??
                    throw new JsonException($"Could not deserialize object storage metadata for {requestEvent.ObjectStorageMetadata}");

                var bitbucketObjectDownloadMetadata = new BitbucketObjectDownloadMetadata
                {
                    ObjectId = HttpUtility.UrlEncode(bitbucketMetadata.Path),
                    RepositoryId = bitbucketMetadata.RepositoryId,
                    CommitHash = bitbucketMetadata.CommitHash,
                    ObjectPath = requestEvent.ObjectPath,
                    ObjectSize = requestEvent.ObjectSize,
                    LinkSelf = bitbucketMetadata.LinkSelf
                };
            
                if (storageMessage is SourceCodeDiscoveryStorageMessage<BitbucketCredentialsMessage> bitbucketStorageMessage)
                {
                    // The client is built only to obtain the authentication scheme and credential
                    // for the helper's direct REST call.
                    var bitbucketClient = _bitbucketClientFactory.CreateBitbucketClient(bitbucketStorageMessage.Credentials, "MDSecureSupplyChain");
                    var authScheme = bitbucketClient.GetScheme();
                    var credential = bitbucketClient.GetCredential();
                    return _retrieverHandlerHelper.GetBitbucketRestDownloadInformation(authScheme, 
                                                                    credential,
                                                                    bitbucketObjectDownloadMetadata.LinkSelf,
                                                                    bitbucketObjectDownloadMetadata.ObjectSize);
                }
                else
                {
                    _logger.LogError("Error during resilient retry on BitbucketSdk: Invalid storageMessage provided!");
                    throw new InvalidOperationException("Error during resilient retry on BitbucketSdk: Invalid storageMessage provided!");
                }
        }
        catch (Exception ex)
        {
            throw new DownloadInformationRetrieverException("Could not retrieve download information. Details: " + ex.Message, ex);
        }
    }
}
