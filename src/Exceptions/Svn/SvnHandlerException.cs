/*
 * Exception for SVN handler failures, with an optional inner exception, and excluded from code
 * coverage measurement.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Exceptions.Svn;

[ExcludeFromCodeCoverage]
public sealed class SvnHandlerException : Exception
{
    public SvnHandlerException(string message, Exception innerException) : base(message, innerException) { }

    public SvnHandlerException(string message) : base(message) { }
}
