/*
 * Extends the calculator with project-specific functions that formulas call by name. Most function
 * objects keep the session and read the current project's current variant each time they are
 * evaluated, so results follow whichever variant is current at that moment. The room-based
 * functions sum values from each room's Content, the cost function picks figures from the
 * ConfigController, and the text functions return strings through CalcValue.ValueStr instead of
 * Value.
 */
using System;
using System.Collections.Generic;

using eecCommon;

using Pelvitix.Webframework.Modules;

namespace Pelvitix.Webframework
{
    public class RacCalculator : Calculator
    {
        /// <summary>
        /// The session id and parameter resolver go to the base Calculator, while the session
        /// itself is handed to each function that needs project data.
        /// </summary>
        public RacCalculator(Session session, Calculator.ResolveParamFct paramResolver)
            : base(session.ID, paramResolver)
        {
            AddFunction(new FuImagePath());
            AddFunction(new FuRoomName(session));
            AddFunction(new FuBuildingArea(session));
            AddFunction(new FuRoomsPerBuilding(session));
            AddFunction(new FuSegmentsPerBuilding(session));
            AddFunction(new FuSegmentsPerBuilding(session));
            AddFunction(new FuCost(session));
            AddFunction(new FuResourceText(session));
            AddFunction(new FuResultValue(session));
        }

        /// <summary>
        /// Builds a relative image path from two parameters, each read as text or, failing that, as
        /// an integer. Example: "pump" and 3 give "Images\pump_3.png". If either part is empty, the
        /// returned CalcValue is left as constructed.
        /// </summary>
        private class FuImagePath : ICalculatorFunction
        {
            #region ICalculatorFunction Members

            public string Name
            {
                get { return "ImagePath"; }
            }

            public int ParamCount
            {
                get { return 2; }
            }

            public CalcValue Calulate(CalcValue[] prms)
            {
                CalcValue rv = new CalcValue();
                string valueA = ValueAsString(prms[0]);
                string valueB = ValueAsString(prms[1]);
                if (!string.IsNullOrEmpty(valueA) && !string.IsNullOrEmpty(valueB))
                {
                    rv.ValueStr = "Images\\" + valueA + "_" + valueB + ".png";
                }
                return rv;
            }

            /// <summary>
            /// Prefers the string value; a number that is not NaN is formatted
            /// culture-independently as an integer; a value with neither gives an empty string,
            /// which makes Calulate skip the path.
            /// </summary>
            private string ValueAsString(CalcValue cv)
            {
                if (cv.ValueStr != null)
                {
                    return cv.ValueStr;
                }
                else if (!double.IsNaN(cv.Value))
                {
                    return Format.ToCultIndepStr(cv.Value, Format.DataType.Integer);
                }
                else
                {
                    return string.Empty;
                }
            }

            #endregion
        }

        /// <summary>
        /// Returns a new room name from RacModule.CreateNewRoomName, called with null, as a string
        /// value.
        /// </summary>
        private class FuRoomName : ICalculatorFunction
        {
            private Session _Session;
            internal FuRoomName(Session session)
            {
                _Session = session;
            }

            #region ICalculatorFunction Members

            public string Name
            {
                get { return "RoomName"; }
            }

            public int ParamCount
            {
                get { return 0; }
            }

            public CalcValue Calulate(CalcValue[] prms)
            {
                CalcValue rv = new CalcValue();
                rv.ValueStr=((RacModule)_Session.AppMod).CreateNewRoomName(null);
                return rv;
            }

            #endregion
        }

        /// <summary>
        /// Sums width × depth × segments per room × room count over all rooms of the current
        /// variant. Example: a room with width 3, depth 4, 2 segments per room and count 5 adds
        /// 120. A key missing from a room reads as NaN, and NaN then carries through to the whole
        /// total.
        /// </summary>
        private class FuBuildingArea : ICalculatorFunction
        {
            private Session _Session;
            internal FuBuildingArea(Session session)
            {
                _Session = session;
            }

            #region ICalculatorFunction Members

            public string Name
            {
                get { return "BuildingArea"; }
            }

            public int ParamCount
            {
                get { return 4; }
            }

