/*
 * A hardware record with a group, a description, an optional price and a list of connections, each
 * giving a count for one signal type; GetConnectionCount reads the count for a given type.
 */
namespace Pelvitix.GARRITRO.Rac.DB
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Xml.Serialization;

    public class DbHardware : DbRecord
    {
        public List<Connection> Connections = new List<Connection>();
        [XmlAttribute("descr")]
        public string Description;
        [XmlAttribute("grp")]
        public string GroupId;
        /// <summary>
        /// NaN stands for no price, and it is the value an element without a price attribute keeps.
        /// </summary>
        [XmlAttribute("price")]
        public double Price = double.NaN;

        public DbHardware()
        {
        }

        public DbHardware(string id, string groupId, string name, string descr) : base(id, name)
        {
            this.GroupId = groupId;
            this.Description = descr;
        }

        /// <summary>
        /// Returns the count of the first connection with this signal type, or 0 when there is
        /// none. Alias names compare by their shared value, so asking for LandK_KL147 finds a
        /// SegmentsMin entry.
        /// </summary>
        public int GetConnectionCount(SignalTypes stp)
        {
            Connection connection = this.Connections.Find(r => r.SignalType == stp);
            if (connection != null)
            {
                return connection.Count;
            }
            return 0;
        }

        public class Connection
        {
            [XmlAttribute("cnt")]
            public int Count;
            [XmlAttribute("sigTp")]
            public DbHardware.SignalTypes SignalType;

            public Connection()
            {
            }

            public Connection(DbHardware.SignalTypes signalType, int count)
            {
                this.SignalType = signalType;
                this.Count = count;
            }
        }

        public enum SignalTypes
        {
            HostIO,
            HostPL,
            PL,
            AI,
            AO,
            DI,
            DO,
            DALI,
            TR,
            RB,
            SMI,
            TXIOTFctPerCh,
            SegmentsMin,
            SegmentsMax,
            /// <summary>
            /// SignalTypesCount follows the last distinct type, so it equals their number, 14.
            /// </summary>
            SignalTypesCount,
            // Names the configuration uses: the segment range of distribution units and
            // controllers, the channels of IO and KNX modules; UIN_KNX1 stands for no channel.
            LandK_KL147 = SegmentsMin,
            LandK_KL258 = SegmentsMax,
            UIN_IO_Modules1 = HostIO,
            UIN_DimChannel_Modules1 = DALI,
            UIN_KNX1 = SignalTypesCount
        }
    }
}
