// Stand-in for the product's platform (its event bus, its database and the services that send
// this one work), which cannot be had here. Not part of the product.
using Mddso.Common.Services.Classes;
using Mddso.Common.Telemetry;
using Microsoft.Extensions.Logging;

namespace Mddso.Platform;

/// <summary>
/// The platform's record of cross-domain transfers: each step goes to the outbox.
/// </summary>
internal sealed class PlatformTransferTracker(PlatformOutbox outbox) : ICrossDomainTransferTracker
{
    public Task LogOngoing(CrossDomainLogContext context, CrossDomainLogStep step, CancellationToken cancellationToken) =>
        outbox.Append("CrossDomainLogOngoing", new { context.TransmissionId, Step = step });

    public Task UpdateCloneProgress(string transmissionId, long bytesDone, long bytesTotal, CancellationToken cancellationToken) =>
        outbox.Append("CrossDomainCloneProgress", new { TransmissionId = transmissionId, BytesDone = bytesDone, BytesTotal = bytesTotal });
}

/// <summary>
/// There is no telemetry collector here; starting only says so.
/// </summary>
internal sealed class PlatformTelemetryBootstrapper(ILogger<PlatformTelemetryBootstrapper> logger) : ITelemetryBootstrapper
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Telemetry started (platform stand-in: nothing is collected)");
        return Task.CompletedTask;
    }
}
