/*
 * Exception for soft-delete failures, built from a message only.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions;

public sealed class SoftDeleteException(string message) : Exception(message);
