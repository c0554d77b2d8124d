/*
 * Resolves where a GitHub repository sits for a scan and hands that location to a handler chosen
 * by discovery mode. StartDiscovery checks that the storage message carries GitHub credentials and
 * builds one client from them. GetGitHubDirectoryDetails then uses the mode to build the details.
 * MultipleArchiveProcessing reads them from stored JSON and takes the branch from the scan, while
 * Storage looks the repository up by id through the client. The same client, the details and the
 * scan id then go to the handler that the factory creates for that mode, and its result is
 * returned unchanged.
 */
using Mddso.Common.Data.Projections;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Helpers;
using Mddso.Common.Models;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Factories.GitHub;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Octokit;
using System.Text.Json;

namespace Jalridex.Mddso.SourceCode.Services.Discovery;

internal sealed class GitHubRegularDiscovery : IDiscovery
{
    /// <summary>
    /// Builds a client per request from that request's credentials; the one client serves both the
    /// repository lookup and the handler.
    /// </summary>
    private readonly IGitHubClientFactory _gitHubClientFactory;
    private readonly IGithubDiscoveryHandlerFactory _gitHubDiscoveryHandlerFactory;

    public GitHubRegularDiscovery(
        IGitHubClientFactory gitHubClientFactory,
        IGithubDiscoveryHandlerFactory gitHubDiscoveryHandlerFactory)
    {
        _gitHubClientFactory = gitHubClientFactory;
        _gitHubDiscoveryHandlerFactory = gitHubDiscoveryHandlerFactory;
    }
    
    public async Task<DiscoveryRequestFinishedInformation> StartDiscovery(
        DiscoveryData discoveryData,
        ScanCompositeProjectionSql scanComposite,
        CancellationToken cancellationToken = default)
    {
        // Checked once before any client is built; later awaits receive the same token.
        cancellationToken.ThrowIfCancellationRequested();
        // The type test both rejects credentials for other source-control hosts and binds the
        // typed message whose Credentials feed the client factory.
        if (discoveryData.StorageMessage is not SourceCodeDiscoveryStorageMessage<GitHubCredentialsMessage> gitHubStorageMessage)
        {
            throw new DiscoveryException($"Invalid storage message type: Expected GitHubDiscoveryStorageMessage but got {discoveryData.StorageMessage.GetType()}");
        }
        var githubCredentials = gitHubStorageMessage.Credentials;
        var gitHubClient = _gitHubClientFactory.CreateGitHubClient(githubCredentials, cancellationToken);
        
        // Must finish before the handler is created, because the handler works only from these
        // details.
        var gitHubDirectoryDetails = await GetGitHubDirectoryDetails(discoveryData, gitHubClient, scanComposite, cancellationToken);
        
        // Details and handler are both picked from the same DiscoveryMode value, so a mode
        // accepted here also has to be one the handler factory can build.
        return await _gitHubDiscoveryHandlerFactory.CreateDiscoveryHandler(discoveryData.DiscoveryInformation.DiscoveryMode).Handle(
            gitHubClient,
            gitHubDirectoryDetails,
            discoveryData.ScanMessage.Id,
            cancellationToken);
    }
    
    /// <summary>
    /// Generates discovery details based on the specified GitHub discovery mode, returning the appropriate directory details for repository scanning.
    /// </summary>
    /// <exception cref="DiscoveryException"></exception>
    private static async Task<GitHubDirectoryDetails> GetGitHubDirectoryDetails(
        DiscoveryData discoveryData,
        IGitHubClient gitHubClient,
        ScanCompositeProjectionSql scan,
        CancellationToken cancellationToken)
    {
        // Any mode other than the two arms falls to the discard and throws DiscoveryException
        // naming the runtime type of the discovery information; the cast in the first arm throws
        // InvalidCastException if the information is not DirectoryDiscoveryInformation.
        return discoveryData.DiscoveryInformation.DiscoveryMode switch
        {
            //MultipleArchiveProcessing
            DiscoveryMode.MultipleArchiveProcessing =>
                (JsonSerializer.Deserialize<GitHubDirectoryDetails>(
                     ((DirectoryDiscoveryInformation)discoveryData.DiscoveryInformation).DirectoryDetails
                         ?? throw new DiscoveryException("GitHubDirectoryDetails is empty !"),
                     JsonSerializerHelper.CaseInsensitiveSerializerOptions)
                 ?? throw new DiscoveryException("Unable to deserialize discovery information"))
                  with
                  {
                      // The `with` copy keeps every deserialized value except Branch, which comes
                      // from the scan. For example, JSON {"repositoryId":5,"path":"src"} with
                      // RepositoryReference "main" yields RepositoryId 5, Path "src", Branch
                      // "main"; a null reference gives an empty branch.
                      Branch = scan.RepositoryReference ?? ""
                  },
            DiscoveryMode.Storage =>
                await CreateGitHubStorageDirectoryDetails(gitHubClient,
                    (GitHubDiscoveryData)discoveryData.StorageSpecificDiscoveryData, cancellationToken),
            _ => throw new DiscoveryException(
                $"Unexpected discovery information: {discoveryData.DiscoveryInformation.GetType()}")
        };
    }
    
    /// <summary>
    /// Storage mode: confirms the repository exists through the API and takes its id from the
    /// returned repository rather than from the request.
    /// </summary>
    private static async Task<GitHubDirectoryDetails> CreateGitHubStorageDirectoryDetails(IGitHubClient gitHubClient, GitHubDiscoveryData gitHubDiscoveryData, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var repositoryId = gitHubDiscoveryData.RepositoryId;
        // Empty or whitespace ids are rejected before any network call.
        if (string.IsNullOrWhiteSpace(repositoryId))
        {
            throw new DiscoveryException("Expected a valid repositoryId");
        }
        
        // The id string is parsed as a 64-bit number, so a value such as "abc" throws from
        // long.Parse rather than as DiscoveryException.
        var discoveryRepository = await gitHubClient.Repository.Get(long.Parse(repositoryId));
        // Branch is passed through from the discovery data unchanged and Path is left empty.
        return discoveryRepository != null
            ? new GitHubDirectoryDetails
            {
                RepositoryId = discoveryRepository.Id,
                Branch = gitHubDiscoveryData.Branch,
                Path = string.Empty
            }
            : throw new DiscoveryException($"Unable to find repository with ID: {repositoryId}");
    }
}
