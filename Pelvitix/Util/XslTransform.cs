using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Security.Permissions;
using System.Collections;
using System.IO;

//The basic process is to first instantiate an XslCompiledTransform object, then load a stylesheet into that object by using the Load method.

namespace Pelvitix.Util
{
	/// <summary>
	/// Applies XSLT stylesheets with script disabled and the document() function off, keeping one
	/// compiled transform per stylesheet path for reuse.
	/// </summary>
	public class XslTransform
	{
		private Hashtable _Xslts = new Hashtable(5);
		
		/// <summary>
		/// Deletes temporary files of every cached transform but keeps the cache entries.
		/// </summary>
		public void Clear() 
		{
			XslCompiledTransform Xslt;
			foreach (DictionaryEntry d in _Xslts)
			{
				Xslt = (XslCompiledTransform)d.Value;
				if (Xslt != null && Xslt.TemporaryFiles != null)
				{
					Xslt.TemporaryFiles.Delete();
				}
			}
		}

		private XslCompiledTransform GetXslTransformer(string xslFile)
		{
			XslCompiledTransform t = null;
			// The lock covers both lookup and insert, so two callers asking for the same new path
			// compile it only once.
			lock(_Xslts)
			{
				// Get translate
				t = (XslCompiledTransform)_Xslts[xslFile];
				// A null path is never loaded or cached; callers then get null and every Transform
				// overload does nothing.
				if (t == null && xslFile != null)
				{
					// Create Xsl Transform
					t = new XslCompiledTransform(false);
					// First argument false keeps document() off; second true enables embedded
					// script, which the next line turns back off.
					XsltSettings xslSettings = new XsltSettings(false, true);
					xslSettings.EnableScript = false;

					t.Load(xslFile, xslSettings, new XmlUrlResolver());

					// Add Xsl to hashtable
					_Xslts[xslFile] = t;
				}
			}
			return t;
		}

		public void Transform(string xslFile, string srcXmlFile, XmlWriter destWriter)
		{
			XslCompiledTransform t = GetXslTransformer(xslFile);
			if (t != null)
			{
				// One cached transform can be shared by many callers, so each run and its
				// temporary-file cleanup happen under its lock.
				lock(t)
				{
					t.Transform(srcXmlFile, destWriter);
					if (t.TemporaryFiles != null)
					{
						t.TemporaryFiles.Delete();
					}
				}
			}
		}

		/// <summary>
		/// Transforms an XML node (srcNode - XmlNode) using the specified style sheet (xslFile - string).
		/// </summary>
		/// <param name="xslFile">An XSLT style sheet</param>
		/// <param name="srcNode">The XML node to transform</param>
		/// <param name="destDoc">The resulting XML document</param>
		public void Transform(string xslFile, XmlNode srcNode, out XmlDocument destDoc) 
		{
			destDoc = null;
			// Create the XslTransform and load the style sheet.
			XslCompiledTransform t = GetXslTransformer(xslFile);
			
			if (t != null)
			{
				lock (t) 
				{
					// Transform the file.
					MemoryStream memStream = new MemoryStream(32768);
					t.Transform(srcNode, null, memStream);
					if (t.TemporaryFiles != null)
					{
						t.TemporaryFiles.Delete();
					}

					// Create result XML document
					destDoc = new XmlDocument();

					// The stream is at the end after writing; rewinding is needed before the
					// document can load from it.
					memStream.Position = 0L;
					destDoc.Load(memStream);
					memStream.Close();
				}
			}
		}
		
		public string Transform(string xslFile, XmlNode srcNode, string destFile) 
		{
			string result = null;
			XmlDocument destDoc;
			Transform(xslFile, srcNode, out destDoc);
			// On failure nothing is written, destDoc stays null, and the method returns null
			// without an error text.
			if (destDoc != null && destFile != null)
			{
				XmlWriter Writer = null;
				StreamWriter StreamWriter = null;
				try
				{
					XmlNode node = destDoc.DocumentElement;
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.Indent = true;
					StreamWriter = new StreamWriter(destFile);
					Writer = XmlWriter.Create(StreamWriter, settings);
					node.WriteTo(Writer);
				}
				catch(Exception ex) 
				{
					// Errors come back as text; null means success.
					result = ex.ToString();
				}
				finally
				{
					if (Writer != null)
						Writer.Close();
					if (StreamWriter != null)
						StreamWriter.Close();
				}
			}
			return result;
		}

		public string Transform(string xslFile, string srcFile, string destFile)
		{
			// Create the XslCompiledTransform and load the stylesheet.
			string result = null;
			XslCompiledTransform t = GetXslTransformer(xslFile);
			if (t != null)
			{
				lock (t) 
				{
					try 
					{
						t.Transform(srcFile, destFile);
						if (t.TemporaryFiles != null)
						{
							t.TemporaryFiles.Delete();
						}

					}
					catch (Exception ex) 
					{
						result = ex.ToString();
					}
				}
			}
			return result;
		}
	}
}
