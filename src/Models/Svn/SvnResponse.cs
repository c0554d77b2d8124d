/*
 * XmlSerializer targets for a WebDAV-style response: an href plus propstat entries whose prop
 * carries resource type, content type, ETag, creation and last-modified values.
 */
using System.Xml.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.Svn;

public class SvnResponse
{
    [XmlElement("href")]
    public string? Href { get; set; }

    [XmlElement("propstat")]
    public List<SvnPropStat>? PropStats { get; set; }
}

public class SvnPropStat
{
    [XmlElement("prop")]
    public SvnProp? Prop { get; set; }
}

public class SvnProp
{
    [XmlElement("resourcetype")] public SvnResourceType? ResourceType { get; set; }

    [XmlElement("getcontenttype")] public string? ContentType { get; set; }

    [XmlElement("getetag")] public string? ETag { get; set; }

    [XmlElement("creationdate")] public DateTime? CreationDate { get; set; }

    [XmlElement("getlastmodified")] public string? LastModified { get; set; }
}

public class SvnResourceType
{
    /// <summary>
    /// An empty &lt;collection/&gt; element reads as an empty string and an absent one stays null,
    /// so a collection test must check for non-null.
    /// </summary>
    [XmlElement("collection")]
    public string? Collection { get; set; }
}
