/*
 * Keeps a per-session store of named environment values in a dictionary of entries. A static entry
 * is also persisted: to a SQL table in the online version, otherwise to the registry. Init
 * rebuilds the cache from module settings, the SQL table and the registry, and it sets the table
 * name that SQL writes need. SetValue updates the cache, raises OnChange and writes or deletes the
 * persisted copy as the static flag demands. Lists are stored as numbered keys such as key_0001
 * and folded back into one list on load.
 */
using System;
using System.Collections.Generic;
using Pelvitix.Util;
using System.Data;
using System.Web.Security;

namespace Pelvitix.Webframework
{
    public class EnvKeys
    {
        public const string LANG = "Language";
        public const string LANG_PREVIEW = "LanguagePV";
        public const string DEFAULT_LANGUAGE = "DefaultLanguage";
        public const string CURRENT_RC = "CurrentRC";
        public const string USER_VALIDATION_DATE = "UserValidationDate";
        public const string RELEASE_RESOURCES = "ReleaseResources";
        public const string PAGE_SUFFIX = "PageSuffix";
        public const string BINDATA_FILENAME = "BinDataFileName";
        public const string CURRENT_USER_LOGIN = "CurrentUserLogin";
        public const string PROJECT_DIR = "workpath";
        public const string SETTING_PREFIX = "SV-";

        public const string UPDATESERVER = "UpdateServer";
        public const string LASTUPDATEDONE = "LastUpdateDone";

        public const string DEEP_LINK_PARAMS = "DeepLinkParams";
        public const string UPDATER_PATH = "UpdaterPath";
        public const string FAVORITES = "Favorites";
    }

    public class SessionEnv
    {
        public event ChangeEvnValEvent OnChange;
        /// <summary>
        /// Cache of all values by key. The default dictionary comparer is case-sensitive, unlike
        /// the fallback checks in GetValue.
        /// </summary>
        private Dictionary<string, Entry> _Entries = new Dictionary<string, Entry>();

        private Session _Session;
        private IUser _User = null;
        /// <summary>
        /// Set only by Init in the online version. DeleteValue uses it being non-null to choose SQL
        /// over the registry.
        /// </summary>
        private string _EnvTabName = null;

        public SessionEnv(Session session)
        {
            _Session = session;
            if (_Session.Environment != null)
                _User = _Session.CurrentUser;
        }

        private void RaiseOnChange(string key, object oldValue, object newValue)
        {
            if (OnChange != null)
            {
                // A language change is announced twice with the same old and new values, first
                // under LANG_PREVIEW and then under LANG.
                if (key == EnvKeys.LANG)
                    this.OnChange(EnvKeys.LANG_PREVIEW, oldValue, newValue);
                this.OnChange(key, oldValue, newValue);
            }
        }

        public void Init(IUser user)
        {
            _User = user;
            // Static entries are dropped and reloaded below, while non-static values set during
            // the session survive a re-init. Keys are collected first because removing from a
            // dictionary while enumerating it throws.
            List<string> delKeys = new List<string>();
            foreach (System.Collections.Generic.KeyValuePair<string, Entry> de in _Entries)
            {
                if (de.Value.IsStatic)
                    delKeys.Add(de.Key);
            }
            foreach (string key in delKeys)
                _Entries.Remove(key);

            if (WebApplication.ModulePool != null)
            {
                Entry entry;
                // Settings are copied so that edits in this session do not change the pool's Entry
                // objects.
                foreach (Entry e in WebApplication.ModulePool.Settings)
                {
                    entry = new Entry(e);
                    _Entries[entry.Key] = entry;
                }
            }
            // Sources load in this order: module settings, SQL rows, machine registry, then user
            // registry. Because AddEntry replaces an existing scalar, a later source wins for the
            // same key.
            if (WebApplication.IsOnlineVersion && WebApplication.SqlClient != null)
            {
                _EnvTabName = WebApplication.AppMod.OnlineTabPrefix + "Environment";
                LoadValuesFromSQLServer(user);
            }
            try
            {
                LoadRegistryValues(true); // from localmachine
                if (!WebApplication.IsOnlineVersion) // for offline prod-systems only
                    LoadRegistryValues(false); // from user-version of registry
            }
            catch (Exception ex)
            {
                // Registry failures are traced rather than thrown, so Init completes with the
                // values loaded so far.
                Tracing.Trace(_Session.ID, Tracing.Keys.ERROR, "Env.Init", ex.ToString());
            }
        }

#region SetValue

