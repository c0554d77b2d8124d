/*
 * Record that holds the SVN basic-auth password.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Models.Svn;

[ExcludeFromCodeCoverage]
[Serializable]
public sealed record SvnBasicAuthSecret(string Password);
