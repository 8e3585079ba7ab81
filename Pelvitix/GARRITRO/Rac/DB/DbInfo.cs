/*
 * An info record with a link and a display format; GetPath turns the link into a path under the
 * Documents folder of the database's context.
 */
namespace Pelvitix.GARRITRO.Rac.DB
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class DbInfo : DbRecord
    {
        public string Link;
        public TFormat Format;

        public string GetPath(Database db)
        {
            // For example, context RC1 and language en with link a\b.pdf give
            // DB/RC1/en/Documents/a/b.pdf.
            return string.Join("/", new string[] { "DB", db.ContextRC, db.ContextLang, "Documents", this.Link.Replace('\\', '/') });
        }

        public enum TFormat
        {
            Text,
            Title,
            Link,
            Weblink,
            Heading,
            Document,
            Video
        }
    }
}
