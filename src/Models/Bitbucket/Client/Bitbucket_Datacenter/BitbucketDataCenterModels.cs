using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Client.Bitbucket_Datacenter;

/// <summary>
/// A page of the Data Center REST API: values with the offset of the next page.
/// </summary>
public sealed record BitbucketDataCenterResponse<T>
{
    public List<T> Values { get; init; } = [];
    public bool IsLastPage { get; init; }

    [JsonPropertyName("nextPageStart")]
    public int? NextStartPage { get; init; }
}

public sealed record BitbucketDataCenterPage
{
    public List<BitbucketDataCenterRepository>? Repositories { get; init; }
    public bool IsLastPage { get; init; }
    public int? NextCursor { get; init; }
}

public sealed record BitbucketDataCenterRepository
{
    public string Slug { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool Public { get; init; }
    public BitbucketDataCenterProject Project { get; init; } = new();
}

public sealed record BitbucketDataCenterProject
{
    public long Id { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// NORMAL for a project, PERSONAL for a user's own repositories.
    /// </summary>
    public string Type { get; init; } = string.Empty;
    public bool Public { get; init; }

    /// <summary>
    /// The user a PERSONAL project belongs to.
    /// </summary>
    public BitbucketDataCenterOwner? Owner { get; init; }
}

public sealed record BitbucketDataCenterOwner
{
    public string Slug { get; init; } = string.Empty;
}

public sealed record BitbucketDataCenterBranch
{
    public string Id { get; init; } = string.Empty;
    public string DisplayId { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string LatestCommit { get; init; } = string.Empty;
    public string LatestChangeset { get; init; } = string.Empty;
    public bool IsDefault { get; init; }
}

public sealed record BitbucketDataCenterDefaultBranch
{
    public string DisplayId { get; init; } = string.Empty;
}

public sealed record BitbucketDataCenterCommitsResponse
{
    public List<BitbucketDataCenterCommit> Values { get; init; } = [];
}

public sealed record BitbucketDataCenterCommit
{
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Data Center gives the time in milliseconds since the epoch.
    /// </summary>
    [JsonConverter(typeof(EpochMillisecondsConverter))]
    public DateTime CommitterTimestamp { get; init; }
}

/// <summary>
/// A browsed directory: its own path and one page of its entries.
/// </summary>
public sealed record BitbucketDataCenterContentPath
{
    public BitbucketRepositoryContentPathChildren.PathDetails Path { get; init; } = new();
    public BitbucketDataCenterResponse<BitbucketRepositoryContentPathChildren> Children { get; init; } = new();
}

public sealed record BitbucketRepositoryContentPathChildren
{
    public PathDetails Path { get; init; } = new();
    public string? Node { get; init; }

    /// <summary>
    /// FILE, DIRECTORY or SUBMODULE.
    /// </summary>
    public string Type { get; init; } = string.Empty;
    public string? ContentId { get; init; }
    public long? Size { get; init; }

    public sealed class PathDetails
    {
        [JsonPropertyName("toString")]
        public string ToStringFormat { get; init; } = string.Empty;
        public string? Parent { get; init; }
        public string Name { get; init; } = string.Empty;
        public List<string>? Components { get; init; }
        public string? Extension { get; init; }
    }
}

public sealed record BitbucketDataCenterFileSize
{
    public long Size { get; init; }
}

/// <summary>
/// Reads a number of milliseconds since the epoch as a UTC time.
/// </summary>
public sealed class EpochMillisecondsConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64()).UtcDateTime;

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(new DateTimeOffset(value.ToUniversalTime()).ToUnixTimeMilliseconds());
}
