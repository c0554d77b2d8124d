/*
 * Turns generic discovery input for a GitLab storage into GitLab-specific discovery data. The
 * storage message must be the GitLab-typed message. Directory details come, depending on the
 * discovery mode, either from storage-specific data or from JSON directory details plus the scan's
 * repository reference. The repository ID is passed through MetadataHelper.GetRepoNativeId, and a
 * non-empty branch or tag becomes the reference. A missing or malformed piece ends in an exception
 * rather than a partial result.
 */
using System;
using System.Text.Json;
using Mddso.Common.Data.Projections;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Extensions;
using Mddso.Common.Helpers;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using Jalridex.Mddso.SourceCode.Exceptions.GitLab;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using Exceptions = Jalridex.Mddso.SourceCode.Exceptions;

namespace Jalridex.Mddso.SourceCode.Helpers
{
    public static class GitLabDiscoveryHelper
    {
        public static GitlabDiscoveryData GetDiscoveryData(DiscoveryData discoveryData, ScanCompositeProjectionSql scanComposite)
        {

            // The pattern matches only the message built for GitLab credentials, so a message for
            // any other protocol is rejected here before any details are read.
            if (discoveryData.StorageMessage is not SourceCodeDiscoveryStorageMessage<Models.GitLab.GitLabCredentialsMessage> gitLabStorageMessage)
            {
                throw new Exceptions.DiscoveryException($"Invalid storage message type: Expected GitlabDiscoveryStorageMessage but got {discoveryData.StorageMessage.GetType()}");
            }

            GitLabDirectoryDetails gitLabDirectoryDetails = GetGitLabDirectoryDetails(discoveryData, scanComposite);


            if (string.IsNullOrWhiteSpace(gitLabDirectoryDetails.RepositoryId))
            {
                throw new GitLabDiscoveryServiceException("Internal error: gitLabDirectoryDetails is null!");
            }

            var projectId = MetadataHelper.GetRepoNativeId(gitLabDirectoryDetails.RepositoryId);
            // A whitespace-only branch becomes a null reference, which the check below rejects; so
            // in directory mode a scan with no repository reference ends in the "reference is
            // null" exception.
            var gitLabDiscoveryData = new GitlabDiscoveryData()
            {
                RepositoryId = projectId,
                Reference = !string.IsNullOrWhiteSpace(gitLabDirectoryDetails.Branch) ? gitLabDirectoryDetails.Branch : null,
                StorageMessage = gitLabStorageMessage,
                GitLabDirectoryDetails = gitLabDirectoryDetails
            };

            if (string.IsNullOrWhiteSpace(gitLabDiscoveryData.Reference))
            {
                throw new GitLabDiscoveryServiceException("Internal error: reference (branch/tag) is null!");
            }

            return gitLabDiscoveryData;
        }

        private static GitLabDirectoryDetails GetGitLabDirectoryDetails(DiscoveryData discoveryData, ScanCompositeProjectionSql scanComposite)
        {
            // In storage mode the storage-specific data is cast to GitLabDiscoveryData, which
            // throws InvalidCastException for any other type; any mode other than Storage or
            // Directory throws DiscoveryException.
            return discoveryData.DiscoveryInformation switch
            {
                { DiscoveryMode: DiscoveryMode.Storage } => CreateStorageDirectoryDetails((GitLabDiscoveryData)discoveryData.StorageSpecificDiscoveryData!),
                { DiscoveryMode: DiscoveryMode.Directory } => GetDirectoryDiscoveryInformation(discoveryData, scanComposite),
                _ => throw new Exceptions.DiscoveryException("Unexpected discovery information: " + discoveryData.DiscoveryInformation.GetType())
            };
        }

        private static GitLabDirectoryDetails GetDirectoryDiscoveryInformation(DiscoveryData discoveryData, ScanCompositeProjectionSql scanComposite)
        {
            var directoryDiscoveryInformation = (DirectoryDiscoveryInformation)discoveryData.DiscoveryInformation;

            // A null DirectoryDetails string and a JSON null both throw DiscoveryException.
            // Property names match case-insensitively. Any branch read from the JSON is discarded,
            // because the with-expression replaces Branch with the scan's RepositoryReference, or
            // with an empty string when that is null.
            return (JsonSerializer.Deserialize<GitLabDirectoryDetails>(directoryDiscoveryInformation.DirectoryDetails ?? throw new Exceptions.DiscoveryException("DirectoryDetails is empty!"), JsonSerializerHelper.CaseInsensitiveSerializerOptions)
                ?? throw new Exceptions.DiscoveryException("Unable to deserialize discovery information"))
                with
            { Branch = scanComposite.RepositoryReference ?? string.Empty, };
        }

        private static GitLabDirectoryDetails CreateStorageDirectoryDetails(GitLabDiscoveryData gitLabDiscoveryData)
        {
            if (!string.IsNullOrWhiteSpace(gitLabDiscoveryData.RepositoryId))
            {
                return new GitLabDirectoryDetails
                {
                    RepositoryId = gitLabDiscoveryData.RepositoryId,
                    Branch = gitLabDiscoveryData.Branch,
                    Path = string.Empty,
                };
            }

            throw new Exceptions.DiscoveryException("Empty Gitlab RepositoryId received!");
        }

        /// <summary>
        /// Slashes in the ID and the reference become underscores so the name holds no path
        /// separators; for example ID "a/b", reference "feature/x" and a ".zip" extension give
        /// "a_b_feature_x.zip".
        /// </summary>
        public static string GenerateFilename(GitlabDiscoveryData data, ArchiveType archiveType)
        {
            // Reference is non-null here because GetDiscoveryData rejects an empty reference; data
            // built another way with a null Reference would throw NullReferenceException.
            return data.RepositoryId.Replace('/', '_') + "_" + data.Reference.Replace('/', '_') + archiveType.GetExtension();
        }
    }
}
