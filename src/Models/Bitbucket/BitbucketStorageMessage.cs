/*
 * Bitbucket-typed storage message that adds no members to StorageMessage.
 */
using Mddso.Common.Events.Discovery;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

[Serializable]
internal sealed class BitbucketStorageMessage : StorageMessage
{
    public BitbucketStorageMessage()
    {
        // Empty for serialization purposes.
    }
}
