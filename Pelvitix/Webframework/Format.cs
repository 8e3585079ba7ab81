using System;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;
using Pelvitix.Util;

namespace Pelvitix.Webframework
{
    /// <summary>
    /// Formats and parses values for one session, using number and date rules from the session's
    /// language or from a given language name.
    /// </summary>
    public class Format
    {
        /// <summary>
        /// Used by every rounding in this class, so 2.5 becomes 3 and -2.5 becomes -3 instead of
        /// the banker's rounding that Math.Round applies by default.
        /// </summary>
        private const MidpointRounding mode = MidpointRounding.AwayFromZero;
		
        #region "Constants"
        /// <summary>Constants for default format strings. 
        /// <para>Data formatting using the method ToString() and default FormatInfo.</para> 
        /// <para>Datum und Uhrzeit werden unter Verwendung von ToString und dem Standard-FormatInfo formatiert.</para></summary>
        public class FormatStrings
        {

            //Double, non-negative, 5 Digits
            /// <summary>Format: 00000</summary>
            public const string DBL_5dot0 = "{0:00000}";

            //Double, non-negative, 1 Digit, 2 Zeichen
            /// <summary>Format: 0.00</summary>
            public const string DBL_1dot2 = "{0:0.00}";

            //Double, non-negative, 2 Digits 5 Zeichen
            /// <summary>Format: #,##0.00 without sign</summary>
            public const string DBL_5dot2_NonNeg = "{0:#,##0.00;#,##0.00}";

            //Double, max 2 Digits
            /// <summary>Format: 0.##</summary>
            public const string DBL_MAX2 = "{0:0.##}";

            //Integer
            /// <summary>Format: 0</summary>
            public const string INT = "{0:0}";

            //Datetime, Day, Month, Year in Digits, Hour, Minute und Second
            /// <summary>Format: dd'.'MM'.'yyyy HH:mm:ss</summary>
            public const string DT_COMPLETE = "{0:dd'.'MM'.'yyyy HH:mm:ss}"; 
            /// <summary>Format: yyyy-MM-dd</summary>
            public const string DT_DAY = "{0:yyyy-MM-dd}";
            /// <summary>Format: yyyyMMdd_HHmmss</summary>
            public const string DT_FILE = "{0:yyyyMMdd'_'HHmmss}"; 
        }
        #endregion

        #region "NumberSettings"
        /// <summary>
        /// Class to set parameter for converting floating numbers
        /// </summary>
        public class NumberSettings
        {
            #region "Fields"
            private NumberStyles _Style;
            #endregion

            #region "Ennumerations"
            /// <summary>
            /// Selects the fallback that the TryParse methods write into the result when a parse
            /// fails or the value is out of range.
            /// </summary>
            public enum ReturnValues
            {
                Old_Value = 0,
                NaN = 1,
                Null = 2,
                Null_Komma_Null = 3,
                User_Defined = 4
            }
            #endregion

            #region "Properties"
            public NumberStyles Style
            {
                get
                {
                    return _Style;
                }
                set
                {
                    _Style = value;
                }
            }

            public string FormatString;

            public ReturnValues ReturnValue;
            public double UserDefinedReturnValue;

            private int _DecimalDigits;

            /// <summary>
            /// Values above 15 are capped at 15, and -1 means no rounding. Setting this rebuilds
            /// FormatString, so the format string always follows the current digit count.
            /// </summary>
            public int DecimalDigits
            {
                get
                {
                    return _DecimalDigits;
                }
                set
                {
                    // Math.Round(double, int) accepts at most 15 digits, so larger values are
                    // capped here for the rounding step in TryParse.
                    if (value > 15)
                    {
                        value = 15;
                    }
                    _DecimalDigits = value;
                    BuildFormatString();
                }
            }

            public double MinValue;
            public double MaxValue;

            /// <summary>
            /// Can number be signed, leading character either '+' or '-'
            /// </summary>
            /// <history>	12.05.2009	Created
            /// Kann die Zahl vorzeichenbehaftet sein, das heißt im ersten Zeichen ein '+' oder '-'
            /// </history>
            private bool _Signed;
            public bool Signed
            {
                get
                {
                    return _Signed;
                }
                set
                {
                    _Signed = value;
                    BuildStyle();
                }
            }

            /// <summary>
            /// Can number have a decimal point, radix point
            /// </summary>
            /// <history>	12.05.2009	Created
            /// Kann die Zahl einen Dezimal oder Radixpunkt enthalten
            /// </history>
            private bool _AllowDecimalPoint;
            public bool AllowDecimalPoint
            {
                get { return _AllowDecimalPoint; }
                set
                {
                    _AllowDecimalPoint = value;
                    // Clearing the field directly, without going through the property, keeps the
                    // hex and decimal point flags from resetting each other over and over.
                    _AllowHex = false; //hex cannot have decimal point
                    BuildStyle();
                }
            }

