/*
 * Base class for data types that are read from and written to XML through XmlSerializer. The
 * static Create methods deserialize bytes, a URL, a stream, a file or a string into the requested
 * subclass. They then call the virtual InitAfterLoad with the kind of source, so a subclass can
 * finish its setup; Save and SaveToString serialize the instance back. Serializer work runs under
 * a lock on SerializerLock. Failures mostly come back as null results, out messages or SaveError.
 * Nested helpers add a string-keyed dictionary with its own XML form and a few XmlDocument edits.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;

using System.IO;
using System.Net;

namespace Pelvitix.Util
{
  public abstract class XMLFile
  {
    /// <summary>
    /// Every serializer call in this class runs inside a lock on this object, so only one of them
    /// runs at a time across all subclasses.
    /// </summary>
    public static string SerializerLock = "XmlSerializerLock";

    public const string LIST_DELIMETER = ";";

    /// <summary>
    /// Deserializes data as T and runs InitAfterLoad with Bytes. Any failure, including invalid
    /// XML, gives null with no message and no trace entry, and FileName stays unset.
    /// </summary>
    public static T CreateFromBytes<T>(byte[] data) where T : XMLFile

    {
      T xf = default(T);
      lock (SerializerLock)
      {
        try
        {
          var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
          using (var stream = new System.IO.MemoryStream(data))
          {
            xf = (T)(serializer.Deserialize(stream));
          }
          if (xf != null)
            xf.InitAfterLoad((SourceType.Bytes));
        }
        catch
        {
        }
      }
      return xf;
    }

    //--------------------------------------------------------------------------------------------------------------------
    public static T CreateFromUrl<T>(string url, out string errMsg) where T : XMLFile
    {
      // Fetches url with a GET request and deserializes the response body through
      // CreateFromStream. GetResponse throws a WebException for failed requests and error status
      // codes, so those reach the caller as exceptions rather than through errMsg.
      T xmlValue = default(T);

      HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(url);
      webReq.AllowWriteStreamBuffering = false;
      using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
      {
        if (webResp != null)
        {
          using (System.IO.Stream stream = webResp.GetResponseStream())
          {
            xmlValue = CreateFromStream(stream, null, typeof(T), out errMsg) as T;
          }
        }
        else
        {
          errMsg = "No response.";
        }
      }
      // When deserialization reported an error, the URL is requested a second time and its body is
      // written line by line to the trace as DEBUG entries, so the trace shows what the server
      // returned.
      if (errMsg != null)
      {
        webReq = (HttpWebRequest)WebRequest.Create(url);
        webReq.AllowWriteStreamBuffering = false;

        using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
        {
          if (webResp != null)
          {
            using (System.IO.Stream stream = webResp.GetResponseStream())
            {
              Tracing.TraceStreamContent(null, stream);
            }
          }
        }
      }
      return xmlValue;
    }

    //--------------------------------------------------------------------------------------------------------------------
    public static XMLFile CreateFromStream(Stream stream, string fileName, Type type, out string errMsg)
    {
      XMLFile xf = null;
      // Deserializes stream as type, stores fileName, closes the stream and runs InitAfterLoad
      // with Stream. On failure, errMsg gets the prefixed message and an exception entry is
      // traced. If only InitAfterLoad throws, the deserialized object is still returned together
      // with errMsg.
      errMsg = null;
      lock (SerializerLock)
      {
        try
        {
          var serializer = new XmlSerializer(type);
          xf = (XMLFile)serializer.Deserialize(stream);
          xf.FileName = fileName;
          stream.Close();
          if (xf != null)
            xf.InitAfterLoad((SourceType.Stream));
        }
        catch (Exception ex)
        {
          errMsg = "XMLFile.CreateFromStream: " + ex.Message;
          Tracing.Trace(null, "XMLFile.CreateFromStream", ex);
        }
      }
      return xf;
    }

    //--------------------------------------------------------------------------------------------------------------------
    public static TXMLFile CreateFromFile<TXMLFile>(string fileName) where TXMLFile : XMLFile
    {
      // Typed shortcut that discards the error text; any failure returns null.
      return (TXMLFile)CreateFromFile(fileName, typeof(TXMLFile));
    }

    /// <summary>
    /// Same as the three-argument overload with the message discarded, so callers only see null on
    /// failure.
    /// </summary>
    public static XMLFile CreateFromFile(string fileName, Type type)
    {
      string err;
      return CreateFromFile(fileName, type, out err);
    }

    //--------------------------------------------------------------------------------------------------------------------
    public static XMLFile CreateFromFile(FileStream stream, Type type, out string errMsg)
    {
      // Deserializes from an already open FileStream and records stream.Name as FileName before
      // InitAfterLoad runs; closing the stream is left to the caller. The error text comes from
      // GetInnerExMsg, so it includes nested causes.
      XMLFile xf = null;
      errMsg = null;
      lock (SerializerLock)
      {
        try
        {
          var serializer = new XmlSerializer(type);
          xf = (XMLFile)serializer.Deserialize(stream);
          xf.FileName = stream.Name;
          xf.InitAfterLoad((SourceType.File));
        }
        catch (Exception ex)
        {
          errMsg = GetInnerExMsg(ex); 
        }
      }
      return xf;
    }

    /// <summary>
    /// Joins the message chain as outer  --&gt; inner  --&gt; deeper. level starts at 12 and is
    /// decremented before each step, so at most 11 inner messages are added. The prefix names
    /// CreateFromFile for every caller, including failures to open the file.
    /// </summary>
    private static string GetInnerExMsg(Exception ex)
    {
      int level = 12; //limit message
      string errMsg = "XMLFile.CreateFromFile: " + ex.Message;
      while (ex.InnerException != null && --level > 0)
      {
        ex = ex.InnerException;
        errMsg += "  --> " + ex.Message;
      }
      return errMsg;
    }

    //--------------------------------------------------------------------------------------------------------------------
    public static XMLFile CreateFromFile(string fileName, Type type, out string errMsg)
    {
      XMLFile xf = null;
      FileStream stream = null;
      errMsg = null;
      try
      {
        // The file is opened read-only and shared for reading. A missing or locked file lands in
        // the catch, and a stream that did open is closed in finally.
        stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        xf = CreateFromFile(stream, type, out errMsg);
      }
      catch (Exception ex)
      {
        errMsg = GetInnerExMsg(ex);
      }
      finally
      {
        if (stream != null)
          stream.Close();
      }
      return xf;
    }

    //--------------------------------------------------------------------------------------------------------------------
    public static XMLFile CreateFromString(string xml, Type type)
    {
      XMLFile xf = null;
      lock (SerializerLock)
      {
        try
        {
          var serializer = new XmlSerializer(type);
          var reader = new StringReader(xml);
          // The as cast yields null when type is not an XMLFile, and any exception also gives
          // null, so a null result carries no reason; FileName stays unset.
          xf = serializer.Deserialize(reader) as XMLFile;
          if (xf != null)
            xf.InitAfterLoad((SourceType.String));
        }
        catch
        {
        }
      }
      return xf;
    }

    //--------------------------------------------------------------------------------------------------------------------
    public string SaveToString()
    {
      string xml = null;
      lock (SerializerLock)
      {
        try
        {
          var serializer = new XmlSerializer(this.GetType());
          // XmlSerializer writing to a StringWriter declares utf-16 in the XML declaration,
          // whatever encoding the string is later stored with. Any failure returns null.
          var writer = new StringWriter();
          serializer.Serialize(writer, this);
          xml = writer.ToString();
          writer.Close();
        }
        catch
        {
        }
      }
      return xml;
    }
    // ------------------------------------------------------------------

    //--------------------------------------------------------------------------------------------------------------------
    public enum SourceType { File, String, Bytes, Stream};
    /// <summary>
    /// Hook that every Create method calls after deserialization succeeds, passing where the data
    /// came from; the base does nothing. File and Stream loads set FileName before calling it.
    /// </summary>
    protected virtual void InitAfterLoad(SourceType srcTp)
    {
    }

    /// <summary>
    /// Message of the last failed Save, kept out of the XML; Save(string) clears it once a file
    /// name is present.
    /// </summary>
    [XmlIgnore]
    public string SaveError;
    /// <summary>
    /// Path of the file last loaded or saved, kept out of the XML; Save() writes back to it.
    /// </summary>
    [XmlIgnore]
    public string FileName;

    /// <summary>
    /// Returns false with SaveError set when fileName is null or empty, or when the file cannot be
    /// created or written. FileMode.Create truncates an existing file, so a later serialization
    /// failure can leave it empty or partly written.
    /// </summary>
    public virtual bool Save(string fileName)
    {
      bool result;
      if (fileName == null || fileName.Length == 0)
      {
        SaveError = "File name is missing.";
        result = false;
      }
      else
      {
        SaveError = null;

        FileStream stream = null;
        try
        {
          stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
          result = Save(stream);
        }
        catch (Exception ex)
        {
          result = false;
          SaveError = "XMLFile.Save: " + ex.Message;
        }
        finally
        {
          if (stream != null)
            stream.Close();
        }
      }
      return result;
    }

    //--------------------------------------------------------------------------------------------------------------------
    protected bool Save(FileStream stream)
    {
      // Serializes this instance with indentation into stream and, on success, records stream.Name
      // as FileName. Closing the StreamWriter also closes stream, so the stream cannot be used
      // afterwards.
      bool result;
      StreamWriter swriter = null;
      XmlWriter xwriter = null;
      lock (SerializerLock)
      {
        {
          try
          {
            var serializer = new XmlSerializer(this.GetType());
            var settings = new XmlWriterSettings();
            settings.Indent = true;
            swriter = new StreamWriter(stream);
            xwriter = XmlWriter.Create(swriter, settings);
            serializer.Serialize(xwriter, this);
            this.FileName = stream.Name;
            // The XmlWriter is closed first so its buffered output is flushed into the
            // StreamWriter before that one closes the file.
            xwriter.Close();
            swriter.Close();
            result = true;
          }
          catch (Exception ex)
          {
            this.SaveError = "XMLFile.Save: " + ex.Message;
            if (xwriter != null)
              xwriter.Close();

            if (swriter != null)
              swriter.Close();
            else if (stream != null)
              stream.Close();

            result = false;
          }
        }
      }
      return result;
    }
    //--------------------------------------------------------------------------------------------------------------------
    public virtual bool Save()
    {
      // Writes back to FileName; when FileName is null or empty, the call fails with the
      // missing-name message.
      return Save(this.FileName);
    }
    //--------------------------------------------------------------------------------------------------------------------
    public static void ParseIntList(string src, List<int> dest)
    {
      // Replaces dest's contents with the numbers in src split on ;, skipping empty parts: "3;;7;"
      // gives 3 and 7. dest is cleared first, so a bad part or a null src leaves it empty or
      // holding only the numbers parsed before the failure.
      dest.Clear();
      string[] list = src.Split(LIST_DELIMETER.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
      foreach (string item in list)
      {
        dest.Add(int.Parse(item));
      }
    }
    //--------------------------------------------------------------------------------------------------------------------
    public static bool IsTrue(string value)
    {
      // Accepts "1" or "true" in any case; null and every other value give false.
      return "1".Equals(value) || "true".Equals(value, StringComparison.OrdinalIgnoreCase);
    }
    //--------------------------------------------------------------------------------------------------------------------
    public class XmlHashtable : Hashtable, IXmlSerializable
    {
      /// <summary>
      /// When true, keys are stored lower-cased and trimmed, so " Foo" and "foo" name the same
      /// entry. ReadXml sets it from the ignoreCase attribute before it reads any items.
      /// </summary>
      public bool IgnoreCase;

      public XmlHashtable()
      {

      }

      public XmlHashtable(bool ignoreCase)
      {
        this.IgnoreCase = ignoreCase;
      }

      /// <summary>
      /// Normalizes a key for ContainsKey, Add and the indexer. With IgnoreCase on, keys must be
      /// strings or the cast throws. Inherited members not overridden here, such as Remove, receive
      /// keys unchanged.
      /// </summary>
      private object GetBaseKey(object key)
      {
        if (!this.IgnoreCase)
        {
          return key;
        }
        return ((string)key).ToLower().Trim();
      }

      public override Boolean ContainsKey(Object key)
      {
        return base.ContainsKey(GetBaseKey(key));
      }

      public override void Add(Object key, Object value)
      {
        base.Add(GetBaseKey(key), value);
      }

      public override object this[object key]
      {
        get
        {
          return base[GetBaseKey(key)];
        }
        set
        {
          base[GetBaseKey(key)] = value;
        }
      }

      public XmlSchema GetSchema()
      {
        return null;
      }

      /// <summary>
      /// Reads the Dictionary element written by WriteXml and takes ignoreCase from its attribute;
      /// a missing or unparsable value means false. Every Item's key and value is stored as a
      /// string through the indexer, so a repeated key keeps its last value and non-string values
      /// come back as strings.
      /// </summary>
      public void ReadXml(XmlReader reader)
      {
        int depth = 0;

        while (reader.Read())
        {
          switch (reader.NodeType)
          {
            case XmlNodeType.Element:
              {

                if (String.Compare(reader.Name, "Dictionary", true) == 0)
                {
                  depth = reader.Depth;
                  reader.MoveToAttribute("ignoreCase");
                  Boolean.TryParse(reader.Value, out this.IgnoreCase);
                  reader.MoveToElement();
                }
                else if (String.Compare(reader.Name, "Item", true) == 0)
                {
                  reader.MoveToAttribute("key");
                  string key = reader.Value;
                  reader.MoveToAttribute("value");
                  string value = reader.Value;
                  this[key] = value;
                  reader.MoveToElement();
                }

              }
              break;
            case XmlNodeType.EndElement:
              {
                if (String.Compare(reader.Name, "Dictionary", true) == 0)
                {
                  // Consumes the closing Dictionary tag and then the end tag of the enclosing
                  // element, leaving the reader after this object's XML as XmlSerializer expects.
                  reader.ReadEndElement();
                  reader.ReadEndElement();
                  return;
                }
                else if (reader.Depth == depth - 1)
                {
                  reader.ReadEndElement();
                  return;
                }
              }
              break;
          }
        }
      }

      /// <summary>
      /// Writes ignoreCase as True or False and one Item per entry, using ToString on key and
      /// value. With IgnoreCase on, the keys come out already lower-cased and trimmed.
      /// </summary>
      public void WriteXml(XmlWriter writer)
      {
        writer.WriteStartElement("Dictionary");
        writer.WriteAttributeString("ignoreCase", this.IgnoreCase.ToString());

        foreach (object key in this.Keys)
        {
          object value = this[key];
          writer.WriteStartElement("Item");
          writer.WriteAttributeString("key", key.ToString());
          writer.WriteAttributeString("value", value.ToString());
          writer.WriteEndElement();
        }
        writer.WriteEndElement();
      }

    }
    //--------------------------------------------------------------------------------------------------------------------
    public class DomHelper
    {
      /// <summary>
      /// Returns null when the file does not exist; external resources are not resolved because
      /// XmlResolver is null.
      /// </summary>
      public static XmlDocument Load(string filename, string sessionID)
      {
        XmlDocument xDoc = null;
        if (System.IO.File.Exists(filename))
        {
          StreamReader reader = null;
          try
          {
            // The document is created before loading, so a load failure is traced as an exception
            // entry and still returns a non-null document rather than null.
            xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            reader = new StreamReader(filename);
            xDoc.Load(reader);
          }
          catch (Exception ex)
          {
            Tracing.Trace(sessionID, Tracing.Keys.EXCEPTION, "DomHelper.Load", ex.ToString());
          }
          finally
          {
            if (reader != null)
            {
              reader.Close();
            }
          }
        }
        return xDoc;
      }
      /// <summary>
      /// удаляет дочерние элементы по XPath выражению
      /// </summary>
      /// <param name="xe">родительский элемент</param>
      /// <param name="nodeName_Path">XPath выражение</param>
      public static void RemoveChildElements(XmlElement xe, string nodeName_Path)
      {
        // Matches are copied to a list first because removing nodes while enumerating the
        // XmlNodeList would change it. Each match is removed from its own parent, so the
        // expression may reach deeper than direct children.
        List<XmlNode> xnl = new List<XmlNode>();
        foreach (XmlNode xn in xe.SelectNodes(nodeName_Path))
        {
          xnl.Add(xn);
        }

        foreach (XmlNode xn in xnl)
        {
          xn.ParentNode.RemoveChild(xn);
        }
      }

      /// <summary>
      /// переименовывает дочерний элемент, сохраняя положение в структуре
      /// и всё вложенное дерево элементов
      /// </summary>
      /// <param name="xDoc">XML документ</param>
      /// <param name="xe">родительский элемент</param>
      /// <param name="oldChildName">исходное имя дочернего элемента</param>
      /// <param name="newChildName">новое имя дочернего элемента</param>
      public static void RenameElement(XmlDocument xDoc, XmlElement xe, string oldChildName, string newChildName)
      {
        // The replacement element is created with no namespace and without the old element's
        // attributes; only the child nodes are moved across, in their original order.
        XmlNodeList xnl = xe.GetElementsByTagName(oldChildName);
        if (xnl != null)
        {
          List<XmlNode> nl = new List<XmlNode>();
          foreach (XmlNode xn in xnl)
          {
            nl.Add(xn);
          }

          foreach (XmlNode xn in nl)
          {
            // про элемент из списка можно забыть, если его родителем является не родительский элемент, 
            // либо не является потомком данного родителя
            if (xn.ParentNode == xe)
            {
              // создаем элемент newChildName
              XmlElement new_xe = xDoc.CreateElement(newChildName);

              // заменяем старый элемент на новый
              xe.ReplaceChild(new_xe, xn);

              // стоит зафиксировать список дочерних элементов, 
              // чтобы безболезненно произвести внутренне перемещение      
              if (xn.ChildNodes != null)
              {
                List<XmlNode> nl1 = new List<XmlNode>();
                foreach (XmlNode xn1 in xn.ChildNodes)
                {
                  nl1.Add(xn1);
                }

                // переносим дочерние элементы старого элемента в новый элемент          
                foreach (XmlNode xn1 in nl1)
                {
                  new_xe.AppendChild(xn1);
                }
              }
            }
          }
        }
      }

      /// <summary>
      /// устанавливает новое значениe атрибута
      /// </summary>
      /// <param name="xe">элемент XML</param>
      /// <param name="attName">имя атрибута</param>
      /// <param name="attValue">значение атрибута</param>
      public static void SetAttValue(XmlElement xe, string attName, string attValue)
      {
        XmlAttribute x = xe.GetAttributeNode(attName);
        if (x == null)
        {
          // A missing attribute is created with no namespace before its value is set, so the call
          // works for existing and new attributes alike.
          x = xe.SetAttributeNode(attName, null);
        }
        x.Value = attValue;
      }

      /// <summary>
      /// Sets the text of the first node matched by the XPath tagName relative to xe, replacing all
      /// its child nodes with that text. No match, or a first match that is not an element, changes
      /// nothing.
      /// </summary>
      public static void SetNodeText(XmlElement xe, string tagName, string innerText)
      {
        XmlNodeList xnl = xe.SelectNodes(tagName);
        if (xnl != null && xnl.Count > 0 && xnl[0] is XmlElement)
        {
          XmlElement found = (XmlElement)xnl[0];
          found.InnerText = innerText;
        }
      }
    }
  }
}
