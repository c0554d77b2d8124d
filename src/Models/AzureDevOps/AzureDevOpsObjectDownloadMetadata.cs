namespace Jalridex.Mddso.SourceCode.Models.AzureDevOps;

using System;

/// <summary>
/// Locates a single file to download. Every member is required at initialization, so a record
/// cannot be built without its repository, project, path and object ID.
/// </summary>
[Serializable]
public sealed record AzureDevOpsObjectDownloadMetadata()
{
  /// <summary>
  /// The ID of the repository<br/>
  /// </summary>
  /// <example>278d5cd2-584d-4b63-824a-2ba458937249</example>
  public required string RepositoryId { get; init; }

  /// <summary>
  /// The ID of the project<br/>
  /// </summary>
  /// <example>278d5cd2-584d-4b63-824a-2ba458937249</example>
  public required string ProjectId { get; init; }

  /// <summary>
  /// The path to the file/object<br/>
  /// </summary>
  /// <example>/Mddso/Commands/Constants.cs</example>
  public required string Path { get; init; }

  /// <summary>
  /// The file/object ID within the repository
  /// </summary>
  /// <example>278d5cd2-584d-4b63-824a-2ba458937249</example>
  public required string ObjectId { get; init; }
}
