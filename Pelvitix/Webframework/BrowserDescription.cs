/*
 * Parses an HTTP User-Agent string once, in the constructor, into an operating system, a browser
 * name and a major version, and exposes them through read-only properties. The OS comes from a
 * fixed order of case-sensitive substring checks. The browser comes from scanning a token list in
 * order, where the first token whose version parses to a non-zero number wins. Trident tokens also
 * fill RealMajorVersion with the Internet Explorer version that the engine number maps to, and
 * SupportsRWD combines it with MajorVersion. IsTouchy and SupportsRWD are computed from the stored
 * fields on each read.
 */
using System;
using System.Web;

namespace Pelvitix.Webframework
{
    public class BrowserDescription
    {
        /// <summary>
        /// These are the tokens searched for in the User-Agent, in the order the constructor tries
        /// them. BRW_CHROME_ON_IOS, BRW_SAFARI_MOBILE and BRW_MSIE_TRIDENT are reported under
        /// BRW_CHROME, BRW_SAFARI and BRW_MSIE.
        /// </summary>
        public const string BRW_OPERA = "Opera";
        public const string BRW_MSIE = "MSIE";
        public const string BRW_MSIE_TRIDENT = "Trident";
        public const string BRW_CHROME = "Chrome";
        public const string BRW_CHROME_ON_IOS = "CriOS";
        public const string BRW_SAFARI = "Safari";
        public const string BRW_SAFARI_MOBILE = "KHTML";
        public const string BRW_FIREFOX = "Firefox";

        /// <summary>
        /// Unkonown is the first member, so it is the default value of _OS. It stays in place when
        /// the User-Agent is null or matches none of the OS checks.
        /// </summary>
        public enum OSNames
        {
            Unkonown,
            Win,
            IOS,
            MAC,
            UNIX,
            Android,
            Linux
        }
        private string _Src;
        private OSNames _OS;
        private string _BrwName;
        /// <summary>
        /// _MajorVersion is the version of the winning token, and it stays 0 when none parsed.
        /// _RealMajorVersion is only set from a known Trident version and stays 0 otherwise.
        /// </summary>
        private int _MajorVersion;
        private int _RealMajorVersion;

        #region ===== properties =====================================================================
        public string Src
        {
            get { return _Src; }
        }

        public OSNames OS
        {
            get { return _OS; }
        }

        public string BrwName
        {
            get { return _BrwName; }
        }

        public int MajorVersion
        {
            get { return _MajorVersion; }
        }

        public int RealMajorVersion
        {
            get { return _RealMajorVersion; }
        }

        public bool IsTouchy
        {
            get
            {
                // True only for the two mobile systems the OS checks recognise; Unkonown counts as
                // not touch.
                return _OS==OSNames.Android || _OS==OSNames.IOS;
            }
        }
        
        public bool SupportsRWD
        {
            get
            {
                // Only old MSIE is excluded. MSIE 8.0 with Trident/4.0 gives 8 and 8, so false.
                // MSIE 7.0 with Trident/7.0 gives 7 and 11, so true. MSIE 6.0 with no Trident
                // gives a real version of 0, so false.
                bool supported = true;
                    // where RWD is not supported
                if (_BrwName == BRW_MSIE &&
                    _MajorVersion <= 8 && 
                    _RealMajorVersion < 9)
                    supported = false;
                return supported;
            }
        }

        #endregion

