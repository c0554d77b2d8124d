/*
 * Describes a Bitbucket branch by its name and commit SHA.
 */
namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

public sealed record BitbucketBranch
{
	public required string Name { get; init; }

	public required string CommitSha { get; init; }
}
