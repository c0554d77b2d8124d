/*
 * Answers a Bitbucket workspace enumeration request by building a client from the credentials and
 * asking it for its top-level groupings. The concrete client type decides the call: Cloud lists
 * workspace slugs, and Data Center lists projects and keeps their keys. Every outcome is returned
 * as a response object rather than thrown.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Handlers.Bitbucket;

/// <summary>
/// Lists the workspace slugs (Cloud) or project keys (Data Center) the credentials can reach; a
/// Cloud slug comes back as the content filter of the storage listing.
/// </summary>
internal class BitbucketEnumerateWorkspaceStrategy : IEnumerateWorkspaceStrategy
{
    private readonly IBitbucketClientFactory _bitbucketClientFactory;
    private readonly ILogger<BitbucketEnumerateWorkspaceStrategy> _logger;

    public BitbucketEnumerateWorkspaceStrategy(IBitbucketClientFactory bitbucketClientFactory, ILogger<BitbucketEnumerateWorkspaceStrategy> logger)
    {
        _bitbucketClientFactory = bitbucketClientFactory;
        _logger = logger;
    }

    public async Task<EnumerateStorageResourcesResponse> EnumerateWorkspaces(CredentialsMessage credentialMessage)
    {
        // Credentials of another type give an Error result without touching the factory. This
        // keeps them apart from the Failure result used when a call throws.
        if (credentialMessage is not BitbucketCredentialsMessage bitbucketCredentials)
        {
            _logger.LogError("Invalid credentials type for Bitbucket workspace enumeration");
            return new EnumerateStorageResourcesResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = "Invalid credentials type for Bitbucket",
                Resources = []
            };
        }

        try
        {
            // The factory's result is matched on its interface. A client that is neither Cloud nor
            // Data Center throws, and the catch below turns that into a Failure.
            var resources = _bitbucketClientFactory.CreateBitbucketClient(bitbucketCredentials, "MDSecureSupplyChain") switch
            {
                IBitbucketCloudClient cloudClient => await cloudClient.GetWorkspaces(),
                IBitbucketDataCenterClient dataCenterClient => (await dataCenterClient.GetProjects()).Select(project => project.Key).ToList(),
                _ => throw new InvalidOperationException("Unsupported Bitbucket client type")
            };

            // An empty list is still Success; only the message differs.
            return new EnumerateStorageResourcesResponse
            {
                Result = RpcResponse.ResultType.Success,
                ResponseMessage = resources.Count == 0 ? "No workspaces found" : "Bitbucket workspaces enumerated successfully",
                Resources = resources
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one from the factory, is logged and its message is copied
            // into the response along with an empty resource list.
            _logger.LogError(ex, "Unexpected error occurred when enumerating Bitbucket workspaces");
            return new EnumerateStorageResourcesResponse
            {
                Result = RpcResponse.ResultType.Failure,
                ResponseMessage = $"Unexpected error occurred when enumerating Bitbucket workspaces. Error: {ex.Message}",
                Resources = []
            };
        }
    }
}
