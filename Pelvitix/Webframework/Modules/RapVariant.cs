using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Web;
using System.Xml.Serialization;
using Pelvitix.Util;
using Pelvitix.GARRITRO.Rac.DB;

namespace Pelvitix.Webframework.Modules
{
    /// <summary>Represents a combination of room templates and component templates.</summary>
    public class RapVariant : ICloneable
    {
        /// <summary>Contains census parameters (e.g. number of apartments) of the RAP.</summary>
        public RacProject.AttValues Content = new RacProject.AttValues();

        /// <summary>Name of the variant.</summary>
        [XmlAttribute("name")]
        public string Name;

        /// <summary>List of all room templates.</summary>
        [XmlArrayItem(ElementName = "Room")]
        public List<RapRoom> Rooms = new List<RapRoom>();

        /// <summary>Flag indicating whether a variant is printed.</summary>
        [XmlAttribute("print")]
        public bool Print = true;

        /// <summary>Index of the selected room in the room list.</summary>
        [XmlIgnore]
        public int CurrentRoomIndex;

        public List<RapHardware> Components = new List<RapHardware>();

        /// <summary>Gets the currently selected room. Returns null if there are currently no rooms.</summary>
        [XmlIgnore]
        public RapRoom CurrentRoom
        {
            get
            {
                // An index at or past the end, or negative, yields null instead of throwing, so
                // callers must handle a missing room even when the list is not empty.
                return (CurrentRoomIndex >= 0 && CurrentRoomIndex < Rooms.Count) ? Rooms[CurrentRoomIndex] : null;
            }
        }

        #region ICloneable Members

        /// <summary>Supports cloning, which creates a new instance of a class with the same value as an existing instance.</summary>
        /// <returns>A clone of this instance.</returns>
        public object Clone()
        {
            // MemberwiseClone copies Name, Print and CurrentRoomIndex by value; the collections
            // below are replaced so the copy shares no lists with the original.
            RapVariant newVariant = (RapVariant)MemberwiseClone();
            // Clone elements that would still be referenced otherwise:
            if (Content != null)
                newVariant.Content = (RacProject.AttValues)Content.Clone();
            if (Rooms != null)
            {
                // Each room is cloned on its own, so editing a room in the copy leaves the source
                // variant unchanged.
                newVariant.Rooms = new List<RapRoom>();
                foreach (RapRoom room in Rooms)
                    newVariant.Rooms.Add((RapRoom)room.Clone());
            }
            // The new component list holds the same components as the original, so a cloned
            // variant carries its components.
            if (Components != null)
                newVariant.Components = new List<RapHardware>(Components);
            return newVariant;
        }

        #endregion

        #region Serialization

        /// <summary>After objects have been deserialized from an XML file, they invoke this
        /// method to fill in their Project member.</summary>
        /// <param name="prj">Parent project.</param>
        public void InitAfterLoad(RacProject prj)
        {
            // Content is dereferenced without a check, so a variant whose Content deserialized as
            // null throws here.
            Content.InitAfterLoad(prj);
            foreach (RapRoom r in Rooms)
                r.InitAfterLoad(prj);
        }

        #endregion

        #region Rooms

        /// <summary>Adds a room to the current variant.</summary>
        /// <param name="prj">Project the new template will be added to.</param>
        /// <param name="srcIndex">Index of the template to copy. If &lt; 0, create empty template.</param>
        public RapRoom AddRoom(RacProject prj, int srcIndex)
        {
            RapRoom result = null;

            // Create a new room or copy an existing one:
            if (srcIndex < 0)
            {
                // A new room gets its project before any defaults are applied, and the defaults
                // are set only after it is in the list.
                result = new RapRoom();
                result.Content.SetProject(prj);
            }
            else
            {
                // A source index past the end throws ArgumentOutOfRangeException before anything
                // is added or the project is marked dirty.
                RapRoom srcRoom = Rooms[srcIndex];
                // The copy keeps the source room's attributes and components.
                result = (RapRoom)srcRoom.Clone();
            }

            if (result != null)
            {
                // Add to project:
                prj.DirtyFlag = true;
                Rooms.Add(result);
                // The added room becomes the current room, so CurrentRoom returns it right away.
                CurrentRoomIndex = Rooms.Count - 1;
                if (srcIndex < 0)
                    result.Content.SetDefaults(prj.Database, DbPropertyRecord.StorageLocations.Room);
            }

            return result;
        }

