/*
 * Computes a hardware bill of materials and a cost breakdown for the current project variant, and
 * exposes the totals as properties. Run clears earlier results and then works through each room.
 * For each room it picks a distribution unit, adds hardware per room function (I/O modules,
 * connectors, KNX, control units, actuators), packs the remaining channel requests into
 * controllers, adds sensors and balances controllers against distributions. It then fills per-room
 * and building-wide CostPart buckets with wiring and license costs and sums component prices into
 * them. The cost properties add up these buckets, and MainResult, PerRoom, PerSeg and PerM2 read
 * the total that Run stores at its end, so they only hold meaningful values after Run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Pelvitix.GARRITRO.Rac.DB;
using Pelvitix.Util;

namespace Pelvitix.Webframework.Modules {
	/// <summary>
	/// Controller for the config page.
	/// </summary>
	public class ConfigController {
		/// <summary>
		/// One bucket of costs. The controller keeps one per room index in _RtCostParts and one
		/// building-wide bucket in _BldgCostParts, and each public cost property sums one field
		/// over all of them.
		/// </summary>
		public class CostPart {
			internal double RoomAutomation;
			internal double WiringDevices;
			internal double WiringNetwork;
			internal double LicenseOp;
			internal double LicenseSunPosTrck;
			/// <summary>
			/// Uses the same formula as the one Run applies for _MainResult, but only for this
			/// bucket, so the service cost is derived from this bucket's RoomAutomation alone.
			/// </summary>
			internal double CalcTotal(RacProject prj) {
				return RoomAutomation+RacCalculator.FuCost.CalcServiceCost(prj, RoomAutomation)+WiringDevices+WiringNetwork+LicenseOp+LicenseSunPosTrck;
			}

			/// <summary>
			/// Run calls this on the building bucket only; room buckets are dropped with the list
			/// and recreated through GetCostPart.
			/// </summary>
			public void Clear() {
				RoomAutomation = 0;
				WiringDevices = 0;
				WiringNetwork = 0;
				LicenseOp = 0;
				LicenseSunPosTrck = 0;
			}
		}
		
		/// <summary>
		/// All required channels for a signal type
		/// </summary>
		private class ChannelRequest {
			/// <summary>
			/// Open channel requests for one signal type, one counter per function key, in the
			/// order the keys were first added.
			/// </summary>
			private List<ChannelRequestCounter> _Functions = new List<ChannelRequestCounter>();

			internal List<ChannelRequestCounter> Functions {
				get { return this._Functions; }
			}

			/// <summary>
			/// Requests with the same key merge into one counter. The double amount passes through
			/// RapHardware.RoundUp before it is added to the int Count.
			/// </summary>
			public void Add(string functionKey, double count) {
				ChannelRequestCounter cntr = _Functions.Find(delegate (ChannelRequestCounter r) { return r.FunctionKey==functionKey; });
				if (cntr==null) {
					cntr = new ChannelRequestCounter();
					cntr.FunctionKey = functionKey;
					_Functions.Add(cntr);
				}
				cntr.Count += RapHardware.RoundUp(count);
			}

			/// <summary>
			/// Total of the channels still open. CollectController keeps assigning controllers
			/// while this is above zero, and AssignChannel lowers it.
			/// </summary>
			public int Count {
				get {
					int res = 0;
					foreach (ChannelRequestCounter cntr in _Functions) {
						res += cntr.Count;
					}
					return res;
				}
			}

			/// <summary>
			/// Returns the first counter, in constraint order, whose key equals a constraint's
			/// RoomFctId and which still has open channels. It returns null for a null list or when
			/// nothing matches, and the caller then adds no controller of that type.
			/// </summary>
			public ChannelRequestCounter FindMatchingFunction(List<DbConstraint> constrL) {
				if (constrL!=null) {
					foreach (DbConstraint r in constrL) {
						ChannelRequestCounter cntr = _Functions.Find(delegate (ChannelRequestCounter cr) { return cr.FunctionKey==r.RoomFctId; });
						if (cntr!=null && cntr.Count>0) {
							return cntr;
						}
					}
				}
				return null;
			}

			/// <summary>
			/// Joins the counters as Count*FunctionKey; counters (3, "A") and (2, "B") give "3*A,
			/// 2*B".
			/// </summary>
			public override string ToString() {
				StringBuilder str = new StringBuilder();
				foreach (ChannelRequestCounter r in _Functions) {
					if (str.Length>0) {
						str.Append(", ");
					}
					str.Append(r.ToString());
				}
				return str.ToString();
			}
		}

		/// <summary>
		/// Counts the required channels of a function
		/// </summary>
		private class ChannelRequestCounter {
			/// <summary>
			/// Open channel count for one function key within a ChannelRequest.
			/// </summary>
			internal string FunctionKey;
			internal int Count;

			internal int AssignChannel(int[] freeChannels, DbHardware.SignalTypes stp, int cnt) {
				// Takes min(Count, cnt) and removes it from both this counter and the shared
				// free-channel slot of stp. For example, Count 10 and cnt 8 give 8, which leaves
				// Count at 2 and lowers freeChannels[stp] by 8.
				int res = Count<cnt ? Count : cnt;
				Count -= res;
				freeChannels[(int)stp] -= res;
				return res;
			}

			public override string ToString() {
				return Count.ToString()+"*"+FunctionKey;
			}
		}
		
		/// <summary>
		/// Pairs a function table name with one of its records, so that the values of all tables
		/// can be sorted together by required channels.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("{RfctId} {RfctVal.Id}")]
		private class RoomFunction {
			internal string RfctId;
			internal DbStdNorm RfctVal;
		}

		/// <summary>
		/// Supplies the application module (cast to RacModule for project and database), the
		/// session ID used for tracing, and the translations.
		/// </summary>
		private Session _Session;
		
		/// <summary>
		/// General services for the given room or building part (costs units).
		/// </summary>
		public double RoomAutomation {
			// Hardware price sums of all room buckets plus the building bucket, as set at the end
			// of Run.
			get {
				double cost = 0;
				foreach (CostPart cp in _RtCostParts) {
					cost += cp.RoomAutomation;
				}
				return cost+_BldgCostParts.RoomAutomation;
			}
		}
		
		/// <summary>
		/// Services for the given room or building part (costs units).
		/// </summary>
		public double Services {
			// Derived from the combined RoomAutomation total, not summed from per-bucket service
			// costs.
			get {
				return RacCalculator.FuCost.CalcServiceCost(CurrentProject, this.RoomAutomation);
			}
		}
		
		/// <summary>
		/// Wiring devices for the overall building (costs units).
		/// </summary>
		public double WiringDevices {
			// Wiring device costs are only written to room buckets by CalcInstallation; the
			// building bucket is included in the sum all the same.
			get {
				double cost = 0;
				foreach (CostPart cp in _RtCostParts) {
					cost += cp.WiringDevices;
				}
				return cost+_BldgCostParts.WiringDevices;
			}
		}

		/// <summary>
		/// Wiring network for the overall building (costs units).
		/// </summary>
		public double WiringNetwork {
			// Network wiring cost: the building riser in the building bucket plus the per-room
			// distribution cabling.
			get {
				double cost = 0;
				foreach (CostPart cp in _RtCostParts) {
					cost += cp.WiringNetwork;
				}
				return cost+_BldgCostParts.WiringNetwork;
			}
		}
		
		public double LicenseOp {
			// Operator licenses are added only to the building bucket by CalcLicense.
			get {
				double cost = 0;
				foreach (CostPart cp in _RtCostParts) {
					cost += cp.LicenseOp;
				}
				return cost+_BldgCostParts.LicenseOp;
			}
		}
		
		public double LicenseSunPosTrck {
			// Holds the clamped building-wide sun tracking license set by CalcLicense.
			get {
				double cost = 0;
				foreach (CostPart cp in _RtCostParts) {
					cost += cp.LicenseSunPosTrck;
				}
				return cost+_BldgCostParts.LicenseSunPosTrck;
			}
		}
		
		private RacProject CurrentProject {
			get {
				// The cast throws InvalidCastException if the session's module is not a RacModule.
				return ((RacModule)_Session.AppMod).CurrentProject;
			}
		}
		
		private Database Database {
			get {
				return ((RacModule)_Session.AppMod).DataBase;
			}
		}

		/// <summary>
		/// Costs per room.
		/// </summary>
		public double PerRoom {
			// The denominator is the sum of roomCount over all rooms. For example, counts 10 and 5
			// with a MainResult of 3000 give 200. A room without roomCount adds NaN, which makes
			// the result NaN.
			get {
				RacProject prj = this.CurrentProject;
				double noRooms = 0;
				// The rooms of the current variant, whose total _MainResult is.
				foreach (RapRoom rm in prj.CurrentVariant.Rooms) {
						noRooms += rm.Content.GetValue("roomCount", Double.NaN);
				}
				return _MainResult/noRooms;
			}
		}

        /// <summary>
        /// Costs per segment.
        /// </summary>
        public double PerSeg {
            // Segments are counted as sgmPerRoom times roomCount per room; 10 rooms with 1.5
            // segments each count as 15.
            get {
                RacProject prj = this.CurrentProject;
                double noRooms = 0;
                foreach (RapRoom rm in prj.CurrentVariant.Rooms) {
                        noRooms += rm.Content.GetValue("sgmPerRoom", 0.0) * rm.Content.GetValue("roomCount", Double.NaN);
                }
                return _MainResult / noRooms;
            }
        }

        /// <summary>
        /// Costs per m2.
        /// </summary>
        public double PerM2 {
			// bldgArea is recalculated at the start of Run, so this matches the rooms as they were
			// at the last Run.
			get {
				RacProject prj = this.CurrentProject;
				double area = prj.Content.GetValue("bldgArea", 0.0);
				return _MainResult/area;
			}
		}

		/// <summary>
		/// The computed cost value.
		/// </summary>
		public double MainResult {
			get {
				return _MainResult;
			}
		}
		
		/// <summary>
		/// Room buckets indexed like var.Rooms; they grow on demand through GetCostPart.
		/// </summary>
		private List<CostPart> _RtCostParts = new List<CostPart>();
		private CostPart _BldgCostParts = new CostPart();
		/// <summary>
		/// Set only at the end of Run; until then it stays 0.
		/// </summary>
		private double _MainResult = 0;

		/// <summary>
		/// Holds only the session; every result is computed later by Run.
		/// </summary>
		public ConfigController(Session session) {
			_Session = session;
		}
		
		/// <summary>
		/// Calculate the hardware configuration.
		/// </summary>
		/// <returns></returns>
		public bool Run() {
			// Returns false if any room had no matching distribution unit, but still computes
			// every cost for all rooms.
			Database db = this.Database;
			RapVariant var = this.CurrentProject.CurrentVariant;
			
			DbTable tab = db.GetTable("Hardware");
			bool success = true;
			bool weatherStationDone = false;
			bool webserverDone = false;
			
			// CountComponent adds to entries that already exist, so without these clears a second
			// Run would double every count and cost.
			_RtCostParts.Clear();
			_BldgCostParts.Clear();
			var.Components.Clear();
			// The building's automated area is a formula over the current variant's rooms, which may have been
			// copied, deleted or exchanged (another variant) since it was evaluated.
			this.CurrentProject.Content.CalculateDefaultAttValue("bldgArea");
			
			// The distribution candidates are loaded once and searched for each room by FindFirst.
			List<DbHardware> distrDel = tab.GetRecords<DbHardware>().FindAll(delegate(DbHardware r) { return r.GroupId=="distr"; });

			foreach (RapRoom rm in var.Rooms) {
				rm.Components.Clear();

				int roomCount = rm.Content.GetValue("roomCount", 0);
				double sgmPerRoom = rm.Content.GetValue("sgmPerRoom", 0.0); // value up to 1.5, don't round!
				int sgmPerDistr = rm.Content.GetValue("sgmPerDistr", 0);
				// With one segment per distribution, I/O modules are skipped and all function
				// channels go straight to controller requests.
				bool noIoMod = sgmPerDistr==1;
				// The weather station is added once per variant, at building level, for the first
				// room that uses sun tracking or slat guiding. The flag is also set when the table
				// has no such hardware, so the lookup is not repeated.
				if (!weatherStationDone) {
					if (rm.Content.GetValue("sunPositionTracking", false) || rm.Content.GetValue("automatedSlatGuiding", false)) {
						List<DbHardware> ws = tab.GetRecords<DbHardware>().FindAll(delegate (DbHardware r) { return r.GroupId=="weatherStation"; });
						if (ws.Count>0) {
							CountComponent(var.Components, ws[0].Id, 1, rm.Name);
						}
						weatherStationDone = true;
					}
				}
				// Likewise, one webserver is added for the whole variant, for the first room whose
				// operating type is "innovative".
				if (!webserverDone && rm.Content.GetValue("opType", (string)null)=="innovative") {
					List<DbHardware> web = tab.GetRecords<DbHardware>().FindAll(delegate (DbHardware r) { return r.GroupId=="webserver"; });
					if (web.Count>0) {
						CountComponent(var.Components, web[0].Id, 1, rm.Name);
					}
					webserverDone = true;
				}
				// A distribution unit matches only if its KL147 connection count equals
				// sgmPerDistr exactly.
				DbHardware distrFound = FindFirst(distrDel, DbHardware.SignalTypes.LandK_KL147, sgmPerDistr);
				if (distrFound != null) {
                    // if more segs then do not devide by sgm count
                    if (sgmPerRoom > sgmPerDistr) {
                        // Both branches produce roomCount*sgmPerRoom/sgmPerDistr. For example, 10
                        // rooms with 1.5 segments and 1 per distribution give 15; here FillFrac is
                        // not called.
                        double factor = sgmPerRoom / Convert.ToDouble(sgmPerDistr);
                        CountComponent(rm.Components, distrFound.Id, roomCount * factor, null);

                    } else {
                        // For example, 10 rooms with 1 segment each and 2 segments per
                        // distribution give 5 units, and FillFrac is then called on the entry.
                        RapHardware distr = CountComponent(rm.Components, distrFound.Id, roomCount * sgmPerRoom / Convert.ToDouble(sgmPerDistr), null);
                        distr.FillFrac();
                    }
				} else {
					success = false;
					// The trace records the sgmPerDistr value for which no distribution unit was
					// found.
					Tracing.Trace(_Session.ID, Tracing.Keys.SYS_EXCEPTION, "Config.Run", "Distribution missing", Convert.ToString(sgmPerDistr));
				}

				string[] functionTables = new string[] {
					"OperatingTypes",
					"LightingTypes",
					"ShadingTypes",
					"HtgCoolTypes",
					"FanTypes",
					"VVSTypes"
				};
				// Values from all six tables are gathered into one list so they can be sorted by
				// channel demand across tables.
				List<RoomFunction> sortedRf = new List<RoomFunction>();

				foreach (string rfcKey in functionTables) {
					List<DbStdNorm> functionValues = db.GetRecords<DbStdNorm>(rfcKey);

					foreach (DbStdNorm rfctVal in functionValues) {
						RoomFunction rf = new RoomFunction();
						rf.RfctId = rfcKey;
						rf.RfctVal = rfctVal;
						sortedRf.Add(rf);
					}
				}
				// The functions with the most connection channels are handled first; records that
				// are not a DbRoomFunction count as 0 and go last.
				sortedRf.Sort(CompareRoomFunctionsByRequiredChannelsDesc);
				
				// Channel requests not covered by I/O modules, keyed by signal type;
				// CollectController consumes them.
				Dictionary<DbHardware.SignalTypes, ChannelRequest> requiredChannels = new Dictionary<DbHardware.SignalTypes, ChannelRequest>();
				foreach (RoomFunction rfc in sortedRf) {
					// Operating units count once per room, while the other functions scale with
					// segments. With 2 uses, 10 rooms and 1.5 segments, lighting gives 30 and
					// operating gives 20.
					double opFac = rfc.RfctId=="OperatingTypes" ? 1 : sgmPerRoom;
					string functionKey = rfc.RfctId+"."+rfc.RfctVal.Id;
					// The usage per room is multiplied by roomCount below, so n covers all rooms
					// of this type.
					double n = rm.CountFunctionUsage(db, rfc.RfctId, rfc.RfctVal.Id);
					if (n>0) {
						n = n*roomCount;
						DbRoomFunction rfcVal = rfc.RfctVal as DbRoomFunction;
						if (rfcVal!=null) {
							bool ioModDone = false;
							if (!noIoMod) {
								// A true result means an I/O module took over the channels, so no
								// controller channels are requested for this function.
								ioModDone = CollectIOModules(rm, rm.Components, functionKey, rfcVal, n*opFac);
							}
							if (!ioModDone) {
								ChannelRequest channels;
								if (!requiredChannels.TryGetValue(rfcVal.Connection.SignalType, out channels)) {
									channels = new ChannelRequest();
									requiredChannels[rfcVal.Connection.SignalType] = channels;
								}
								// The request is connection channels times usage times opFac,
								// rounded up inside ChannelRequest.Add.
								channels.Add(functionKey, rfcVal.Connection.Count*n*opFac);
							}
						}
						
						Collect(rm, rm.Components, functionKey, n*opFac, "connector");
						Collect(rm, rm.Components, functionKey, n*opFac, "KNX");
						// Control units are counted per room and are not scaled by segments.
						Collect(rm, rm.Components, functionKey, n, "ctrlUnit");
						Collect(rm, rm.Components, functionKey, n*opFac, "actuator");
					}
				}
				// CollectController also turns the ioMod and KNX entries already in the list into
				// channel requests, so it must run after the Collect calls above.
				CollectController(rm, requiredChannels, rm.Components);
				CollectSensors(rm, rm.Components);
				int noContr = NumHardware(rm.Components, tab, "controller");
				int noDistr = NumHardware(rm.Components, tab, "distr");
				// If there are fewer controllers than distributions, the first controller found is
				// topped up to the distribution count; there is no top-up when the room has no
				// controller.
				if (noContr<noDistr) {
					if (noContr>0) {
						RapHardware cnp = FindFirstHardware(rm.Components, tab, "controller");
						CountComponent(rm.Components, cnp.HwId, noDistr-noContr, null);
					}
				} else if (noContr>noDistr) {
					// Here noContr is greater than noDistr and so is positive, which means
					// FindFirstHardware finds an entry; count 0 only attaches the translated note.
					string moreControllerNote = _Session.AppModTranslation.Text("result_moreController", noContr, noDistr);
					RapHardware cnp = FindFirstHardware(rm.Components, tab, "controller");
					CountComponent(rm.Components, cnp.HwId, 0, moreControllerNote);
				}
			}
			
			// Both calls fill buckets through GetCostPart before prices are summed, so bucket i
			// exists for each room i.
			this.CalcInstallation(var);
			this.CalcLicense(var);
			for (int i=0; i<var.Rooms.Count; i++) {
				CostPart cp = GetCostPart(i);
				// Bucket index i matches room index i here, in CalcInstallation and in
				// CalcLicense.
				cp.RoomAutomation = CalcCoPriceSum(var.Rooms[i].Components, var.Content);
			}
			_BldgCostParts.RoomAutomation = CalcCoPriceSum(var.Components, var.Content);
			double roomAutomation = this.RoomAutomation;
			// Same formula as CostPart.CalcTotal, applied to the sums over all buckets.
			_MainResult = roomAutomation+RacCalculator.FuCost.CalcServiceCost(this.CurrentProject, roomAutomation)+this.WiringDevices+this.WiringNetwork+this.LicenseOp+this.LicenseSunPosTrck;
			return success;
		}

		/// <summary>
		/// Sorts in descending order: comparing channels2 to channels1 puts the larger connection
		/// counts first.
		/// </summary>
		private int CompareRoomFunctionsByRequiredChannelsDesc(RoomFunction r1, RoomFunction r2) {
			DbRoomFunction rfcVal1 = r1.RfctVal as DbRoomFunction;
			DbRoomFunction rfcVal2 = r2.RfctVal as DbRoomFunction;

			int channels1 = rfcVal1 != null ? rfcVal1.Connection.Count : 0;
			int channels2 = rfcVal2 != null ? rfcVal2.Connection.Count : 0; 
			return channels2.CompareTo(channels1);
		}

		/// <summary>
		/// Price order: a project override from attribute "cost_hw_"+HwId, then the catalog price,
		/// and otherwise the component is skipped. An unused override returns 0, which counts as a
		/// price. For example, 3 units at a catalog price of 120 with no override add 360.
		/// </summary>
		private double CalcCoPriceSum(List<RapHardware> components, RacProject.AttValues priceModifications) {
			DbTable tab = this.Database.GetTable("Hardware");
			double res = 0;
			foreach (RapHardware rc in components) {
				DbHardware hw = tab.GetRecord<DbHardware>(rc.HwId);
				string id = "cost_hw_"+rc.HwId;
				double price = priceModifications==null ? Double.NaN : this.CalcComponentPrice(priceModifications, id);
				if (Double.IsNaN(price) && hw!=null) {
					price = hw.Price;
				}
				if (!Double.IsNaN(price)) {
					res += rc.Count*price;
				}
			}
			return res;
		}

		/// <summary>
		/// Adds operator and sun tracking license costs to the building bucket and then clamps the
		/// sun tracking sum.
		/// </summary>
		private void CalcLicense(RapVariant var) {
			double perRoom;
			bool sunPos = false;
			for (int i=0; i<var.Rooms.Count; i++) {
				RapRoom rm = var.Rooms[i];
				string opType = rm.Content.GetValue("opType") as string;
				int roomCount = rm.Content.GetValue("roomCount", 0);
				double sgmPerRoom = rm.Content.GetValue("sgmPerRoom", 0.0);
				int noShading = rm.Content.GetValue("shading1TypeCount", 0) + rm.Content.GetValue("shading2TypeCount", 0);
				// The value is read as an int and compared with 0, the value of
				// Convert.ToInt32(false), so any nonzero setting enables tracking.
				bool sunPosTracking = rm.Content.GetValue("sunPositionTracking", Convert.ToInt32(false))!=Convert.ToInt32(false);
				perRoom = 0;
				if (opType=="innovative") {
					int opLicenseUserPerRoom = rm.Content.GetValue("opLicenseUserPerRoom", 0);
					double opLicenseUserSinglePrice = this.CurrentProject.Content.GetValue("licenseOpSinglePrice", 0.0);
					// Price per user times users per room times roomCount; for example 50*2*10 =
					// 1000.
					perRoom = opLicenseUserSinglePrice*opLicenseUserPerRoom*roomCount;
				}
				_BldgCostParts.LicenseOp += perRoom;
				perRoom = 0;
				if (sunPosTracking) {
					sunPos = true;
					double sunPosTrackingLicenseSinglePrice = this.CurrentProject.Content.GetValue("licenseSunPosTrckSinglePrice", 0.0);
					// Single price times shading type count times segments times rooms; for
					// example 5*2*1.5*10 = 150.
					perRoom = sunPosTrackingLicenseSinglePrice*noShading*sgmPerRoom*roomCount;
				}
				_BldgCostParts.LicenseSunPosTrck += perRoom;
			}
			// The sum is clamped to the base and the maximum price; a sum of 150 with base 200 and
			// maximum 1000 becomes 200. The maximum is checked last, so it wins if it is below the
			// base.
			if (sunPos) {
				perRoom = _BldgCostParts.LicenseSunPosTrck;
				double sunPosTrackingLicenseBasePrice = this.CurrentProject.Content.GetValue("licenseSunPosTrckBasePrice", 0.0);
				double sunPosTrackingLicenseMaxPrice = this.CurrentProject.Content.GetValue("licenseSunPosTrckMaxPrice", 0.0);
				if (perRoom<sunPosTrackingLicenseBasePrice) {
					perRoom = sunPosTrackingLicenseBasePrice;
				}
				if (perRoom>sunPosTrackingLicenseMaxPrice) {
					perRoom = sunPosTrackingLicenseMaxPrice;
				}
				_BldgCostParts.LicenseSunPosTrck = perRoom;
			}
		}

		/// <summary>
		/// Access to a cost part object.
		/// </summary>
		/// <param name="roomTypeIndex">Index by order of the room type tab.</param>
		/// <returns></returns>
		public CostPart GetCostPart(int roomTypeIndex) {
			// Creates missing buckets up to the index; index 3 on an empty list adds four. Indexes
			// above 1000 are capped at 1000 and traced, and negative indexes return null.
			if (roomTypeIndex>=0) {
				if (roomTypeIndex>1000) {
					roomTypeIndex = 1000;
					Tracing.Trace(_Session.ID, Tracing.Keys.SYS_EXCEPTION, "GetCostPart", "Roomtype limit exceeded.");
				}
				while (_RtCostParts.Count <= roomTypeIndex) {
					_RtCostParts.Add(new CostPart());
				}
				return _RtCostParts[roomTypeIndex];
			}
			return null;
		}

		/// <summary>
		/// Adds the counts of the component entries whose hardware belongs to the group, using the
		/// first matching entry per catalog record.
		/// </summary>
		private static int NumHardware(List<RapHardware> components, DbTable hardwareTab, string groupId) {
			int res = 0;
			foreach (DbHardware dhw in hardwareTab.GetRecords<DbHardware>()) {
				if (dhw.GroupId==groupId) {
					RapHardware rs = components.Find(delegate(RapHardware rec) { return rec.HwId==dhw.Id; });
					if (rs!=null) {
						res += rs.Count;
					}
				}
			}
			return res;
		}
		
		/// <summary>
		/// Works in catalog order, not list order; returns null when the list has no hardware of
		/// the group.
		/// </summary>
		private static RapHardware FindFirstHardware(List<RapHardware> components, DbTable hardwareTab, string groupId) {
			foreach (DbHardware dhw in hardwareTab.GetRecords<DbHardware>()) {
				if (dhw.GroupId==groupId) {
					RapHardware rs = components.Find(delegate(RapHardware rec) { return rec.HwId==dhw.Id; });
					if (rs!=null) {
						return rs;
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Add all required controller to the room.
		/// </summary>
		/// <param name="room"></param>
		/// <param name="components"></param>
		private void CollectController(RapRoom room, Dictionary<DbHardware.SignalTypes, ChannelRequest> requiredChannels, List<RapHardware> components) {
			// One slot per signal type. It is reset for each controller candidate and then shared
			// with AssignChannel and FillController.
			int[] freeChannels = new int[(int)DbHardware.SignalTypes.SignalTypesCount];
			Database db = this.Database;
			DbTable hardwareTab = db.GetTable("Hardware");
			List<DbHardware> availableController = new List<DbHardware>();
			int numRooms = room.Content.GetValue("roomCount", 0);
			int numSegm = room.Content.GetValue("sgmPerDistr", 0);
			foreach (DbHardware dhw in hardwareTab.GetRecords<DbHardware>()) {
				if (dhw.GroupId=="controller") {
					// only controller with max 1-3 channels of both types (LandD and K)
					int cnt1 = dhw.GetConnectionCount(DbHardware.SignalTypes.LandK_KL147);
					int cnt2 = dhw.GetConnectionCount(DbHardware.SignalTypes.LandK_KL258);
					// A controller qualifies when sgmPerDistr lies between its KL147 and KL258
					// connection counts; 2 segments fit a controller with 1 and 3.
					if (cnt1<=numSegm && numSegm<=cnt2) {
						availableController.Add(dhw);
					}
				}
			}
			//KNX (at least for now)
			foreach (RapHardware rc in components) {
				DbHardware dhwio = hardwareTab.GetRecord<DbHardware>(rc.HwId);
				if (dhwio!=null) {
					DbHardware.SignalTypes signalType = DbHardware.SignalTypes.UIN_KNX1;
					if (dhwio.GroupId=="ioMod") { 
						signalType = DbHardware.SignalTypes.UIN_IO_Modules1; 
					} else if (dhwio.GroupId == "KNX") {
						signalType = DbHardware.SignalTypes.UIN_DimChannel_Modules1;
					}

					if (signalType!=DbHardware.SignalTypes.UIN_KNX1) {
						ChannelRequest channels;
						if (!requiredChannels.TryGetValue(signalType, out channels)) {
							channels = new ChannelRequest();
							requiredChannels[signalType] = channels;
						}
						channels.Add("Hardware."+dhwio.Id, rc.Count);
					}
				}
			}

			List<DbHardware.SignalTypes> channelOrder = new List<DbHardware.SignalTypes>();
			foreach (KeyValuePair<DbHardware.SignalTypes, ChannelRequest> kvp in requiredChannels) {
				channelOrder.Add(kvp.Key);
			}
			// Signal types offered by the fewest controllers are served first, before their
			// controllers are used up as fillers for other types.
			channelOrder.Sort(new ChannelSorter(availableController));
			foreach (DbHardware.SignalTypes stp in channelOrder) {
				ChannelRequest req = requiredChannels[stp];
				// Each pass tries every controller that offers this type. When a pass adds none,
				// the loop stops and the remaining requests stay unassigned.
				while (req.Count>0) { // optimize single controller (64 and 256 e.g.)
					bool changeDone = false;
					int reqCnt = req.Count; // num channel requests
					foreach (DbHardware ac in availableController) {
						int availableChannels = ac.GetConnectionCount(stp);
						if (availableChannels>0) {
							// Enough controllers to cover the whole request: 70 channels on a
							// 64-channel controller gives 2.
							int numContr = (int)Math.Ceiling(Convert.ToDouble(reqCnt)/availableChannels); // num required contr
							for (int i=0; i<freeChannels.Length; i++) {
								freeChannels[i] = 0;
							}
							// The free slots are set to the full capacity of numContr controllers
							// of this kind, across all of their signal types.
							foreach (DbHardware.Connection con in ac.Connections) {
								freeChannels[(int)con.SignalType] += con.Count*numContr; // add free channels
							}
							ChannelRequestCounter cntr;
							// Module channels may go to any open counter, while function channels
							// need a counter allowed by this controller's constraints.
							if (stp == DbHardware.SignalTypes.UIN_IO_Modules1 || stp == DbHardware.SignalTypes.UIN_DimChannel_Modules1) {
								cntr = req.Functions.Find(delegate (ChannelRequestCounter r) { return r.Count>0; });
							} else {
								cntr = req.FindMatchingFunction(db.GetConstraintsByHwId(ac.Id));
							}
							if (cntr!=null) {
								cntr.AssignChannel(freeChannels, stp, availableChannels*numContr);
								string functionKey = cntr.FunctionKey+"["+Convert.ToString(stp)+"]";
								RapHardware contr = CountComponent(components, ac.Id, numContr, functionKey); // distribute
								changeDone = true;
								// Capacity left over on these controllers is given to open
								// requests of every type, in channelOrder.
								FillController(channelOrder, requiredChannels, freeChannels, contr, numContr, numRooms);
							}
						}
					}
					if (!changeDone) {
						break;
					}
				}
			}
		}
		
		/// <summary>
		/// fill free channels of available controller
		/// </summary>
		/// <param name="channelOrder">type</param>
		/// <param name="requiredChannels">not fill</param>
		/// <param name="freeChannels">important: of all controller (all selected)</param>
		/// <param name="controller">hw of controller</param>
		/// <param name="numContr">count of controller</param>
		/// <param name="roomCount"></param>
		private void FillController(List<DbHardware.SignalTypes> channelOrder, Dictionary<DbHardware.SignalTypes, ChannelRequest> requiredChannels, int[] freeChannels, RapHardware controller, int numContr, int roomCount) {
			// Assigns each open counter as much as the shared free slot of its type still holds,
			// in channelOrder and then counter order.
			foreach (DbHardware.SignalTypes stp in channelOrder) {
				ChannelRequest req = requiredChannels[stp];
				foreach (ChannelRequestCounter cntr in req.Functions) {
					if (cntr.Count>0 && freeChannels[(int)stp]>0) {
						int source = cntr.AssignChannel(freeChannels, stp, freeChannels[(int)stp]);
						// Recorded as a per-room figure; 30 channels for 10 rooms is logged as 3.
						source = (int)Math.Round(Convert.ToDouble(source)/roomCount);
						controller.AppendSource(Convert.ToString(stp), source);
					}
				}
			}
		}
		
		/// <summary>
		/// Add all required sensors to the room.
		/// </summary>
		/// <param name="room"></param>
		/// <param name="components"></param>
		private void CollectSensors(RapRoom room, List<RapHardware> components) {
			// Adds each catalog sensor the room uses, times roomCount.
			Database db = this.Database;
			DbTable hardwareTab = db.GetTable("Hardware");
			int numRooms = room.Content.GetValue("roomCount", 0);
			foreach (DbHardware dhw in hardwareTab.GetRecords<DbHardware>()) {
				if (dhw.GroupId == "sensors") {
					// The count is read from the room attribute named after the sensor id, with a
					// default of 1.
					int cnt = room.Content.GetValue(dhw.Id, 1);
					RacProject.AttValue attVal = room.Content.GetAttValObj(dhw.Id);

					// The attribute must exist and be marked used, the count must be positive, and
					// its group must be selected.
					if ((attVal!=null) && attVal.Used && (cnt>0) && (IsGoupSelected(room.Content, dhw.Id))) {
						CountComponent(components, dhw.Id, cnt * numRooms, null);
					}
				}
			}
		}
		
		/// <summary>
		/// Add components for a given function to the room.
		/// </summary>
		/// <param name="room"></param>
		/// <param name="components"></param>
		/// <param name="functionKey"></param>
		/// <param name="usageCount"></param>
		/// <param name="groupId"></param>
		private void Collect(RapRoom room, List<RapHardware> components, string functionKey, double usageCount, string groupId) {
			// Adds each component constrained to this function and group, scaled by the constraint
			// count. For example, 2 per use with usageCount 15 gives 30.
			Database db = this.Database;
			DbTable hardwareTab = db.GetTable("Hardware");
			List<DbConstraint> reqComponents = db.GetConstraintsByFctId(functionKey, groupId);
			if (reqComponents!=null) {
				foreach (DbConstraint rc in reqComponents) {
					// Constraint rows whose HwId is "innovative" are not added as hardware.
					if (rc.HwId != "innovative") {
						DbHardware hw = hardwareTab.GetRecord<DbHardware>(rc.HwId);
						CountComponent(components, hw.Id, rc.Count*usageCount, functionKey);
					}
				}
			}
		}

		/// <summary>
		/// Add all required controller to the room.
		/// </summary>
		/// <param name="room"></param>
		/// <param name="components"></param>
		/// <param name="functionKey"></param>
		/// <param name="rfctValue"></param>
		/// <param name="usageCount"></param>
		/// <returns>true if at least one controller was found.</returns>
		private bool CollectIOModules(RapRoom room, List<RapHardware> components, string functionKey, DbRoomFunction rfctValue, double usageCount) {
			// Picks the constrained I/O module with the fewest channels of the function's signal
			// type and counts the modules needed for usageCount.
			Database db = this.Database;
			DbTable hardwareTab = db.GetTable("Hardware");
			bool res = false;
			
			List<DbConstraint> reqComponents = db.GetConstraintsByFctId(functionKey, "ioMod");
			if (reqComponents != null) {
				DbHardware.SignalTypes signalType = rfctValue.Connection.SignalType;
				int signalCount = rfctValue.Connection.Count;
				if (signalCount > 0) {
					List<DbHardware> ioModules = new List<DbHardware>();
					foreach (DbConstraint rc in reqComponents) {
						DbHardware hw = hardwareTab.GetRecord<DbHardware>(rc.HwId);
						if (hw != null) {
							int channelCount = hw.GetConnectionCount(signalType);
							if (channelCount > 0) {
								ioModules.Add(hw);
							}
						}
					}
					// The sort is ascending by channel count, so index 0 is the smallest module
					// that offers the signal type.
					ioModules.Sort(new HwComparer(signalType));
					if (ioModules.Count > 0) {
						res = true;
						DbHardware ioMod = ioModules[0];
						int channels = ioMod.GetConnectionCount(signalType);
						if (signalCount == 1) {
							double requiredModules = usageCount / Convert.ToDouble(channels);
							RapHardware rh = CountComponent(components, ioMod.Id, requiredModules, functionKey);
							// If more than one small module is needed, the entry is replaced by
							// the next larger module for the same channels. For example, if
							// CountFrac is 1.5 with 8 channels, that is 12 channels, which gives
							// 0.75 of a 16-channel module.
							if (ioModules.Count > 1 && rh.Count > 1) {
								components.Remove(rh);
								double usedChannels = rh.CountFrac * channels;
								ioMod = ioModules[1];
								CountComponent(components, ioMod.Id, usedChannels / Convert.ToDouble(ioMod.GetConnectionCount(signalType)), rh.Source);
							}
						} else {
							// Multi-signal functions add one fraction per use, without overflow.
							// With usageCount 2.5 the loop runs three times, and 2 signals on 8
							// channels add 0.25 each time.
							for (int i = 0; i < usageCount; i++) {
								double frac = Convert.ToDouble(signalCount) / Convert.ToDouble(channels);
								CountComponent(components, ioMod.Id, frac, functionKey, false);
							}
						}
					} else {
						// Traced when none of the constrained modules offers the signal type; the
						// false result makes the caller request controller channels instead.
						Tracing.Trace(_Session.ID, Tracing.Keys.SYS_EXCEPTION, "Config.Run", "SignalType missing", rfctValue.Id, Convert.ToString(rfctValue.Connection.SignalType));
					}
				}
			}
			return res;
		}
		
		/// <summary>
		/// Add one instance of a hardware component to a given list. If the given hardware
		/// is not already a part of this list, it will be added as well. Otherwise only the
		/// usage count of the given hardware will increase.
		/// </summary>
		/// <param name="components">The list of hardware to change</param>
		/// <param name="hwId">Id of the hardware to add</param>
		/// <param name="source">The source</param>
		/// <param name="allowOverflow">If false, existing components are not changed</param>
		private static RapHardware CountComponent(List<RapHardware> components, string hwId, double count, string source, bool allowOverflow = true) {
			// Finds the entry by HwId or appends a new one, then passes count and overflow mode to
			// AssignFrac and logs count against source. The entry is returned so that callers can
			// adjust it.
			RapHardware res = components.Find(delegate(RapHardware r) { return r.HwId==hwId; });
			if (res==null) {
				res = new RapHardware();
				res.HwId = hwId;
				components.Add(res);
			}
			res.AssignFrac(count, allowOverflow);
			res.AppendSource(source, count);
			return res;
		}

		/// <summary>
		/// Find the first hardware component, that is able to deliver a given number of a
		/// special type of signals.
		/// </summary>
		/// <param name="hwl">Hardware list</param>
		/// <param name="signal">Type of the signal, that is required</param>
		/// <param name="count">Number of the required signals</param>
		/// <returns></returns>
		private DbHardware FindFirst(List<DbHardware> hwl, DbHardware.SignalTypes signal, int count) {
			// Needs an exact count match, in list order; a unit with more connections than
			// requested is not chosen.
			foreach (DbHardware dhw in hwl) {
				List<DbHardware.Connection> connections = dhw.Connections;
				if (connections.Find(delegate (DbHardware.Connection r) { return r.SignalType==signal && r.Count==count; })!=null) {
					return dhw;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Orders signal types by how many candidate controllers offer them, fewest first; the
		/// counts are cached per type for the sorter's lifetime.
		/// </summary>
		private class ChannelSorter : IComparer<DbHardware.SignalTypes> {
			private List<DbHardware> _Controller;
			private Dictionary<DbHardware.SignalTypes, int> _Counter = new Dictionary<DbHardware.SignalTypes, int>();
			
			internal ChannelSorter(List<DbHardware> controller) {
				_Controller = controller;
			}

			#region IComparer<DbHardware.SignalTypes> Member

			public int Compare(DbHardware.SignalTypes stp1, DbHardware.SignalTypes stp2) {
				int controllers1 = GetCount(stp1);
				int controllers2 = GetCount(stp2);
				return controllers1.CompareTo(controllers2);
			}
			#endregion
			
			private int GetCount(DbHardware.SignalTypes stp) {
				int res;
				if (!_Counter.TryGetValue(stp, out res)) {
					foreach (DbHardware hw in _Controller) {
						if (hw.GetConnectionCount(stp)>0) {
							res++;
						}
					}
					_Counter[stp] = res;
				}
				return res;
			}
		}
		
		/// <summary>
		/// Orders hardware by ascending channel count of one signal type.
		/// </summary>
		private class HwComparer : IComparer<DbHardware> {
			DbHardware.SignalTypes _Stp;
			
			internal HwComparer(DbHardware.SignalTypes stp) {
				_Stp = stp;
			}

			#region IComparer<DbHardware> Member

			public int Compare(DbHardware hw1, DbHardware hw2) {
				int channels1 = hw1.GetConnectionCount(_Stp);
				int channels2 = hw2.GetConnectionCount(_Stp);
				return channels1.CompareTo(channels2);
			}
			#endregion
		}

		/// <summary>
		/// true if:
		/// group not available or
		/// group check box exists and is checked (template validation was finished).
		/// </summary>
		/// <param name="values"></param>
		/// <param name="attOfGroup">eg Blinds, Logic</param>
		/// <returns></returns>
		private bool IsGoupSelected(RacProject.AttValues values, string attOfGroup) {
			// The flag is read as "GrpSelected_" plus the attribute's group id. A non-null value
			// that is not a bool makes the cast throw.
			object grpSelected = null;
			DbPropertyRecord att = this.Database.GetAttDef(attOfGroup);
			if (att != null) {
				string grpId = att.GroupId;
				grpSelected = values.GetValue("GrpSelected_" + grpId);
			}
			if (grpSelected == null) { // not exist
				return true;
			}
			return (bool)grpSelected;
		}
		
		/// <summary>
		/// NaN means there is no override and the catalog price applies; an unused attribute gives
		/// 0. Exceptions are traced and also give NaN.
		/// </summary>
		private double CalcComponentPrice(RacProject.AttValues values, string attId) {
			double res = Double.NaN;
			Database db = this.Database;
			try {
				RacProject.AttValue val = values.GetAttValObj(attId);
				if (val!=null) {
					if (!val.Used) {
						return 0;
					}
					DbPropertyRecord att = db.GetAttDef(attId);
					if (att!=null) {
						return val.Price;
					}
				}
			} catch (Exception ex) {
				Tracing.Trace(_Session.ID, ex);
			}
			return res;
		}

		/// <summary>
		/// Adds wiring costs to the buckets: device cabling per room for some attribute groups, and
		/// network cabling once.
		/// </summary>
		private void CalcInstallation(RapVariant var) {
			try {
				Database db = this.Database;
				bool incCable = this.CurrentProject.CurrentVariant.Content.GetValue("includeWire2Calc", 0)!=0;
				bool incNetw = this.CurrentProject.CurrentVariant.Content.GetValue("includeNet2Calc", 0)!=0;
				List<DbPropertyRecord> attL = this.Database.GetRecords<DbPropertyRecord>("Installation");
				foreach (DbPropertyRecord rec in attL) {
					string grp = rec.GroupId;
					switch (grp) {
						case "sensors":
						case "actuators":
						case "costOp":
						case "roomFct":
							RacProject.AttValue att = var.Content.GetAttValObj(rec.Id);
							if (att == null) {
                                Tracing.Trace(_Session.ID, Tracing.Keys.CALCULATION, "CalcInstallation", "page required new field missing in project file: " + rec.Id);
								continue;
							}
							// The attribute holds the name of a variant value that gives the wire
							// needed per component and unit of length.
							string connType = att.Value as string;
							if (incCable) { // sum double afterwards
								for (int i=0; i<var.Rooms.Count; i++) {
									RapRoom rm = var.Rooms[i];
									CostPart cp = GetCostPart(i);
									double cost = 0;
									double wireLength = rm.Content.GetValue("wireLength", Double.NaN);
									if (!Double.IsNaN(wireLength)&&wireLength>0) {
										int noComp = var.CountUsage(rec.Id, db, rm);
										if (noComp>0) {
											double wireNeeded = var.Content.GetValue(connType, Double.NaN);
											// Rounded to cents away from zero; length 3.333 with 3
											// components and factor 1 gives 9.999, which becomes
											// 10.00.
											cost = Math.Round(wireLength*noComp*wireNeeded, 2, MidpointRounding.AwayFromZero);
										}
									}
									cp.WiringDevices += cost;
								}
							}
							break;
							
						case "sgm":
							if (!incNetw) {
								break;
							}
							// Cleared so that the network cost is added only once, even if several
							// records belong to the sgm group.
							incNetw = false;
							double wireCost = var.Content.GetValue("wireNetwork", Double.NaN);
							double bldgHght = this.CurrentProject.Content.GetValue("bldgHeight", 0.0);
							// Riser cost: building height times wire cost per unit, added to the
							// building bucket.
							_BldgCostParts.WiringNetwork += Math.Round(bldgHght*wireCost, 2, MidpointRounding.AwayFromZero);
							for (int i=0; i<var.Rooms.Count; i++) {
								RapRoom rm = var.Rooms[i];
								CostPart cp = GetCostPart(i);
								int roomCount = rm.Content.GetValue("roomCount", 0);
								double sgmPerRoom = rm.Content.GetValue("sgmPerRoom", 0.0);
								int sgmPerDistr = rm.Content.GetValue("sgmPerDistr", 0);
								double sgmWidth = rm.Content.GetValue("sgmWidth", Double.NaN);
								double sgmLength = sgmWidth*sgmPerDistr+0;
								// Distributions are rounded up: 10 rooms with 1.5 segments and 2
								// per distribution give ceil(7.5) = 8, and with width 3 each run
								// is 6 long.
								int noDistr = (int)Math.Ceiling(roomCount*sgmPerRoom/sgmPerDistr);
								cp.WiringNetwork += Math.Round(sgmLength*noDistr*wireCost, 2, MidpointRounding.AwayFromZero);
							}
							break;
					}
				 }
			} catch (Exception ex) {
				// An exception is traced and stops the loop, so the costs added before it remain.
				Tracing.Trace(_Session.ID, ex);
			}
		}
	}
}