            public CalcValue Calulate(CalcValue[] prms)
            {
                CalcValue rv = new CalcValue();
                double sqmTot = 0;
                RapVariant currentVariant =
                ((RacModule)_Session.AppMod).CurrentProject.CurrentVariant;
                foreach (RapRoom room in currentVariant.Rooms)
                {
                    double width = room.Content.GetValue("sgmWidth", Double.NaN);
                    double depth = room.Content.GetValue("sgmDepth", Double.NaN);
                    double sgmPerRoom = room.Content.GetValue("sgmPerRoom", Double.NaN);
                    double roomCount = room.Content.GetValue("roomCount", Double.NaN);
                    double sqmThisRoom = width * depth * sgmPerRoom * roomCount;
                    sqmTot += sqmThisRoom;
                }
                rv.Value = sqmTot;
                return rv;
            }

            #endregion
        }

        /// <summary>
        /// Totals roomCount over the current variant's rooms. With no rooms the result is 0, and a
        /// room without roomCount reads as NaN and makes the sum NaN.
        /// </summary>
        private class FuRoomsPerBuilding : ICalculatorFunction
        {
            private Session _Session;
            internal FuRoomsPerBuilding(Session session)
            {
                _Session = session;
            }

            #region ICalculatorFunction Members

            public string Name
            {
                get { return "RoomsPerBuilding"; }
            }

            public int ParamCount
            {
                get { return 1; }
            }

            public CalcValue Calulate(CalcValue[] prms)
            {
                CalcValue rv = new CalcValue();
                double roomsTot = 0;
                RapVariant currentVariant =
                ((RacModule)_Session.AppMod).CurrentProject.CurrentVariant;
                foreach (RapRoom room in currentVariant.Rooms)
                {
                    double roomCount = room.Content.GetValue("roomCount", Double.NaN);
                    roomsTot += roomCount;
                }
                rv.Value = roomsTot;
                return rv;
            }

            #endregion
        }

        /// <summary>
        /// Totals roomCount × sgmPerRoom per room. Example: rooms with 5 × 2 and 3 × 4 give 22. A
        /// missing key reads as NaN, as in the other room sums.
        /// </summary>
        private class FuSegmentsPerBuilding : ICalculatorFunction
        {
            private Session _Session;
            internal FuSegmentsPerBuilding(Session session)
            {
                _Session = session;
            }

            #region ICalculatorFunction Members

            public string Name
            {
                get { return "SegmentsPerBuilding"; }
            }

            public int ParamCount
            {
                get { return 2; }
            }

            public CalcValue Calulate(CalcValue[] prms)
            {
                CalcValue rv = new CalcValue();
                double sgmTot = 0;
                RapVariant currentVariant =
                ((RacModule)_Session.AppMod).CurrentProject.CurrentVariant;
                foreach (RapRoom room in currentVariant.Rooms)
                {
                    double roomCount = room.Content.GetValue("roomCount", Double.NaN);
                    double sgmPerRoom = room.Content.GetValue("sgmPerRoom", Double.NaN);
                    sgmTot += roomCount*sgmPerRoom;
                }
                rv.Value = sgmTot;
                return rv;
            }

            #endregion
        }

        /// <summary>
        /// Returns one cost figure chosen by the first parameter; a second parameter equal to 1
        /// switches from the project-wide values on the ConfigController to the cost part of the
        /// current room.
        /// </summary>
        public class FuCost : ICalculatorFunction
        {
            private Session _Session;
            internal FuCost(Session session)
            {
                _Session = session;
            }

            #region ICalculatorFunction Members

            public string Name
            {
                get { return "Cost"; }
            }

            public int ParamCount
            {
                get { return 2; }
            }

