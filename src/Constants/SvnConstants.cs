namespace Jalridex.Mddso.SourceCode.Constants;

public static class SvnConstants
{
    /// <summary>
    /// Default depth value to use in SVN PROPFIND requests (Optimized for one level exploring)
    /// Possible values: "0", "1", "infinity"
    /// </summary>
    public const string DefaultDepth = "1";

    public static class XmlNamespaces
    {
        /// <summary>
        /// DAV (WebDAV) namespace prefix used in SVN responses
        /// </summary>
        public const string DavPrefix = "D";

        /// <summary>
        /// DAV (WebDAV) namespace URI used in SVN responses
        /// </summary>
        public const string DavUri = "DAV:";

        /// <summary>
        /// SVN namespace prefix used in SVN responses
        /// </summary>
        public const string SvnPrefix = "lp2";

        /// <summary>
        /// SVN namespace URI used in SVN responses
        /// </summary>
        public const string SvnUri = "http://subversion.tigris.org/xmlns/dav/";
    }
}
