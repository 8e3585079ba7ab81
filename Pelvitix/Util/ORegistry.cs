/*
 * Reads and writes values in the Windows registry under a fixed application root path, which
 * FullSubKey joins with each caller's subkey. Reads can target the current-user or local-machine
 * hive. The two-argument GetValue tries the current user first and falls back to the local machine
 * only when nothing is found. SetValue and RemoveKey touch only the current-user hive.
 * SetIntegerValue tries the local machine first and retries with the current user only if that
 * attempt throws.
 */
using System;
using Microsoft.Win32;
using System.IO;

namespace Pelvitix.Util
{
    /// <summary>
    /// Access to the registry for the application level.
    /// Uses the user space if possible, might use the machine space depending on the permissions
    /// </summary>
    public static class ORegistry
    {
        private const string subkeyPelvitix = @"Software\PELVITIX Software GmbH";

        private static string FullSubKey(string subkey)
        {
            // Path.Combine puts a backslash between root and subkey, and an empty subkey yields
            // the root itself; a subkey that starts with a backslash replaces the root entirely.
            return Path.Combine(subkeyPelvitix, subkey);
        }

        /// <summary>
        /// Returns the names of the values stored in the key, not its subkeys, opened read-only;
        /// null means the key does not exist, which differs from an empty array.
        /// </summary>
        public static string[] GetKeys(string subkey, bool localMachine)
        {
            subkey = FullSubKey(subkey);
            RegistryKey rk;
            if (localMachine)
            {
                rk = Registry.LocalMachine.OpenSubKey(subkey, false);
            }
            else
            {
                rk = Registry.CurrentUser.OpenSubKey(subkey, false);
            }
            if (rk != null)
            {
                return rk.GetValueNames();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A value under the current user wins; an empty string stored there is not null, so it
        /// also stops the local-machine lookup.
        /// </summary>
        public static object GetValue(string subkey, string key)
        {
            object ob = GetValue(subkey, key, false);
            if (ob == null)
            {
                ob = GetValue(subkey, key, true);
            }
            return ob;
        }
        /// <summary>
        /// Null results when either the key or the named value is absent.
        /// </summary>
        public static object GetValue(string subkey, string key, bool localMachine)
        {
            RegistryKey rk;
            object ret = null;
            subkey = FullSubKey(subkey);
            if (localMachine)
            {
                rk = Registry.LocalMachine.OpenSubKey(subkey, false);
            }
            else
            {
                rk = Registry.CurrentUser.OpenSubKey(subkey, false);
            }
            if (rk != null)
            {
                ret = rk.GetValue(key);
            }
            return ret;
        }

        /// <summary>
        /// Deletes a named value, not a subkey, from the current-user hive; a missing key or value
        /// is silently ignored.
        /// </summary>
        public static void RemoveKey(string subkey, string key)
        {
            subkey = FullSubKey(subkey);
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(subkey, true);
            if (rk != null)
            {
                rk.DeleteValue(key, false);
            }
        }

        public static void SetValue(string subkey, string key, object value)
        {
            subkey = FullSubKey(subkey);
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(subkey, true);
            if (rk == null)
            {
                rk = Registry.CurrentUser.CreateSubKey(subkey);
            }
            if (rk != null)
            {
                // Null is stored as an empty string, so a later GetValue returns "" rather than
                // falling back to the local machine.
                if (value == null)
                {
                    rk.SetValue(key, string.Empty);
                }
                else if (value is string)
                {
                    rk.SetValue(key, value.ToString());
                }
                else
                {
                    // Non-string values become DWORDs, for example true gives 1 and 3.6 gives 4;
                    // values outside Int32 range or not convertible throw.
                    int i32 = Convert.ToInt32(value);
                    rk.SetValue(key, i32, RegistryValueKind.DWord);
                }
            }
        }

        public static void SetIntegerValue(string subkey, string key, object value)
        {
            if (!SetIntegerValue(subkey, key, value, true))
            {
                SetIntegerValue(subkey, key, value, false);
            }
        }

        /// <summary>
        /// Returns false only when an exception occurs, such as lacking write access to the local
        /// machine. A missing key is always created under the current user, whichever hive was
        /// asked for.
        /// </summary>
        private static bool SetIntegerValue(string subkey, string key, object value, bool localMachine)
        {
            RegistryKey rk;
            bool ret = false;
            subkey = FullSubKey(subkey);
            try
            {
                if (localMachine)
                {
                    rk = Registry.LocalMachine.OpenSubKey(subkey, true);
                }
                else
                {
                    rk = Registry.CurrentUser.OpenSubKey(subkey, true);
                }
                if (rk == null)
                {
                    rk = Registry.CurrentUser.CreateSubKey(subkey);
                }
                // Only boxed Int32 values are written; a long 5 writes nothing but still returns
                // true, so no fallback follows.
                if (rk != null && value is Int32)
                {
                    rk.SetValue(key, value, RegistryValueKind.DWord);
                }
                ret = true;
            }
            catch
            {
            }
            return ret;
        }
    }
}