            /// <summary>
            /// Can number contain leading white spaces, eg ' 12.34'
            /// </summary>
            /// <history>	12.05.2009	Created
            /// Kann die Zahl führende Leerzeichen enthalten, zum Beispiel ' 12.34'
            /// </history>
            private bool _AllowWhiteSpace;
            public bool AllowWhiteSpace
            {
                get
                {
                    return _AllowWhiteSpace;
                }
                set
                {
                    _AllowWhiteSpace = value;
                    BuildStyle();
                }
            }

            private bool _AllowBrackets;
            public bool AllowBrackets
            {
                get
                {
                    return _AllowBrackets;
                }
                set
                {
                    _AllowBrackets = value;
                    BuildStyle();
                }
            }

            private bool _AllowThousands;
            public bool AllowThousands
            {
                get
                {
                    return _AllowThousands;
                }
                set
                {
                    _AllowThousands = value;
                    BuildStyle();
                }
            }

            private bool _AllowExponent;
            public bool AllowExponent
            {
                get
                {
                    return _AllowExponent;
                }
                set
                {
                    _AllowExponent = value;
                    BuildStyle();
                }
            }

            private bool _AllowCurrencySymbol;
            public bool AllowCurrencySymbol
            {
                get
                {
                    return _AllowCurrencySymbol;
                }
                set
                {
                    _AllowCurrencySymbol = value;
                    BuildStyle();
                }
            }

            private bool _AllowHex;
            public bool AllowHex
            {
                get
                {
                    return _AllowHex;
                }
                set
                {
                    _AllowHex = value;
                    // Mirror of the AllowDecimalPoint setter: turning hex on or off always clears
                    // the decimal point flag.
                    _AllowDecimalPoint = false; //hex has no decimal point
                    BuildStyle();
                }
            }
            #endregion

            #region "Constructors"
            /// <summary>
            /// Default profile for double: signed, decimal point, exponent and surrounding white
            /// space are allowed, and no rounding is applied.
            /// </summary>
            public NumberSettings()
            {
                SetDefaultSettingsForDataType(typeof(double));
            }

            public NumberSettings(Type dataTypeOfNumber)
            {
                SetDefaultSettingsForDataType(dataTypeOfNumber);
            }

            /// <summary>
            /// The profile is copied field by field, so later changes to the profile do not affect
            /// this instance.
            /// </summary>
            public NumberSettings(NumberSettings profil, int digits, double min, double max)
            {
                CopyFromProfil(profil);
                DecimalDigits = digits;
                MinValue = min;
                MaxValue = max;
            }

            public NumberSettings(NumberSettings profil, int digits, bool signed)
            {
                CopyFromProfil(profil);
                // Signed is set before DecimalDigits. Each setter rebuilds Style or FormatString
                // from the fields that are set at that moment.
                Signed = signed;
                DecimalDigits = digits;
            }

            public NumberSettings(NumberSettings profil, int digits)
            {
                CopyFromProfil(profil);
                DecimalDigits = digits;
            }
            #endregion

