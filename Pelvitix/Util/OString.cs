/*
 * Escapes strings for a target chosen by convertTypes. Most types replace each character through a
 * 256-entry lookup table; htmlHeader percent-encodes the UTF-8 bytes of everything but letters,
 * digits and dots; path writes listed characters as an escape character plus a code. The lookup
 * tables sit in static fields built on first use, so all instances share them. Path encoding and
 * its inverse use the character array given to the constructor, whose first entry is the escape.
 * RemoveRange is a separate static helper that cuts delimited spans out of a string.
 */
using System;
using System.Text;

namespace Pelvitix.Util {
    public class OString {
        /// <summary>
        /// These are built lazily in ProcessString and reused afterwards; the ctQuotes|ctBackslash
        /// table is instead built anew on each call.
        /// </summary>
        private static OStringCharMap _htmlMap;
        private static OStringCharMap _onEventHtmlMap;
        private static OStringCharMap _javascriptMap;
        private static OStringCharMap _entryMap;
        /// <summary>
        /// Set only by the second constructor, so path conversion needs that constructor. Index 0
        /// holds the escape character and the later entries hold the characters to encode.
        /// </summary>
        private char[] _InvalidChars;

        #region ** CONSTRUCTOR **

        public OString() {
        }

        public OString(char[] invalidChars) {
            this._InvalidChars = invalidChars;
        }

        #endregion

        #region ** CREATE HASH MAP'S **

        //convertTypes html

        private OStringCharMap CreateHTML() {
            // Line feeds become <br />, and quotes, backslash, &, < and > become entities, so a<b
            // becomes a&lt;b.
            OStringCharMap map = new OStringCharMap();

            map.Put('\n', "<br />");
            map.Put('\"', "&quot;");
            map.Put('\'', "&#39;");
            map.Put('\\', "&#92;");
            map.Put('&', "&amp;");
            map.Put('<', "&lt;");
            map.Put('>', "&gt;");
            return map;
        }

        //convertTypes onEventHTML

        private OStringCharMap CreateOnEventHTML() {
            // Drops \r and writes \n as a backslash followed by n. Quotes and backslash become a
            // backslash followed by an entity, < and > become entities, and & is left as is.
            OStringCharMap map = new OStringCharMap();

            map.Put('\r', "");
            map.Put('\n', "\\n");
            map.Put('\"', "\\&quot;");
            map.Put('\'', "\\&#39;");
            map.Put('\\', "\\&#92;");
            map.Put('<', "&lt;");
            map.Put('>', "&gt;");
            return map;
        }

        //convertTypes javascript

        private OStringCharMap CreateJavascript() {
            // Backslash-escapes quotes and backslashes, so say "hi" becomes say \"hi\". A line
            // feed is written as backslash-n and \r is dropped.
            OStringCharMap map = new OStringCharMap();

            map.Put('\r', "");
            map.Put('\n', "\\n");
            map.Put('\"', "\\\"");
            map.Put('\'', "\\'");
            map.Put('\\', "\\\\");
            return map;
        }

        //convertTypes formEntry

        private OStringCharMap CreateEntry() {
            // Same entities as the HTML table, except that & and line feeds pass through
            // unchanged.
            OStringCharMap map = new OStringCharMap();

            map.Put('\"', "&quot;");
            map.Put('\'', "&#39;");
            map.Put('\\', "&#92;");
            map.Put('<', "&lt;");
            map.Put('>', "&gt;");
            return map;
        }

        #endregion

        #region ** INVERT Processing STRING **

        /// <summary>
        /// Only path conversion is reversed; every other type returns the input unchanged.
        /// </summary>
        public string InvertProcessString(string inputStr, convertTypes htmlType) {
            switch (htmlType) {
                case convertTypes.path:
                    return InvertProcessPathString(inputStr);

                default:
                    //invert type not implemented
                    return inputStr;
            }
        }

