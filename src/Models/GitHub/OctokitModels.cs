/*
 * Records for a paged list of repositories. PageInfo holds the paging state, OctokitPage adds one
 * page's repositories, and OctokitRepository holds the chosen fields of each repository. Each
 * sealed record has a private copy constructor for `with` expressions that copies its own
 * properties.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Models.GitHub;

// A page of repositories info
public record PageInfo
{
    /// <summary>
    /// Unlike the other properties, this one has a setter, so it can change after the page is
    /// built.
    /// </summary>
    public required bool HasNextPage { get; set; }
    public string? EndCursor { get; init; }
}

public sealed record OctokitPage : PageInfo
{
    public OctokitPage()
    {
    }

    [SetsRequiredMembers]
    private OctokitPage(OctokitPage original) : base(original)
    {
        // Only the list reference is copied, so the copy and the original share one list, and a
        // change made through either shows in both.
        Repositories = original.Repositories;
        TotalRepositories = original.TotalRepositories;
    }
    public required List<OctokitRepository> Repositories { get; init; }

    public int? TotalRepositories { get; init; } = null;
}

// Represents a repository, limited to the fields we care about
public sealed record OctokitRepository
{
    public OctokitRepository()
    {
    }

    [SetsRequiredMembers]
    private OctokitRepository(OctokitRepository original)
    {
        Name = original.Name;
        IsPrivate = original.IsPrivate;
        DefaultBranch = original.DefaultBranch;
        NameWithOwner = original.NameWithOwner;
        LicenseName = original.LicenseName;
        Owner = original.Owner;
        IsInOrganization = original.IsInOrganization;
        Id = original.Id;
        PushedAt = original.PushedAt;
        CreatedAt = original.CreatedAt;
        UpdatedAt = original.UpdatedAt;
    }

    public required string Name { get; init; }

    public required bool IsPrivate { get; init; }

    public required string DefaultBranch { get; init; }

    public required string NameWithOwner { get; init; }

    public required string LicenseName { get; init; }

    public required string Owner { get; init; }

    public required bool IsInOrganization { get; init; }

    public long? Id { get; init; }

    public DateTimeOffset? PushedAt { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}
