namespace Jalridex.Mddso.SourceCode.Services.Interfaces;

public interface IWebhookService
{
    /// <summary>
    /// Executes the service procedural pattern. Different service types have different
    /// implementation for this method. OnStarted should be called after service configuration with
    /// or without successful database connection.
    /// </summary>
    Task OnStarted(CancellationToken cancellationToken = default);
}