        /// <summary>
        /// Scans for the escape character and decodes the character after it as a table index: the
        /// escape itself means 0, digits 1-9 give their value, and uppercase letters count from 10.
        /// With the table {'~','/',':'}, "a~1b~2~~" gives "a/b:~". An index past the table's end
        /// writes the escape and the code character back unchanged.
        /// </summary>
        private string InvertProcessPathString(string inputStr) {
            if (inputStr == null)
                return null;

            int start = 0;
            int strStart = 0;
            StringBuilder sb = new StringBuilder();
            char escape = _InvalidChars[0];

            // start is the search position and strStart marks the text not yet copied. The loop
            // ends when IndexOf returns -1 after the tail is copied, or when an escape pair ends
            // the string.
            for (start = 0, strStart = start; 0 <= start && start < inputStr.Length;) {
                string specPath = "";
                start = inputStr.IndexOf(escape, start);
                if (start >= 0) {
                    start++;
                    char c = inputStr[start];
                    //convert back
                    int index;
                    if (c == escape) {
                        index = 0;
                    } else if (Char.IsDigit(c)) {
                        index = c - '1' + 1;
                    } else if (Char.IsUpper(c)) {
                        index = c - 'A' + 10;
                    } else {
                        index = 0;
                    }

                    sb.Append(inputStr.Substring(strStart, start - 1 - strStart));
                    if (index >= 0 && index < _InvalidChars.Length) {
                        specPath = _InvalidChars[index] + "";
                        sb.Append(specPath);
                    } else {
                        //INVALID iNDEX
                        sb.Append(escape);
                        sb.Append(c);
                    }
                    start++;
                    strStart = start;
                    continue;
                } else {
                    //copy rest
                    sb.Append(inputStr.Substring(strStart));
                    //leave for loop
                }
            }

            return sb.ToString();
        }

        #endregion

        #region ** PROCESS STRING **

        /// <summary>
        /// Null or empty input comes back unchanged. Table types map each character through their
        /// table, while path and htmlHeader rewrite the whole string. A type matching no case, such
        /// as ctQuotes alone, returns the input as is.
        /// </summary>
        public string ProcessString(string inputStr, convertTypes htmlType) {
            if (inputStr == null || inputStr == String.Empty)
                return inputStr;

            StringBuilder sb = new StringBuilder();
            OStringCharMap filter = null;
            int i;
            char ch;
            string replacementText;

            switch (htmlType) {
                case convertTypes.html:
                    if (_htmlMap == null) _htmlMap = CreateHTML();
                    filter = _htmlMap;
                    break;

                case convertTypes.javascript:
                    if (_javascriptMap == null) _javascriptMap = CreateJavascript();
                    filter = _javascriptMap;
                    break;

                case convertTypes.onEventHTML:
                    if (_onEventHtmlMap == null) _onEventHtmlMap = CreateOnEventHTML();
                    filter = _onEventHtmlMap;
                    break;

                case convertTypes.formEntry:
                    if (_entryMap == null) _entryMap = CreateEntry();
                    filter = _entryMap;
                    break;

                case convertTypes.path:
                    inputStr = ProcessPathString(inputStr);
                    //no mapping;
                    break;

                case convertTypes.htmlHeader:
                    inputStr = ProcessHtmlHeader(inputStr);
                    break;

                // Matches only the combined value 24, not either flag by itself.
                case convertTypes.ctQuotes | convertTypes.ctBackslash:
                    // Escapes for a double-quoted script string.
                    filter = new OStringCharMap();
                    filter.Put('\"', "\\\"");
                    filter.Put('\\', "\\\\");
                    break;
            }

            if(filter != null) {
                for (i = 0; i < inputStr.Length; ++i) {
                    ch = inputStr[i];
                    replacementText = filter.Get(ch);
                    sb.Append(replacementText);
                }

                return sb.ToString();
            } else {
                //NO FILTER / MAPPING FOUND
                return inputStr;
            }
        }

