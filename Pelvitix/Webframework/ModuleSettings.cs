/*
 * Describes one module's settings.xml as read through the XMLFile base: the definition object to
 * load, menu entries and name/value settings. It also has two fields that ModulePool fills in
 * while loading.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Pelvitix.Util;

namespace Pelvitix.Webframework
{
    public class ModuleSettings : XMLFile
    {
       

        /// <summary>
        /// ModulePool fills an empty name or file from the module's folder name.
        /// </summary>
        [XmlElement(ElementName = "definitionObject")]
		public DefinitionObjectData DefObjData;
        public List<menu> menuitems;
        public List<setting> settings;

		// fields that are set while loading
		[NonSerialized]
		public string					ModulePath;
		[NonSerialized]
		public ModuleDefinition			DefObj;

        #region Nested Types

        #region DefinitionObjectData
        public class DefinitionObjectData
        {
			[XmlAttribute]
			public string name;
			[XmlAttribute]
			public string file;
			/// <summary>
			/// obj names the type inside the module namespace that ModulePool instantiates.
			/// </summary>
			[XmlAttribute("obj")]
			public string objName;
			[XmlAttribute]
			public bool loadOnStartup;
		}
        #endregion

        #region menu
        public class menu
        {
            [XmlAttribute] public string name;
            [XmlAttribute] public int sortorder;
            [XmlAttribute] public bool initialSelected;
            [XmlAttribute] public string page;
        }
        #endregion

        #region setting
        public class setting
        {
            [XmlAttribute] public string name;
            [XmlAttribute] public string value;
            [XmlAttribute] public bool isStatic;
        }
        #endregion

        #endregion

    }
}
