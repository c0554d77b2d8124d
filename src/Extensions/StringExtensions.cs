using System.Text.Json;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.GitHub;

namespace Jalridex.Mddso.SourceCode.Extensions;

/// <summary>
/// Both overloads use the System.Text.Json defaults. Property names keep their declared casing, and
/// null properties are written as null.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Converts a <see cref="BitbucketDirectoryDetails"/> object to a serialized JSON string.
    /// </summary>
    /// <param name="directoryDetails">The directory detail object.</param>
    /// <returns>Serialized JSON string.</returns>
    public static string AsSerializedDirectoryDetails(this BitbucketDirectoryDetails directoryDetails)
    {
        return JsonSerializer.Serialize(directoryDetails);
    }

    /// <summary>
    /// Converts a <see cref="GitHubDirectoryDetails"/> object to a serialized JSON string.
    /// </summary>
    /// <param name="directoryDetails">The directory detail object.</param>
    /// <returns>Serialized JSON string.</returns>
    public static string AsSerializedDirectoryDetails(this GitHubDirectoryDetails directoryDetails)
    {
        return JsonSerializer.Serialize(directoryDetails);
    }

}
