/*
 * Holds one feed entry as read or written by XmlSerializer, covering the RSS elements title, link,
 * pubDate and description and the Atom elements updated, published and summary in the Atom
 * namespace. The RSS date is kept as raw text in XML_PubDateStr and parsed on demand by
 * XML_PubDate. PubDate is not serialized and is the only field CompareTo sorts by.
 */
using System.Xml.Serialization;
using Pelvitix.Util;
using System;
using System.Web;
using System.Xml;

namespace Pelvitix.Webframework
{
    public class RssItem : IComparable
    {
        [XmlElement("title")] public String Title;
        [XmlElement("link")] public String Link;
        [XmlIgnore()]
        public DateTime PubDate;
        [XmlElement("pubDate")] public String XML_PubDateStr;
        [XmlIgnore()]
        public DateTime XML_PubDate
        {
            get
            {
                // Passing false ignores user overrides of the culture, so parsing does not depend
                // on the settings of the machine's account.
                System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en", false);
                System.Globalization.DateTimeFormatInfo dateTimeFormat = provider.DateTimeFormat;
                DateTime ret;
                // The string is parsed with the English culture above, and a failed parse
                // yields DateTime.MinValue.
                DateTime.TryParse(this.XML_PubDateStr, dateTimeFormat, System.Globalization.DateTimeStyles.None, out ret);
                return ret;
            }
        }

        [XmlElement("updated", typeof(DateTime), Namespace = "http://www.w3.org/2005/Atom")]
        public DateTime XML_Updated;
        [XmlElement("published", typeof(DateTime), Namespace = "http://www.w3.org/2005/Atom")]
        public DateTime XML_Published;

        [XmlElement("description", typeof(String))] public String Description;
        [XmlElement("summary", typeof(String), Namespace = "http://www.w3.org/2005/Atom")]
        public String Summary;
  

        /// <summary>
        /// Orders items by PubDate ascending, so sorting gives oldest first. An argument that is
        /// not an RssItem makes the cast throw.
        /// </summary>
        public int CompareTo(object other)
        {
            RssItem otherItem = (RssItem)other;
            return this.PubDate.CompareTo(otherItem.PubDate);
        }

    }
}
