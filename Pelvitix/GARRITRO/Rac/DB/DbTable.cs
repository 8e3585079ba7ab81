/*
 * A named table of records of mixed types, kept in file order along with an id index. The XML
 * element name picks each record's subtype. The id index is not serialized, so InitAfterLoad must
 * rebuild it after loading; AddRecord keeps it current when records are added in code.
 */
namespace Pelvitix.GARRITRO.Rac.DB
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [DebuggerDisplay("{TabName}")]
    public class DbTable
    {
        [XmlAttribute("tabName")]
        public string TabName;
        [XmlArrayItem(ElementName="RoomFct", Type=typeof(DbRoomFunction)), XmlArrayItem(ElementName="Hardware", Type=typeof(DbHardware)), XmlArrayItem(ElementName="Constraint", Type=typeof(DbConstraint)), XmlArrayItem(ElementName="Info", Type=typeof(DbInfo)), XmlArrayItem(ElementName="PropertyDefinition", Type=typeof(DbPropertyRecord)), XmlArrayItem(ElementName="StdNorm", Type=typeof(DbStdNorm)), XmlArrayItem(ElementName="Record", Type=typeof(DbRecord))]
        public List<DbRecord> Data = new List<DbRecord>();
        [XmlIgnore]
        private Dictionary<string, int> _PKeyIndex = new Dictionary<string, int>();

        public DbTable()
        {
        }

        public DbTable(string tabName) : this()
        {
            this.TabName = tabName;
        }

        /// <summary>
        /// A record whose id is already present replaces the old one at the same position. A null
        /// record is ignored, and a record with a null id is appended without being indexed.
        /// </summary>
        public void AddRecord(DbRecord record)
        {
            if (record != null)
            {
                string id = record.Id;
                if (id != null)
                {
                    if (this._PKeyIndex.ContainsKey(id))
                    {
                        this.Data[this._PKeyIndex[id]] = record;
                    }
                    else
                    {
                        this._PKeyIndex[id] = this.Data.Count;
                        this.Data.Add(record);
                    }
                }
                else
                {
                    this.Data.Add(record);
                }
            }
        }

        public void InitAfterLoad()
        {
            for (int i = 0; i < this.Data.Count; i++)
            {
                if (this.Data[i].Id != null)
                {
                    // When the file has duplicate ids, the last position wins.
                    this._PKeyIndex[this.Data[i].Id] = i;
                }
            }
        }

        public T GetRecord<T>(string recordId) where T: DbRecord
        {
            if ((recordId != null) && this._PKeyIndex.ContainsKey(recordId))
            {
                // Null when the record stored under this id is not a T.
                return (this.Data[this._PKeyIndex[recordId]] as T);
            }
            return null;
        }

        public List<T> GetRecords<T>() where T: DbRecord
        {
            // Returns a new list as long as Data, with null in place of each record that is not a
            // T.
            return this.Data.ConvertAll<T>(c => c as T);
        }
    }
}
