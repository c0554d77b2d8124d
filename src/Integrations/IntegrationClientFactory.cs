/*
 * Creates an integration client for GitHub, Bitbucket or GitLab. Each new client gets the matching
 * library-specific client factory, the credentials cast to that protocol's type, and the shared
 * HTTP client provider. A new client object is built on every call; the four injected dependencies
 * are the only state and are set once in the constructor. RepositoryNameHelper uses this factory
 * for Bitbucket lookups.
 */
using Mddso.Common;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Factories.GitLab;
using Jalridex.Mddso.SourceCode.Factories.GitHub;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitLab;

namespace Jalridex.Mddso.SourceCode.Integrations;

public sealed class IntegrationClientFactory : IIntegrationClientFactory
{
    private readonly IGitLabClientFactory _gitLabClientFactory;
    private readonly IGitHubClientFactory _gitHubClientFactory;
    private readonly IBitbucketClientFactory _bitbucketClientFactory;
    private readonly IHttpClientProvider _httpClientProvider;

    public IntegrationClientFactory(
        IGitLabClientFactory gitLabClientFactory,
        IGitHubClientFactory gitHubClientFactory,
        IBitbucketClientFactory bitbucketClientFactory,
        IHttpClientProvider httpClientProvider)
    {
        _gitLabClientFactory = gitLabClientFactory;
        _gitHubClientFactory = gitHubClientFactory;
        _bitbucketClientFactory = bitbucketClientFactory;
        _httpClientProvider = httpClientProvider;
    }

    public IIntegrationClient CreateClient(ProtocolType protocolType, CredentialsMessage credentials)
    {
        // Credentials are checked with "as", so a null or wrong-typed message throws
        // ArgumentException naming the expected type. Svn, AzureDevOps, Gitea and any other
        // protocol throw NotSupportedException.
        return protocolType switch
        {
            ProtocolType.GitHub => new GitHubIntegrationClient(
                _gitHubClientFactory,
                credentials as GitHubCredentialsMessage ?? throw new ArgumentException("Expected GitHubCredentialsMessage for GitHub.", nameof(credentials)),
                _httpClientProvider),
            ProtocolType.Bitbucket => new BitbucketIntegrationClient(
                _bitbucketClientFactory,
                credentials as BitbucketCredentialsMessage ?? throw new ArgumentException("Expected BitbucketCredentialsMessage for Bitbucket.", nameof(credentials)),
                _httpClientProvider),
            ProtocolType.GitLab => new GitLabIntegrationClient(
                _gitLabClientFactory,
                credentials as GitLabCredentialsMessage ?? throw new ArgumentException("Expected GitLabCredentialsMessage for GitLab.", nameof(credentials)),
                _httpClientProvider),
            _ => throw new NotSupportedException($"Protocol type {protocolType} does not support integration clients.")
        };
    }
}
