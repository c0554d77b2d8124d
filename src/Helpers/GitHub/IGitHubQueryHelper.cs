using Octokit.GraphQL;
using Jalridex.Mddso.SourceCode.Models.GitHub;

namespace Jalridex.Mddso.SourceCode.Helpers.GitHub;

/// <summary>
/// GitHub Query Helper is a utility class that provides methods to create and manage GraphQL queries for GitHub repository
/// exploration. Due to range of parameters it is extracted in a separate helper class.
/// </summary>
public interface IGitHubQueryHelper
{
    /// <summary>
    /// Creates a compiled GraphQL query for exploring GitHub repositories based on the provided parameters.
    /// </summary>
    /// <param name="pageSize">Defines the size of the page to retrieve</param>
    /// <param name="cursor">Cursor for pagination, indicating the last item retrieved</param>
    /// <returns>An <see cref="ICompiledQuery{T}"/> that can be used to execute the query against the GitHub API.</returns>
    ICompiledQuery<OctokitPage> GetRepositoriesQuery(ushort? pageSize, string? cursor = null);
}