            #region "Methods"
            /// <summary>
            /// Types other than double and int leave every field at its default, so Style stays
            /// None and FormatString stays null.
            /// </summary>
            private void SetDefaultSettingsForDataType(Type DatatypeOfNumber)
            {
                if (DatatypeOfNumber == typeof(double))
                {
                    ReturnValue = ReturnValues.Null_Komma_Null;
                    UserDefinedReturnValue = 0;
                    // The property is used instead of the field so that FormatString gets built.
                    // BuildStyle at the end builds it again with the flags set below.
                    DecimalDigits = -1; //means no rounding
                    MaxValue = double.MaxValue;
                    MinValue = double.MinValue;
                    _Signed = true;
                    _AllowDecimalPoint = true;
                    _AllowWhiteSpace = true;
                    _AllowThousands = false;
                    _AllowBrackets = false;
                    _AllowCurrencySymbol = false;
                    _AllowExponent = true; //449.3542E-12
                    _AllowHex = false;
                    BuildStyle();
                }
                else if (DatatypeOfNumber == typeof(int))
                {
                    ReturnValue = ReturnValues.Null;
                    UserDefinedReturnValue = 0;
                    DecimalDigits = -1; //means no rounding
                    MaxValue = int.MaxValue;
                    MinValue = int.MinValue;
                    _Signed = true;
                    _AllowDecimalPoint = false;
                    _AllowWhiteSpace = true;
                    _AllowThousands = false;
                    _AllowBrackets = false;
                    _AllowCurrencySymbol = false;
                    _AllowExponent = false;
                    _AllowHex = false;
                    BuildStyle();
                }
            }
            /// <summary>
            /// Backing fields are assigned directly and then rebuilt once, which avoids the side
            /// effects of the AllowHex and AllowDecimalPoint setters on each other.
            /// </summary>
            private void CopyFromProfil(NumberSettings profil)
            {
                ReturnValue = profil.ReturnValue;
                UserDefinedReturnValue = profil.UserDefinedReturnValue;
                DecimalDigits = profil.DecimalDigits;
                _Signed = profil._Signed;
                _AllowDecimalPoint = profil._AllowDecimalPoint;
                _AllowWhiteSpace = profil._AllowWhiteSpace;
                _AllowThousands = profil._AllowThousands;
                _AllowBrackets = profil._AllowBrackets;
                _AllowCurrencySymbol = profil._AllowCurrencySymbol;
                _AllowExponent = profil._AllowExponent;
                _AllowHex = profil._AllowHex;
                MaxValue = profil.MaxValue;
                MinValue = profil.MinValue;
                BuildStyle();
            }
            /// <summary>
            /// Constructs the double formatting string
            /// </summary>
            /// <history>	12.05.2009	Created
            /// Erstellt die Formatierungszeichenfolge für Gleitkommazahlen/double
            /// </history>
            private void BuildFormatString()
            {
                // Produces a composite format such as "{0:#,0.00}" when thousands are allowed and
                // DecimalDigits is 2. With DecimalDigits 0 or -1 there is no decimal part, so
                // "{0:0}" prints a double rounded to a whole number.
                StringBuilder formatString = new StringBuilder("{0:");

                if (AllowBrackets == true)
                {
                    // Inside a custom format, parentheses are literal characters, so a negative
                    // value prints as "(-5)".
                    formatString.Append("(");
                }

                //always add number
                if (AllowThousands)
                {
                    formatString.Append("#,0");
                }
                else
                {
                    formatString.Append("0");
                }

                //add number of decimal digits, eg.: 1,234.567
                if (DecimalDigits > 0)
                {
                    formatString.Append(".");
                    for (int i = 0; i < DecimalDigits; i++)
                    {
                        formatString.Append(0);
                    }
                }

                //add currency marker
                if (AllowCurrencySymbol == true)
                {
                    // Inside a custom format string "C" is a literal character, not the currency
                    // format, so 12.5 with two digits prints as "12.50C".
                    formatString.Append("C");
                }

                //add bracket sign
                if (AllowBrackets == true)
                {
                    formatString.Append(")");
                }

                //end format string
                formatString.Append("}");

                FormatString = formatString.ToString();
            }

            /// <summary>
            /// Turns the Allow* flags into NumberStyles for parsing and then rebuilds FormatString,
            /// so both always reflect the same flags.
            /// </summary>
            private void BuildStyle()
            {
                _Style = NumberStyles.None;
                if (_Signed)
                {
                    _Style = _Style | NumberStyles.AllowLeadingSign;
                }
                if (_AllowDecimalPoint)
                {
                    _Style = _Style | NumberStyles.AllowDecimalPoint;
                }
                if (_AllowWhiteSpace)
                {
                    _Style = _Style | (NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite);
                }
                if (_AllowThousands)
                {
                    _Style = _Style | NumberStyles.AllowThousands;
                }
                if (_AllowBrackets)
                {
                    _Style = _Style | NumberStyles.AllowParentheses;
                }
                if (_AllowCurrencySymbol)
                {
                    _Style = _Style | NumberStyles.AllowCurrencySymbol;
                }
                if (_AllowExponent)
                {
                    _Style = _Style | NumberStyles.AllowExponent;
                }
                if (_AllowHex)
                {
                    _Style = _Style | NumberStyles.AllowHexSpecifier;
                }
                BuildFormatString();
            }
            #endregion
        }
        #endregion

        #region "Fields"
        private Format.NumberSettings _SettingsForDouble;
        /// <summary>
        /// Integer settings are fixed for each instance. Double settings are created in each
        /// constructor.
        /// </summary>
        private readonly NumberSettings _SettingsForInteger = new NumberSettings(typeof(int));

        private Session _Session;
    #endregion

    #region "Properties"
        public NumberSettings SettingsForDouble
        {
            get
            {
                return _SettingsForDouble;
            }
        }

        public NumberSettings SettingsForInteger
        {
            get
            {
                return _SettingsForInteger;
            }
        }
        #endregion

    #region "Constructors"
        /// <summary>
        /// The only constructor that sets the date format, which GetValue and the date parsing
        /// use.
        /// </summary>
        public Format(Session session, bool allowThousands)
        {
            _Session = session;
            CultureInfo ci = GetCultureInfo();
            try
            {
                // This reads properties of a culture that already exists, so the fallback to
                // CurrentCulture is there only as a guard.
                _NumberFormatInfo = ci.NumberFormat;
                _DateTimeFormatInfo = ci.DateTimeFormat;
            }
            catch (Exception)
            {
                _NumberFormatInfo = CultureInfo.CurrentCulture.NumberFormat;
                _DateTimeFormatInfo = CultureInfo.CurrentCulture.DateTimeFormat;
            }
            _SettingsForDouble = new NumberSettings();
            _SettingsForDouble.AllowThousands = allowThousands;
        }

