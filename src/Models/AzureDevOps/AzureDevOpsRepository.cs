namespace Jalridex.Mddso.SourceCode.Models.AzureDevOps;

/// <summary>
/// A repository as the storage content listing returns it; Id is the platform's repository id
/// that wraps the Azure DevOps repository GUID.
/// </summary>
[Serializable]
public sealed record AzureDevOpsRepository
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string ProjectId { get; init; }
    public required string ProjectName { get; init; }
    public required string DefaultBranch { get; init; }
    public required string Url { get; init; }
    public required string RemoteUrl { get; init; }
    public long Size { get; init; }
}
