/*
 * Finds modules in the application's modules folder, loads each one's assembly and definition
 * object, and collects their menu entries and session settings. Init first reads every subfolder's
 * settings.xml, then loads the modules in that order. For each module it calls the definition's
 * Init and registers the definition under its upper-cased name. The first definition that
 * implements IAppModuleDef is returned as the root. The registry, the menu list and the settings
 * list are fields filled by Init and exposed through the properties, so they are empty before Init
 * runs. Load failures are traced instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Pelvitix.Webframework
{
	/// <summary>
	/// Summary description for ModulePool.
	/// </summary>
	public class ModulePool
	{
		private string _ModuleRoot;
		private const string ModuleNameSpace = "Pelvitix.Webframework.Modules";
		private const string ModulesDirName = "modules";
		private const string BinDirName = "bin";
		private const string SettingsFileName = "settings.xml";

		public List<MenuEntry>		MenuEntries		{ get { return _MenuEntries; } }
		public List<SessionEnv.Entry>	Settings { get { return _Settings; } }
		/// <summary>
		/// Keys are module names in upper case, as set by AddRegisteredModule.
		/// </summary>
		public Dictionary<string, ModuleSettings> RegisteredModules	{ get { return _RegisteredModules; } }

        private List<MenuEntry> _MenuEntries = new List<MenuEntry>();
        private List<SessionEnv.Entry> _Settings = new List<SessionEnv.Entry>();
        private Dictionary<string,ModuleSettings> _RegisteredModules = new Dictionary<string,ModuleSettings>();

		#region Nested Types
		/// <summary>
		/// There is one entry per menu element of a loaded module's settings; ModuleName is the
		/// name the module was registered under.
		/// </summary>
		public class MenuEntry
		{
			public string Name;
			public int	  Sortorder;
			public string ModuleName;
			public bool	  Initialselected;
			public string PageName;
		}

        #endregion

		#region Construction
		public ModulePool()
		{
			_ModuleRoot = Path.Combine(WebApplication.ApplicationDirectory, ModulesDirName);
		}
		#endregion

        #region Accessors
        /// <summary>
        /// Lookup ignores case because both registration and lookup upper-case the name. A null or
        /// unregistered name gives null.
        /// </summary>
        public ModuleDefinition GetModuleDefinition(string name)
        {
            if (name != null)
            {
                string modName = name.ToUpper();
                if (_RegisteredModules.ContainsKey(modName))
                    return _RegisteredModules[modName].DefObj;
            }
            return null;
        }
        #endregion

        #region Init
        public IAppModuleDef Init(string callerSessionId)
		{
			IAppModuleDef rootModule = null;

			String[] modules = null;
            List<ModuleSettings> mSettingsList = new List<ModuleSettings>();

			try
			{
				try
				{
					// If listing the folder fails, modules stays null, nothing is loaded and Init
					// returns null.
					modules = Directory.GetDirectories(_ModuleRoot);
	                Pelvitix.Util.Tracing.Trace(callerSessionId, Pelvitix.Util.Tracing.Keys.INIT, "ModulePool.Init", "Modules found = " + modules.Length.ToString(), _ModuleRoot);
				}
	            catch (Exception e)
	            {
	                Pelvitix.Util.Tracing.Trace(callerSessionId, Pelvitix.Util.Tracing.Keys.ERROR, "ModulePool.Init", "Error reading modules subdir: " + e.ToString());
				}

				if (modules != null)
				{
					for (int i = 0; i < modules.Length; i++)
					{
						// A folder whose settings come back null is skipped and is never loaded.
						ModuleSettings settings = (ModuleSettings)ModuleSettings.CreateFromFile(Path.Combine(modules[i], SettingsFileName), typeof(ModuleSettings));
						if (settings != null)
						{
	                        // The defaults come from the folder. For example, folder
	                        // modules\Orders with no name or file gets name "Orders", file
	                        // "Orders.dll" and ModulePath "modules\Orders".
	                        if (settings.DefObjData.name == null || settings.DefObjData.name == String.Empty)
	                            settings.DefObjData.name = Path.GetFileName(modules[i]);
	                        if (settings.DefObjData.file == null || settings.DefObjData.file == String.Empty)
	                            settings.DefObjData.file = settings.DefObjData.name + ".dll";
							settings.ModulePath = Path.Combine(ModulesDirName, Path.GetFileName(modules[i]));
	                        mSettingsList.Add(settings);
						}
					}

					// Modules load in the order of the directory listing, and that order decides
					// which definition becomes the root module.
					for (int i = 0; i < mSettingsList.Count; i++)
					{
	                    ModuleDefinition md = LoadModule(callerSessionId, mSettingsList[i]);
						if (md != null)
						{
							// Init receives the path relative to the application directory, such
							// as "modules\Orders", not an absolute one.
							md.Init(callerSessionId, mSettingsList[i].ModulePath);
							if (rootModule == null && md is IAppModuleDef)
								rootModule = (IAppModuleDef)md;

	                        // Each menu element becomes a MenuEntry tagged with the registered
	                        // module name, so a menu click can be traced back to its module.
	                        if (mSettingsList[i].menuitems != null)
	                            foreach (ModuleSettings.menu menu in mSettingsList[i].menuitems)
	                            {
	                                MenuEntry me = new MenuEntry();
	                                me.Name = menu.name;
	                                me.Sortorder = menu.sortorder;
	                                me.ModuleName = md.Name;
	                                me.Initialselected = menu.initialSelected;
	                                me.PageName = menu.page;
	                                _MenuEntries.Add(me);
	                            }

	                        // Settings from all modules go into one flat list, so the same key
	                        // from two modules yields two entries.
	                        if (mSettingsList[i].settings != null)
	                            foreach (ModuleSettings.setting setting in mSettingsList[i].settings)
	                            {
	                                SessionEnv.Entry se = new SessionEnv.Entry();
	                                se.Key = setting.name;
	                                se.Value = setting.value;
	                                se.IsStatic = setting.isStatic;
	                                _Settings.Add(se);
	                            }
						}
					}
				}
			}
			catch (Exception e)
			{
				// Any exception that reaches here stops the loop. Modules loaded so far stay
				// registered, and the root found so far is returned.
				Pelvitix.Util.Tracing.Trace(callerSessionId, Pelvitix.Util.Tracing.Keys.ERROR, "ModulePool.Init", e.ToString());
			}

			return rootModule;
		}

        /// <summary>
        /// Tries two ways to load the assembly, then instantiates the definition type and registers
        /// it. The result is null when loading or instantiation fails.
        /// </summary>
        private ModuleDefinition LoadModule(string callerSessionId, ModuleSettings mSettings)
        {
            ModuleSettings.DefinitionObjectData defObjData = mSettings.DefObjData;
            string sBinPath = Path.Combine(Path.Combine(WebApplication.ApplicationDirectory, BinDirName), defObjData.file);
            Assembly asm = null;
            AssemblyName asmName = new AssemblyName();
            ModuleDefinition moduleDef = null;

            // if assembly exists in root application's bin folder, just use it
            bool ok;
            try
            {
                // Loading by simple name uses the application domain's normal probing, so file
                // "Orders.dll" is looked up as assembly "Orders".
                asmName.Name = Path.GetFileNameWithoutExtension(defObjData.file);
                asm = Assembly.Load(asmName);
                ok = true;
            }
            catch
            {
                ok = false;
            }
            if (!ok)
                // if not, try to load from file directly
            {
                if (File.Exists(sBinPath))
                {
                    // With CodeBase set, the second Load uses the explicit path under the
                    // application's bin folder.
                    asmName.CodeBase = sBinPath;
                    try
                    {
                        asm = Assembly.Load(asmName);
                        ok = true;
                    }
                    catch (Exception e)
                    {
                        Pelvitix.Util.Tracing.Trace(callerSessionId, Pelvitix.Util.Tracing.Keys.ERROR, "MPool.LoadModule", "unexpected failure while loading", defObjData.name, e.ToString());
                    }
                }
                else
                {
                    Pelvitix.Util.Tracing.Trace(callerSessionId, Pelvitix.Util.Tracing.Keys.INIT, "MPool.LoadModule", "module library file does not exist.", sBinPath);
                }
            }
            if (ok)
            {
                ok = false;
                Pelvitix.Util.Tracing.Trace(callerSessionId, Pelvitix.Util.Tracing.Keys.INIT, "MPool.LoadModule", "instantiating module ", defObjData.objName);
                try
                {
                    // The type name is the fixed module namespace plus the obj attribute, matched
                    // ignoring case. CreateInstance returns null when no such type exists, and a
                    // type that is not a ModuleDefinition makes the cast throw into the catch
                    // below.
                    moduleDef = (ModuleDefinition)asm.CreateInstance(ModuleNameSpace + "." + defObjData.objName, true);
                    if (moduleDef != null)
                    {
                        // The settings name becomes the definition's Name. That name is also the
                        // registry key (upper-cased) and the ModuleName on the module's menu
                        // entries.
                        moduleDef.Name = defObjData.name;
                        mSettings.DefObj = moduleDef;
                        AddRegisteredModule(mSettings);
                        ok = true;
                    }
                    else
                    {
                        Pelvitix.Util.Tracing.Trace(callerSessionId, Pelvitix.Util.Tracing.Keys.INIT, "MPool.LoadModule", "The module could not be instantiated while using value=\"" + defObjData.objName + "\" attribute of moduleObject tag within module's settings file.");
                    }
                }
                catch (Exception e)
                {
                    Pelvitix.Util.Tracing.Trace(callerSessionId, Pelvitix.Util.Tracing.Keys.ERROR, "MPool.LoadModule", "unexpected failure while instantiating", defObjData.objName, e.ToString());
                }
            }

            // moduleDef is assigned before registration, so it comes back non-null even when
            // AddRegisteredModule throws.
            return moduleDef;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when a module with the same upper-cased name is
        /// already registered.
        /// </summary>
        public void AddRegisteredModule(ModuleSettings mSettings)
        {
            _RegisteredModules.Add(mSettings.DefObj.Name.ToUpper(), mSettings);
        }
        #endregion
    }
}