        /// <summary>
        /// Leaves _DateTimeFormatInfo null and uses the default double settings.
        /// </summary>
        public Format(Session session, string language)
        {
            _Session = session;
            _SettingsForDouble = new NumberSettings();
            try
            {
                CultureInfo ci = new CultureInfo(language, false);
                // A neutral culture such as "de" is turned into a specific one such as "de-DE",
                // because number formatting needs a specific culture.
                string specific = CultureInfo.CreateSpecificCulture(ci.Name).Name;
                ci = new CultureInfo(specific, false);
                _NumberFormatInfo = ci.NumberFormat;
            }
            catch (Exception)
            {
                _NumberFormatInfo = CultureInfo.CurrentCulture.NumberFormat;
            }
        }
    #endregion

    #region "Methods using FormatInfo"
        #region "Kulturunabhängige From(Cult)Indep*Str"
        private static NumberFormatInfo _NumberFormatInfoEn;
        private NumberFormatInfo _NumberFormatInfo;
        private DateTimeFormatInfo _DateTimeFormatInfo;

        /// <summary>
        /// Initializes the culture invariant english number formatting
        /// </summary>
        public static void InitStatics()
        {
            // InitStatics must run before the static culture-independent methods. Until then
            // _NumberFormatInfoEn is null, and the formatting and parsing there fall back to the
            // current culture.
            CultureInfo ci = CultureInfo.GetCultureInfo("en-US");
            _NumberFormatInfoEn = ci.NumberFormat;
        }

        /// <summary>
        /// Converts value to string unsing english number formatting
        /// </summary>
        /// <param name="val">Value to convert.</param>
        /// <param name="tp">Format.Datatype of value</param>
        /// <remarks>returns null for double.NaN
        /// </remarks>
        /// <history>	14.05.2009	Added. Converts from the internal value to a culture invariant string representation and
        ///  returns it (for example by SQL query)
        /// Wandelt double mit english number formating in String um.
        /// </history>
        public static string ToCultIndepStr(Object val, DataType tp)
        {
            if (val == null)
            {
                return null;
            }
            switch (tp)
            {
                case DataType.Float:
                    if (val is double)
                    {
                        double d = (double)val;
                        if (Double.IsNaN(d))
                        {
                            return null;
                        }
                        // A fixed en-US format, so the text always uses '.' as the decimal
                        // separator whatever the user's language is.
                        return d.ToString(_NumberFormatInfoEn);
                    }
                    else
                    {
                        return val.ToString();
                    }

                case DataType.Bool:
                    if (val is bool)
                    {
                        // Booleans are written as "1" and "0". The bool TryParse in this class
                        // reads both back.
                        return ((bool)val) ? "1" : "0";
                    }
                    else
                    {
                        return val.ToString();
                    }

                default:
                    return val.ToString();
            }
        }

        /// <summary>
        /// Converts value to object unsing english formatting
        /// </summary>
        /// <param name="s">Valuestring to convert.</param>
        /// <param name="tp">Format.Datatype of result</param>
        /// <returns>Returns number formated in object</returns>
        /// <history>	14.05.2009	Added. Converts from a culture invariant string representation to the internal value and
        ///              returns <c>Nothing/null</c> on error.
        /// Wandelt von java script gesendete Double mit english number formating in numerischen Wert um
        /// </history>
        public static object FromCultIndepStr(string s, DataType tp)
        {
            // Returns null on a failed parse or for any DataType without a case, DateTime
            // included.
            Object result = null;
            double dblVal;
            bool blnVal;
            int intVal;

            switch (tp)
            {
                case DataType.Float:
                    // NumberStyles.Any also accepts thousands separators, currency symbols and
                    // parentheses, so "(1,234.5)" parses as -1234.5.
                    if (Double.TryParse(s, System.Globalization.NumberStyles.Any, _NumberFormatInfoEn, out dblVal))
                    {
                        result = dblVal;
                    }
                    break;

                case DataType.Text:
                    result = s;
                    break;

                case DataType.Bool:
                    if (TryParse(s, out blnVal))
                    {
                        result = blnVal;
                    }
                    break;

                case DataType.Integer:
                intVal = 0;
                    // Parses with the current culture, not the en-US format used for Float.
                    if (Int32.TryParse(s, out intVal))
                    {
                        result = intVal;
                    }
                    break;
            }
            return result;
        }
        #endregion

