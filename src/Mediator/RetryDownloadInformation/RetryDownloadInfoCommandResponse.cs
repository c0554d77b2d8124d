/*
 * Result of a download-information retry: HandlerResponse status fields plus the regenerated
 * download information.
 */
using jalridex.mdcs.common;

namespace Jalridex.Mddso.SourceCode.Mediator.RetryDownloadInformation;

public sealed class RetryDownloadInfoCommandResponse: HandlerResponse
{
    public required DownloadObjectInformation DownloadInformation { get; init; }
}
