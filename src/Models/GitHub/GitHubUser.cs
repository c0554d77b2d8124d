namespace Jalridex.Mddso.SourceCode.Models.GitHub;

/// <summary>
/// The user of a pull request; none of its fields is read.
/// </summary>
public class GitHubUser
{
}
