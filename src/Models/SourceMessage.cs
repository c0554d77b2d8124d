/*
 * Empty serializable record passed as the source of an SVN storage message.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Models;

[ExcludeFromCodeCoverage]
[Serializable]
public sealed record SourceMessage;
