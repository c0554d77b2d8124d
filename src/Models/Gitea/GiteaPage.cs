namespace Jalridex.Mddso.SourceCode.Models.Gitea;

/// <summary>
/// One page of the repository search, and whether Gitea announced a next page.
/// </summary>
public sealed record GiteaPage
{
    public List<GiteaRepo>? Repositories { get; init; }

    public bool IsLastPage { get; init; }
}
