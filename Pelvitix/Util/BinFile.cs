using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Pelvitix.Util
{
    /// <summary>
    /// Base of objects kept as binary-serialized files.
    /// </summary>
    [Serializable]
    public class BinFile
    {
        [NonSerialized]
        private string _FileName;

        /// <summary>
        /// The file this object was last loaded from or saved to.
        /// </summary>
        public string FileName
        {
            get { return _FileName; }
        }

        public void Save(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                new BinaryFormatter().Serialize(stream, this);
            }
            _FileName = path;
        }

        /// <summary>
        /// Returns the object of the file, or null when it is missing or can't be read, unless
        /// throwOnError asks for the exception.
        /// </summary>
        public static object Load(string path, bool throwOnError)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    object result = new BinaryFormatter().Deserialize(stream);
                    BinFile file = result as BinFile;
                    if (file != null)
                    {
                        file._FileName = path;
                    }
                    return result;
                }
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
                return null;
            }
        }
    }
}
