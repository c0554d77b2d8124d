/*
 * Maps a license validation JSON reply; the validity flag is read from the nested object under the
 * AmazonS3LicenseResult property.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models;

[ExcludeFromCodeCoverage]
[Serializable]
internal sealed class LicenseValidationResponse
{
    [JsonPropertyName("AmazonS3LicenseResult")]
    public required StorageLicenseResult LicenseResult { get; init; }
}

[ExcludeFromCodeCoverage]
[Serializable]
internal sealed class StorageLicenseResult
{
    public required bool IsValid { get; init; }
}
