/*
 * Models the pull request JSON fields read here: state, head and base branch refs, author, and
 * merge data. Deserialization fails if any required member is absent, while a missing merged flag
 * defaults to false.
 */
using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.GitHub
{
    public class GitHubPullRequestDto
    {
        [JsonPropertyName("state")]
        public required string State { get; init; }

        [JsonPropertyName("head")]
        public required GitHubPullRequestBranch Head { get; init; }

        [JsonPropertyName("base")]
        public required GitHubPullRequestBranch Base { get; init; }

        [JsonPropertyName("user")]
        public required GitHubUser User { get; init; }

        // Merge information (useful for merged PRs)
        [JsonPropertyName("merged")]
        public bool Merged { get; init; }

        /// <summary>
        /// Nullable, so an absent or null value deserializes without error.
        /// </summary>
        [JsonPropertyName("merge_commit_sha")]
        public string? MergeCommitSha { get; init; }
    }

    public class GitHubPullRequestBranch
    {
        [JsonPropertyName("ref")]
        public required string Ref { get; init; }
    }
}
