/*
 * Shared models for discovering and downloading objects. A polymorphic REST description of a
 * download is serialized with a type discriminator, and a disposable wrapper owns the started HTTP
 * response. The file also holds a discovered object's metadata, the handler result envelope, and a
 * JSON helper that treats blank input as no value.
 */
using System.Text.Json;

namespace jalridex.mdcs.common
{
    public enum DownloadProtocol
    {
        REST,
        Http
    }

    public enum ObjectDiscoveryType
    {
        FILE
    }

    public enum HashingAlgorithm
    {
        Xxh128
    }

    /// <summary>
    /// How the scanner downloads one discovered object.
    /// </summary>
    [System.Text.Json.Serialization.JsonDerivedType(typeof(RestDownloadObjectInformation), "rest")]
    [System.Text.Json.Serialization.JsonDerivedType(typeof(RestNoSizeDownloadObjectInformation), "rest-no-size")]
    public abstract class DownloadObjectInformation
    {
        /// <summary>
        /// Defaults to an empty dictionary, so ObjectDownloader can enumerate it without a null
        /// check.
        /// </summary>
        public IDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();
        public required Uri DownloadEndpoint { get; init; }
        public DownloadProtocol Protocol { get; init; }
    }

    /// <summary>
    /// Serialized through the base type, this carries the discriminator "rest", so it reads back as
    /// this subclass.
    /// </summary>
    public class RestDownloadObjectInformation : DownloadObjectInformation
    {
        public long Length { get; init; }
    }

    /// <summary>
    /// Serialized through the base type, this carries the discriminator "rest-no-size";
    /// DownloadHelper builds only this variant.
    /// </summary>
    public class RestNoSizeDownloadObjectInformation : DownloadObjectInformation
    {
        public long Length { get; init; }
        public string? FileName { get; init; }
    }

    /// <summary>
    /// A started download; the caller reads the response and disposes it.
    /// </summary>
    public sealed class StreamDownloadResult(HttpResponseMessage response) : IDisposable
    {
        public HttpResponseMessage Response { get; } = response;

        /// <summary>
        /// Disposing releases the HTTP response; the archive handler does this through a using
        /// block once extraction ends.
        /// </summary>
        public void Dispose() => Response.Dispose();
    }

    public class ObjectInformation
    {
        public string ScanId { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Path { get; init; } = string.Empty;
        public string? Hash { get; init; }
        public long Size { get; init; }
        public DateTime Created { get; set; }
        public DateTime LastModified { get; set; }
        public string ObjectStorageMetadata { get; set; } = string.Empty;
    }

    public abstract class ObjectDownloadMetadata
    {
        public required string ObjectPath { get; init; }
        public long ObjectSize { get; init; }
    }

    public class HandlerResponse
    {
        public enum ResultType
        {
            Success,
            Error
        }

        public ResultType Result { get; init; }
        public string? ResponseMessage { get; init; }
    }

    public static class JsonParser<T>
    {
        /// <summary>
        /// Null, empty or whitespace JSON yields default(T) instead of throwing; other malformed
        /// JSON still throws JsonException.
        /// </summary>
        public static T? Deserialize(string? json) =>
            string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, Mddso.Common.Helpers.JsonSerializerHelper.CaseInsensitiveSerializerOptions);

        /// <summary>
        /// Null stays null rather than becoming the text "null"; serialization uses default
        /// options.
        /// </summary>
        public static string? Serialize(T? value) => value is null ? null : JsonSerializer.Serialize(value);
    }
}
