/*
 * Value-compared immutable record describing one repository and its optional bearer token.
 */
namespace Jalridex.Mddso.SourceCode.Integrations;

/// <summary>
/// BearerToken is null when the caller omits it.
/// </summary>
public sealed record RepositoryInfo(string Id, string Name, string DefaultBranch, string HttpUrl, string BearerToken = null);