        /// <summary>
        ///  Try to get the language 
        /// </summary>
        /// <history>	15.05.2009	Modified
        /// Errechnet die Kultur auf Grund der Benutzereinstellung
        /// </history>
        private CultureInfo GetCultureInfo()
        {
            // Any failure, such as a missing or unknown language name, leaves CurrentCulture in
            // place.
            CultureInfo result = CultureInfo.CurrentCulture;

            // Try to get the language 
            string sLang = (string)_Session.Environment.GetValue("Language");
            try
            {
                result = new CultureInfo(sLang, false);
                if (result != null)
                {
                    try
                    {
                        string specific = CultureInfo.CreateSpecificCulture(result.Name).Name;

                        //Sondekultur .Net bildet chinesesiach ab.
                        //http://msdn.microsoft.com/en-us/library/system.globalization.cultureinfo.createspecificculture.aspx
                        // Sondekulturen, die nur in Framework 4.0 enthalten sind.
                        // http://msdn.microsoft.com/de-de/library/system.globalization.cultureinfo.isneutralculture.aspx
                        // "zh-CHS" "Chinese (Simplified) Legacy"
                        // "zh-CHT" "Chinese (Traditional) Legacy"
                        if (String.Compare(specific, "zh-CHS", true) == 0)
                        {
                            specific = "zh-CN";
                        }
                        else if (String.Compare(specific, "zh-CHT", true) == 0)
                        {
                            specific = "zh-TW";
                        }

                        // If creating the specific culture fails, the neutral culture from the
                        // outer try is kept.
                        result = new CultureInfo(specific, false);
                    }
                    catch
                    {
                        // Ignore errors here. 
                    }
                }
            }
            catch
            {
                // Ignore errors here. 
            }

            return result;
        }

        /// <summary>
        /// Returns an empty string for null and NaN but returns null for DateTime.MinValue. An
        /// empty format selects the default format of the settings profile.
        /// </summary>
        public string GetValue(object value, string format = "")
        {
            if (value == null)
            {
                return string.Empty;
            }
            else if (value.GetType() == typeof(double))
            {
                if (value is double && double.IsNaN((double)value))
                {
                    return string.Empty;
                }
                // A null format throws NullReferenceException here. Only the empty string selects
                // the default format.
                if (format.Equals(string.Empty))
                {
                    return string.Format(_NumberFormatInfo, SettingsForDouble.FormatString, value);
                }
                return string.Format(_NumberFormatInfo, format, value);
            }
            else if (value.GetType() == typeof(int))
            {
                if (format.Equals(string.Empty))
                {
                    return string.Format(_NumberFormatInfo, SettingsForInteger.FormatString, value);
                }
                return string.Format(_NumberFormatInfo, format, value);
            }
            else if (value.GetType() == typeof(DateTime))
            {
                DateTime dateTime = (DateTime)value;
                if (dateTime == DateTime.MinValue)
                {
                    return null;
                }
                if (format.Equals(string.Empty))
                {
                    // This default uses only digits and '-', so the output does not depend on
                    // culture.
                    return string.Format(_DateTimeFormatInfo, "{0:yyyy-MM-dd}", value);
                }
                return string.Format(_DateTimeFormatInfo, format, value);
            }
            else
            {
                return value.ToString();
            }
        }

        public string GetValue(object value, NumberSettings setting)
        {
            if (setting == null)
            {
                return GetValue(value, string.Empty);
            }
            else
            {
                return GetValue(value, setting.FormatString);
            }
        }

        /// <summary>
        /// Returns a string representation of the provided double value rounded 
        /// to the nearest 'roundTo' value using the given number of decimal digits  
        /// </summary>
        public string GetValue(double value, int roundTo, int numDigits = 0)
        {
            if (double.IsNaN(value))
            {
                return string.Empty;
            }

            // round , first
            value = RoundTo(value, roundTo);

            // then temporarily change to new formatting
            int save = _SettingsForDouble.DecimalDigits;
            _SettingsForDouble.DecimalDigits = numDigits;
            string str = string.Format(_NumberFormatInfo, SettingsForDouble.FormatString, value);

            // restore old formatting
            _SettingsForDouble.DecimalDigits = save;

            // return rounded formatted value
            return str;
        }

        /// <summary>
        /// Convert a number to nearest covering multiple of 'roundTo' and return it as double.
        /// Mid-values are rounded away from zero.
        /// </summary>
        static public double RoundTo(double value, int roundTo)
        {
            if (roundTo == 0)
            {
                return value;
            }

            // double.NaN.Equals(NaN) returns true, unlike ==, so this test does detect NaN.
            if (!double.NaN.Equals(value))
            {
                if (roundTo > 1)
                {
                    return Math.Round(value / roundTo, Format.mode) * roundTo;
                }
                else
                {
                    return Math.Round(value, Format.mode);
                }
            }
            else
            {
                return (double.NaN);
            }
        }

