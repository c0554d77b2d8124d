/*
 * Reads one WebDAV response element into a flat set of properties. Parse returns null when the
 * href is missing or blank, or when no propstat/prop element exists. Otherwise it takes the
 * directory flag, the svn baseline-relative path (empty when absent), and the date and length
 * strings from prop.
 */
using System.Xml.Linq;

namespace Jalridex.Mddso.SourceCode.Models.Svn;

internal sealed class DavElementProperties
{
    public required string Href { get; init; }
    public required bool IsDirectory { get; init; }
    public required string BaselineRelativePath { get; init; }
    public string? LastModified { get; init; }
    public string? CreatedAt { get; init; }
    public string? ContentLength { get; init; }

    public static DavElementProperties? Parse(XElement response, XNamespace davNamespace, XNamespace svnNamespace)
    {
        var href = response.Element(davNamespace + "href")?.Value;
        if (string.IsNullOrWhiteSpace(href))
        {
            return null;
        }

        var propStat = response.Element(davNamespace + "propstat");
        var prop = propStat?.Element(davNamespace + "prop");
        if (prop is null)
        {
            return null;
        }

        // A resource counts as a directory only when its resourcetype holds a collection child; an
        // absent or different resourcetype means a file.
        var isDirectory = prop.Element(davNamespace + "resourcetype")?.Element(davNamespace + "collection") is not null;
        var baselineRelativePath = prop.Element(svnNamespace + "baseline-relative-path")?.Value ?? "";

        // Content length is kept only for files; for directories it stays null even if the server
        // sends one.
        return new DavElementProperties
        {
            Href = href,
            IsDirectory = isDirectory,
            BaselineRelativePath = baselineRelativePath,
            LastModified = prop.Element(davNamespace + "getlastmodified")?.Value,
            CreatedAt = prop.Element(davNamespace + "creationdate")?.Value,
            ContentLength = isDirectory ? null : prop.Element(davNamespace + "getcontentlength")?.Value,
        };
    }
}