        /// <summary>Deletes the specified room.</summary>
        /// <param name="prj">Parent project.</param>
        /// <param name="roomIdx">Index of room that will be deleted.</param>
        internal void DeleteRoom(RacProject prj, int roomIdx)
        {
            // Only the upper bound is checked; a negative index reaches RemoveAt and throws.
            // CurrentRoomIndex is left as is, so it may now point at a different room or past the
            // end.
            if (roomIdx < Rooms.Count)
            {
                Rooms.RemoveAt(roomIdx);
                prj.DirtyFlag = true;
            }
        }

        #endregion

        #region Usage counters

        /// <summary>
        /// Holds an attribute ID, a value ID and the count for that pair.
        /// </summary>
        private class UsageCounter
        {
            internal string AttId;
            internal string ValId;
            internal int Count;
            internal UsageCounter(string attId, string valId, int count) { AttId = attId; ValId = valId; Count = count; }
            /// <summary>Constructor used when the key is the concatenation "attId.valId" (without quotes).</summary>
            /// <param name="combinedKey">Concatenation of attribute ID and value ID.</param>
            /// <param name="count">Usage count.</param>
            internal UsageCounter(string combinedKey, int count) { SplitKey(combinedKey, out AttId, out ValId); Count = count; }
            internal static void SplitKey(string combinedKey, out string attId, out string valId)
            {
                // Only the first two parts are kept; for "a.b.c" AttId is "a" and ValId is "b".
                // With no dot ValId is null.
                string[] s = combinedKey.Split('.');
                attId = s[0];
                valId = (s.Length > 1) ? s[1] : null;
            }
        }

        /// <summary>Counts how often a hardware component is used in the variant.</summary>
        /// <param name="costAttId">String in the form "cost_type_id". Currently type must be "hw" and id is the name
        /// of the hardware part to count, or type must be "rf" and id is the "reference function"
        /// to count (e.g. reference_concierge).</param>
        /// <param name="db">Component database that defines the reference functions.</param>
        /// <param name="room">Count only selected room, or, if null, count all rooms.</param>
        /// <returns>Rounded usage count.</returns>
        public int CountUsage(String costAttId, Database db, RapRoom room = null)
        {
            double Count = 0;
            // The ID is expected as three parts, e.g. "cost_hw_X" gives costRef {"cost","hw","X"};
            // an ID with another underscore gives more parts and counts zero.
            string[] costRef = costAttId.Split('_');
            if (costRef[0] == "cost" && costRef.Length == 3) // (should always be true)
            {
                switch (costRef[1])
                {
                    case "hw":
                        {
                            string hwId = costRef[2];
                            foreach (RapRoom r in Rooms)
                            {
                                if (room == null || room == r)
                                {
                                    // roomCount is read here but not used in the sum, so hardware
                                    // counts are added once per room template, not scaled by room
                                    // count.
                                    double roomCount = r.Content.GetValue("roomCount", 0);
                                    // Sum up all occurences of the counter attribute:
                                    foreach (RapHardware rhw in r.Components)
                                    {
                                        // Only exact, case-sensitive matches of the hardware ID
                                        // are counted.
                                        if (rhw.HwId == hwId)
                                            Count += rhw.Count;
                                    }
                                }
                            }
                        }
                        break;
                    case "rf":
                    {
                            foreach (RapRoom r in Rooms)
                            {
                                if (room == null || room == r)
                                {
                                    double roomCount = r.Content.GetValue("roomCount", 0.0);
                                    double sgmPerRoom = r.Content.GetValue("sgmPerRoom", 0.0);
                                    double instIndCount = r.CountFunctionUsage(db, costRef[2], null);
                                    // Example: 2 uses per template times 10 rooms times 1.5 gives
                                    // 30. A missing roomCount or sgmPerRoom defaults to 0 and
                                    // removes that room from the total.
                                    Count += instIndCount * roomCount * sgmPerRoom;
                                }
                            }
                        }
                        break;
                }
            }
            // Fractional totals are rounded up, so 30.2 becomes 31.
            return RapHardware.RoundUp(Count);
        }

