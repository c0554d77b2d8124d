/*
 * Builds the discovery storage message for a source-code storage by choosing, from the protocol
 * type, which credentials message type the generic message is bound to. The base class calls the
 * override with the storage, protocol and credentials. The private generic builder copies the
 * storage name into both Name and Source and wraps the protocol in a StorageTypeMessage.
 */
using System;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Mddso.Common.Events;
using Mddso.Common.Helpers;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using jalridex.mdss.core.infrastructure;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Gitea;

namespace Jalridex.Mddso.SourceCode.Helpers
{
    public class DiscoveryHelper : DiscoveryHelperBase
    {
        public DiscoveryHelper(
            IReadCachedProvider<AccountDto> accountCachedProvider,
            ICredentialsDeserializer credentialsDeserializer,
            ILogger<DiscoveryHelper> logger
        ) : base(accountCachedProvider, credentialsDeserializer, logger)
        {
        }

        protected override DiscoveryStorageMessage CreateDiscoveryStorageMessage(GenericStorage storage, ProtocolType protocolType, CredentialsMessage credentials)
        {
            // The six arms match the six types ProtocolValidator accepts; any other value throws
            // NotSupportedException.
            return protocolType switch
            {
                ProtocolType.GitHub => CreateMessage<Models.GitHub.GitHubCredentialsMessage>(storage, protocolType, credentials),
                ProtocolType.GitLab => CreateMessage<Models.GitLab.GitLabCredentialsMessage>(storage, protocolType, credentials),
                ProtocolType.Svn => CreateMessage<Models.Svn.SvnCredentialsMessage>(storage, protocolType, credentials),
                ProtocolType.AzureDevOps => CreateMessage<AzureDevOpsCredentialsMessage>(storage, protocolType, credentials),
                ProtocolType.Bitbucket => CreateMessage<BitbucketCredentialsMessage>(storage, protocolType, credentials),
                ProtocolType.Gitea => CreateMessage<GiteaCredentialsMessage>(storage, protocolType, credentials),
                _ => throw new NotSupportedException($"{protocolType} discovery storage message creation is not supported!")
            };
        }

        private static SourceCodeDiscoveryStorageMessage<T> CreateMessage<T>(GenericStorage storage, ProtocolType protocolType, CredentialsMessage credentials)
            where T : CredentialsMessage
        {
            // The (T) cast throws InvalidCastException when the credentials object is not a T, for
            // example GitLab credentials passed with ProtocolType.GitHub; a null credentials value
            // passes the cast and is stored as null.
            return new SourceCodeDiscoveryStorageMessage<T>()
            {
                Name = storage.Name,
                Source = storage.Name,
                Credentials = (T)credentials,
                StorageType = new StorageTypeMessage()
                {
                    ProtocolType = protocolType
                }
            };
        }
    }
}