        /// <summary>
        /// Appends value to the list under key, and an existing string becomes the first item: "a"
        /// followed by AddValue("b") stores ["a","b"]. The existing static flag is kept, and
        /// createAsStatic applies only to a new key. An existing list is extended in place before
        /// SetValue sees it.
        /// </summary>
        public void AddValue(string key, string value, bool createAsStatic = true)
        {
            SvFlags flags;
            Entry entry;
            List<string> svList = null;
            if (_Entries.TryGetValue(key, out entry))
            {
                flags = entry.IsStatic ? SvFlags.Static : SvFlags.None;
                if (entry.Value is string)
                {
                    svList = new List<string>();
                    svList.Add((string)entry.Value);
                }
                else
                {
                    svList = entry.Value as List<string>;
                }
            }
            else
                flags = createAsStatic ? SvFlags.Static : SvFlags.None;
            if (svList == null)
                svList = new List<string>();
            svList.Add(value);
            this.SetValue(key, svList, flags);
        }
        /// <summary>
        /// Carries over the entry's current static flag. The three-argument overload with None
        /// would instead demote a static entry and delete its stored copy.
        /// </summary>
        public void SetValue(string key, object value)
        {
            SvFlags flags = SvFlags.None;
            if (_Entries.ContainsKey(key))
            {
                if (_Entries[key].IsStatic)
                    flags |= SvFlags.Static;
            }
            this.SetValue(key, value, flags);
        }

