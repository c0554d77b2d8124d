/*
 * Wraps a Gitea repository search reply: an optional list of GiteaRepo items and an ok flag.
 */
using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.Gitea;

[Serializable]
public sealed record GiteaRepositorySearchResponse
{
	[JsonPropertyName("data")]
	public List<GiteaRepo>? Data { get; init; }

	[JsonPropertyName("ok")]
	public bool Ok { get; init; }
}
