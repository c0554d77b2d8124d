using Mddso.Common.Events.Discovery;

namespace Jalridex.Mddso.SourceCode.Models.GitHub;

[Serializable]
internal sealed class GitHubStorageMessage : StorageMessage
{
    /// <summary>
    /// A parameterless constructor is kept so serializers can create the object.
    /// </summary>
    public GitHubStorageMessage()
    {
    }
}
