/*
 * Immutable record that locates a directory by repository, project, branch and path; all four must
 * be set when it is created.
 */
namespace Jalridex.Mddso.SourceCode.Models.AzureDevOps;

using System;

[Serializable]
public sealed record AzureDevOpsDirectoryDetails()
{
  public required string RepositoryId { get; init; }
  public required string ProjectId { get; init; }
  public required string Branch { get; init; }
  public required string Path { get; init; }
}
