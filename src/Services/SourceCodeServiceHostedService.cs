/*
 * Hosted service that starts the source code service's background parts once the host reports that
 * it has started. StartAsync only registers a callback on ApplicationStarted and returns at once.
 * When the callback runs, it starts remediation, webhook, retriever and telemetry startup, each on
 * its own Task.Run and none of them awaited, so they run in parallel and do not hold up host
 * startup. Each task has a continuation that logs its exception through Serilog, so a failure in
 * one is recorded without stopping the others or the host. StopAsync only writes a log entry.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Jalridex.Mddso.SourceCode.Services.Interfaces;

namespace Jalridex.Mddso.SourceCode.Services;

internal sealed class SourceCodeServiceHostedService(
    IHostApplicationLifetime appLifetime,
    IRemediationService remediationService,
    IWebhookService webhookService,
    IRetrieverService retrieverService,
    global::Mddso.Common.Telemetry.ITelemetryBootstrapper telemetryBootstrapper,
    ILogger<SourceCodeServiceHostedService> logger
) : IHostedService
{
    private IHostApplicationLifetime _appLifetime = appLifetime;
    private IRemediationService _remediationService = remediationService;
    private IWebhookService _webhookService = webhookService;
    private IRetrieverService _retrieverService = retrieverService;
    private global::Mddso.Common.Telemetry.ITelemetryBootstrapper _telemetryBootstrapper = telemetryBootstrapper;
    private ILogger<SourceCodeServiceHostedService> _logger = logger;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // If the token is already cancelled, startup throws before the callback is registered, so
        // none of the services start.
        cancellationToken.ThrowIfCancellationRequested();
        Serilog.Log.Information("Started");
        _appLifetime.ApplicationStarted.Register(() =>
        {
            // The StartAsync token is passed to each service and to its continuation; if it is
            // cancelled before the continuation is scheduled, that continuation does not run and
            // its logging is skipped.
            Task.Run(() => _remediationService.OnStarted(cancellationToken), cancellationToken)
                .ContinueWith(task =>
                {
                    if (task.Exception != null)
                    {
                        Serilog.Log.Error(task.Exception,
                            "An error occurred while starting RemediationService");
                    }
                }, cancellationToken);

            Task.Run(() => _webhookService.OnStarted(cancellationToken), cancellationToken)
                .ContinueWith(task =>
                {
                    if (task.Exception != null)
                    {
                        Serilog.Log.Error(task.Exception,
                            "An error occured while starting WebhookService");
                    }
                }, cancellationToken);

            Task.Run(() => _retrieverService.OnStarted(cancellationToken), cancellationToken)
                .ContinueWith(task =>
                {
                    if (task.Exception != null)
                    {
                        Serilog.Log.Error(task.Exception,
                            "An error occured while starting RetrieverService");
                    }
                }, cancellationToken);

            // Telemetry starts in the same way as the three services, with no ordering between any
            // of them.
            Task.Run(() => _telemetryBootstrapper.StartAsync(cancellationToken), cancellationToken)
                .ContinueWith(task =>
                {
                    if (task.Exception != null)
                    {
                        Serilog.Log.Error(task.Exception,
                            "An error occured while starting telemetry");
                    }
                }, cancellationToken);
        });

        await Task.CompletedTask;
    }

    /// <summary>
    /// StopAsync does not stop or wait for the tasks started in the ApplicationStarted callback.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _logger.LogInformation("Stopping services...");

        await Task.CompletedTask;
    }
}
