using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.GitHub;

/// <summary>
/// The user of a pull request as GitHub's JSON gives it. Octokit's User does not fit: its
/// setters are not public, so System.Text.Json leaves it empty.
/// </summary>
public class GitHubUser
{
    [JsonPropertyName("login")]
    public required string Login { get; init; }
}