            public CalcValue Calulate(CalcValue[] prms)
            {
                CalcValue rv = new CalcValue();
                ConfigController cc = ((RacModule)_Session.AppMod).CalcCtrl;
                ConfigController.CostPart costPart = null;
                RacProject prj = ((RacModule)_Session.AppMod).CurrentProject;
                RapVariant vrnt = prj.CurrentVariant;
                // Length is checked before prms[1] is read, so a call with one parameter, or any
                // second value other than exactly 1, uses the project values.
                if (prms.Length > 1 && prms[1].Value == 1)
                {
                    // If GetCostPart returns null, the cases below fall back to the project-level
                    // values as well.
                    costPart = cc.GetCostPart(vrnt.CurrentRoomIndex);
                }

                // A selector that matches no case returns rv as constructed.
                switch (prms[0].ValueStr)
                {
                    case "room":
                        rv.Value = costPart != null ? costPart.RoomAutomation : cc.RoomAutomation;
                        break;
                    case "service":
                        // Service cost is derived from the room automation cost rather than read
                        // from the controller; see CalcServiceCost.
                        double roomCost = costPart != null ? costPart.RoomAutomation : cc.RoomAutomation;
                        rv.Value = CalcServiceCost(prj, roomCost);
                        break;
                    case "wiringDevices":
                        rv.Value = costPart != null ? costPart.WiringDevices : cc.WiringDevices;
                        break;
                    case "wiringNetwork":
                        rv.Value = costPart != null ? costPart.WiringNetwork : cc.WiringNetwork;
                        break;
                    case "licenseOp":
                        rv.Value = costPart != null ? costPart.LicenseOp : cc.LicenseOp;
                        break;
                    case "licenseSunPosTrck":
                        rv.Value = costPart != null ? costPart.LicenseSunPosTrck : cc.LicenseSunPosTrck;
                        break;
                    case "total":
                        // With a room cost part the total is computed from the project; otherwise
                        // the controller's MainResult is used.
                        rv.Value = costPart != null ? costPart.CalcTotal(prj) : cc.MainResult;
                        break;
                }
                return rv;

            }
            /// <summary>
            /// cobServiceRate is read from project content as a percentage, defaulting to 0.
            /// Example: cost 2000 at rate 15 gives 2000 × 0.15 = 300; without the key the service
            /// cost is 0.
            /// </summary>
            public static double CalcServiceCost(RacProject prj, double raCost)
            {
                double servRate = prj.Content.GetValue("cobServiceRate", 0.0) / 100.0;
                return raCost * servRate;
            }
            #endregion
        }

        /// <summary>
        /// Translates the first parameter as a key through the application module's translation and
        /// returns the text as a string value.
        /// </summary>
        public class FuResourceText : ICalculatorFunction
        {
            private Session _Session;
            internal FuResourceText(Session session)
            {
                _Session = session;
            }

            #region ICalculatorFunction Members

            public string Name
            {
                get { return "ResourceText"; }
            }

            public int ParamCount
            {
                get { return 1; }
            }

            public CalcValue Calulate(CalcValue[] prms)
            {
                CalcValue rv = new CalcValue();
                Translation transl = _Session.AppModTranslation;
                rv.ValueStr = transl.Text(prms[0].ValueStr);
                return rv;
            }

            #endregion
        }

        /// <summary>
        /// Returns a named result chosen by the first parameter; only "distrPerBldg" is handled,
        /// and any other name returns rv as constructed.
        /// </summary>
        public class FuResultValue : ICalculatorFunction
        {
            private Session _Session;
            internal FuResultValue(Session session)
            {
                _Session = session;
            }

            #region ICalculatorFunction Members

            public string Name
            {
                get { return "ResultValue"; }
            }

            public int ParamCount
            {
                get { return 1; }
            }

            public CalcValue Calulate(CalcValue[] prms)
            {
                CalcValue rv = new CalcValue();
                string fktName = prms[0].ValueStr;
                switch(fktName)
                {
                    case "distrPerBldg":
                        int distrPerBldg = 0;
                        Pelvitix.GARRITRO.Rac.DB.Database dataBase = ((RacModule)_Session.AppMod).DataBase;
                        Pelvitix.GARRITRO.Rac.DB.DbTable hwTable = dataBase.GetTable("Hardware");
                        // Collects the Hardware records in group "distr" once, so each room
                        // component below is matched against this list by id.
                        List<Pelvitix.GARRITRO.Rac.DB.DbHardware> hwDbList = hwTable.GetRecords<Pelvitix.GARRITRO.Rac.DB.DbHardware>().FindAll(delegate(Pelvitix.GARRITRO.Rac.DB.DbHardware r) { return r.GroupId == "distr"; });
                        RapVariant currentVariant =
                        ((RacModule)_Session.AppMod).CurrentProject.CurrentVariant;
                        foreach (RapRoom room in currentVariant.Rooms)
                        {
                            foreach (RapHardware comp in room.Components)
                            {
                                // A component counts when its HwId matches a distr record, and its
                                // Count is added. Example: two rooms with 3 and 1 such units give
                                // 4.
                                if (hwDbList.Find(delegate(Pelvitix.GARRITRO.Rac.DB.DbHardware r) { return r.Id == comp.HwId; }) != null)
                                {
                                    distrPerBldg = distrPerBldg + comp.Count;
                                }
                            }
                        }
                        rv.Value = Convert.ToDouble(distrPerBldg);
                        break;
                }
                return rv;
            }

            #endregion
        }
    }
}
