using System;
using System.IO;
using System.Text;

namespace Pelvitix.Util
{
    /// <summary>
    /// File and folder helpers.
    /// </summary>
    public static class OFile
    {
        /// <summary>
        /// oneWay replaces only the characters a file name can't hold; All keeps nothing but letters,
        /// digits, '-', '_' and '.'.
        /// </summary>
        public enum CheckMode { oneWay, All }

        private const string InvalidFileNameChars = "\\/:*?\"<>|";

        /// <summary>
        /// A rooted file is returned as it is; otherwise it is resolved against baseDir, or the current
        /// folder when baseDir is null.
        /// </summary>
        public static string BuildAbsPath(string baseDir, string file)
        {
            if (Path.IsPathRooted(file))
            {
                return file;
            }
            return Path.GetFullPath(Path.Combine(baseDir ?? Environment.CurrentDirectory, file));
        }

        public static string CheckFileName(CheckMode mode, string name)
        {
            return CheckFileName(mode, name, new char[0]);
        }

        /// <summary>
        /// Replaces every character that is not allowed (see CheckMode) or listed in extra by '_'.
        /// </summary>
        public static string CheckFileName(CheckMode mode, string name, char[] extra)
        {
            if (name == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                bool bad = char.IsControl(c) || InvalidFileNameChars.IndexOf(c) >= 0 || Array.IndexOf(extra, c) >= 0;
                if (mode == CheckMode.All && !(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.'))
                {
                    bad = true;
                }
                sb.Append(bad ? '_' : c);
            }
            return sb.ToString();
        }

        public static bool ClearDirectory(string path, bool keepOrCreate, bool recursive)
        {
            int deletedCount;
            return ClearDirectory(path, keepOrCreate, recursive, out deletedCount, null);
        }

        /// <summary>
        /// Deletes the files of the folder (and its subfolders when recursive), except the entries
        /// named in exceptions. With keepOrCreate the folder stays, and is created when missing;
        /// otherwise it is removed. deletedCount counts the deleted files. Returns false when anything could
        /// not be deleted.
        /// </summary>
        public static bool ClearDirectory(string path, bool keepOrCreate, bool recursive, out int deletedCount, string[] exceptions)
        {
            deletedCount = 0;
            bool ok = true;
            DirectoryInfo dir = new DirectoryInfo(path);
            if (dir.Exists)
            {
                foreach (FileSystemInfo entry in dir.GetFileSystemInfos())
                {
                    if (exceptions != null && Array.IndexOf(exceptions, entry.Name) >= 0)
                    {
                        continue;
                    }
                    try
                    {
                        if (entry is DirectoryInfo)
                        {
                            if (recursive)
                            {
                                int sub;
                                ok &= ClearDirectory(entry.FullName, false, true, out sub, null);
                                deletedCount += sub;
                            }
                        }
                        else
                        {
                            entry.Delete();
                            deletedCount++;
                        }
                    }
                    catch (Exception)
                    {
                        ok = false;
                    }
                }
                if (!keepOrCreate)
                {
                    try
                    {
                        dir.Delete(false);
                    }
                    catch (Exception)
                    {
                        ok = false;
                    }
                }
            }
            else if (keepOrCreate)
            {
                dir.Create();
            }
            return ok;
        }
    }
}
