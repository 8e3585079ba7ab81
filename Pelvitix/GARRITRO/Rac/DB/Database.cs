/*
 * Holds a set of tables of records loaded from one XML data file and answers lookups over them:
 * tables by name, records by table and id, attribute definitions by attribute id, which attribute
 * ids point at a table, and constraints by hardware id or room function id. Only the table list
 * and a creation time are serialized. Every lookup dictionary is marked XmlIgnore and starts
 * empty, so InitAfterLoad must run after the tables are loaded and before any Get method can find
 * anything. Init sets the file location and the context before saving or loading. The nested
 * classes only hold string constants for ids, groups, values and table names.
 */
namespace Pelvitix.GARRITRO.Rac.DB
{
    using Pelvitix.Util;
    using Pelvitix.Webframework;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    public class Database : XMLFile
    {
        /// <summary>
        /// Serialized list of tables. Its order matters in InitAfterLoad, where a later table can
        /// take over an attribute id from an earlier one.
        /// </summary>
        public List<DbTable> Tables = new List<DbTable>();
        [XmlAttribute("creationTime")]
        public DateTime CreationTime;
        [XmlIgnore]
        private Dictionary<string, DbTable> _TableIndex = new Dictionary<string, DbTable>();
        [XmlIgnore]
        private Dictionary<string, string> _AttTabIndex = new Dictionary<string, string>();
        [XmlIgnore]
        private Dictionary<string, List<string>> _ForeignKeysInvers = new Dictionary<string, List<string>>();
        [XmlIgnore]
        private Dictionary<string, List<DbConstraint>> _CoIndexByHwId = new Dictionary<string, List<DbConstraint>>();
        [XmlIgnore]
        private Dictionary<string, List<DbConstraint>> _CoIndexByFctId = new Dictionary<string, List<DbConstraint>>();
        /// <summary>
        /// Language and RC context, set by Init or InitAfterLoad and read by DbInfo.GetPath to
        /// build document paths.
        /// </summary>
        private string _ContextLang;
        private string _ContextRC;
        public const string DATAFILE = "data.xml";
        public const string PATH_COMMON4ALLLANGUAGES = "_Common_";
        public const string PATH_INFOLINKS = "Documents";

        public string Version
        {
            get
            {
                // Reads the Name of record Info_02 in the Info table, the id
                // KnownAttIds.Info_Version names. The result is null when the table or record is
                // missing, or when the record is not a DbInfo.
                DbInfo info = this.GetRecord<DbInfo>("Info", "Info_02");
                if (info != null)
                {
                    return info.Name;
                }
                return null;
            }
        }

        [XmlIgnore]
        public string ContextLang
        {
            get
            {
                return this._ContextLang;
            }
        }

        [XmlIgnore]
        public string ContextRC
        {
            get
            {
                return this._ContextRC;
            }
        }

        public string DBDir
        {
            get
            {
                // The folder holding the data file, so once Init has set the file name this is the
                // language folder.
                return Path.GetDirectoryName(base.FileName);
            }
        }

        [XmlIgnore]
        public string LocalCurrency
        {
            get
            {
                // Reads the Name of the currency record in the Settings table. Any DbRecord
                // subtype matches, so only a missing table or record gives null.
                DbRecord record = this.GetRecord<DbRecord>("Settings", "currency");
                if (record != null)
                {
                    return record.Name;
                }
                return null;
            }
        }

        /// <summary>
        /// Appends co to the list stored under key and creates that list on first use, so each key
        /// keeps every constraint in insertion order.
        /// </summary>
        private void AddToCoIndex(Dictionary<string, List<DbConstraint>> coIndex, string key, DbConstraint co)
        {
            List<DbConstraint> list;
            if (!coIndex.TryGetValue(key, out list))
            {
                list = new List<DbConstraint>();
                coIndex[key] = list;
            }
            list.Add(co);
        }

        /// <summary>
        /// Returns null when no constraint has this room function id. Without a group it returns
        /// the index list itself, so changing that list changes what later calls see. With a group
        /// it returns a new, possibly empty, list of the constraints whose HwGroup equals group.
        /// </summary>
        public List<DbConstraint> GetConstraintsByFctId(string fctId, string group)
        {
            List<DbConstraint> list;
            this._CoIndexByFctId.TryGetValue(fctId, out list);
            if ((group != null) && (list != null))
            {
                list = list.FindAll(r => r.HwGroup == group);
            }
            return list;
        }

        /// <summary>
        /// Returns the indexed list itself, or null when no constraint has this hardware id.
        /// </summary>
        public List<DbConstraint> GetConstraintsByHwId(string hwId)
        {
            List<DbConstraint> list;
            this._CoIndexByHwId.TryGetValue(hwId, out list);
            return list;
        }

        /// <summary>
        /// First looks up which table defines the attribute, then reads that table's record. The
        /// result is null when the id was never indexed or the record there is not a
        /// DbPropertyRecord.
        /// </summary>
        public DbPropertyRecord GetAttDef(string attId)
        {
            string tabName;
            if (this._AttTabIndex.TryGetValue(attId, out tabName))
            {
                return this.GetRecord<DbPropertyRecord>(tabName, attId);
            }
            return null;
        }

        /// <summary>
        /// Returns null when the table does not exist. Otherwise the list has one entry per record,
        /// with null where a record is not a T.
        /// </summary>
        public List<T> GetRecords<T>(string tabName) where T: DbRecord
        {
            DbTable table = this.GetTable(tabName);
            if (table == null)
            {
                return null;
            }
            return table.GetRecords<T>();
        }

        /// <summary>
        /// Returns null when the table or the id is unknown, or when the record found is not a T.
        /// </summary>
        public T GetRecord<T>(string tabName, string id) where T: DbRecord
        {
            DbTable table = this.GetTable(tabName);
            if (table == null)
            {
                return null;
            }
            return table.GetRecord<T>(id);
        }

        public DbTable GetTable(string tabName)
        {
            DbTable table = null;
            // The name is lower-cased before the lookup, so "room" and "Room" find the same table;
            // a null name throws NullReferenceException.
            this._TableIndex.TryGetValue(tabName.ToLowerInvariant(), out table);
            return table;
        }

        /// <summary>
        /// Unlike GetTable, this lookup is case-sensitive, so tabName must match the format string
        /// exactly. The result is null when no combobox attribute refers to the table.
        /// </summary>
        public List<string> GetTableReferences(string tabName)
        {
            List<string> list;
            this._ForeignKeysInvers.TryGetValue(tabName, out list);
            return list;
        }

        /// <summary>
        /// Builds a new array on each call, naming the same tables as the matching TableNames
        /// constants.
        /// </summary>
        public static string[] GetPropertyTableNames()
        {
            return new string[] { "ProjectInfo", "Requirements", "Building", "Installation", "Room", "ResultsBuilding", "ResultsCostsOverview", "ParametersCostsOverview" };
        }

        /// <summary>
        /// Sets the data file to dataBaseRootDir_RC/contextLang/data.xml and creates that folder if
        /// needed, so a later save has somewhere to write. For example, root "db/RC1" and language
        /// "en" give "db/RC1/en/data.xml", with the platform's path separator. contextRC is only
        /// stored and plays no part in the path.
        /// </summary>
        public void Init(string dataBaseRootDir_RC, string contextRC, string contextLang)
        {
            base.FileName = Path.Combine(new string[] { dataBaseRootDir_RC, contextLang, "data.xml" });
            Directory.CreateDirectory(Path.Combine(dataBaseRootDir_RC, contextLang));
            this._ContextRC = contextRC;
            this._ContextLang = contextLang;
        }

        /// <summary>
        /// Builds every lookup index from the loaded tables. Call it only once, since a second call
        /// would add each reference and each constraint to their lists again.
        /// </summary>
        public void InitAfterLoad(string rc, string lang)
        {
            this._ContextRC = rc;
            this._ContextLang = lang;
            foreach (DbTable table in this.Tables)
            {
                // The key is lower-cased, so of two tables whose names differ only in case, only
                // the later one stays in the index.
                this._TableIndex[table.TabName.ToLowerInvariant()] = table;
                // Builds the table's own id index first, so its records can be found by id from
                // here on.
                table.InitAfterLoad();
                // Records that are not property definitions come back as null and are skipped
                // below.
                List<DbPropertyRecord> records = table.GetRecords<DbPropertyRecord>();
                foreach (DbPropertyRecord record in records)
                {
                    if (record == null)
                    {
                        continue;
                    }
                    // An attribute id defined in several tables maps to the table seen last,
                    // except that a Panel definition never takes over an id that is already
                    // mapped. For example, an id defined as Combobox in Room and then as Panel in
                    // a later table stays mapped to Room.
                    bool mapsToThisTable = true;
                    if (this._AttTabIndex.ContainsKey(record.Id) && (record.DisplayTp == DisplayType.Panel))
                    {
                        mapsToThisTable = false;
                    }
                    if (mapsToThisTable)
                    {
                        this._AttTabIndex[record.Id] = table.TabName;
                        // Only combobox definitions with a format string add a reference; the
                        // format string is taken as the name of the table the choices come from.
                        if ((record.DisplayTp != DisplayType.Combobox) || (record.FormatStr == null))
                        {
                            continue;
                        }
                        List<string> referencingIds = null;
                        // The first reference to a table creates its list.
                        if (!this._ForeignKeysInvers.TryGetValue(record.FormatStr, out referencingIds))
                        {
                            referencingIds = new List<string>();
                            this._ForeignKeysInvers[record.FormatStr] = referencingIds;
                        }
                        referencingIds.Add(record.Id);
                    }
                }
            }
            // Null when there is no Constraints table. Each constraint is indexed both by its
            // hardware id and by its room function id.
            List<DbConstraint> constraints = this.GetRecords<DbConstraint>("Constraints");
            if (constraints != null)
            {
                foreach (DbConstraint co in constraints)
                {
                    this.AddToCoIndex(this._CoIndexByHwId, co.HwId, co);
                    this.AddToCoIndex(this._CoIndexByFctId, co.RoomFctId, co);
                }
            }
        }

        /// <summary>
        /// String constants for hardware and installation group ids; InstSensors and RoomSensors
        /// have the same value.
        /// </summary>
        public class GroupIds
        {
            public const string HwActuator = "actuator";
            public const string HwConnector = "connector";
            public const string HwController = "controller";
            public const string HwCtrlUnit = "ctrlUnit";
            public const string HwDistr = "distr";
            public const string HwIO = "ioMod";
            public const string HwKNX = "KNX";
            public const string HwSrv = "webserver";
            public const string HwWS = "weatherStation";
            public const string InstActuators = "actuators";
            public const string InstOp = "costOp";
            public const string InstRoomFct = "roomFct";
            public const string InstSensors = "sensors";
            public const string InstSgm = "sgm";
            public const string RoomSensors = "sensors";
        }

        /// <summary>
        /// String constants for attribute ids, plus prefixes and a suffix for ids that are built
        /// from parts.
        /// </summary>
        public class KnownAttIds
        {
            public const string IncludeNet2Calc = "includeNet2Calc";
            public const string IncludeWire2Calc = "includeWire2Calc";
            public const string BldgArea = "bldgArea";
            public const string BldgAreaInp = "bldgAreaInp";
            public const string BldgHeight = "bldgHeight";
            public const string Currency = "currency";
            public const string cobLicense = "cobLicense";
            public const string cobLicenseAutSlatGuid = "cobLicenseAutSlatGuid";
            public const string cobLicenseOp = "cobLicenseOp";
            public const string cobLicenseSunPosTrck = "cobLicenseSunPosTrck";
            public const string CobServiceRate = "cobServiceRate";
            public const string cobWiring = "cobWiring";
            public const string cobWiringDevices = "cobWiringDevices";
            public const string cobWiringNetwork = "cobWiringNetwork";
            public const string CortTotal = "cortTotal";
            public const string cortWiring = "cortWiring";
            public const string cortWiringDevices = "cortWiringDevices";
            public const string cortWiringNetwork = "cortWiringNetwork";
            public const string CostOvRoomTypePanel = "costOvRoomTypePanel";
            public const string HC2 = "hc2Type";
            public const string HC2Cnt = "hc2TypeCount";
            public const string Info_Version = "Info_02";
            public const string Lighting1 = "lighting1Type";
            public const string Lighting2 = "lighting2Type";
            public const string Lighting2Cnt = "lighting2TypeCount";
            public const string LicenseOpSinglePrice = "licenseOpSinglePrice";
            public const string LicenseSunPosTrckBasePrice = "licenseSunPosTrckBasePrice";
            public const string LicenseSunPosTrckMaxPrice = "licenseSunPosTrckMaxPrice";
            public const string LicenseSunPosTrckSinglePrice = "licenseSunPosTrckSinglePrice";
            public const string PnlEquipPanel = "equipPanel";
            public const string PnlInstSensors = "sensorsPanel";
            public const string PnlInstWireCost = "wireCostPanel";
            public const string PnlRoomPanel = "roomPanel";
            public const string PnlSgmPanel = "sgmPanel";
            public const string PREFIX_COST = "cost";
            public const string PREFIX_HW = "hw";
            public const string PREFIX_RF = "rf";
            public const string PREFIX_WIRE_TYPE = "wireType";
            public const string RoomCount = "roomCount";
            public const string RoomName = "roomName";
            public const string RoomOpCount = "opTypeCount";
            public const string RoomOpImage = "opImage";
            public const string RoomOpLicenseUserPerRoom = "opLicenseUserPerRoom";
            public const string RoomOpType = "opType";
            public const string Shad1 = "shading1Type";
            public const string Shad1Cnt = "shading1TypeCount";
            public const string Shad2 = "shading2Type";
            public const string Shad2Cnt = "shading2TypeCount";
            public const string ShadAutSlatGuid = "automatedSlatGuiding";
            public const string ShadSunPosTrck = "sunPositionTracking";
            public const string SgmDepth = "sgmDepth";
            public const string SgmHeight = "sgmHeight";
            public const string SgmImage = "sgmImage";
            public const string SgmPerDistr = "sgmPerDistr";
            public const string SgmPerRoom = "sgmPerRoom";
            public const string SgmWidth = "sgmWidth";
            public const string SUFFIX_COUNT = "Count";
            public const string TotalBuilding = "totalBuilding";
            public const string WireLength = "wireLength";
            public const string WireNetwork = "wireNetwork";
        }

        /// <summary>
        /// String constants for attribute values that other code compares against.
        /// </summary>
        public class KnownAttValues
        {
            public const string Lighting_Switched = "switched";
            public const string OpType_INNOVATIVE = "innovative";
            public const string Shading_2pos = "stop2pos230V24V";
            public const string Shading_3pos = "stop3pos230V";
            public const string Shading_SMI = "SMI";
        }

        public class KnownFileNames
        {
            public const string InfoCenter = "Info";
        }

        /// <summary>
        /// Table names as passed to GetTable, GetRecord and GetRecords; GetTable ignores their
        /// case.
        /// </summary>
        public class TableNames
        {
            public const string Building = "Building";
            public const string Constraints = "Constraints";
            public const string Decisions = "Decisions";
            public const string FanTypes = "FanTypes";
            public const string Hardware = "Hardware";
            public const string HtgCoolTypes = "HtgCoolTypes";
            public const string Info = "Info";
            public const string Installation = "Installation";
            public const string LightingTypes = "LightingTypes";
            public const string OperatingTypes = "OperatingTypes";
            public const string ParametersCostsOverview = "ParametersCostsOverview";
            public const string ProjectInfo = "ProjectInfo";
            public const string Requirements = "Requirements";
            public const string ResultsBuilding = "ResultsBuilding";
            public const string ResultsCostsOverview = "ResultsCostsOverview";
            public const string Room = "Room";
            public const string Settings = "Settings";
            public const string ShadingTypes = "ShadingTypes";
            public const string VVSTypes = "VVSTypes";
            public const string WireTypes = "WireTypes";
        }
    }
}
