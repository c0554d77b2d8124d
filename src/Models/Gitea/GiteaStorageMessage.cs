using Mddso.Common.Events.Discovery;

namespace Jalridex.Mddso.SourceCode.Models.Gitea;

/// <summary>
/// Storage message type for Gitea; it adds nothing to the StorageMessage base.
/// </summary>
[Serializable]
public sealed class GiteaStorageMessage : StorageMessage
{
}