        public bool SetValue(string key, object value, SvFlags flags)
        {
            object oldValue;
            bool isStatic;
            bool doChangeEvent;
            bool ret = true;
            try
            {
                if (value != null && value.GetType() == typeof(DateTime))
                {
                    // DateTime is stored as sortable text, so the cache, the event and the
                    // persisted stores all see a string.
                    value = ((DateTime)value).ToString("s"); // 2000-01-15T09:30:15
                }
                oldValue = null;

                isStatic = false;
                doChangeEvent = true;
                if (_Entries.ContainsKey(key))
                {
                    oldValue = _Entries[key].Value;
                    // A change means the old value is null and the new one is not, or Equals
                    // fails. Null to null is no change, and "1" replaced by "1" gives no event and
                    // no write.
                    doChangeEvent = ((oldValue == null) || (!oldValue.Equals(value))) && !((oldValue == null) && (value == null));
                    // Lists always count as changed, because Equals on lists compares references
                    // and AddValue mutates the stored list in place.
                    if (oldValue is List<string> || value is List<string>)
                        doChangeEvent = true;
                    if (doChangeEvent)
                    {
                        isStatic = _Entries[key].IsStatic;
                        _Entries[key].Value = value;
                    }
                    else if ((flags & SvFlags.ForceChange) != 0)
                        doChangeEvent = true;
                }
                else
                {
                    doChangeEvent = true;
                    isStatic = (flags & SvFlags.Static) != 0;
                    var entry = new Entry();
                    entry.Value = value;
                    entry.IsStatic = isStatic;
                    _Entries.Add(key, entry);
                }
                if (doChangeEvent)
                {
                    // Silent suppresses only the event, and a static value is still written. The
                    // event receives the stored value, such as the text form of a DateTime.
                    if ((flags & SvFlags.Silent) == 0)
                        this.RaiseOnChange(key, oldValue, GetValue(key));
                    if (isStatic)
                        this.WriteValue(key, value);
                }
                // validate CachedState
                if (_Entries.ContainsKey(key))
                {
                    Entry entry = _Entries[key];
                    // The Static bit in flags wins over the cached flag, even when the value did
                    // not change. Turning it on writes the current value, and turning it off
                    // deletes the persisted copy.
                    isStatic = (flags & SvFlags.Static) != 0;
                    if (entry.IsStatic != isStatic)
                    {
                        if (isStatic)
                            this.WriteValue(key, entry.Value);
                        else
                            this.DeleteValue(key);
                        entry.IsStatic = isStatic;
                        _Entries[key] = entry;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from an event handler or the store, is traced and
                // reported as false. By then the cache may already hold the new value.
                Tracing.Trace(_Session.ID, Tracing.Keys.ERROR, "Environment.SetValue", key, (value == null ? null : value.ToString()),
                                ex.ToString());
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Raises OnChange with the current value as both old and new and writes nothing. Nothing
        /// happens when there are no subscribers.
        /// </summary>
        public void ForceChange(string key)
        {
            if (this.OnChange != null)
            {
                var val = GetValue(key);
                RaiseOnChange(key, val, val);
            }
        }

        private void WriteValue(string key, object value)
        {
            if (WebApplication.IsOnlineVersion)
            {
                // An online write needs both the table name from Init and a user; without them
                // nothing is written.
                if (_EnvTabName != null && _User != null)
                {
                    string cmd;
                    if (value is List<string>)
                    {
                        List<string> cmdList = new List<string>();
                        // A list is stored as numbered rows key_0001, key_0002 and so on. The
                        // plain key and all its numbered rows are deleted first.
                        cmdList.Add(GetDeleteSql(key));
                        int cnt = 1;
                        foreach (string val in (List<string>)value)
                        {
                            cmdList.Add("insert into " + _EnvTabName + "(UserId, EKey, EVal) values (" +
                                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IDATYP, _User.Id) + ", " +
                                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.NTATYP, GetListKey(key, ref cnt)) + ", " +
                                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.NCTATYP, val) + ")");
                        }
                        // The delete and all inserts are handed to ExecuteTransaction together as
                        // one batch.
                        string err = WebApplication.SqlClient.ExecuteTransaction(cmdList.ToArray(), _Session.ID);
                        if (err != null)
                            Tracing.Trace(_Session.ID, Tracing.Keys.ERROR, "WriteEnvValue", err);
                        return;
                    }
                    else
                    {
                        cmd = "select EnvId from " + _EnvTabName + " where EKey=" +
                                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.NTATYP, key) + " and UserId=" +
                                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IDATYP, _User.Id);
                        string err;
                        int envId = (int)WebApplication.SqlClient.GetValue(cmd, 0, null, _Session.ID, out err);
                        // EnvId 0 means this user has no row for the key yet, so a row is
                        // inserted. Otherwise the existing row is updated by its id.
                        if (envId == 0)
                        {
                            cmd = "insert into " + _EnvTabName + "(UserId, EKey, EVal) values (" +
                                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IDATYP, _User.Id) + ", " +
                                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.NTATYP, key) + ", " +
                                    SqlClient.MakeSqlString(SqlClient.DataTypeGroups.NCTATYP, value.ToString()) + ")";
                        }
                        else
                        {
                            cmd = "update " + _EnvTabName + " set EKey=" +
                                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.NTATYP, key) + ", EVal=" +
                                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.NCTATYP, value.ToString()) + " where EnvId=" +
                                SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IDATYP, envId);
                        }
                        WebApplication.SqlClient.Execute(cmd, _Session.ID, out err);
                    }
                }
            }
            else
            {
                // Three items are written as key_0001 to key_0003 and leave cnt at 4.
                // RemoveListKeys then deletes key_0004 onward, which a longer earlier list may
                // have left behind.
                if (value is List<string>)
                {
                    int cnt = 1;
                    foreach (string val in (List<string>)value)
                    {
                        ORegistry.SetValue(WebApplication.RegRootKey, GetListKey(key, ref cnt), val);
                    }

                    RemoveListKeys(key, cnt);
                    return;
                }
                ORegistry.SetValue(WebApplication.RegRootKey, key, value);
            }
        }

        private static string GetListKey(string key, ref int cnt)
        {
            // Builds the numbered key and advances cnt: key "Fav" with cnt 1 gives "Fav_0001" and
            // leaves cnt at 2.
            return key + "_" + string.Format("{0:0000}", cnt++);
        }

        /// <summary>
        /// Removes the offline list values of key from number cnt on, up to the first missing number.
        /// </summary>
        private static void RemoveListKeys(string key, int cnt)
        {
            while (true)
            {
                string regKey = GetListKey(key, ref cnt);
                object regVal = ORegistry.GetValue(WebApplication.RegRootKey, regKey, false);
                if (regVal == null)
                    break;
                ORegistry.RemoveKey(WebApplication.RegRootKey, regKey);
            }
        }

        /// <summary>
        /// Deletes the user's row of key and its numbered list rows (key_0001 and so on), but no
        /// other key that merely starts with the same text.
        /// </summary>
        private string GetDeleteSql(string key)
        {
            // Escapes the LIKE wildcards with brackets. Key "A_B" gives
            // "A[_]B[_][0-9][0-9][0-9][0-9]", which matches "A_B_0001" but not "AxB_0001".
            string listKeyPattern = key.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "[_][0-9][0-9][0-9][0-9]";
            return "delete from " + _EnvTabName + " where UserId=" +
                   SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IDATYP, _User.Id) + " and (EKey=" +
                   SqlClient.MakeSqlString(SqlClient.DataTypeGroups.NTATYP, key) + " or EKey like " +
                   SqlClient.MakeSqlString(SqlClient.DataTypeGroups.NTATYP, listKeyPattern) + ")";
        }

        /// <summary>
        /// Picks the store by whether Init set the table name, not by IsOnlineVersion. The SQL
        /// branch does nothing without a user. The registry branch removes the plain key and every
        /// numbered list value from _0001 on.
        /// </summary>
        private void DeleteValue(string key)
        {
            if (_EnvTabName != null)
            {
                if (_User != null)
                {
                    string err;
                    WebApplication.SqlClient.Execute(GetDeleteSql(key), _Session.ID, out err);
                }
            }
            else
            {
                ORegistry.RemoveKey(WebApplication.RegRootKey, key);
                RemoveListKeys(key, 1);
            }
        }
        /// <summary>
        /// Drops the cached value without raising OnChange. The persisted copy is deleted only when
        /// save is true; otherwise the next Init loads it again.
        /// </summary>
        public void RemoveValue(string key, bool save = false)
        {
            if (_Entries.ContainsKey(key))
                _Entries.Remove(key);
            if (save)
                this.DeleteValue(key);
        }

