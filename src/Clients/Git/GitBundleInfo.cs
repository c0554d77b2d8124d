/*
 * Immutable record holding one git bundle's path, file name, size in bytes and reference.
 */
namespace Jalridex.Mddso.SourceCode.Clients.Git;

public record GitBundleInfo(
    string BundlePath,
    string FileName,
    long SizeInBytes,
    string Reference);
