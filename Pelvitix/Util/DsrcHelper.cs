/*
 * Builds values for DataTable rows: adds numbered columns and appends cell values to an object
 * list, storing null strings as empty strings and loading images as Bitmaps. Multi-line text has
 * each line break turned into char 11. Text flagged as HTML is split at <UL> blocks: the text
 * around each list is cleaned of edge line breaks, and list items are re-emitted as <LI> elements.
 * The parsing helpers consume their input through a ref string, cutting off what they read and
 * setting it to null once nothing is left.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;

namespace Pelvitix.Util {
    public class DsrcHelper {

        /// <summary>
        /// Adds columns named col:N, numbered from one past the current count up to countColumns.
        /// For example, 2 existing columns and countColumns 5 add col:3, col:4 and col:5; nothing
        /// is added when the table already has countColumns or more.
        /// </summary>
        public static void AddColumns(DataTable tabData, int countColumns) {
            int start = tabData.Columns.Count + 1;
            for (int i = start; i <= countColumns; i++) {
                string col = "col:" + i;
                tabData.Columns.Add(col);
            }
        }

        /// <summary>
        /// The new Bitmap goes into the list and is not disposed here.
        /// </summary>
        public static void AddImageValue(List<object> values, string pathImage) {
            Image img = new Bitmap(pathImage);
            values.Add(img);
        }

        public static void AddImageValue(List<object> values, Stream streamImage) {
            Image img = new Bitmap(streamImage);
            values.Add(img);
        }

        /// <summary>
        /// Null becomes an empty string and single-line values go in unchanged; multi-line values
        /// are converted, with &lt;UL&gt;/&lt;LI&gt; lists rebuilt when containsHtml is set.
        /// </summary>
        public static void AddStringValue(List<object> values, string value, bool multiLine, bool containsHtml = false) {
            if(value != null) {
                if(!multiLine) {
                    AddStringValue(values, value);
                } else {
                    if(containsHtml) {
                        values.Add(FormatMultiLineHtml(value));
                    } else {
                        values.Add(FormatMultiLine(value));
                    }
                }
            } else {
                values.Add(String.Empty);
            }
        }

        /// <summary>
        /// A null or empty value adds an empty string without postText; otherwise "5" with "%"
        /// gives "5%".
        /// </summary>
        public static void AddStringValue(List<object> values, string value, string postText) {
            AddStringValue(values, String.IsNullOrEmpty(value) ? null : value + postText);
        }

        public static void AddStringValue(List<object> values, string value) {
            if(value != null) {
                values.Add(value);
            } else {
                values.Add(String.Empty);
            }
        }

        /// <summary>
        /// Each pass takes the text before the next &lt;UL&gt; plus that list's items, trims line
        /// breaks at the text's edges, turns its inner line breaks into &lt;BR/&gt;&lt;BR/&gt; and
        /// appends the list as &lt;UL&gt;&lt;LI&gt;..&lt;/LI&gt;&lt;/UL&gt;.
        /// </summary>
        private static string FormatMultiLineHtml(string text) {
            string result = null;
            string rest = text;

            string strPrefix;
            List<string> listentries;
            bool isFirstListtext = true;
            while (GetNextList(ref rest, out strPrefix, out listentries)) {
                if (!isFirstListtext) {
                    // Text that follows an emitted list loses up to two leading line breaks, each
                    // being \r\n, \n or \r.
                    strPrefix = TrimOneParagraphStart(strPrefix);
                    strPrefix = TrimOneParagraphStart(strPrefix);
                }
                strPrefix = TrimOneParagraphEnd(strPrefix);
                // With the HTML flag, "a\n\nb" becomes "a\nb" and then "a<BR/><BR/>b".
                strPrefix = GetCorrectedText(strPrefix, true);
                result += strPrefix;

                if (listentries.Count > 0) {
                    result += "<UL>";
                    foreach (string entry in listentries) {
                        isFirstListtext = false;
                        result += String.Format("<LI>{0}</LI>", entry);
                    }
                    result += "</UL>";
                }
            }

            return result;
        }

        /// <summary>
        /// The order matters: \r\n and \n\r are collapsed first so each counts as one break. For
        /// example, "a\r\nb\nc" becomes "a\rb\rc" and then a, char 11, b, char 11, c. Null is
        /// returned unchanged.
        /// </summary>
        public static string FormatMultiLine(string text) {
            if (text != null) {
                if (text.Contains("\n")) {
                    text = text.Replace("\r\n", "\r"); //use \r as seperator
                    text = text.Replace("\n\r", "\r"); //use \r as seperator
                    text = text.Replace("\n", "\r"); //use \r as seperator
                    text = text.Replace('\r', (char)11);
                }
                else if (text.Contains("\r")) {
                    text = text.Replace('\r', (char)11);
                }
                
            }
            return text;
        }

        /// <summary>
        /// Removes one trailing break, counting \r\n as a single break, so "x\n\n" becomes "x\n".
        /// </summary>
        private static string TrimOneParagraphEnd(string text) {
            if (text.EndsWith("\r\n")) {
                return text.Substring(0, text.Length - 2);
            } else if (text.EndsWith("\n") || text.EndsWith("\r")) {
                return text.Substring(0, text.Length - 1);
            }
            return text;
        }

        private static string TrimOneParagraphStart(string text) {
            if (text.StartsWith("\r\n")) {
                return text.Substring(2);
            } else if (text.StartsWith("\n") || text.StartsWith("\r")) {
                return text.Substring(1);
            }
            return text;
        }

        /// <summary>
        /// Gives the text before the next &lt;UL&gt;, with &lt;BR/&gt; turned into char 11, and the
        /// trimmed contents of each &lt;LI&gt; in that list; text between items is dropped. Returns
        /// false only when value was already null.
        /// </summary>
        private static bool GetNextList(ref string value, out string text, out List<string> listentries) {
            string listBody = null;
            if (value != null) {
                listBody = GetInnerText(ref value, "<UL>", out text);
                text = GetCorrectedText(text);
            } else {
                text = null;
            }

            listentries = new List<string>();
            // Each call shortens listBody and sets it to null once no further <LI> remains, ending
            // the loop.
            while (listBody != null) {
                string listentry = GetInnerText(ref listBody, "<LI>");
                if (listentry != null) {
                    listentries.Add(listentry);
                }
            }
            return listBody != null || text != null;
        }

        /// <summary>
        /// With hack4Html and a \n present, \n\n collapses to \n and each \n becomes
        /// &lt;BR/&gt;&lt;BR/&gt;; otherwise every &lt;BR/&gt; becomes char 11. Null or empty text
        /// is returned as is.
        /// </summary>
        private static string GetCorrectedText(string text, bool hack4Html = false) {
            if (!String.IsNullOrEmpty(text)) {
                const string markup4NewLine = "<BR/><BR/>";
                if (hack4Html && text.Contains("\n")) {
                    text = text.Replace("\n\n", "\n");
                    text = text.Replace("\n", markup4NewLine);
                } else {
                    text = text.Replace("<BR/>", "" + ((char)11));
                }
            }
            return text;
        }

        private static string GetInnerText(ref string rest, string tag) {
            string prefix;
            return GetInnerText(ref rest, tag, out prefix);
        }

        /// <summary>
        /// The closing tag is the tag with "/" inserted after its first character, so "&lt;UL&gt;"
        /// gives "&lt;/UL&gt;"; matching is case-sensitive. Without a closing tag, the untrimmed
        /// remainder is returned and rest becomes null. Without the tag, prefix is the whole input,
        /// rest becomes null and null is returned.
        /// </summary>
        private static string GetInnerText(ref string rest, string tag, out string prefix) {
            string innertext = null;
            prefix = null;
            int start = -1;
            int end = -1;
            string src = rest;
            start = src.IndexOf(tag);
            if (start >= 0) {
                rest = src.Substring(start + tag.Length);
                prefix = src.Substring(0, start);

                string tagEnd = tag.Insert(1, "/");
                end = rest.IndexOf(tagEnd);

                if (end >= 0) {
                    innertext = rest.Substring(0, end).Trim();
                    rest = rest.Substring(end + tagEnd.Length);
                } else {
                    innertext = rest;
                    rest = null;
                }

            } else {
                prefix = src;
                rest = null;
            }
            return innertext;
        }
    }
}
