/*
 * A record that ties a hardware id to a room function id with a count, optionally in a hardware
 * group; Database indexes these records by both ids.
 */
namespace Pelvitix.GARRITRO.Rac.DB
{
    using System.Xml.Serialization;

    public class DbConstraint : DbRecord
    {
        [XmlAttribute("count")]
        public int Count;
        [XmlAttribute("hwGroup")]
        public string HwGroup;
        [XmlAttribute("hwid")]
        public string HwId;
        [XmlAttribute("fctid")]
        public string RoomFctId;

        public DbConstraint()
        {
            // An element without a count attribute keeps this default of one.
            this.Count = 1;
        }

        public DbConstraint(string hwId, string roomFctId, int count) : this()
        {
            this.HwId = hwId;
            this.RoomFctId = roomFctId;
            this.Count = count;
        }
    }
}
