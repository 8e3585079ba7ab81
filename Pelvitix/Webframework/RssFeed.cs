/*
 * Maps an RSS document with one or more channel elements through XML serialization. After loading,
 * each item's PubDate comes from XML_PubDate, else XML_Updated, else XML_Published, with
 * DateTime.MinValue meaning absent. GetCombinedItems merges the items of all channels.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

using Pelvitix.Util;

namespace Pelvitix.Webframework
{
	[XmlRoot("rss")]
	public class RssFeed : XMLFile
	{
		/// <summary>
		/// The time of reading/writing the file.
		/// </summary>
		[XmlIgnore]
		public DateTime ReadTime;

		[XmlNamespaceDeclarations]
		public XmlSerializerNamespaces Xmlns;

		public RssFeed()
		{
			// Declares the atom prefix so serialized output binds it to the Atom namespace.
			this.Xmlns = new XmlSerializerNamespaces();
			this.Xmlns.Add("atom", "http://www.w3.org/2005/Atom");
		}

		[XmlElement("channel")]
		public List<RssChannel> Channels = new List<RssChannel>();

		public List<RssItem> GetCombinedItems()
		{
			List<RssItem> combined = new List<RssItem>();

			foreach (RssChannel channel in this.Channels)
				combined.AddRange(channel.Items);

			// Sorts by RssItem's own comparison; Reverse then puts the items in descending order
			// of it.
			combined.Sort();
			combined.Reverse();

			return combined;
		}

		protected override void InitAfterLoad(SourceType srcTp)
		{


			foreach (RssChannel channel in this.Channels)
				foreach (RssItem item in channel.Items)
				{
					DateTime xmlPubDate = item.XML_PubDate;
					if( xmlPubDate != DateTime.MinValue)
						item.PubDate = xmlPubDate;
					else if (item.XML_Updated != DateTime.MinValue)
						item.PubDate = item.XML_Updated;
					else
						item.PubDate = item.XML_Published;
				}
		}

	}

}
