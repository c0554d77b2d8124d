/*
 * Gives CredentialsDeserializerBase the table from each source-control protocol to the credentials
 * message class stored for it. The class adds no logic of its own beyond passing the logger to the
 * base.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Gitea;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using Jalridex.Mddso.SourceCode.Models.Svn;
using System.Collections.Immutable;

namespace Jalridex.Mddso.SourceCode.Integrations
{
    internal class CredentialsDeserializer : CredentialsDeserializerBase
    {
        public CredentialsDeserializer(ILogger<CredentialsDeserializer> logger) : base(logger)
        {
        }

        /// <summary>
        /// A new immutable map is built on every access. Bitbucket maps to the shared
        /// BitbucketCredentialsMessage type, not to the Cloud or Data Center subtype. A repeated
        /// key in the initializer would throw when the property is read.
        /// </summary>
        protected override ImmutableDictionary<ProtocolType, Type> ProtocolTypeToCredentialsMessageTypeMap =>
            new Dictionary<ProtocolType, Type>
            {
                {ProtocolType.GitLab, typeof(GitLabCredentialsMessage) },
                {ProtocolType.Svn, typeof(SvnCredentialsMessage) },
                {ProtocolType.Bitbucket, typeof(BitbucketCredentialsMessage)},
                {ProtocolType.GitHub, typeof(GitHubCredentialsMessage) },
                {ProtocolType.AzureDevOps, typeof(AzureDevOpsCredentialsMessage)},
                {ProtocolType.Gitea, typeof(GiteaCredentialsMessage) },
            }.ToImmutableDictionary();
    }
}
