using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml;
using Pelvitix.Util;
using Pelvitix.GARRITRO.Rac.DB;

namespace Pelvitix.Webframework.Modules
{
    /// <summary>Represents the RAP settings file (MessageRapSys/settings.xml).</summary>
    public class RcSettings : XMLFile
    {
        /// <summary>Default file name if one is not specified in the constructor.</summary>
        public const string DefFileName = "settings.xml";
        #region Element classes
        /// <summary>Represents a link, optionally restricted to a single language.</summary>
        public class Link
        {
            [XmlAttribute]
            public string Language;
            [XmlAttribute]
            public string Id;
            [XmlAttribute]
            public string Text;
            [XmlText]
            public string Url;
            public bool CheckLanguage(string lang)
            {
                // A link with no language matches every language; otherwise the comparison ignores
                // case.
                return String.IsNullOrEmpty(Language) || String.Compare(lang, Language, true) == 0;
            }

            /// <summary>
            /// Id values that the program looks up by name.
            /// </summary>
            public static class KnownIds
            {
                public const string PrivacyPolicy = "PrivacyPolicy";
                public const string TermsOfUse = "TermsOfUse";
            }
        }
        #endregion Element classes

        /// <summary>
        /// Holds null until deserialized or assigned, and several links may share an Id with
        /// different languages.
        /// </summary>
        public List<Link> Links;
    }
}
