/*
 * XML root for a WebDAV multistatus reply in the DAV: namespace; it collects each response element
 * into Responses.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.Svn;

[ExcludeFromCodeCoverage]
[Serializable]
[XmlRoot("multistatus", Namespace = "DAV:")]
public class SvnMultiStatus
{
    [XmlElement("response")]
    public List<SvnResponse>? Responses { get; set; }
}
