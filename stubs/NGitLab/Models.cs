// Replacement of NGitLab (the GitLab REST v4 client), which no package registry serves here. It covers
// only the members src/ calls; the models map only the JSON fields src/ reads.
using System.Text.Json.Serialization;

namespace NGitLab.Models;

/// <summary>A project's numeric id or its URL path ("group/project").</summary>
public readonly struct ProjectId
{
    private readonly long _id;
    private readonly string? _path;

    public ProjectId(long id)
    {
        _id = id != 0 ? id : throw new ArgumentException("Id cannot be zero", nameof(id));
    }

    public ProjectId(string path)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
    }

    public static implicit operator ProjectId(long id) => new(id);

    public static implicit operator ProjectId(string path) => new(path);

    /// <summary>The id as it goes into a URL path segment.</summary>
    public string ValueAsUriParameter() => _path != null ? Uri.EscapeDataString(_path) : _id.ToString();
}

public enum VisibilityLevel
{
    Private = 0,
    Internal = 10,
    Public = 20,
}

public class Project
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = null!;

    [JsonPropertyName("name_with_namespace")]
    public string NameWithNamespace { get; set; } = null!;

    [JsonPropertyName("path_with_namespace")]
    public string PathWithNamespace { get; set; } = null!;

    [JsonPropertyName("default_branch")]
    public string DefaultBranch { get; set; } = null!;

    [JsonPropertyName("http_url_to_repo")]
    public string HttpUrl { get; set; } = null!;

    [JsonPropertyName("visibility")]
    [JsonConverter(typeof(JsonStringEnumConverter<VisibilityLevel>))]
    public VisibilityLevel VisibilityLevel { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("last_activity_at")]
    public DateTime LastActivityAt { get; set; }

    [JsonPropertyName("empty_repo")]
    public bool EmptyRepo { get; set; }
}

/// <summary>Options of GET /projects/:id; none is set by src/, so it adds nothing to the query.</summary>
public class SingleProjectQuery
{
}

public class Branch
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = null!;
}

public class MergeRequestCreate
{
    [JsonPropertyName("source_branch")]
    public string SourceBranch { get; set; } = null!;

    [JsonPropertyName("target_branch")]
    public string TargetBranch { get; set; } = null!;

    [JsonPropertyName("title")]
    public string Title { get; set; } = null!;
}

/// <summary>The created merge request; src/ reads none of its fields.</summary>
public class MergeRequest
{
}

public class FileDelete
{
    public string Path { get; set; } = null!;

    public string Branch { get; set; } = null!;

    public string CommitMessage { get; set; } = null!;
}
