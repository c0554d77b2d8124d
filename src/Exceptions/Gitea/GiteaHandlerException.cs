/*
 * Exception for Gitea handler failures, with an optional inner exception, and excluded from code
 * coverage measurement.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Exceptions.Gitea;

[ExcludeFromCodeCoverage]
public sealed class GiteaHandlerException : Exception
{
    public GiteaHandlerException(string message, Exception innerException) : base(message, innerException) { }

    public GiteaHandlerException(string message) : base(message) { }
}