#endregion SetValue
#region GetValue

        /// <summary>
        /// Reads a value as a flag. Null, "0" and empty text are false, and any other text, even
        /// "false", is true. An int is true when non-zero, and a byte array uses its first byte.
        /// Missing keys, empty arrays and other types give defVal.
        /// </summary>
        public bool GetValue(string key, bool defVal)
        {
            if (_Entries.ContainsKey(key))
            {
                var entry = _Entries[key];

                if (entry.Value == null)
                    return false;
                if (entry.Value is String)
                {
                    if ((String)(entry.Value) == "0" || (String)(entry.Value) == String.Empty)
                        return false;
                    return true;
                }
                if (entry.Value is Int32)
                {
                    return (((int)(entry.Value)) != 0) ? true : false;
                }
                if (entry.Value is Byte[])
                {
                    byte[] data = (Byte[])(entry.Value);
                    if (data.Length > 0)
                        return data[0] != 0 ? true : false;
                    return defVal;
                }
                return defVal;
            }
            return defVal; // not found
        }

        /// <summary>
        /// Returns a DateTime as it is, or parses text with the current culture, which reads the
        /// sortable form SetValue stores. Null, empty or unparsable text gives defVal.
        /// </summary>
        public DateTime GetValue(string key, DateTime defVal)
        {
            DateTime value = defVal;
            var val = this.GetValue(key);
            if (val != null)
            {
                if (val is DateTime)
                    value = (DateTime)val;
                else if (val is string && !string.IsNullOrEmpty((String)val))
                {
                    if (!DateTime.TryParse((String)val, out value))
                        value = defVal;
                }
            }
            return value;
        }

        /// <summary>
        /// Stored entries win. Only missing keys fall back, case-insensitively: DEFAULT_LANGUAGE
        /// gives "de", and LANG gives the DEFAULT_LANGUAGE value, which may itself be stored.
        /// </summary>
        public object GetValue(string key)
        {
            if (_Entries.ContainsKey(key))
            {
                var entry = _Entries[key];
                return entry.Value;
            }
            if (key.Equals(EnvKeys.DEFAULT_LANGUAGE, StringComparison.CurrentCultureIgnoreCase))
                return "de";
            if (key.Equals(EnvKeys.LANG, StringComparison.CurrentCultureIgnoreCase)) // dynamic
                return GetValue(EnvKeys.DEFAULT_LANGUAGE);

            return null; // not found
        }
