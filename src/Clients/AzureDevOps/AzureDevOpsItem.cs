/*
 * Immutable serializable record describing one item by id, path, folder flag, size and URL; all
 * but Size must be set.
 */
namespace Jalridex.Mddso.SourceCode.Clients.AzureDevOps
{
    [System.Serializable]
    public sealed record AzureDevOpsItem
    {
        public required string ObjectId { get; init; }
        public required string Path { get; init; }
        public required bool IsFolder { get; init; }
        /// <summary>
        /// Not required, so it stays 0 when left out of the initializer.
        /// </summary>
        public long Size { get; init; }
        public required string Url { get; init; }
    }
}
