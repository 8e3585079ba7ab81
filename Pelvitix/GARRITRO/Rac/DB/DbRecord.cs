/*
 * Base of all records: an id, which tables index, and a name, both read from XML attributes.
 */
namespace Pelvitix.GARRITRO.Rac.DB
{
    using System.Diagnostics;
    using System.Xml.Serialization;

    [DebuggerDisplay("{Id} {Name}")]
    public class DbRecord
    {
        [XmlAttribute("id")]
        public string Id;
        [XmlAttribute("name")]
        public string Name;

        public DbRecord()
        {
        }

        public DbRecord(string id, string name)
        {
            this.Id = id;
            this.Name = name;
        }
    }
}
