/*
 * Serializable StorageMessage subtype for Azure DevOps that adds no members of its own.
 */
using System;
using Mddso.Common.Events.Discovery;
using jalridex.mdcs.common;
using Jalridex.Mddso.SourceCode.Models.GitHub;

namespace Jalridex.Mddso.SourceCode.Models.AzureDevOps;



[Serializable]
public sealed class AzureDevOpsStorageMessage: StorageMessage
{

}
