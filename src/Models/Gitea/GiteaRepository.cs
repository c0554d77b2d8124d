/*
 * Describes a Gitea repository, with its identity, visibility, default branch and an emptiness
 * flag.
 */
namespace Jalridex.Mddso.SourceCode.Models.Gitea;

[Serializable]
public sealed record GiteaRepository
{
	public required string Id { get; init; }

	public required string Name { get; init; }

	public required string FullName { get; init; }

	public required bool Private { get; init; }

	public required string DefaultBranch { get; init; }

	/// <summary>
	/// Unlike the required members, the timestamps may be absent and then stay null.
	/// </summary>
	public DateTime? CreatedAt { get; init; }

	public DateTime? UpdatedAt { get; init; }

	public bool Empty { get; init; }
}
