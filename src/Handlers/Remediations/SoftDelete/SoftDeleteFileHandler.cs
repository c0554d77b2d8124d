/*
 * Removes one file from a hosted repository as a remediation step, picking the platform by the
 * runtime type of the request's credentials object. Handle dispatches to one private method per
 * platform. Each method builds a client from its injected factory, shapes the path and repository
 * id the way that platform expects, and commits the change on the request's branch with the
 * request's message. The Bitbucket method does not delete the file but commits it with empty
 * content. Failures come back as a Failure RpcResponse with a fixed message, and the exception
 * itself goes only to the log.
 */
using static System.Convert;
using Microsoft.Extensions.Logging;
using NGitLab.Models;
using Octokit;
using Mddso.Common.Helpers;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Factories.AzureDevOps;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Factories.GitHub;
using Jalridex.Mddso.SourceCode.Factories.Gitea;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using Jalridex.Mddso.SourceCode.Models.Gitea;

namespace Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete;

internal sealed class SoftDeleteFileHandler : ISoftDeleteFileHandler
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IGitHubClientFactory _gitHubClientFactory;
    private readonly IBitbucketClientFactory _bitbucketClientFactory;
    private readonly IAzureDevOpsClientFactory _azureDevOpsClientFactory;
    private readonly IGiteaClientFactory _giteaClientFactory;
    private readonly ILogger<SoftDeleteFileHandler> _logger;
    /// <summary>
    /// Timeout in milliseconds for the regex in NormalizeGitLabPath. A replace that runs longer
    /// throws RegexMatchTimeoutException, which Handle's general catch turns into a Failure
    /// response.
    /// </summary>
    private const double GitLabRegexReplaceTimeout = 500d;
    
    public SoftDeleteFileHandler(IHttpClientFactory httpClientFactory, IGitHubClientFactory gitHubClientFactory, IBitbucketClientFactory bitbucketClientFactory, IAzureDevOpsClientFactory azureDevOpsClientFactory, IGiteaClientFactory giteaClientFactory, ILogger<SoftDeleteFileHandler> logger)
    {
        _httpClientFactory = httpClientFactory;
        _gitHubClientFactory = gitHubClientFactory;
        _bitbucketClientFactory = bitbucketClientFactory;
        _azureDevOpsClientFactory = azureDevOpsClientFactory;
        _giteaClientFactory = giteaClientFactory;
        _logger = logger;
    }
    public async Task<RpcResponse> Handle(DeleteFileCommandRequest request, CancellationToken cancellationToken = default)
    {
        // This check sits outside the try block, so an already cancelled token throws
        // OperationCanceledException to the caller. Cancellation raised later inside a platform
        // call is caught and reported as Failure instead.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Type patterns on the credentials object pick the platform. The default branch throws
            // inside the try, so an unsupported credentials type ends as a Failure with the
            // generic unexpected-error message rather than escaping Handle.
            switch (request.Credentials)
            {
                case GitLabCredentialsMessage credentialsMessage:
                    await PerformGitLabSoftDelete(credentialsMessage, request, cancellationToken);
                    _logger.LogInformation("Successfully deleted file: {Path} in Repository {RepositoryId} on Branch {Branch}",
                        request.Path, request.RepositoryId, request.Branch);
                    break;
                case GitHubCredentialsMessage credentialsMessage:
                    await PerformGitHubSoftDelete(credentialsMessage, request, cancellationToken);
                    _logger.LogInformation("Successfully deleted file: {Path} in Repository {RepositoryId} on Branch {Branch}",
                        request.Path, request.RepositoryId, request.Branch);
                    break;
                case BitbucketCredentialsMessage credentialsMessage:
                    await PerformBitbucketSoftDelete(credentialsMessage, request, cancellationToken);
                    // Bitbucket gets a different log text because its method writes empty content
                    // instead of deleting the file.
                    _logger.LogInformation("Successfully updated file: {Path} in Repository {RepositoryId} on Branch {Branch} with empty content",
                        request.Path, request.RepositoryId, request.Branch);
                    break;
                case AzureDevOpsCredentialsMessage credentialsMessage:
                    await PerformAzureDevOpsSoftDelete(credentialsMessage, request, cancellationToken);
                    _logger.LogInformation("Successfully deleted file: {Path} in Repository {RepositoryId} on Branch {Branch}",
                        request.Path, request.RepositoryId, request.Branch);
                    break;
                case GiteaCredentialsMessage credentialsMessage:
                    await PerformGiteaSoftDelete(credentialsMessage, request, cancellationToken);
                    _logger.LogInformation("Successfully deleted file: {Path} in Repository {RepositoryId} on Branch {Branch}",
                        request.Path, request.RepositoryId, request.Branch);
                    break;
                default:
                    throw new InvalidOperationException($"Unsupported CredentialsMessage {request.Credentials.GetType()} type used for Soft Delete Remediation!");
            }
            // Success is returned once the platform call completes without throwing; the platform
            // methods return no result to inspect.
            return new RpcResponse { Result = RpcResponse.ResultType.Success };
        }
        catch(NGitLab.GitLabException gitLabException)
        {
            // GitLab API errors are caught ahead of the general catch so they get their own log
            // line and response message. Both paths return Failure rather than rethrowing.
            _logger.LogError(gitLabException, "GitLab API error occurred while deleting file: Path:{Path}, RepositoryId:{RepositoryId}, Branch:{Branch}",
                request.Path, request.RepositoryId, request.Branch);
            return new RpcResponse { Result = RpcResponse.ResultType.Failure, ResponseMessage = "GitLab API error occurred." };
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unexpected error occurred while deleting file: Path:{Path}, RepositoryId:{RepositoryId}, Branch:{Branch}",
                request.Path, request.RepositoryId, request.Branch);
            return new RpcResponse { Result = RpcResponse.ResultType.Failure, ResponseMessage = "An unexpected error occurred." };
        }
    }

    private async Task PerformGiteaSoftDelete(GiteaCredentialsMessage giteaCredentialsMessage,
        DeleteFileCommandRequest request, CancellationToken cancellationToken)
    {
        var giteaClient = _giteaClientFactory.CreateClient(giteaCredentialsMessage, cancellationToken);
        var repoNativeId = MetadataHelper.GetRepoNativeId(request.RepositoryId);
        // Drops everything up to and including the first slash, so "repo/src/a.cs" becomes
        // "src/a.cs". With no slash, IndexOf gives -1, the start index is 0 and the whole path is
        // kept.
        var filePath = request.Path[(request.Path.IndexOf('/') + 1)..];
        await giteaClient.DeleteFile(repoNativeId, request.Branch, filePath, request.Message, cancellationToken);
    }
    
    private async Task PerformAzureDevOpsSoftDelete(AzureDevOpsCredentialsMessage credentialsMessage,
        DeleteFileCommandRequest request, CancellationToken cancellationToken)
    {
        var azureDevOpsClient = _azureDevOpsClientFactory.CreateClient(credentialsMessage, cancellationToken);
        string repoNativeId = MetadataHelper.GetRepoNativeId(request.RepositoryId);
        // Unlike the Gitea method, this one passes the path to the client unchanged, while the
        // repository id is still mapped through GetRepoNativeId.
        await azureDevOpsClient.DeleteFile(repoNativeId, request.Branch, request.Path, request.Message, cancellationToken);
    }

    private async Task PerformGitLabSoftDelete(GitLabCredentialsMessage credentialsMessage,
        DeleteFileCommandRequest request, CancellationToken cancellationToken)
    {
        // The path is normalized first and logged next to the original so a mismatch can be
        // traced. GitLab receives the raw RepositoryId, not a native id.
        var normalizedPath = NormalizeGitLabPath(request.Path, request.Branch);
        _logger.LogInformation(
            "GitLab soft delete: original path '{OriginalPath}' normalized to '{NormalizedPath}' on branch '{Branch}' in repository '{RepositoryId}'",
            request.Path, normalizedPath, request.Branch, request.RepositoryId);
        
        await SoftDeleteOperator.DeleteGitLabFile(
            credentialsMessage,
            request.RepositoryId,
            new FileDelete
            {
                Path = normalizedPath,
                Branch = request.Branch,
                CommitMessage = request.Message,
            },
            _httpClientFactory,
            cancellationToken);
    }

    /// <summary>
    /// Turns backslashes into slashes and strips leading slashes. It then removes everything up to
    /// a branch name followed by an optional '-' or '/', a 40-character hex commit sha and an
    /// optional slash. With branch "main", "\proj\main/&lt;40 hex chars&gt;/src/a.cs" becomes
    /// "proj/main/&lt;sha&gt;/src/a.cs" and then "src/a.cs". The branch is escaped so characters
    /// such as '.' match literally, and the greedy ".*" cuts at the last such match. A path without
    /// a match is returned with only the slash changes.
    /// </summary>
    private static string NormalizeGitLabPath(string path, string branch)
    {
        var normalized = path.Replace('\\', '/').TrimStart('/');
        return System.Text.RegularExpressions.Regex.Replace(
            normalized,
            ".*" + System.Text.RegularExpressions.Regex.Escape(branch) + "[-/]?[a-fA-F0-9]{40}/?",
            "",
            System.Text.RegularExpressions.RegexOptions.None,
            TimeSpan.FromMilliseconds(GitLabRegexReplaceTimeout));
    }

    private async Task PerformGitHubSoftDelete(GitHubCredentialsMessage credentialsMessage, DeleteFileCommandRequest request,
        CancellationToken cancellationToken)
    {
        // The native repository id must be numeric. Convert.ToInt64 throws FormatException
        // otherwise, which Handle reports as Failure.
        var repositoryId = ToInt64(value: MetadataHelper.GetRepoNativeId(request.RepositoryId));
        var github = _gitHubClientFactory.CreateGitHubClient(credentialsMessage, cancellationToken);
        // The file is read first because GitHub's delete call needs the file's current blob sha on
        // that branch.
        var allContents = await github.Repository.Content.GetAllContentsByRef(repositoryId, request.Path, request.Branch);
        // Only the first entry is used. An empty result throws, which Handle turns into a Failure
        // response.
        var fileContent = allContents[0];
        var deleteFileRequest = new DeleteFileRequest(request.Message, fileContent.Sha, request.Branch);
        await github.Repository.Content.DeleteFile(repositoryId, request.Path, deleteFileRequest);
    }

    private async Task PerformBitbucketSoftDelete(BitbucketCredentialsMessage credentialsMessage, DeleteFileCommandRequest request,
        CancellationToken cancellationToken)
    {
        var bitbucketClient = _bitbucketClientFactory.CreateBitbucketClient(credentialsMessage, "MDSecureSupplyChain");
        var repositoryIdentity = bitbucketClient.GetIdentity(request.RepositoryId, false);
        var remediationPath = request.Path;
        // Cloud and Server take different paths and form fields, so the client type is checked
        // once and reused. Only Cloud paths are adjusted, and an empty path is left as it is.
        var isCloudClient = bitbucketClient.ClientType == BitbucketClientType.Cloud;
        if (isCloudClient && !string.IsNullOrEmpty(remediationPath))
        {
            remediationPath = SoftDeleteOperator.AdjustPathForBitbucketCloud(repositoryIdentity, remediationPath);
        }
        // The latest commit is used as sourceCommitId on Server; on Cloud it confirms that the file exists.
        var latestCommitId = await SoftDeleteOperator.GetAndVerifyBitbucketLatestCommit(repositoryIdentity.GetRepositoryOwnerFilter(), repositoryIdentity.GetRepositorySlug(), remediationPath, request.Branch, bitbucketClient, cancellationToken);
        MultipartFormDataContent bitbucketFormData;
        if (!isCloudClient)
        {
            //Bitbucket Server logic https://developer.atlassian.com/server/bitbucket/rest/v901/api-group-source/#api-api-latest-projects-projectkey-repos-repositoryslug-browse-path-put
            bitbucketFormData = new MultipartFormDataContent();
            // In the Server form, the file body is sent as an empty "content" field, and
            // sourceCommitId carries the latest commit read above for that file and branch.
            bitbucketFormData.Add(new StringContent(request.Message), "message");
            bitbucketFormData.Add(new StringContent(string.Empty), "content");
            bitbucketFormData.Add(new StringContent(latestCommitId), "sourceCommitId");
            bitbucketFormData.Add(new StringContent(request.Branch), "branch");
        }
        else
        {
            //Bitbucket Cloud logic https://developer.atlassian.com/cloud/bitbucket/rest/api-group-source/#api-repositories-workspace-repo-slug-src-post
            bitbucketFormData = new MultipartFormDataContent();
            // In the Cloud form, no commit id is sent. The adjusted file path itself is the field
            // name with an empty value, which is what makes the committed file empty.
            bitbucketFormData.Add(new StringContent(request.Message), "message");
            bitbucketFormData.Add(new StringContent(request.Branch), "branch");
            bitbucketFormData.Add(new StringContent(string.Empty), remediationPath);
        }

        // Both forms go through the same call with the same owner filter, slug and adjusted path,
        // so only the form contents differ by client type.
        await SoftDeleteOperator.UpdateBitbucketFileWithEmptyContent(
            repositoryIdentity.GetRepositoryOwnerFilter(), repositoryIdentity.GetRepositorySlug(), remediationPath, request.Branch,
            bitbucketFormData, bitbucketClient, cancellationToken);
    }
}
