namespace Jalridex.Mddso.SourceCode.Models.AzureDevOps;

/// <summary>
/// An Azure DevOps project; its name is the workspace that repository listings are scoped to.
/// </summary>
[Serializable]
public sealed record AzureDevOpsProject
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = string.Empty;
    public required string Url { get; init; }
    public required string State { get; init; }
}
