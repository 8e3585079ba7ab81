using System;
using System.Globalization;
using System.Resources;
using System.IO;
using System.Text;

namespace Pelvitix.Webframework
{
	/// <summary>
	/// Summary description for Translation.
	/// </summary>
	public class Translation: Pelvitix.Util.ITranslation
	{
		private bool _UseRcTranslation = false;

		private string _Rc;
		private string _Lang;
		private string _moduleName;

		private string _SessionTempPath;
		private string _SessionID;

		private CultureInfo _ci;
		private ResourceManager _resourceMgr;

		public bool IsValid
		{
			get { return this._resourceMgr != null; }
		}


		/// <summary>
		/// Does nothing while a resource manager is bound. In the online version the resource files
		/// are copied to the session's temporary folder; files already there are skipped silently
		/// and errors leave the manager null.
		/// </summary>
		private void BindResources()
		{
			if (this._resourceMgr == null)
			{
				if (WebApplication.IsOnlineVersion)
				{
					try
					{
						// copy the necessary resourceFiles to the session´s temporary folder
						string path = Path.Combine(Path.Combine(this._SessionTempPath, "resources"), this._moduleName);
						// if it uses rc specific translation, create and set rc competent path
						this._UseRcTranslation = this.CalcUseSubDir(this._Lang);
						if (this._UseRcTranslation)
							path = Path.Combine(path, this._Rc);

						Directory.CreateDirectory(path);
						String[] files = Directory.GetFiles(this.ResourcePath, "*.resources");
						if (files != null) foreach (String f in files) 
								try 
								{
									File.Copy(f, Path.Combine(path, Path.GetFileName(f)));
								}
								catch (Exception)
								{}
				
						this._resourceMgr = ResourceManager.CreateFileBasedResourceManager(this._moduleName, path, null);
					}
					catch (Exception e)
					{
						Pelvitix.Util.Tracing.Trace(this._SessionID, Pelvitix.Util.Tracing.Keys.ERROR, "BindResourceManager", e.ToString());
					}
				}
				else
				{
					this._resourceMgr = ResourceManager.CreateFileBasedResourceManager(this._moduleName, this.ResourcePath, null);
				}
			}
		}
        
		private string ResourcePath
		{
			get 
			{
				if(_UseRcTranslation)
					return GetResourcePath(this._Rc, this._moduleName);
				return GetResourcePath(null, this._moduleName);
			}
		}

