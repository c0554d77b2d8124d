namespace Jalridex.Mddso.SourceCode.Models.AzureDevOps;

using System;

/// <summary>
/// Represents an Azure DevOps 'secret' message
/// </summary>
/// <param name="AccessToken">The Azure DevOps API access token</param>
[Serializable]
public sealed record AzureDevOpsSecret(string AccessToken);