#endregion GetValue

        /// <summary>
        /// A cached value with its key and static flag. The copy constructor copies references, so
        /// a list Value is shared between copies.
        /// </summary>
        public class Entry
        {
            internal String Key;
            internal object Value;
            internal bool IsStatic;
            public Entry() { }
            public Entry(Entry other)
            {
                this.Value = other.Value;
                this.IsStatic = other.IsStatic;
                this.Key = other.Key;
            }
        }

        private void LoadValuesFromSQLServer(IUser user)
        {
            // Loads shared rows, whose UserId is null, plus the current user's rows. Where nulls
            // sort first, as on SQL Server, a user's scalar value replaces the shared one in
            // AddEntry.
            string select = "select EKey, EVal, UserId from " + _EnvTabName + " where (UserId is null) ";
            if (user != null)
                select += " or UserId=" + SqlClient.MakeSqlString(SqlClient.DataTypeGroups.IDATYP, user.Id);
            select += " order by UserId";
            Entry[] entries = (Entry[])WebApplication.SqlClient.GetValues(select, new SqlClient.RowReaderFct(EntryRfct), typeof(Entry), _Session.ID);
            if (entries != null)
            {
                foreach (Entry e in entries)
                    AddEntry(e);
            }
        }
        private void AddEntry(Entry e)
        {
            bool hasCounter = false;
            string regKey = e.Key;
            // Folds numbered keys back into lists: "Fav_0002" ends in "_0002", so the key becomes
            // "Fav" and the value joins that list. The length check keeps at least one character
            // in front of the suffix.
            if (regKey.Length > 5) // check number part
            {
                string suffix = regKey.Substring(regKey.Length - 5);
                int counterValue;
                if (suffix[0] == '_' && int.TryParse(suffix.Substring(1), out counterValue))
                {
                    hasCounter = true;
                    regKey = regKey.Substring(0, regKey.Length - 5);
                    e.Key = regKey;
                }
            }

            // An existing entry keeps its own static flag; only its value is replaced or extended.
            if (_Entries.ContainsKey(regKey))
            {
                var entry = _Entries[regKey];
                // A counter row for a key that already holds a scalar replaces that value with a
                // new list instead of appending to it.
                if (hasCounter)
                {
                    if (!(entry.Value is List<string>))
                        entry.Value = new List<string>();
                    ((List<string>)(entry.Value)).Add(e.Value as string);
                    return;
                }
                entry.Value = e.Value;
                return;
            }
            // The incoming entry, already renamed, becomes the cached object, and a numbered key
            // starts a one-item list.
            _Entries.Add(regKey, e);
            if (hasCounter)
            {
                string str = e.Value as string;
                e.Value = new List<string>();
                ((List<string>)(e.Value)).Add(str);
            }
        }

        private Entry EntryRfct(SqlClient.Query q)
        {
            // Column 0 is the key and column 1 the value. Every row is marked static, so later
            // changes to it are written back.
            Entry e = new Entry();
            if (q != null)
            {
                e.Key = (string)q.GetValue(0);
                e.Value = (string)q.GetValue(1);
                int userId = (int)q.GetValue(2, 0);
                e.IsStatic = true;
            }
            return e;
        }

        private void LoadRegistryValues(bool localMachine)
        {
            // Each registry value becomes a static entry named after its registry name. It passes
            // through AddEntry, so numbered names join into lists.
            string[] keys = ORegistry.GetKeys(WebApplication.RegRootKey, localMachine);
            if (keys != null)
            {
                for (int i = 0; i < keys.Length; ++i)
                {
                    Entry e = new Entry();
                    e.Key = keys[i];
                    e.Value = ORegistry.GetValue(WebApplication.RegRootKey, keys[i], localMachine);
                    e.IsStatic = true;
                    this.AddEntry(e);
                }
            }
        }
        /// <summary>
        /// Bits that SetValue combines with |. ForceChange raises the event for an unchanged value,
        /// Static keeps the value persisted, and Silent skips the event.
        /// </summary>
        public enum SvFlags
        {
            None = 0,
            ForceChange = 0x01,
            Static = 0x02,
            Silent = 0x04,
            // Names the modules use: a silent change, a value kept in the settings store.
            NoOnline = None,
            OmitChangedEvent = Silent,
            ApplyToDb = Static,
            SaveValue = Static
        }
    }
}
