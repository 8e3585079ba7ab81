using System;
using Pelvitix.Util;

namespace Pelvitix.GARRITRO.Eec {
	/// <summary>
	/// To be sent to the Licence Manager and to be stored locally.
	/// </summary>
    [Serializable]
	public class LicenceRequest: BinFile {
        private const int MNPOS_MACHINE = 0;
        private const int MNPOS_APP = 1;
        public const string MN_DELIM = "|+|";

        public const string APP_NAME_EEC="EEC-Tool";//to be defined in the LM!
        public const string APP_NAME_RAC = "RAC-Tool";//to be defined in the LM!

        /// <summary>
        /// Encrypted = Machine Name + '|+|' + APP_NAME
        /// </summary>
		public string MN;
        public string RC;
        public string Lang;
		public DateTime RequestTime;
        public string Version;

        public string MachineName {
            get {
                string s = Cryptography.Decrypt(this.MN);
                if (s != null) {
                    string[] planes = s.Split(new string[] { MN_DELIM }, StringSplitOptions.None);
                    s = planes[MNPOS_MACHINE];
                }
                return s;
            }
        }

        public string ApplicationName {
            get {
                string s = Cryptography.Decrypt(this.MN);
                if (s != null) {
                    string[] planes = s.Split(new string[] { MN_DELIM }, StringSplitOptions.None);
                    if (planes.Length > MNPOS_APP) s = planes[MNPOS_APP]; else s = null;
                }
                if (s != null) {
                    return s;
                } else {
                    return APP_NAME_EEC;
                }
            }
        }


        public void ReadFromLocalMachine(string appName) {
			string MachineName = Environment.MachineName;
            if (appName != null) MachineName += MN_DELIM + appName;
            this.MN = Cryptography.Encrypt(MachineName);
			this.RequestTime = DateTime.Now;
        }
	}

    /// <summary>
    /// Represents EEC licence for one machine, as returned form the Licence Manager.
    /// This file is the EEC-Licence, later stored locally for checks at starts. 
    /// </summary>
    [Serializable]
    public class LicenceKey : LicenceRequest {
        public const string EEC_LIC_FILENAME = "eecKey.bin";
        public const string LIC_FILENAME = "licKey.bin";
        private const string REG_CLOCK_KEY = "Clk";//sub key in licence key, used to compare the request time with a time value stored in registry (against clock manipulation)
        private const char DELIM = '|';//as a delemiter for separation of ['clock'] and ['lastused'], crypted and stored in the registry
		
		/// <summary>
		/// Valid until, day-based.
		/// That means that the licence is valid until VU AND VU >= today.
		/// EEC-Tool user could query the validaty by calendar, because VU is a date.
		/// </summary>
        public DateTime VU;
		/// <summary>
		/// Validity hash code of VU, to prevent from tempering
		/// </summary>
        public int VUH;
        [NonSerialized]
        private string _RegSubKey;
        
        public enum ValidityStates {Valid, BecomingInvalid, Invalid, ValidExitedDemo, Ok = Valid, BecombingInvalid = BecomingInvalid};

        /// <summary>
        /// just for serializatzion
        /// </summary>
        public LicenceKey() {
            
        }

        public LicenceKey(LicenceRequest req) {
            this.MN = req.MN;
            this.RequestTime = req.RequestTime;
            this.RC = req.RC;
            this.Lang = req.Lang;
            this.Version = req.Version;
        }

        public DateTime ValidUntil {
            get {
                if (VU.GetHashCode() != VUH) return DateTime.MinValue; else return VU;
            }
        }

		public int ValidDays {
			get {
				DateTime now = DateTime.Now;
				DateTime today = new DateTime(now.Year, now.Month, now.Day);
				DateTime VU = this.ValidUntil;
                return (VU - today).Days + 1;
			}
		}

        /// <summary>
        /// Returns an enum value: Valid, BecominInvalid, Invalid
        /// The key is invalid when the VU check fails, when clock roll-back is detected, or when the application or machine name does not match.
        /// In all EEC applications, where a licence is present, the licence should be queried with this ValidityStates method.
        /// </summary>
        public ValidityStates CheckValidity(bool performClockCheck, string appName) {
            int v = this.ValidDays;
            if (performClockCheck)
                if (!CheckClock())
                    v = -1;
            if (this.ApplicationName != appName)
                v = -1;
            if (this.MachineName != Environment.MachineName)
                v = -1;

            if (v > 10)
				return ValidityStates.Valid;
			if (v > 0)
				return ValidityStates.BecomingInvalid;
			return ValidityStates.Invalid;
		}
        
        public void InitAfterLoad(string regSubKey) {
            this._RegSubKey = regSubKey;
        }

        private bool CheckClock() {
            bool error = true;
            try {
                if (_RegSubKey != null) {
                    DateTime lastTimeConst = DateTime.MinValue;
                    string clock = (string)ORegistry.GetValue(_RegSubKey, REG_CLOCK_KEY);
                    if (clock != null) {
                        error = false;
                        clock = Cryptography.Decrypt(clock);
                        string[] planes = clock.Split(DELIM); //'clock' + DELIM + 'lastUsed'

                        DateTime oldRequest = DateTime.Parse(planes[0]);
                        DateTime oldTimeConst = DateTime.Parse(planes[1]);
                        TimeSpan ts = oldRequest - this.RequestTime;
                        if (Math.Abs(ts.TotalSeconds) > 1) { //this licence differs from the one of the previous check
                            error = true;
                        } else {
                            ts = DateTime.Now - oldTimeConst; //raise error only if time has been rolled-back
                            if (ts.TotalDays > -1) {
                                error = true;
                            }
                        }
                    }
                    if (error) {
                        if (DateTime.Now > lastTimeConst) lastTimeConst = DateTime.Now;
                        string newClock = RequestTime.ToString("s") + DELIM + lastTimeConst.ToString("s");
                        ORegistry.SetValue(_RegSubKey, REG_CLOCK_KEY, Cryptography.Encrypt(newClock));
                    }
                }
            }catch(Exception){
                error = false;
            }
            return error;
        }

        public void SetDuration(int days) {
            DateTime dt = DateTime.Now.AddDays(Convert.ToDouble(days - 1));
            VU = new DateTime(dt.Year, dt.Month, dt.Day);
            this.VUH = this.VU.GetHashCode();
        }
	}

}