        #endregion
    }

    /// <summary>A room template in a RAP, i.e. an instance of a bathroom, kitchen, etc.</summary>
    public class RapRoom : ICloneable
    {
        /// <summary>Contains all room properties (attributes, e.g. features of the room, costs, etc.).</summary>
        public RacProject.AttValues Content = new RacProject.AttValues();

        public List<RapHardware> Components = new List<RapHardware>();

        /// <summary>Gets the name of the room.</summary>
        [XmlIgnore]
        public string Name
        {
            get
            {
                // Returns null when roomName is missing or is not a string.
                return Content.GetValue("roomName") as string;
            }
        }

        #region Serialization

        /// <summary>After objects have been deserialized from an XML file, they invoke this
        /// method to fill in their Project member.</summary>
        /// <param name="prj">Parent project.</param>
        public void InitAfterLoad(RacProject prj)
        {
            Content.InitAfterLoad(prj);
        }

        #endregion

        #region ICloneable Members

        /// <summary>Supports cloning, which creates a new instance of a class with the same value as an existing instance.</summary>
        /// <returns>A clone of this instance.</returns>
        public object Clone()
        {
            RapRoom newRoom = (RapRoom)this.MemberwiseClone();
            // Clone elements that would still be referenced otherwise:
            if (Content != null)
                newRoom.Content = (RacProject.AttValues)Content.Clone();
            // Components are copied into a new list, so the clone does not share the
            // original's list. This throws if Components is null.
            newRoom.Components = new List<RapHardware>(Components);
            return newRoom;
        }

        #endregion

        #region Reference functions

        /// <summary>Counts how often a reference function is used.</summary>
        /// <param name="db">Component database.</param>
        /// <param name="rfct">Reference function name.</param>
        /// <param name="valId">Value ID to match, or null if counting is independent of value.</param>
        /// <returns>Sum of all attribute values with ID.</returns>
        public double CountFunctionUsage(Database db, string rfct, string valId)
        {
            double result = 0;
            // A reference function maps to a list of attribute IDs, and the result sums the usage
            // of each. An unknown function gives 0.
            List<string> tableReferences = db.GetTableReferences(rfct);
            if (tableReferences != null)
            {
                foreach (string attId in tableReferences)
                    result += CountUsage(db, attId, valId);
            }
            return result;
        }

        /// <summary>Counts how often an attribute is used.</summary>
        /// <param name="db">Component database.</param>
        /// <param name="attId">Attribute name.</param>
        /// <param name="valId">Value ID to match, or null if counting is independent of value.</param>
        /// <returns>Sum of all attribute values with ID.</returns>
        public double CountUsage(Database db, string attId, string valId)
        {
            double result = 0;
            RacProject.AttValue attValObj = Content.GetAttValObj(attId);
            // Attributes that are missing or not marked as used in this room add nothing.
            if (attValObj != null && attValObj.Used) // Is attribute used in this room template?
            {
                DbPropertyRecord attDef = db.GetAttDef(attId);
                // With no attribute definition the key becomes "GrpSelected_" and, if that is
                // missing, falls back to selected.
                string grpId = (attDef != null) ? attDef.GroupId : null;
                // Groups can be locked with a checkbox in RAC. If this checkbox is unchecked, all
                // properties belonging to that group will be ignored (e.g. groupLockFittings).
                bool groupSelected = Content.GetValue("GrpSelected_" + grpId, true);
                if (groupSelected)
                {
                    if (valId != null) // Check if value equals valId?
                    {
                        string roomValId = Content.GetValue(attId) as string;
                        // Compared as strings with ordinal equality; a non-string value is read as
                        // null and never matches a non-null valId.
                        if (roomValId == valId) // Equals this room's enum value?
                            result = Content.GetValue(attId + "Count", 0.0);
                    }
                    else // Independent of value:
                        result = Content.GetValue(attId + "Count", 0.0);
                }
            }
            return result;
        }

        #endregion
    }
}
