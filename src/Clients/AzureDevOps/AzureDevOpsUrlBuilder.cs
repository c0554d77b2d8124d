using Mddso.Common.Services.Interfaces;

namespace Jalridex.Mddso.SourceCode.Clients.AzureDevOps;

/// <summary>
/// Builds the Azure DevOps REST (api-version 7.1) addresses of one organization. Each With* call
/// returns a new builder, so the one instance a client keeps carries no state from call to call.
/// The host is https://dev.azure.com unless AZURE_DEVOPS_URL names another.
/// </summary>
public sealed record AzureDevOpsUrlBuilder
{
    private const string ApiVersion = "api-version=7.1";

    private readonly string _organizationUrl;

    public AzureDevOpsUrlBuilder(string organization)
    {
        var host = Environment.GetEnvironmentVariable("AZURE_DEVOPS_URL") ?? "https://dev.azure.com";
        _organizationUrl = $"{host.TrimEnd('/')}/{Uri.EscapeDataString(organization)}";
    }

    private string? Project { get; init; }
    private string? Repository { get; init; }
    private string? Branch { get; init; }
    private string? Path { get; init; }

    public AzureDevOpsUrlBuilder WithProjectName(string projectName) => this with { Project = projectName };

    public AzureDevOpsUrlBuilder WithProjectId(string projectId) => this with { Project = projectId };

    public AzureDevOpsUrlBuilder WithRepository(string repositoryId) => this with { Repository = repositoryId };

    public AzureDevOpsUrlBuilder WithBranch(string branch) => this with { Branch = branch };

    public AzureDevOpsUrlBuilder WithPath(string path) => this with { Path = path };

    public string BuildProjectsUrl() => $"{_organizationUrl}/_apis/projects?{ApiVersion}";

    public string BuildRepositoriesUrl() => $"{ProjectUrl}/_apis/git/repositories?{ApiVersion}";

    public string BuildRepositoryUrl() => $"{RepositoryUrl}?{ApiVersion}";

    /// <summary>
    /// Only the branches (refs/heads/...), not tags or other refs.
    /// </summary>
    public string BuildBranchesUrl() => $"{RepositoryUrl}/refs?filter=heads/&{ApiVersion}";

    public string BuildItemsListUrl(string scopePath) =>
        $"{RepositoryUrl}/items?scopePath={Uri.EscapeDataString(scopePath)}&recursionLevel=OneLevel{VersionQuery}&{ApiVersion}";

    /// <summary>
    /// The item's content when content is true, else its metadata as JSON.
    /// </summary>
    public string BuildItemsUrl(bool content) =>
        $"{RepositoryUrl}/items?path={Uri.EscapeDataString(Path ?? "/")}{VersionQuery}&$format={(content ? "octetStream" : "json")}&{ApiVersion}";

    public string BuildPushUrl() => $"{RepositoryUrl}/pushes?{ApiVersion}";

    /// <summary>
    /// The whole tree of the branch as one archive; Azure DevOps serves zip only.
    /// </summary>
    public string BuildRepositoryDownloadLink(ArchiveType archiveType)
    {
        if (archiveType != ArchiveType.Zip)
        {
            throw new NotSupportedException($"Azure DevOps serves repository archives as zip only, not {archiveType}");
        }

        return $"{RepositoryUrl}/items?path=/{VersionQuery}&$format=zip&download=true&{ApiVersion}";
    }

    private string ProjectUrl => Project is null ? _organizationUrl : $"{_organizationUrl}/{Uri.EscapeDataString(Project)}";

    private string RepositoryUrl =>
        $"{ProjectUrl}/_apis/git/repositories/{Uri.EscapeDataString(Repository ?? throw new InvalidOperationException("Repository is required"))}";

    private string VersionQuery =>
        Branch is null ? string.Empty : $"&versionDescriptor.version={Uri.EscapeDataString(Branch)}&versionDescriptor.versionType=branch";
}
