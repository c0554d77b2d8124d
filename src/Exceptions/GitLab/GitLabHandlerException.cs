/*
 * Exception for GitLab handler failures, with an optional inner exception, and excluded from code
 * coverage measurement.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Exceptions.GitLab;

[ExcludeFromCodeCoverage]
public sealed class GitLabHandlerException : Exception
{
    public GitLabHandlerException(string message, Exception innerException) : base(message, innerException) { }

    public GitLabHandlerException(string message) : base(message) { }
}
