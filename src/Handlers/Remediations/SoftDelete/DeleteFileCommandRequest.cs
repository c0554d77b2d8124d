/*
 * Carries the inputs of one soft delete: credentials whose runtime type picks the platform, plus
 * file path, repository id, branch and commit message.
 */
namespace Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete;

internal sealed class DeleteFileCommandRequest
{
    public required object Credentials { get; init; }
    public required string Path { get; init; }
    public required string RepositoryId { get; init; }
    public required string Branch { get; init; }
    public required string Message { get; init; }
}
