// Replacement of Microsoft.TeamFoundation.Common (Azure DevOps client libraries), which no package
// registry serves here. It covers only the members src/ calls: IsNullOrEmpty() on a sequence
// (Helpers/Gitea/GiteaClientHelper.cs calls it on a string).
namespace Microsoft.TeamFoundation.Common;

public static class EnumerableExtensions
{
    public static bool IsNullOrEmpty<T>(this IEnumerable<T>? collection)
    {
        return collection == null || !collection.Any();
    }
}
