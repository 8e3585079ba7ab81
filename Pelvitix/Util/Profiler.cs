/*
 * Accumulates wall-clock time and call counts for ten fixed slots, then formats them as a text
 * report. Callers bracket code with PStart and PStop using the same id. When calls to a slot nest,
 * only the outermost interval is timed: timing starts when the open count rises to one and is
 * added when it returns to zero. GetResult sizes its columns from the largest time and call count
 * across all slots.
 */
using System;

namespace Pelvitix.Util {
	public class Profiler {
		public enum PROF_IDS {
			PROF_ID_0 = 0,
			PROF_ID_1 = 1,
			PROF_ID_2 = 2,
			PROF_ID_3 = 3,
			PROF_ID_4 = 4,
			PROF_ID_5 = 5,
			PROF_ID_6 = 6,
			PROF_ID_7 = 7,
			PROF_ID_8 = 8,
			PROF_ID_9 = 9,
			/// <summary>
			/// An alias of slot 1, so both names share one set of counters.
			/// </summary>
			GETDATA = PROF_ID_1,
			/// <summary>
			/// Sizes the array and bounds the loops; it is not itself a slot.
			/// </summary>
			PROF_ID_COUNT = 10
		};
		/// <summary>
		/// Time and StartTime are in DateTime ticks of 100 ns; OpenCalls is the current nesting
		/// depth.
		/// </summary>
		struct ProfItem {
			public string Description;
			public Int64 Time;
			public Int32 NumCalls;
			public Int64 StartTime;
			public Int32 OpenCalls;
		}
		ProfItem[] _ProfItems;
		public string Description = "";


		public Profiler() {
			Clear();
		}
		public Profiler(string description) {
			Clear(); Description = description;
		}

		public void Clear() {
			// A fresh zeroed array leaves Description null, so unused slots print no bracketed
			// text.
			_ProfItems = new ProfItem[(int)PROF_IDS.PROF_ID_COUNT];
		}
		public string GetResult() {
			string res;
			string strRes = Description;

			Int64 MaxTime = 0;
			int MaxNumCalls = 0;
			for (PROF_IDS id = PROF_IDS.PROF_ID_0; id < PROF_IDS.PROF_ID_COUNT; id++) {
				if (MaxTime < _ProfItems[(int)id].Time) {
					MaxTime = _ProfItems[(int)id].Time;
				}
				if (MaxNumCalls < _ProfItems[(int)id].NumCalls) {
					MaxNumCalls = _ProfItems[(int)id].NumCalls;
				}
			}
			if (MaxNumCalls == 0) {
				// Clamped so Math.Log10 never gets zero, which would yield negative infinity.
				MaxNumCalls = 1;
			}
			int MaxTimeWidthForMs;
			// 10000 ticks are 1 ms. A maximum of 10^9 ticks (100 s) gives width 6, which switches
			// to the minutes format; below 100 s the width stays at most 5.
			if (MaxTime > 10000.0) {
				MaxTimeWidthForMs = (int)Math.Log10(MaxTime / 10000.0) + 1;
			} else {
				MaxTimeWidthForMs = 5;
			}
			// This is the digit count minus one, for example 250 calls gives 2, widened by one
			// below.
			int MaxNumCallWidth = (int)Math.Log10(MaxNumCalls);

			string sID = "Pos. {0}:";
			string sTimeMs = " Time = {0," + MaxTimeWidthForMs + ":d} ms,";
			string sTimeMin = " Time = {0," + (MaxTimeWidthForMs - 4) + ":d} min {1,2:d} s,";
			string sNumCalls = " Calls = {0," + (MaxNumCallWidth + 1) + ":d}";

			for (PROF_IDS id = PROF_IDS.PROF_ID_0; id < PROF_IDS.PROF_ID_COUNT; id++) {
				res = string.Format(sID, (int)id);
				if (MaxTimeWidthForMs <= 5) {
					res += string.Format(sTimeMs, (int)(_ProfItems[(int)id].Time / 10000.0));
				} else {
					// Dividing by 10^7 converts ticks to seconds, which are then split into whole
					// minutes and the remaining seconds.
					res += string.Format(sTimeMin, (int)(_ProfItems[(int)id].Time / (10000.0 * 1000.0) / 60.0), (int)((_ProfItems[(int)id].Time / (10000.0 * 1000.0)) % 60.0));
				}
				res += string.Format(sNumCalls, _ProfItems[(int)id].NumCalls);
				// Flags slots that have over 1 ms recorded and still have a start without its
				// matching stop.
				if (_ProfItems[(int)id].Time > 10000.0 && _ProfItems[(int)id].OpenCalls > 0) {
					res += " !!! Error: OpenCalls=" + _ProfItems[(int)id].OpenCalls + " !!!";
				}
				if (_ProfItems[(int)id].Description != null) {
					res += " [" + _ProfItems[(int)id].Description + "]";
				}
				// Lines are separated only once text exists, so an empty Description means no
				// leading blank line.
				if (strRes.Length > 0) {
					strRes += Environment.NewLine;
				}
				strRes += res;
			}
			return strRes;
		}

		private Int64 GetTickCount() {
			Int64 tick = DateTime.Now.Ticks;
			return tick;
		}
		public void PStart(PROF_IDS id, string description) {
			_ProfItems[(int)id].NumCalls++;
			// Only the first call's description is kept.
			if (_ProfItems[(int)id].NumCalls == 1) _ProfItems[(int)id].Description = description;
			_ProfItems[(int)id].OpenCalls++;
			if (_ProfItems[(int)id].OpenCalls == 1) _ProfItems[(int)id].StartTime = GetTickCount();
		}
		public void PStop(PROF_IDS id) {
			Int64 l64CurrTick = GetTickCount();
			_ProfItems[(int)id].OpenCalls--;
			// The interval is added only when the outermost call closes.
			if (_ProfItems[(int)id].OpenCalls == 0)
				_ProfItems[(int)id].Time += (l64CurrTick - _ProfItems[(int)id].StartTime);
		}
	}
}
