/*
 * Stores a titled list of key/value parameters that serializes to XML as Param elements with k and
 * v attributes, and turns it into a user-action string through ClientAction. Keys are matched
 * exactly. SetParam changes the first match or appends, while AddParam always appends, so
 * duplicate keys are possible.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using Pelvitix.Util;
using System.Collections;

namespace Pelvitix.Webframework
{
	public class DeepLink : XMLFile
	{
		
		[XmlAttribute("title")]
		public string Title;


		/// <summary>
		/// Parameter list of the link.
		/// Use GetParams() and SetParam() to access it.
		/// </summary>
		[XmlElement("Param")]
		public List<DlParam> Params = new List<DlParam>();

		public class DlParam
		{
			[XmlAttribute("k")]
			public string Key;

			[XmlAttribute("v")]
			public string Value;
		}

		public void AddParam(string key, string value)
		{
			DlParam p = new DlParam();
			p.Key = key;
			p.Value = value;

			this.Params.Add(p);
		}

		public void SetParam(string key, string value)
		{
			DlParam p = Params.Find(
								delegate(DlParam r)
								{
									return r.Key == key;
								});
			if (p == null)
				AddParam(key, value);
			else
				p.Value = value;
		}

		public string GetParam(string key)
		{
			DlParam p = Params.Find(
								delegate(DlParam r)
								{
									return r.Key == key;
								});
			if (p != null)
				return p.Value;

			return null;
		}

		/// <summary>
		/// A later duplicate key overwrites an earlier one, and a null key makes Hashtable throw.
		/// </summary>
		public Hashtable GetParams()
		{
			Hashtable ht = new Hashtable();
			foreach (DlParam p in this.Params)
				ht[p.Key] = p.Value;

			return ht;
		}

		public string GetActionString()
		{
			// Flattens the list into alternating keys and values: k1, v1, k2, v2.
			string[] pnv = new string[this.Params.Count * 2];
			int vc = 0;
			foreach (DlParam p in this.Params)
			{
				pnv[vc++] = p.Key;
				pnv[vc++] = p.Value;
			}

			return ClientAction.CreateUserActionString( pnv );
		}

	}
}
