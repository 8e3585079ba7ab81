/*
 * Defines one attribute: how it is shown and typed, where its value is stored, and its group,
 * default, unit, help text, price and format string, plus a set of style flags. The flags live in
 * Style, which the XML serializer ignores. StyleXml turns them into, and back from, a
 * comma-separated list of flag names held in the style attribute.
 */
namespace Pelvitix.GARRITRO.Rac.DB
{
    using Pelvitix.Webframework;
    using System;
    using System.Text;
    using System.Xml.Serialization;

    public class DbPropertyRecord : DbRecord
    {
        [XmlAttribute("datTp")]
        public Format.DataType DataTp;
        [XmlAttribute("defVal")]
        public string DefValXml;
        [XmlAttribute("dispTp")]
        public DisplayType DisplayTp;
        /// <summary>
        /// For combobox displays, Database reads this as the name of the table the choices come
        /// from.
        /// </summary>
        [XmlAttribute("fmt")]
        public string FormatStr;
        [XmlAttribute("grp")]
        public string GroupId;
        [XmlAttribute("help")]
        public string HelpText;
        [XmlAttribute("loc")]
        public StorageLocations StorageLocation;
        /// <summary>
        /// NaN means no price.
        /// </summary>
        [XmlAttribute("price")]
        public double Price = double.NaN;
        [XmlIgnore]
        public Styles Style;
        [XmlAttribute("unitId")]
        public string UnitId;
        public const string FORMULA_TOKEN = "=";

        public DbPropertyRecord()
        {
        }

        public DbPropertyRecord(string id, string name, DisplayType dispTp, Format.DataType dataTp, StorageLocations storageLocation, string group = null, object defVal = null, string unitId = null, string helpText = null, double price = double.NaN, string styleXml = null, string fmt = null) : base(id, name)
        {
            this.DisplayTp = dispTp;
            this.DataTp = dataTp;
            this.StorageLocation = storageLocation;
            this.GroupId = group;
            // A default string that starts with the formula token is kept as written; any other
            // value is stored through Format.ToCultIndepStr for the data type.
            if (((defVal is string) && (defVal != null)) && ((string) defVal).StartsWith("="))
            {
                this.DefValXml = (string) defVal;
            }
            else
            {
                this.DefValXml = Format.ToCultIndepStr(defVal, dataTp);
            }
            this.UnitId = unitId;
            this.HelpText = helpText;
            this.Price = price;
            this.StyleXml = styleXml;
            this.FormatStr = fmt;
        }

        [XmlAttribute("style")]
        public string StyleXml
        {
            get
            {
                // Default gives null, so no style attribute is written.
                if (this.Style != Styles.Default)
                {
                    StringBuilder builder = new StringBuilder();
                    // Names every flag that is set, in the order Enum.GetValues returns them; for
                    // example, Selectable|ShowPrice gives "Selectable,ShowPrice". Default is 0 and
                    // so never matches.
                    foreach (Styles styles in (Styles[]) Enum.GetValues(typeof(Styles)))
                    {
                        if ((this.Style & styles) != Styles.Default)
                        {
                            if (builder.Length > 0)
                            {
                                builder.Append(",");
                            }
                            builder.Append(Convert.ToString(styles));
                        }
                    }
                    return builder.ToString();
                }
                return null;
            }
            set
            {
                // Starts from Default, so a null value clears every flag.
                this.Style = Styles.Default;
                if (value != null)
                {
                    foreach (string str in value.Split(new char[] { ',' }))
                    {
                        Styles styles;
                        // Names that do not parse are skipped. Enum.TryParse also accepts numbers,
                        // so "4" sets ShowPriceColumns.
                        if (Enum.TryParse<Styles>(str.Trim(), out styles))
                        {
                            this.Style |= styles;
                        }
                    }
                }
            }
        }

        public enum StorageLocations
        {
            None,
            Prj,
            Var,
            Room,
            Temp,
            RacClobs,
            // Names the modules use; AttVals are values calculated on display, kept with the
            // temporary ones.
            Project = Prj,
            Variant = Var,
            AttVals = Temp
        }

        [Flags]
        public enum Styles
        {
            AllowReset = 0x10,
            Default = 0,
            NoGroupCol = 2,
            Selectable = 1,
            ShowCount = 8,
            ShowPrice = 0x40,
            ShowPriceColumns = 4,
            PriceSelectable = 0x20,
            WithPriceCheckbox = 0x80,
            PriceList = 0x100,
            EditablePrice = 0x200,
            GroupSelect = 0x400,
            OneGroupOnly = 0x800,
            WithCount = ShowCount
        }
    }
}