        #region ===== constructor and inspection =====================================================
        public BrowserDescription(string ua)
        {
            _Src = ua;
            _MajorVersion = 0;
            _BrwName = null;

            // A null User-Agent leaves OS Unkonown, BrwName null and both versions 0.
            if (ua != null)
            {
                // Order matters. Any "Win" wins first. iOS strings contain "like Mac OS X", so
                // they are separated inside the Mac branch. X11 is tested before Linux, so a
                // string carrying X11 becomes UNIX, and Android strings reach the Linux branch.
                if (ua.IndexOf("Win") > -1)
                    _OS = OSNames.Win;
                else if (ua.IndexOf("Mac") != -1)
                {
                    if (ua.IndexOf("iPhone") > -1 ||
                        ua.IndexOf("iPod") > -1 ||
                        ua.IndexOf("iPad") > -1)
                        _OS = OSNames.IOS;
                    else
                        _OS = OSNames.MAC;
                }
                else if (ua.IndexOf("X11") != -1)
                    _OS = OSNames.UNIX;
                else if (ua.IndexOf("Linux") != -1)
                {
                    if (ua.IndexOf("Android") > -1)
                        _OS = OSNames.Android;
                    else
                        _OS = OSNames.Linux;
                }


                // Since the first parsed token wins, earlier entries take precedence. MSIE is
                // tried before Trident, and Chrome before Safari, because a Chrome string also
                // carries Safari.
                string[] browser = { 
                    BRW_OPERA,
                    BRW_MSIE,
                    BRW_MSIE_TRIDENT,
                    BRW_CHROME,
                    BRW_CHROME_ON_IOS,
                    BRW_SAFARI,
                    BRW_SAFARI_MOBILE,
                    BRW_FIREFOX};
                string brw = null;
                string sVersion = null;
                for (int i = 0; i < browser.Length; i++)
                {
                    int ind;
                    string brwTemp = browser[i];
                    if ((ind = ua.IndexOf(brwTemp)) > -1)
                    {
                        int indVersion;
                        // Any "Version" anywhere in the string takes precedence over the token's
                        // own number, and the +1 skips the separator after the word. For example,
                        // the Android sample with Version/1.6 and Chrome/28.0 yields "1.6
                        // Chrome/...", which gives version 1 for Chrome.
                        if ((indVersion=ua.IndexOf("Version")) > -1)
                            indVersion = indVersion + "Version".Length + 1;
                        else
                            indVersion = ind + brwTemp.Length+1;
                        // A token at the very end of the string leaves nothing to read, so the
                        // empty string fails TryParse below and the token is skipped.
                        sVersion = indVersion < ua.Length ? ua.Substring(indVersion) : String.Empty;

                        // version cleanup, removes everything after first semicolon,
                        // whitespace or dot
                        if ((indVersion = sVersion.IndexOf(';')) > -1)
                            sVersion = sVersion.Substring(0,indVersion);
                        if ((indVersion = sVersion.IndexOf(' ')) > -1)
                            sVersion = sVersion.Substring(0, indVersion);
                        // A dot is only cut when it is not at position 0, so "8.0" becomes "8".
                        if ((indVersion = sVersion.IndexOf('.')) > 0)
                            sVersion = sVersion.Substring(0, indVersion);

                        int version;
                        // Only a parsed number makes the token count; for example, "MSIE 6.0;"
                        // becomes "6.0 " and then "6".
                        if (Int32.TryParse(sVersion.Trim(), out version))
                        {
                            switch(brwTemp)
                            {
                            case BRW_CHROME_ON_IOS:
                                brw = BRW_CHROME;
                                break;
                            case BRW_SAFARI_MOBILE:
                                brw = BRW_SAFARI;
                                break;
                            case BRW_MSIE_TRIDENT:
                                brw = BRW_MSIE;
                                // Trident engine versions 4 to 7 are mapped to IE 8 to 11. Any
                                // other Trident version becomes 0, so it neither sets
                                // RealMajorVersion nor wins below.
                                switch(version)
                                {
                                case 4: version = 8; break;
                                case 5: version = 9; break;
                                case 6: version = 10; break;
                                case 7: version = 11; break;
                                default: version = 0; 
                                    break;
                                }
                                // RealMajorVersion is set even when an earlier MSIE token already
                                // won. This is how "MSIE 7.0 ... Trident/7.0" ends as MSIE 7 with
                                // real version 11.
                                if (version > 0)
                                    _RealMajorVersion = version;
                                break;
                            default:
                                brw = browser[i];
                                break;
                            }
                                // first win
                            if (_MajorVersion == 0 && version != 0)
                            {
                                // Later matches never overwrite the first. For "Trident/7.0;
                                // rv:11.0) like Gecko", no MSIE token exists, so Trident wins as
                                // MSIE 11.
                                _MajorVersion = version;
                                _BrwName = brw;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// testLine holds pairs: a User-Agent followed by its expected text "BrwName,
        /// MajorVersion", plus " (RealMajorVersion)" when that is above 0, which is the form the
        /// loop builds. The lowercase Safari sample expects ", 0" because the token search is
        /// case-sensitive.
        /// </summary>
        public static void SelfTest()
        {
            string[] testLine =
            {
                "Mozilla/5.0 (X11; U; Linux i686; en-US; rv:1.9b5) Gecko/2008032600 SUSE/2.9.95-25.1 Firefox/3.0b5", "Firefox, 3",
                "mozilla/5.0 (windows; u; windows nt 5.1; de-de) applewebkit/525.27.1 (khtml, like gecko) version/3.2.1 safari/525.27.1", ", 0",
                "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 2.0.50727)", "MSIE, 6",
                "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 5.1; Trident/4.0; .NET CLR 2.0.50727; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729)", "MSIE, 8 (8)",
                "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1; WOW64; Trident/7.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; .NET4.0C; .NET4.0E; MS-RTC LM 8)", "MSIE, 7 (11)",
                "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1; Win64; x64; Trident/6.0)", "MSIE, 10 (10)",
                "Mozilla/5.0 (Windows NT 6.1; WOW64; Trident/7.0; rv:11.0) like Gecko", "MSIE, 11 (11)",
                "Mozilla/5.0 (Linux; Android 4.4.2; de-de; SAMSUNG SM-G900F Build/KOT49H) AppleWebKit/537.36 (KHTML, like Gecko) Version/1.6 Chrome/28.0.1500.94 Mobile Safari/537.36", "Chrome, 1",
                "Mozilla/5.0 (iPhone; CPU iPhone OS 6_0_1 like Mac OS X) AppleWebKit/536.26 (KHTML, like Gecko) Version/6.0 Mobile/10A523 Safari/8536.25", "Safari, 6",
                "Mozilla/5.0 (iPhone; CPU iPhone OS 6_0_1 like Mac OS X) AppleWebKit/536.26 (KHTML, like Gecko) CriOS/37.0.2062.60 Mobile/10A523 Safari/8536.25", "Chrome, 37",
                "Mozilla/5.0 (iPhone; CPU iPhone OS 7_1_2 like Mac OS X) AppleWebKit/537.51.2 (KHTML, like Gecko) Version/7.0 Mobile/11D257 Safari/9537.53", "Safari, 7",
                "Mozilla/5.0 (iPhone; CPU iPhone OS 7_1_2 like Mac OS X) AppleWebKit/537.51.1 (KHTML, like Gecko) CriOS/34.0.1847.18 Mobile/11D257 Safari/9537.53", "Chrome, 34",
                "Mozilla/5.0 (iPad; CPU OS 7_1_2 like Mac OS X) AppleWebKit/537.51.2 (KHTML, like Gecko) Version/7.0 Mobile/11D257 Safari/9537.53", "Safari, 7",
                "Mozilla/5.0 (iPad; CPU OS 7_1_2 like Mac OS X) AppleWebKit/537.51.2 (KHTML, like Gecko) CriOS/36.0.1985.57 Mobile/11D257 Safari/9537.53", "Chrome, 36",
            };

            // Steps by two so i always points at a User-Agent, with its expected text at i + 1.
            for (int i = 0; i < testLine.Length; i+=2)
            {
                string line = testLine[i];
                BrowserDescription bw = new BrowserDescription(line);
                string result = bw.BrwName + ", " + bw.MajorVersion;
                if (bw.RealMajorVersion > 0)
                    result += " (" + bw.RealMajorVersion + ")"; 
            }
        }
        #endregion
    }
}
