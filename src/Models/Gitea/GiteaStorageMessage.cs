using Mddso.Common.Events.Discovery;

namespace Jalridex.Mddso.SourceCode.Models.Gitea;

/// <summary>
/// Storage message type for Gitea. Its credentials are typed as Gitea credentials, so they are
/// written with their type discriminator.
/// </summary>
[Serializable]
public sealed class GiteaStorageMessage : StorageMessage
{
    public new GiteaCredentialsMessage? StorageCredentials
    {
        get => base.StorageCredentials as GiteaCredentialsMessage;
        init => base.StorageCredentials = value;
    }
}
