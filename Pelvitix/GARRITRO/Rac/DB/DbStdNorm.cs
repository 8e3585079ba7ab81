/*
 * A record that adds a description attribute to the id and the name.
 */
namespace Pelvitix.GARRITRO.Rac.DB
{
    using System.Xml.Serialization;

    public class DbStdNorm : DbRecord
    {
        [XmlAttribute("description")]
        public string Description;

        public DbStdNorm()
        {
        }

        public DbStdNorm(string id, string name, string description = null) : base(id, name)
        {
            this.Description = description;
        }
    }
}
