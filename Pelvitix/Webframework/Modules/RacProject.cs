/*
 * Holds one project document that is written to and read from XML. It keeps project-level values,
 * a list of variants (each with its own values and rooms) and unsaved temporary values. Each
 * attribute definition from the database names the level its value is stored at. A default that
 * starts with "=" is a formula: CreateCalculators parses these into calculators and records which
 * attributes each formula reads, so that setting a value can recompute the values that depend on
 * it. A project is usable only after SetDefaults (new project) or InitAfterLoad (after
 * deserializing), because both attach the database, link the value lists back to the project and
 * build the calculators.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Pelvitix.GARRITRO.Rac.DB;
using Pelvitix.Util;
using Pelvitix.Webframework;

// ReSharper disable once CheckNamespace
namespace Pelvitix.Webframework.Modules
{
    public class RacProject : XMLFile
    {
        public const string FILE_EXTENSION = ".rap";
        public const string PREFIX_GROUP = "GrpSelected_";

        /// <summary>
        /// Set from the database creation time when a new project is created; it is written as an
        /// element, unlike ToolVersion.
        /// </summary>
        public DateTime DbVersion;
        /// <summary>
        /// Overwritten with the running assembly's version on every Save.
        /// </summary>
        [XmlAttribute]
        public string ToolVersion;
        [XmlIgnore]
        public int Id;

        /// <summary>
        /// Values stored at project level; written to the file.
        /// </summary>
        public AttValues Content = new AttValues();

        /// <summary>
        /// Values for the Temp storage location; never written, so they exist only while the
        /// project is open.
        /// </summary>
        [XmlIgnore]
        public AttValues TempValues = new AttValues();

        [XmlArrayItem(ElementName = "Variant")]
        public List<RapVariant> Variants = new List<RapVariant>();

        [XmlIgnore]
        public bool DirtyFlag;
        [XmlIgnore]
        public int CurrentVariantIndex;

        [XmlIgnore]
        public RapVariant CurrentVariant
        {
            get { return Variants[CurrentVariantIndex]; }
        }

        /// <summary>
        /// Keyed by attribute id and holding only attributes whose default value starts with "=".
        /// </summary>
        private Dictionary<string, RacCalculator> _Calculators = new Dictionary<string, RacCalculator>();
        /// <summary>
        /// Filled by CreateCalculators with (parameter name, dependent attribute id) pairs and
        /// queried by AttValues.SetValue to find which attributes to recompute.
        /// </summary>
        private Dependencies _AttValDep = new Dependencies();
        [XmlIgnore]
        public Dependencies AttValDep
        {
            get { return _AttValDep; }
        }

        /// <summary>
        /// Null until SetDefaults or InitAfterLoad has run; GetPrice and the recalculation paths
        /// read it through the Database property.
        /// </summary>
        private Database _Database;
        [XmlIgnore]
        public Database Database
        {
            get { return _Database; }
        }

        /// <summary>
        /// Builds a new project with one variant holding one room. Calculators are created before
        /// any default is set so that formula defaults can be computed, and each value list is
        /// linked to the project before its defaults are filled; the final calculation run then
        /// works on the complete set of defaults.
        /// </summary>
        public void SetDefaults(Session session)
        {
            _Database = ((Webframework.Modules.RacModule)session.AppMod).DataBase;
            DbVersion = _Database.CreationTime;

            RapVariant variant = new RapVariant();
            Variants.Add(variant);

            RapRoom room = new RapRoom();
            variant.Rooms.Add(room);

            // Called after the variant is added, so the name search starts at a count of 1.
            SetVarDefaultName(session, variant);
            CreateCalculators(session);

            // project and value must be set, otherwise the calculated values 
            // in the project get lost!
            TempValues.SetProject(this);
            Content.SetProject(this);
            CurrentVariant.Content.SetProject(this);
            CurrentVariant.CurrentRoom.Content.SetProject(this);

            Content.SetDefaults(_Database, 
                DbPropertyRecord.StorageLocations.Project);
            CurrentVariant.Content.SetDefaults(_Database, 
                DbPropertyRecord.StorageLocations.Variant);
            CurrentVariant.CurrentRoom.Content.SetDefaults(_Database, 
                DbPropertyRecord.StorageLocations.Room);
            ((RacModule)session.AppMod).CalcCtrl.Run();
        }

        /// <summary>
        /// Starts at the current number of variants and counts up until the translated name matches
        /// no existing variant. Example: with two variants, one already named with index 2, the
        /// text for 2 is rejected and the text for 3 is used. The loop ends only when a free name
        /// is found.
        /// </summary>
        public void SetVarDefaultName(Session session, RapVariant var)
        {
            RacModule RacMod = (RacModule)session.AppMod;
            int ind = Variants.Count;
            string name;
            while (true)
            {
                name = RacMod.Translation.Text("txtVarNameNew", ind);
                if (Variants.Find(r => r.Name == name) == null)
                {
                    var.Name = name;
                    break;
                }
                ind++;
            }
        }

        /// <summary>
        /// Restores a project after XML deserialization: rebuilds each value index and typed value
        /// from the stored strings, links every list back to this project, then rebuilds the
        /// calculators and dependencies, which are not stored in the file. TempValues only needs
        /// the link, as it is never written.
        /// </summary>
        public void InitAfterLoad(Session session)
        {
            _Database = ((Webframework.Modules.RacModule)session.AppMod).DataBase;
            TempValues.SetProject(this);
            Content.InitAfterLoad(this);
            foreach (RapVariant variant in Variants)
            {
                variant.InitAfterLoad(this);
            }

            CreateCalculators(session);
        }

        /// <summary>
        /// Stamps the current tool version before the base class writes the file, so every saved
        /// file records the version that wrote it.
        /// </summary>
        public override bool Save(string fileName)
        {
            string version = GetVersion();
            this.ToolVersion = version;
            return base.Save(fileName);
        }

        public static string GetVersion()
        {
            System.Reflection.Assembly rac = System.Reflection.Assembly.GetAssembly(typeof(RacProject));
            Version v = rac.GetName().Version;
            return v.Major + "." + v.Minor + "." + v.Build;
        }

        /// <summary>
        /// Picks the list that holds an attribute, using the current variant and its current room
        /// for the Variant and Room locations. Returns null for any other location, so callers must
        /// check for null.
        /// </summary>
        public AttValues GetValueList(DbPropertyRecord attDef)
        {
            AttValues values;
            switch (attDef.StorageLocation)
            {
                case DbPropertyRecord.StorageLocations.Room:
                    values = CurrentVariant.CurrentRoom.Content;
                    break;

                case DbPropertyRecord.StorageLocations.Variant:
                    values = CurrentVariant.Content;
                    break;

                case DbPropertyRecord.StorageLocations.Project:
                    values = Content;
                    break;

                case DbPropertyRecord.StorageLocations.Temp:
                    values = TempValues;
                    break;

                default:
                    values = null;
                    break;
            }
            return values;
        }

        /// <summary>
        /// Rebuilds both maps from scratch. Every record in every property table whose default
        /// starts with "=" gets its own calculator, fed by FillCalculatorValue and parsed without
        /// the leading "=". A record id that appears in more than one table keeps the calculator
        /// from the last table read. Afterwards each parameter name a formula reads is linked to
        /// that formula's attribute, so if attribute c has the default "=a*b" and a and b are its
        /// parameters, the pairs a→c and b→c are added.
        /// </summary>
        public void CreateCalculators(Session session)
        {
            _Calculators.Clear();

            string[] tableNames = Database.GetPropertyTableNames();
            foreach (string tabName in tableNames)
            {
                List<DbPropertyRecord> recs = _Database.GetRecords<DbPropertyRecord>(tabName);
                if (recs != null)
                {
                    foreach (DbPropertyRecord rec in recs)
                    {
                        if (!string.IsNullOrEmpty(rec.DefValXml) &&
                            rec.DefValXml.StartsWith("="))
                        {
                            RacCalculator calculator = new RacCalculator(session, FillCalculatorValue);
                            _Calculators[rec.Id] = calculator;
                            calculator.Parse(rec.DefValXml.Substring(1));
                        }
                    }
                }
            }
            _AttValDep.Clear();
            foreach (KeyValuePair<string, RacCalculator> calc in _Calculators)
            {
                List<string> nameList = calc.Value.GetParamNames();
                foreach (string name in nameList)
                {
                    _AttValDep.Add(name, calc.Key);
                }
            }
        }

        /// <summary>
        /// Returns null when the attribute has no formula default.
        /// </summary>
        public RacCalculator GetCalculator(string attId)
        {
            RacCalculator calculator;
            _Calculators.TryGetValue(attId, out calculator);
            return calculator;
        }

        /// <summary>
        /// Searches project, current variant, current room and temp values in that order; the first
        /// match wins, so a name at project level hides the same name at the lower levels.
        /// </summary>
        private AttValue GetAttValObj(string name)
        {
            AttValue av = Content.GetAttValObj(name);
            if (av == null)
            {
                av = CurrentVariant.Content.GetAttValObj(name);
            }
            if (av == null)
            {
                av = CurrentVariant.CurrentRoom.Content.GetAttValObj(name);
            }
            if (av == null)
            {
                av = TempValues.GetAttValObj(name);
            }
            return av;
        }

        /// <summary>
        /// Supplies a parameter value to a calculator. Both outputs are reset first, so a name that
        /// is not found leaves NaN and null and returns false. A Text value goes to ValueStr (null
        /// if the stored object is not a string); any other type goes to Value through
        /// GetValueAsDouble, which gives NaN for types that are neither Double nor Integer.
        /// </summary>
        private bool FillCalculatorValue(string name, Calculator.CalcValue cv)
        {
            cv.Value = Double.NaN;
            cv.ValueStr = null;
            bool supported = false;

            AttValue av = GetAttValObj(name);
            if (av != null)
            {
                if (av.DataTp == Format.DataType.Text)
                {
                    cv.ValueStr = av.Value as string;
                }
                else
                {
                    cv.Value = av.GetValueAsDouble();
                }
                supported = true;
            }
            return supported;
        }

        /// <summary>
        /// Largest number of rooms in any one variant, not the total; variants with a null room
        /// list are skipped and no variants gives 0.
        /// </summary>
        public int RoomsCount
        {
            get
            {
                int max = 0;
                foreach (RapVariant variant in this.Variants)
                {
                    if (variant.Rooms != null && variant.Rooms.Count > max)
                    {
                        max = variant.Rooms.Count;
                    }
                }
                return max;
            }
        }

        /// <summary>
        /// Keeps the order of Variants.
        /// </summary>
        public List<RapVariant> GetVariantsToPrint()
        {
            return Variants.FindAll(rec => rec.Print);
        }


        /// <summary>
        /// One named value. Only the string form is written to XML; the typed value lives in
        /// __Value and is rebuilt from that string by InitAfterLoad.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{Name}={__Value}")]
        public class AttValue : ICloneable
        {
            [XmlAttribute("name")]
            public string Name;

            /// <summary>
            /// Kept in step with Value by its setter, so it always holds the culture-independent
            /// form of the last value set.
            /// </summary>
            [XmlAttribute("value")]
            public string Value_for_XML_Only;

            private object __Value = null;
            /// <summary>
            /// The Value setter formats with the current DataTp, so DataTp must be set before a
            /// value is assigned; the constructor taking a definition does this.
            /// </summary>
            [XmlAttribute("datTp")]
            public Format.DataType DataTp;
            [XmlIgnore]
            public object Value
            {
                get { return __Value; }
                set
                {
                    __Value = value;
                    Value_for_XML_Only = Format.ToCultIndepStr(value, DataTp);
                }
            }

            [XmlAttribute("used")]
            public bool Used = true;

            /// <summary>
            /// NaN means no price has been assigned.
            /// </summary>
            [XmlAttribute("price")]
            public double Price = Double.NaN;

            public AttValue()
            {
            }

            public AttValue(DbPropertyRecord attDef)
            {
                this.Name = attDef.Id;
                this.DataTp = attDef.DataTp;
            }

            public void InitAfterLoad()
            {
                // Must run after deserialization, or Value stays null even though the file held a
                // value.
                __Value = Format.FromCultIndepStr(Value_for_XML_Only, DataTp);
            }

            /// <summary>
            /// A shallow copy: the clone shares the same __Value object.
            /// </summary>
            public object Clone()
            {
                return this.MemberwiseClone();
            }

            /// <summary>
            /// Double values are unboxed directly, Integer values converted; every other type gives
            /// NaN.
            /// </summary>
            public double GetValueAsDouble()
            {
                if (DataTp == Format.DataType.Double)
                {
                    return (double)Value;
                }
                if (DataTp == Format.DataType.Integer)
                {
                    return Convert.ToDouble(Value);
                }
                return double.NaN;
            }
        }
        /// <summary>
        /// A set of named values. Values is what gets written; _Index is a lookup by name that is
        /// not written and is rebuilt by InitAfterLoad. _Prj links back to the project for
        /// recalculation and price lookups.
        /// </summary>
        public class AttValues : ICloneable
        {
            [XmlIgnore]
            private RacProject _Prj;

            public List<AttValue> Values = new List<AttValue>();

            [XmlIgnore]
            private Dictionary<string, AttValue> _Index = new Dictionary<string, AttValue>();

            public AttValues()
            {
            }

            /// <summary>
            /// Public setters always trigger recalculation of dependent attributes.
            /// </summary>
            public void SetValue(DbPropertyRecord attDef, object value)
            {
                SetValue(attDef, value, true);
            }

            /// <summary>
            /// Creates the entry on first use, stores the value, then, if asked and a project is
            /// linked, recomputes every attribute whose formula reads this one, each in the list
            /// where it is stored. The recomputed values are stored with recursion off, so only
            /// direct dependents change: if c reads b and b reads a, setting a recomputes b but not
            /// c. This also keeps formulas that read each other from recursing without end.
            /// </summary>
            private void SetValue(DbPropertyRecord attDef, object value, bool recursive)
            {
                AttValue av;
                if (!_Index.TryGetValue(attDef.Id, out av))
                {
                    av = new AttValue(attDef);
                    _Index[attDef.Id] = av;
                    Values.Add(av);
                }
                av.Value = value;

                if (recursive && _Prj != null)
                {
                    List<string> userAttNameList = _Prj.AttValDep.GetTagetKeys(attDef.Id);
                    foreach (string userAttName in userAttNameList)
                    {
                        DbPropertyRecord userAttDef = _Prj.Database.GetAttDef(userAttName);
                        if (userAttDef != null)
                        {
                            AttValues userAttValues = _Prj.GetValueList(userAttDef);
                            if (userAttValues != null)
                            {
                                userAttValues.CalculateDefaultAttValue(userAttName);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Does nothing without a linked project or a calculator for the attribute. A text
            /// result is stored as its string, a numeric result as a double, and a null result as
            /// NaN.
            /// </summary>
            public void CalculateDefaultAttValue(string attId)
            {
                if (_Prj != null)
                {
                    DbPropertyRecord attDef = _Prj.Database.GetAttDef(attId);
                    RacCalculator calculator = _Prj.GetCalculator(attId);
                    if (calculator != null)
                    {
                        Calculator.CalcValue res = calculator.Calculate();
                        if ((res != null) && (res.ValueStr != null))
                        {
                            SetValue(attDef, res.ValueStr, false);
                        }
                        else
                        {
                            SetValue(attDef, (res == null) ? double.NaN : res.Value, false);
                        }
                    }
                }
            }

            /// <summary>
            /// A missing name gives defVal, but a present value that is not a string gives null.
            /// </summary>
            public string GetValue(string attName, string defVal)
            {
                AttValue av;
                if (!_Index.TryGetValue(attName, out av))
                {
                    return defVal;
                }
                return av.Value as string;
            }

            /// <summary>
            /// Null when the name is not in this list.
            /// </summary>
            public object GetValue(string attName)
            {
                AttValue av;
                if (!_Index.TryGetValue(attName, out av))
                {
                    return null;
                }
                return av.Value;
            }

            public double GetValue(string attName, double defVal)
            {
                object val = GetValue(attName);
                if (val != null)
                {
                    return Convert.ToDouble(val);
                }
                return defVal;
            }

            /// <summary>
            /// bool values are returned as is, int values are true when non-zero, and strings are
            /// true unless exactly "0" or "false" (so "False" is true). Any other type, including
            /// double, or a missing value gives defVal.
            /// </summary>
            public bool GetValue(string attName, bool defVal)
            {
                object val = GetValue(attName);
                if (val is bool)
                {
                    return (bool)val;
                }
                if (val is int)
                {
                    return (int)val != 0;
                }
                if (val is string)
                {
                    string sval = (string)val;
                    return sval != "0" && sval != "false";
                }
                return defVal;
            }

            /// <summary>
            /// NaN and types other than double and int give defVal. Convert.ToInt32 rounds halves
            /// to even, so 2.5 gives 2 and 3.5 gives 4.
            /// </summary>
            public int GetValue(string attName, int defVal)
            {
                object val = GetValue(attName);
                if (val == null)
                {
                    return defVal;
                }
                if (val is double)
                {
                    if (!double.IsNaN((double)val))
                    {
                        return Convert.ToInt32(val);
                    }
                    return defVal;
                }
                if (val is int)
                {
                    return (int)val;
                }
                return defVal;
            }
            
            public AttValue GetAttValObj(string attName)
            {
                AttValue val;
                _Index.TryGetValue(attName, out val);
                return val;
            }

            /// <summary>
            /// The value name is built as "cost_hw_" plus the id, so an id "X1" reads "cost_hw_X1".
            /// The stored price is returned only when the hardware record exists and has a price;
            /// otherwise NaN. Needs a linked project.
            /// </summary>
            public double GetPrice(string hwId)
            {
                string attName = string.Join(
                    "_",
                    new string[] { "cost", 
                        "hw", hwId });

                DbHardware hw = _Prj.Database.GetRecord<DbHardware>("Hardware", hwId);
                if (hw != null && !double.IsNaN(hw.Price))
                {
                    AttValue av = GetAttValObj(attName);
                    if (av != null)
                    {
                        return av.Price;
                    }
                }

                return double.NaN;
            }

            /// <summary>
            /// Sets the default of every definition for the given storage location that has a
            /// non-empty default, then adjusts the new entry: the definition's price is copied, and
            /// for ids of the form cost_hw_&lt;id&gt; the hardware record's price is copied after
            /// it and so replaces it. Room values in the "sensors" group start out unused.
            /// </summary>
            public void SetDefaults(Database db, DbPropertyRecord.StorageLocations loc)
            {
                string[] tableNames = Database.GetPropertyTableNames();
                foreach (string tabName in tableNames)
                {
                    List<DbPropertyRecord> recs = db.GetRecords<DbPropertyRecord>(tabName);
                    if (recs != null)
                    {
                        foreach (DbPropertyRecord rec in recs)
                        {
                            if (rec.StorageLocation == loc &&
                                !string.IsNullOrEmpty(rec.DefValXml))
                            {
                                this.SetDefault(rec);

                                // transer default price
                                if (!double.IsNaN(rec.Price))
                                {
                                    AttValue av = this.GetAttValObj(rec.Id);
                                    av.Price = rec.Price;
                                }

                                // transfer hw price
                                string[] fields = rec.Id.Split('_');
                                if ((fields[0] == "cost") &&
                                    (fields.Length == 3) &&
                                    (fields[1] == "hw"))
                                {
                                    DbHardware hw = db.GetRecord<DbHardware>("Hardware", fields[2]);
                                    if ((hw != null) && !double.IsNaN(hw.Price))
                                    {
                                        AttValue av = this.GetAttValObj(rec.Id);
                                        av.Price = hw.Price;
                                    }
                                }

                                if (rec.StorageLocation == DbPropertyRecord.StorageLocations.Room &&
                                    rec.GroupId == "sensors")
                                {
                                    AttValue av = this.GetAttValObj(rec.Id);
                                    av.Used = false;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// A default starting with "=" is computed by its calculator; any other is parsed by
            /// data type, and a null parse result adds no entry. Parsed defaults go through the
            /// public SetValue, so their dependents are recomputed as well.
            /// </summary>
            public void SetDefault(DbPropertyRecord attDef)
            {
                if (attDef.DefValXml != null)
                {
                    if (attDef.DefValXml.StartsWith("="))
                    {
                        CalculateDefaultAttValue(attDef.Id);
                    }
                    else
                    {
                        object val = Format.FromCultIndepStr(attDef.DefValXml, attDef.DataTp);
                        if (val != null)
                        {
                            SetValue(attDef, val);
                        }
                    }
                }
            }

            public void SetProject(RacProject prj)
            {
                _Prj = prj;
            }

            /// <summary>
            /// If Values holds the same name twice, both stay in the list but the index points to
            /// the later one.
            /// </summary>
            public void InitAfterLoad(RacProject prj)
            {
                SetProject(prj);
                foreach (AttValue av in this.Values)
                {
                    this._Index[av.Name] = av;
                    av.InitAfterLoad();
                }
            }

            /// <summary>
            /// Gives the copy its own list and index filled with copies of each value, and the same
            /// project link. InitAfterLoad then rebuilds the copy's index and sets each typed value
            /// again from its stored string.
            /// </summary>
            public object Clone()
            {
                AttValues res = (AttValues)this.MemberwiseClone();
                res.Values = new List<AttValue>();
                res._Index = new Dictionary<string,AttValue>();
                foreach (AttValue av in this.Values)
                {
                    AttValue avCopy = (AttValue)av.Clone();
                    res.Values.Add(avCopy);
                }
                res.InitAfterLoad(this._Prj);
                return res;
            }
        }
    }
}
