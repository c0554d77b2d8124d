/*
 * Maps a Gitea user reply by JSON property name. Id and login are required, while username may be
 * missing or null.
 */
using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.Gitea;

[Serializable]
public sealed record GiteaUser
{
	[JsonPropertyName("id")]
	public required int Id { get; init; }

	[JsonPropertyName("login")]
	public required string Login { get; init; }

	[JsonPropertyName("username")]
	public string? Username { get; init; }
}
