namespace Jalridex.Mddso.SourceCode.Models.AzureDevOps;

using System;

/// <summary>
/// A branch and the commit it points to; IsProtected stays null when not supplied.
/// </summary>
[Serializable]
public sealed record AzureDevOpsBranch()
{
    /// <summary>The name of the branch</summary>
    public required string Name { get; init; }
    /// <summary>The object ID or commit SHA pointed by this branch</summary>
    public required string ObjectId { get; init; }
    /// <summary>Whether users can push directly to this branch or not</summary>
    public bool? IsProtected { get; init; }
}