        // if entity ascii-characters: 0-9/a-z/A-Z/.(dot):
        //  replace as is
        // if any other ascii-character or non-ascii characters:
        //  UFT-8 encode
        //  and replace the bytes as % (percent) and the hex value
        private string ProcessHtmlHeader(string src) {

            if (src == null) return null;

            Encoding encoder = new UTF8Encoding();
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < src.Length; i++) {
                char ch = src[i];
                if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '.') {
                    result.Append(ch);
                } else {
                    // Each UTF-8 byte is written as % plus lowercase hex, so a space gives %20 and
                    // é gives %c3%a9.
                    byte[] encoded = encoder.GetBytes(ch + "");
                    for (int j = 0; j < encoded.Length; j++) {
                        result.Append("%");
                        string val = String.Format("{0:X}", encoded[j]);
                        result.Append(val.ToLower());
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// The escape character is doubled first, so escapes added for later characters are not
        /// doubled again. The character at index i then becomes the escape plus i for 1-9, or plus
        /// 'A'+(i-10) for 10-35. With {'~','/',':'}, "a/b:~" becomes "a~1b~2~~".
        /// </summary>
        private string ProcessPathString(string inputStr) {
            if (inputStr != null) {
                char escape;
                int i;
                string specPath;

                escape = _InvalidChars[0];
                i = 0;
                specPath = escape + "" + escape + "";
                inputStr = inputStr.Replace(_InvalidChars[i] + "", specPath);

                for (i = 1; i < _InvalidChars.Length; ++i) {
                    char c = _InvalidChars[i];
                    //convert to special path
                    if (i < 10) {
                        specPath = escape + i.ToString();
                    } else if (i - 10 < 26) {
                        specPath = escape + "" + Convert.ToChar(i - 10 + 'A');
                    } else {
                        specPath = escape + "" + escape;
                    }
                    inputStr = inputStr.Replace(c + "", specPath);
                }
            }
            return inputStr;
        }

        #endregion

        #region ** INNER CLASSES **

        /// <summary>
        /// Table for character codes 0-255, each entry starting as the character itself, so
        /// characters without a Put pass through unchanged.
        /// </summary>
        private class OStringCharMap {
            private System.Collections.ArrayList arrList;
        
            #region ** CONSTRUCTOR OSTRINGCHARMAP **
        
            public OStringCharMap() {
                arrList = new System.Collections.ArrayList();
        
                for (int i = 0; i <= 255; i++) {
                    arrList.Add(Convert.ToString(Convert.ToChar(i)));
                }
            }
        
            #endregion
        
            #region ** SET/GET **
        
            public void Put(char ch, string replacement) {
                int index = Convert.ToInt16(ch);
                arrList[index] = replacement;
            }
        
            /// <summary>
            /// Characters with codes of 256 or above lie outside the table and are returned as
            /// themselves.
            /// </summary>
            public string Get(char ch) {
                uint index = Convert.ToUInt16(ch);
                if (index < arrList.Count) {
                    return Convert.ToString(arrList[(int) index]);
                } else {
                    return Convert.ToString(ch);
                }
            }
        
            #endregion
        }

        #endregion

        #region ** ENUMERATIONS **

        /// <summary>
        /// otFilename is an alias of htmlHeader and selects the same conversion; ProcessString
        /// handles the bit values ctQuotes and ctBackslash only when combined.
        /// </summary>
        public enum convertTypes {
            html = 1,
            onEventHTML = 2,
            javascript = 3,
            formEntry = 4,
            path = 5,
            htmlHeader = 6,
            otFilename = htmlHeader,
            ctQuotes = 8,
            ctBackslash = 16,
        }

        #endregion

        /// <summary>
        /// Removes the span from rangeStart through the end of the next rangeEnd found at or after
        /// it, then searches again from the start of the string; with no rangeEnd, everything from
        /// rangeStart on is cut. For ("a&lt;!--x--&gt;b", "&lt;!--", "--&gt;"): start is 1,
        /// rangeEnd is at 6, end becomes 8, and the result is "ab".
        /// </summary>
        public static string RemoveRange(string src, string rangeStart, string rangeEnd) {
            if (src != null) {
                int start;
                while ((start = src.IndexOf(rangeStart)) >= 0) {
                    int end = src.IndexOf(rangeEnd, start);
                    if (end < 0) {
                        end = src.Length - 1;
                    } else {
                        // Moves end onto the last character of rangeEnd, so Substring(end + 1)
                        // below skips the whole delimiter.
                        end += Math.Max(rangeEnd.Length - 1, 0);
                    }
                    string newPrefix = src.Substring(0, start);
                    if (end + 1 < src.Length) {
                        src = newPrefix + src.Substring(end + 1);
                    } else {
                        src = newPrefix;
                    }
                }
            }
            return src;
        }
    }
}