		/// <summary>
		/// With an rc the path is resources\rc\module under the application folder; without it,
		/// modules\module\resources.
		/// </summary>
		public static String GetResourcePath(String rc, String moduleName)
		{
			if(rc == null)
				return Path.Combine(WebApplication.ApplicationDirectory, @"modules\" + moduleName + @"\resources");
			return Path.Combine(WebApplication.ApplicationDirectory, @"resources\" + rc + @"\" + moduleName);
		}

		#region construction

		/// <summary>
		/// a default constructor to enable module usage
		/// </summary>
		public Translation()
		{
		}

		/// <summary>
		/// Default constructor. Binds the resourceManager and set the defaultCulture to
		/// the language determined in the session
		/// </summary>
		/// <param name="session"> The session is crucial to determine the current language</param>
		/// <param name="moduleName">The name of the module, that defines the resource fies it uses.
		/// As moduleName serves in fact the name of the *.resources file</param>
		/// <param name="defLang">The default language to use in case the session dosn't define a
		/// a language - should never be the case</param>
		public Translation(Session session, string moduleName, string defLang)
		{
			this._moduleName = moduleName;
			this._SessionTempPath = session.GetTempPath();
			this._SessionID = session.ID;

			SetLanguage(session, defLang);
		}
		#endregion
		#region methods

		/// <summary>
		/// Sets the language to use and rebinds the resources if necessary
		/// </summary>
		/// <param name="session"></param>
		/// <param name="lang"></param>
		public void SetLanguage(Session session, String lang)
		{
			string rc = (string)session.Environment.GetValue("CurrentRC");
			if(this._resourceMgr != null)
			{
				bool retranslate = (rc != this._Rc);
				this._Rc = rc;
				bool useSubDir = this.CalcUseSubDir(lang);
				if(useSubDir != this._UseRcTranslation || retranslate)
				{
					_resourceMgr.ReleaseAllResources();
					_resourceMgr = null;
					this._UseRcTranslation = useSubDir;
				}
			}
			else
			{
				this._Rc = rc;
				this._UseRcTranslation = this.CalcUseSubDir(lang);
			}
			this._Lang = lang;
			
			this.BindResources();
			//if alternative translation exists apply culture
			if(!_UseRcTranslation)
			{
				string language = lang.ToLower();

				//if language contains invalid language.ID 
				if (language != "de" && language != "en") 
					lang = (string)session.Environment.GetValue("DefaultLanguage");
			}
				
			// if the language hasn't changed, go back
			if (this._ci != null && this._ci.Name == lang) return;
				
		    this._ci = new CultureInfo(lang);
		}
		/// <summary>
		/// True only when an rc is set and a resource file for this language exists in its folder.
		/// </summary>
		private bool CalcUseSubDir(string lang)
		{
			if(this._Rc == null) 
				return false;
			string path = Path.Combine(Translation.GetResourcePath(this._Rc, this._moduleName), this._moduleName + "." +lang + ".resources");
			return File.Exists(path);
		}
		/// <summary>
		/// clears all resources used by this manager such that the file-based resources are not locked.
		/// </summary>
		/// <param name="release">true: the manager releases resources. Rereleasing must be performed explicitly
		/// false: the manager is rebinding resources</param>
		public void ReleaseResources(bool release)
		{
			if(release)
			{
				if (this._resourceMgr != null) 
				{
					this._resourceMgr.ReleaseAllResources();
					this._resourceMgr = null;

					if (WebApplication.IsOnlineVersion) 
					{
						string path = Path.Combine(Path.Combine(this._SessionTempPath, "resources"), this._moduleName);
						Pelvitix.Util.OFile.ClearDirectory(path, true, true);
					}
				}
			}
			else this.BindResources();
		}

		/// <summary>
		/// Missing texts or lookup errors yield the identifier in asterisks, e.g. "*btnOk*"; with
		/// arguments the text is used as a format string.
		/// </summary>
		public string Text(string ident, params object[] args)
		{
			string retVal = null;

			// if ident is null, then return null
			if (ident == null) return null;

			try
			{
				retVal = this._resourceMgr.GetString(ident, _ci);
			}
			catch {}

			// if there is an error while resource retrieval use the ident in form :*ident*
			if (retVal == null) retVal = "*" + ident + "*";

			// replace the placefolders with the arguments
			if (args != null && args.Length > 0)
				return String.Format(retVal, args);

			return retVal;
		}

		/// <summary>
		/// Unlike Text, returns null when the text is missing or the lookup fails.
		/// </summary>
		public string TextNull(string ident)
		{
			try
			{
				return (this._resourceMgr.GetString(ident, _ci));
			}
			catch 
			{
				return null;
			}
		}
            /// <summary>
            /// Gets all Languages in the world
            /// </summary>
            /// <returns></returns>
            public static string ReadAllLanguages()
            {
                StringBuilder str = new StringBuilder();
                foreach (CultureInfo ci in System.Globalization.CultureInfo.GetCultures(CultureTypes.AllCultures)) 
                {
                    str.Append( ci.Name);
                    str.Append(" | ");
                    str.Append(ci.EnglishName);
                    str.Append(" | ");
                    string temp;
                    try {
                        temp = CultureInfo.CreateSpecificCulture(ci.Name).Name;
                        str.Append(temp);
                    }
                    catch {
                        str.Append("(no associated specific culture)");
                    }
                    str.Append(System.Environment.NewLine);
                }
                return str.ToString();
            }
		#endregion
	}
}