        /// <summary>
        /// Tries to convert string according to data type
        /// </summary>
        /// <param name="s">Value as text</param>
        /// <param name="tp">Datatype of result</param>
        /// <param name="value">Converted value is returned in here</param>
        /// <history>	15.05.2009	Added
        /// Versucht, den uebergebenen Text einzulesen
        /// </history>
        public bool TryParse(string s, DataType tp, out object value)
        {
            bool retVal = false;
            //undefined
            value = null;

            switch (tp)
            {
                case DataType.Float:
                    double dblVal = double.NaN;
                    retVal = TryParse(s, ref dblVal);
                    if (retVal)
                    {
                        value = dblVal;
                    }
                    break;

                case DataType.Text:
                    retVal = true; //always succeeds
                    value = s;
                    break;

                case DataType.Bool:
                    bool blnVal;
                    retVal = TryParse(s, out blnVal);
                    if (retVal)
                    {
                        value = blnVal;
                    }
                    break;

                case DataType.DateTime:
                    DateTime datVal;
                    retVal = TryParse(s, out datVal);
                    if (retVal)
                    {
                        value = datVal;
                    }
                    break;

                case DataType.Integer:
                    int intVal = 0;
                    retVal = TryParse(s, ref intVal);
                    if (retVal)
                    {
                        value = intVal;
                    }
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Converts string s to a double (with default ProFil) using local formatting form user profil.
        /// </summary>
        /// <param name="s">Value to convert.</param>
        /// <param name="defVal">Value in case of an error.</param>
        /// <returns>double with this value or defVal if not succesful.</returns>
        /// <history>	30.09.2009	Modified
        /// Converts string s to a double with local format from user details.
        /// </history>
        public double Parse(string s, double defVal)
        {
            double result = double.NaN;
            if (TryParse(s, ref result))
            {
                return result;
            }
            else
            {
                return defVal;
            }
        }

        /// <summary>
        /// Converts string s to a double using local formatting form user.
        /// </summary>
        /// <param name="s">Value to convert.</param>
        /// <param name="setting">NumberSettings to use</param>
        /// <returns>double with this value or defVal if not succesful.</returns>
        /// <history>	30.09.2009	Modified
        /// Converts string s to a double with local format from user details.
        /// </history>
        public double ParseDouble(string s, NumberSettings setting, double defVal)
        {
            double result = double.NaN;
            if (TryParse(s, ref result, setting))
            {
                return result;
            }
            else
            {
                return defVal;
            }
        }

        /// <summary>
        /// Converts string s to a double using local formatting form user.
        /// </summary>
        /// <param name="s">Value to convert.</param>
        /// <param name="result">Converted value (or defined ReturnValue)</param>
        /// <param name="setting">NumberSetting (Formatting rules)</param>
        /// <returns>true if succesful.</returns>
        /// <history>	30.09.2009	Modified
        /// Converts string s to a double with local format from user details.
        /// </history>
        public bool TryParse(string s, ref double result, NumberSettings setting)
        {
            // Use default settings if not defined
            if (setting == null)
            {
                setting = SettingsForDouble;
            }

            // set default value to return if error happens
            double defVal = double.NaN;
            switch (setting.ReturnValue)
            {
                case NumberSettings.ReturnValues.NaN:
                    defVal = double.NaN;
                    break;
                case NumberSettings.ReturnValues.Null:
                    defVal = 0;
                    break;
                case NumberSettings.ReturnValues.Null_Komma_Null:
                    defVal = 0;
                    break;
                case NumberSettings.ReturnValues.Old_Value:
                    // Old_Value keeps the value the caller passed in through ref.
                    defVal = result;
                    break;
                case NumberSettings.ReturnValues.User_Defined:
                    defVal = setting.UserDefinedReturnValue;
                    break;

            }

            if (string.IsNullOrEmpty(s))
            {
                result = double.NaN;
                return (true);
            }

            //Parse (Try to transform 12,34 to 12.34)
            bool qresult;
            try
            {
                // An exception from this call is retried with the default double style, which
                // ignores the caller's setting flags.
                qresult = double.TryParse(s, setting.Style, _NumberFormatInfo, out result);
            }
            catch (ArgumentException)
            {
                /*
                 * Microsoft Posting: There are some formats that are disallowed on 
                 * certain styles in .NET given that they create a legit value but 
                 * many confusing cases when used in a generic context. For 
                 * example when thousands are not allowed .NET does not allow (for any culture) 
                 * thousands separators at all because then it would not know how to differentiate 
                 * between Decimal/Currency separator and a Thousands separator.
                 * Our saving grace is that an ArguementException is thrown when we get an 
                 * exception. In this case, we're currently using the style Nothing which 
                 * gives us the Integer|Decimal|ExponentialFormat|LeadingSign format so we 
                 * can just use that style and then all strings are parsed.
                 */
                qresult = double.TryParse(s, new NumberSettings().Style, _NumberFormatInfo, out result);
            }

            if (qresult == false)
            {
                result = defVal;
            }
            else
            {
                //Min Max Überprüfung
                if ((result < setting.MinValue || result > setting.MaxValue))
                {
                    result = defVal;
                    qresult = false;
                }

                //Round
                if (setting.DecimalDigits >= 0)
                {
                    // With DecimalDigits 2, 1.005 can round to 1.00 instead of 1.01, because 1.005
                    // is not exactly representable as a double.
                    result = Math.Round(result, setting.DecimalDigits, Format.mode);
                }
            }
            return qresult;
        }

        /// <summary>
        /// Versucht, die uebergebene Zeichenkette einzulesen (DefaultProfil).
        /// </summary>
        /// <history>	15.05.2009	Modified
        /// Liest einen double-Wert ein
        /// </history>
        public bool TryParse(string s, ref double result)
        {
            return this.TryParse(s, ref result, this.SettingsForDouble);
        }

        /// <summary>
        /// TryParse a string into integer.
        /// </summary>
        /// <param name="s">String to convert.</param>
        /// <param name="result">resut</param>
        /// <param name="setting">NumberSettings for converting</param>
        /// <returns>converted value or returnvalue in case of error</returns>
        /// <history>	30.09.2009	Modified
        /// TryParse a string into integer.
        /// </history>
        public bool TryParse(string s, ref int result, NumberSettings setting)
        {
            // Use default settings if not defined
            if (setting == null)
            {
                setting = SettingsForInteger;
            }

            // set default value to return if error happens
            int defVal = 0;
            switch (setting.ReturnValue)
            {
                case NumberSettings.ReturnValues.NaN:
                case NumberSettings.ReturnValues.Null:
                case NumberSettings.ReturnValues.Null_Komma_Null:
                    defVal = 0;
                    break;
                case NumberSettings.ReturnValues.Old_Value:
                    defVal = result;
                    break;
                case NumberSettings.ReturnValues.User_Defined:
                    // The cast truncates toward zero. A value outside the int range gives an
                    // undefined int result.
                    defVal = (int)(setting.UserDefinedReturnValue);
                    break;
            }

            if (string.IsNullOrEmpty(s))
            {
                result = defVal;
                return false;
            }

            //Parse (Try to transform 12,34 to 12.34)
            bool qresult;
            try
            {
                qresult = Int32.TryParse(s, setting.Style, _NumberFormatInfo, out result);
            }
            // Microsoft Posting: There are some formats that are disallowed on 
            // certain styles in .NET given that they create a legit value but 
            // many confusing cases when used in a generic context. For 
            // example when thousands are not allowed .NET does not allow (for any culture) 
            // thousands separators at all because then it would not know how to differentiate 
            // between Decimal/Currency separator and a Thousands separator.
            // Our saving grace is that an ArguementException is thrown when we get 
            // an exception. 
            // In this case, we're currently using the style Nothing which gives us 
            // the Integer|Decimal|ExponentialFormat|LeadingSign format so we can just use that style 
            // and then all strings are parsed.
            catch (ArgumentException)
            {
                qresult = Int32.TryParse(s, new NumberSettings(typeof(int)).Style, _NumberFormatInfo, out result);
            }

            if (qresult == false)
            {
                result = defVal;
            }
            else if ((result < setting.MinValue || result > setting.MaxValue))
            {
                //Min Max Überprüfung
                result = defVal;
                qresult = false;
            }
            return qresult;
        }

        /// <summary>
        /// TryParse int string
        /// </summary>
        /// <history>	15.05.2009	Added
        /// Versucht, die uebergebene Zeichenkette einzulesen (DefaultProfil).
        /// </history>
        public bool TryParse(string s, ref int result)
        {
            return this.TryParse(s, ref result, this.SettingsForInteger);
        }

        /// <summary>
        /// Converts a parameter string s to an integer value.
        /// </summary>
        /// <param name="s">String to convert.</param>
        /// <param name="defVal">Value in case of error.</param>
        /// <returns>Converted value or defVal in case of conversion error.</returns>
        /// <history>	15.05.2009	Modified
        /// ConvertIt
        /// Konvertiert eine Zeichenkette in einen Integer-Wert
        /// </history>
        public int ParseInt(string s, int defVal)
        {
            int result = 0;
            if (TryParse(s, ref result))
            {
                return result;
            }
            else
            {
                return defVal;
            }
        }

        /// <summary>
        /// Liest DateTime. Benutzt die Kultur des Benutzers statt InvariantCulture.
        /// </summary>
        /// <history>	15.05.2009	Modified
        /// Versucht, die uebergebene Zeichenkette einzulesen
        /// </history>
        public bool TryParse(string s, out DateTime result)
        {
            // Reads with the user's date format. A null _DateTimeFormatInfo falls back to the
            // current culture.
            return DateTime.TryParse(s, _DateTimeFormatInfo, DateTimeStyles.None, out result);
        }

        //Convert bool

        /// <summary>
        /// Converts a parameter string s to an Boolean value.
        /// </summary>
        /// <param name="s">String to convert.</param>
        /// <param name="defVal">Value in case of error.</param>
        /// <returns>Converted value or defVal in case of conversion error.</returns>
        /// <history>	15.05.2009	Modified
        /// ConvertIt
        /// Konvertiert eine Zeichenkette in einen Boolischen-Wert
        /// </history>
        public static bool Parse(string s, bool defVal)
        {
            bool result;
            if (TryParse(s, out result))
            {
                return result;
            }
            else
            {
                return defVal;
            }
        }

        /// <summary>
        /// Versucht, die uebergebene Zeichenkette einzulesen
        /// </summary>
        /// <history>	15.05.2009	Modified
        /// Konvertiert eine Zeichenkette in einen Boolischen-Wert
        /// </history>
        public static bool TryParse(string s, out bool result)
        {
            result = false;
            // null, "", 0, false, off, no unified to false.  
            // 1, -1, true, on, yes unified to true
            // any other value fails
            if (string.IsNullOrEmpty(s) || s == "0" || string.Compare(s, "false", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(s, "off", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(s, "no", StringComparison.OrdinalIgnoreCase) == 0)
            {
                //False
                result = false;
                return true;
            }
            else if (s == "1" || s == "-1" || string.Compare(s, "true", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(s, "on", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(s, "yes", StringComparison.OrdinalIgnoreCase) == 0)
            {
                //True
                result = true;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the given string, or null if it is null or empty.
        /// </summary>
        /// <param name="s">String to convert.</param>
        /// <returns>always true</returns>
        /// <history>	15.05.2009	Modified
        /// Konvertiert ein Objekt in einen String
        /// </history>
        public bool TryParse(string s, out string result)
        {
            if (string.IsNullOrEmpty(s))
            {
                result = null;
            }
            else
            {
                result = s;
            }
            return (true);
        }

        /// <summary>
        /// Konvertiert einen parameter String s zu einem Dezimalwert.
        /// </summary>
        /// <param name="s">zu konvertiert String.</param>
        /// <returns>true bei Erfolg</returns>
        public bool TryParse(string s, out decimal result)
        {
            // NumberStyles.Float does not allow thousands separators, so "1,234.5" fails under
            // en-US.
            return decimal.TryParse(s, NumberStyles.Float, _NumberFormatInfo, out result);
        }

        /// <summary>
        /// Remove all "<br/>"(line breaks) of a string
        /// </summary>
        /// <param name="src">String to filter</param>
        static public string RemoveLineBreaks(string src)
        {
            if (src != null)
            {
                // The check and the replacement match only the exact "<br/>" form, ignoring case.
                // "<br>" and "<br />" are left unchanged.
                if (src.IndexOf("<BR/>", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    return Regex.Replace(src, "<BR/>", " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                }
            }

            return src;
        }

        /// <summary>
        /// Konvertiert einen 3-Wertigen Bool-Wert in einen 2-Wertigen
        /// </summary>
        /// <param name="src">Der 3-Wertige Bool-Wert</param>
        /// <param name="defVal">Ein Rückgabewert</param>
        static public bool ToBool(Bool3 src, bool defVal)
        {
            switch (src)
            {
                case Bool3.True:
                    return true;
                case Bool3.False:
                    return false;
                default:
                    // Every state other than True and False maps to defVal.
                    return defVal;
            }
        }

        static public Bool3 ToBool3(bool src)
        {
            return src ? Bool3.True : Bool3.False;
        }

        #region Enumerationen

        /// <summary>
        /// Datentyp im Filter
        /// </summary>
        public enum DataType
        {
            Text = 0,
            DateTime = 1,
            Bool = 2,
            Integer = 4,
            Float = 5,
            // Names the modules use for floating point values.
            Double = Float,
            DoubleFormated = Float,
            DecimalFormated = Float
        }

        public enum FormatOptions
        {
            None = 0,
            RemoveLineBreaks = 1
        }

        #endregion
        #endregion

        /// <summary>
        /// Returns null for 0 and negative sizes. For example, 1536 gives "1.5" KB, 51200 gives
        /// "50" KB, and 1572864 gives "1.5" MB, followed by the translated unit.
        /// </summary>
        public string GetSizeStr(long size)
        {
            Translation txt = _Session.KernelTranslation;
            string sres = null;

            if (size > 0)
            {
              if (size < 1024)
              {
                  sres = size.ToString() + " " + txt.Text("unitSizeB");
              }
              else if (size < 10240)
              {
                // Under 10 KB one decimal digit is shown. From 10 KB up to 1 MB whole kilobytes
                // are shown.
                sres = GetValue(Convert.ToDouble(size) / 1024, 0, 1) + " " + txt.Text("unitSizeKB");
              }
              else if (size < 1048576)
              {
                sres = GetValue(Convert.ToDouble(size) / 1024, 0, 0) + " " + txt.Text("unitSizeKB");
              }
              else
              {
                sres = GetValue(Convert.ToDouble(size) / 1048576, 0, 1) + " " + txt.Text("unitSizeMB");
              }
            }
            return sres;
        }
    }
}
