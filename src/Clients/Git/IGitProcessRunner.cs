namespace Jalridex.Mddso.SourceCode.Clients.Git;

/// <summary>
/// Runs the git command-line program.
/// </summary>
public interface IGitProcessRunner
{
    /// <summary>
    /// Runs git with the given arguments and returns what it wrote to standard output. Every line
    /// git writes to standard error is handed to <paramref name="onErrorLine"/>; progress updates,
    /// which git ends with a carriage return, count as lines. A non-zero exit throws
    /// <see cref="InvalidOperationException"/> with git's message; cancellation stops git.
    /// </summary>
    Task<string> Run(
        IReadOnlyList<string> arguments,
        Func<string, ValueTask>? onErrorLine = null,
        string? standardInput = null,
        CancellationToken cancellationToken = default);
}
