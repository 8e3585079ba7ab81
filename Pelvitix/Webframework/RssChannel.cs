using System.Collections.Generic;
using System.Xml.Serialization;

namespace Pelvitix.Webframework
{
	/// <summary>
	/// One "channel" element of an RSS feed with its items.
	/// </summary>
	public class RssChannel
	{
		[XmlElement("item")]
		public List<RssItem> Items = new List<RssItem>();
	}
}
