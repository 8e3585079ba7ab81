/*
 * Drives the RAC module through Client the way a client page does: each step sends a query (tab
 * click, value change, cell action or dialog button) and reads the Reply text. In that text, table
 * rows are "[WebDataStructure Ident=...]" blocks of tab-indented lines. The private helpers find a
 * row by the text in its name cell (Key), cut out a cell as the reply last sent it (CellBlock,
 * Cell, Price), and build the queries (Tab, Set, Send). Row keys found in one reply are reused in
 * later ones, so the tests rely on the keys staying the same when a panel is sent again. Each test
 * builds its own Client and starts a new project.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace RAC.Tests
{
    /// <summary>
    /// The project jobs from the start, as a client runs them, on the reference database GB/en. A new project has one
    /// room type: 10 rooms of 1 segment, 2 segments per distribution box, push-buttons, 2 DALI groups, one venetian
    /// blind and one radiator valve per segment; services are 15 % of the room automation hardware.
    /// </summary>
    [Collection("site")]
    public class ProjectJobTests
    {
        /// <summary>
        /// These are the ids of the tables the replies fill: room properties, Sgm properties,
        /// equipment, the building's cost overview and the component list.
        /// </summary>
        private const string Room = "tabContentroomPanel", Sgm = "tabContentsgmPanel", Equip = "tabContentequipPanel";
        private const string Cost = "tabContentcostOvBuildingPanel", Comp = "dbgTabComponents";
        private readonly SiteFixture _Site;

        public ProjectJobTests(SiteFixture site)
        {
            _Site = site;
        }

        [Fact]
        public void NewProjectOpensTheContainerWithOneRoomAndItsTotal()
        {
            // The footer's description holds the total of the default project, 6158.25 as the cost
            // test prices it, with a thousands separator.
            Client c = NewProject(out Reply prj);
            Assert.Equal("True", prj.Field("tabProject", "Selected"));
            Assert.Contains("6,158", prj.Field("txtMainResult", "Description"));
            Assert.Equal("United Kingdom", Cell(prj, "tabContentcInfPanel", Key(prj, "tabContentcInfPanel", "Country"), "val"));
            // The room's name comes from the formula RoomName().
            Reply rooms = c.Do(Tab("tabRooms"));
            // Only the trailing 1 of the generated name is fixed, and the room tab strip lists
            // this one name and no other.
            string name = Cell(rooms, Room, Key(rooms, Room, "Name"), "val");
            Assert.EndsWith("1", name);
            Assert.Equal(new[] { name }, Values(rooms.Block("tabsRooms")));
        }

        [Fact]
        public void ProjectInfoIsStoredAndTheFooterSentAgain()
        {
            Client c = NewProject(out Reply prj);
            string row = Key(prj, "tabContentpInfPanel", "Project name");
            // The reply to the change holds the stored value and sends the footer txtMainResult
            // again; leaving for tabBuilding and coming back shows the value was stored and not
            // just echoed.
            Reply set = Set(c, "tabContentpInfPanel", row, "Harbour Office");
            Assert.Equal("Harbour Office", Cell(set, "tabContentpInfPanel", row, "val"));
            Assert.True(set.Has("txtMainResult"));
            c.Do(Tab("tabBuilding"));
            Assert.Equal("Harbour Office", Cell(c.Do(Tab("tabProject")), "tabContentpInfPanel", row, "val"));
        }

        [Fact]
        public void RequirementSwitchSelectsOneLevelPerRow()
        {
            Client c = NewProject(out _);
            Reply req = c.Do(Tab("tabRequirements"));
            string row = Key(req, "tabRequ", "Demand-controlled ventilation (CO2)");
            // Each requirement row is a switch spread over several columns, and at first val_no is
            // on.
            Assert.Equal("1", Cell(req, "tabRequ", row, "val_no"));
            // Sending 1 to val_must turns val_no off in the same reply, so a row never shows two
            // levels at once.
            Reply sw = Send(c, CellBlock(req, "tabRequ", row, "val_must"), "1");
            Assert.Equal("1", Cell(sw, "tabRequ", row, "val_must"));
            Assert.Equal("0", Cell(sw, "tabRequ", row, "val_no"));
            c.Do(Tab("tabBuilding"));
            Assert.Equal("1", Cell(c.Do(Tab("tabRequirements")), "tabRequ", row, "val_must"));
        }

        [Fact]
        public void BuildingAreaLargerThanTheNetAreaIsMarkedAndANonNumberRefused()
        {
            Client c = NewProject(out _);
            Reply b = c.Do(Tab("tabBuilding"));
            // The net area is typed in, while the automated area comes from the room types and is
            // 145.80 m2 for the default one.
            string inp = Key(b, "tabContent0", "Net floor area of the building"), area = Key(b, "tabContent0", "Automated floor area (room types)");
            Assert.Equal("145.80", Cell(b, "tabContent0", area, "val"));
            // 100 is below the automated 145.80, so the help cell of the automated area gets the
            // errMsg style and a different text; the input itself is shown with two decimals.
            Reply small = Set(c, "tabContent0", inp, "100");
            Assert.Equal("100.00", Cell(small, "tabContent0", inp, "val"));
            Assert.Contains("css=errMsg", CellBlock(small, "tabContent0", area, "help"));
            Assert.NotEqual(Cell(b, "tabContent0", area, "help"), Cell(small, "tabContent0", area, "help"));
            // A non-number is not stored: the field shows the stored value again.
            Assert.Equal("100.00", Cell(Set(c, "tabContent0", inp, "abc"), "tabContent0", inp, "val"));
        }

        [Fact]
        public void RoomsAreRenamedCopiedAndDeletedWithTheirDependentFields()
        {
            Client c = NewProject(out _);
            Reply rooms = c.Do(Tab("tabRooms"));
            // The only room can't be deleted: its button is disabled.
            Assert.Equal("False", rooms.Field("btnDelRoom", "Selected"));
            // Renaming sends the room tab strip again, now holding only Office.
            Assert.Equal(new[] { "Office" }, Values(Set(c, Room, Key(rooms, Room, "Name"), "Office").Block("tabsRooms")));
            // Keys taken from this first rooms reply are used for the panels of every later reply
            // in this test.
            string perDistr = Key(rooms, Sgm, "Segments per distribution box");
            // One segment per distribution box: the layout follows, and the blind type becomes one the list still offers.
            Reply one = Set(c, Sgm, perDistr, "1");
            Assert.Equal(@"Images\sgm_1.png", Cell(one, Sgm, Key(rooms, Sgm, "Layout"), "val"));
            Assert.Equal("knxBlind", Cell(one, Equip, Key(rooms, Equip, "Sun protection type 1"), "val"));
            // App users per room can be entered only for operation by app.
            string op = Key(rooms, Room, "Room operation"), users = Key(rooms, Room, "App users per room");
            // The disabled=true entry sits in the cell's block; after "innovative" the block has
            // no disabled entry at all.
            Assert.Contains("disabled=true", CellBlock(rooms, Room, users, "val"));
            Assert.DoesNotContain("disabled", CellBlock(Set(c, Room, op, "innovative"), Room, users, "val"));

            Reply ask = c.Do(Reply.Query(rooms.Field("btnAddRoom", "action")));
            // The add dialog's id is needed to post the choice, which is field 0 with value 0 and
            // then btnOk.
            Reply added = c.Post("DLGID=" + ask.Dialog() + "&ACTION=ButtonClick&KEY=btnOk", new Dictionary<string, string> { { "0", "0" } });
            List<string> tabs = Values(added.Block("tabsRooms"));
            Assert.Equal(2, tabs.Count);
            Assert.Equal("Office", tabs[0]);
            // The new room shows 1 segment per distribution box, the value set on Office above, so
            // it is a copy of that room; another test posts ID_NEW instead.
            Assert.Equal("1", Cell(added, Sgm, perDistr, "val"));
            Assert.Equal("True", added.Field("btnDelRoom", "Selected"));

            // Formulas over the rooms follow the copy: the cost per m2 and the automated area are those of both rooms.
            Reply details = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=txtMainResult");
            string tab = "tabResults" + details.Dialog();
            // Row 0 of the details is the total and row 7 the cost per m2 in whole units, so row 7
            // times the 291.60 m2 of both rooms must come within 10 % of the total.
            double total = Number(Cell(details, tab, "ROWx0", "1"));
            Assert.InRange(Number(Cell(details, tab, "ROWx7", "1")) * 291.6, total * 0.9, total * 1.1);
            c.Do("DLGID=" + details.Dialog() + "&ACTION=ButtonClick&KEY=btnCancel");
            // 291.60 is twice the 145.80 of one room type, so the copy counts toward the automated
            // area.
            Assert.Equal("291.60", Price(c.Do(Tab("tabBuilding")), "tabContent0", "Automated floor area (room types)"));

            // The delete button's action asks first, and after Yes in that dialog only Office is
            // left.
            Reply confirm = c.Do(Reply.Query(c.Do(Tab("tabRooms")).Field("btnDelRoom", "action")));
            Reply deleted = c.Do("DLGID=" + confirm.Dialog() + "&ACTION=ButtonClick&KEY=Yes");
            Assert.Equal(new[] { "Office" }, Values(deleted.Block("tabsRooms")));
        }

        [Fact]
        public void DeviceCablingEnablesTheRowsOfTheDevicesInUse()
        {
            Client c = NewProject(out _);
            Reply inst = c.Do(Tab("tabInstallation"));
            const string devices = "tabContentsensorsPanel";
            string wire = Key(inst, "tabContentwireCostPanel", "Include device cabling");
            string valve = Key(inst, devices, "Thermal valve actuator 24 V"), presence = Key(inst, devices, "Presence detector");
            // Device rows stay disabled until device cabling is included; after that only the
            // devices the room uses are enabled.
            Assert.Contains("disabled=true", CellBlock(inst, devices, valve, "val"));
            // Send takes the switch's own action and puts 1 where the client would fill in the
            // value. The cabling adds 88 + 72 = 160 to 6158.25.
            Reply on = Send(c, CellBlock(inst, "tabContentwireCostPanel", wire, "val"), "1");
            Assert.DoesNotContain("disabled", CellBlock(on, devices, valve, "val"));
            // No presence detectors are used in the room.
            Assert.Contains("disabled=true", CellBlock(on, devices, presence, "val"));
            // 10 valves x 8 m x 1.10 and 10 push-button interfaces x 8 m x 0.90
            Assert.Contains("6,318", on.Field("txtMainResult", "Description"));
        }

        [Fact]
        public void CalculationCountsAndPricesTheDefaultRoomAndItsCabling()
        {
            Client c = NewProject(out _);
            c.Do(Tab("tabCost"));
            // Inside tabCost, the second-level strip tabsL2 switches between components (tcpComp)
            // and costs (tcpCost).
            Reply comp = c.Do("ACTION=ActionLinkClick&KEY=tabsL2&VALUE=tcpComp");
            Dictionary<string, string> counts = new Dictionary<string, string>();
            // Column 2 of a component row holds the name and column 1 the count; if a name is sent
            // twice, the count of its last row is kept.
            foreach (Match row in Rows(comp, Comp))
                counts[Cell(comp, Comp, row.Groups[1].Value, "2")] = Cell(comp, Comp, row.Groups[1].Value, "1");
            // 10 rooms of 1 segment, at 2 segments per box, give 5 boxes and 5 stations; one
            // push-button interface per room gives 10.
            Assert.Equal(new Dictionary<string, string>
            {
                { "Segment distribution box, 2 segments", "5" }, { "Room automation station S (1-2 segments)", "5" },
                { "IO module, 8 digital inputs", "3" }, { "Push-button interface, 4 inputs", "10" },
                { "IO module, 8 relay outputs", "3" }, { "Plug connector for blind drives", "10" },
                { "Plug connector, 5-pole", "20" }, { "Thermal valve actuator 24 V", "10" }
            }, counts);
            Reply cost = c.Do("ACTION=ActionLinkClick&KEY=tabsL2&VALUE=tcpCost");
            // Engineering and commissioning is 15 % of the hardware: 5355 x 0.15 = 803.25, and
            // 5355 + 803.25 = 6158.25.
            Assert.Equal("5355.00", Price(cost, Cost, "Room automation hardware"));
            Assert.Equal("803.25", Price(cost, Cost, "Engineering and commissioning"));
            Assert.Equal("6158.25", Price(cost, Cost, "Total"));

            Reply inst = c.Do(Tab("tabInstallation"));
            Send(c, CellBlock(inst, "tabContentwireCostPanel", Key(inst, "tabContentwireCostPanel", "Include device cabling"), "val"), "1");
            Send(c, CellBlock(inst, "tabContentwireCostPanel", Key(inst, "tabContentwireCostPanel", "Include network cabling"), "val"), "1");
            c.Do(Tab("tabCost"));
            cost = c.Do("ACTION=ActionLinkClick&KEY=tabsL2&VALUE=tcpCost");
            // 10 x 8 x 1.10 + 10 x 8 x 0.90 = 160.00, the same amount the footer test adds.
            Assert.Equal("160.00", Price(cost, Cost, "Device cabling"));
            // Riser 15 m x 2.40, and per room type 5 boxes x 2 segments x 2.70 m x 2.40
            Assert.Equal("100.80", Price(cost, Cost, "Network cabling"));
            // The room type panel carries only its own share, 64.80; the riser's 15 x 2.40 = 36.00
            // is counted for the building, giving 36.00 + 64.80 = 100.80.
            Assert.Equal("64.80", Price(cost, "tabContentcostOvRoomTypePanel_0", "Network cabling"));
            // Cabling is added without the 15 %: 6158.25 + 160.00 + 100.80 = 6419.05.
            Assert.Equal("6419.05", Price(cost, Cost, "Total"));
        }

        [Fact]
        public void LicencesAndBuildingDevicesFollowTheRoomOptions()
        {
            Client c = NewProject(out _);
            Reply rooms = c.Do(Tab("tabRooms"));
            // Operation by app removes the push-buttons, and the two equipment switches bring in
            // their licences.
            Set(c, Room, Key(rooms, Room, "Room operation"), "innovative");
            Send(c, CellBlock(rooms, Equip, Key(rooms, Equip, "Sun position tracking"), "val"), "1");
            Send(c, CellBlock(rooms, Equip, Key(rooms, Equip, "Automatic slat control"), "val"), "1");
            c.Do(Tab("tabCost"));
            Reply cost = c.Do("ACTION=ActionLinkClick&KEY=tabsL2&VALUE=tcpCost");
            // 10 rooms x 1 user x 35; sun position tracking 10 x 1 drive x 6, raised to the minimum of 450
            Assert.Equal("350.00", Price(cost, Cost, "App operation licences"));
            Assert.Equal("450.00", Price(cost, Cost, "Sun position tracking licence"));
            Assert.NotEqual("", Price(cost, Cost, "Automatic slat control licence"));
            // The web server (843) and the weather station (1247) come once per building; push-buttons
            // (10 x 41) and their IO modules (3 x 95) are gone.
            Assert.Equal("6750.00", Price(cost, Cost, "Room automation hardware"));
            // The hardware is 5355 + 843 + 1247 - 410 - 285 = 6750. Adding 15 % services (1012.50)
            // and the 350 and 450 licences gives 8562.50.
            Assert.Equal("8562.50", Price(cost, Cost, "Total"));
        }

        [Fact]
        public void ResultsShowTheBuildingFiguresAndAPanelPerRoom()
        {
            Client c = NewProject(out _);
            Reply rooms = c.Do(Tab("tabRooms"));
            Reply ask = c.Do(Reply.Query(rooms.Field("btnAddRoom", "action")));
            // With ID_NEW the new room has the default 2 segments per distribution box, as the box
            // count below shows, and it is the room the following changes reach.
            c.Post("DLGID=" + ask.Dialog() + "&ACTION=ButtonClick&KEY=btnOk", new Dictionary<string, string> { { "0", "ID_NEW" } });
            // Keys from the reply before the room was added still fit the second room's panels.
            Set(c, Room, Key(rooms, Room, "Number of rooms"), "4");
            Set(c, Sgm, Key(rooms, Sgm, "Segments per room"), "1.5");
            // RoomsPerBuilding, SegmentsPerBuilding, BuildingArea and ResultValue("distrPerBldg") over both rooms
            Reply res = c.Do(Tab("tabCost"));
            // There are 10 + 4 = 14 rooms and 10 x 1 + 4 x 1.5 = 16 segments. At 14.58 m2 per
            // segment (145.80 / 10) that is 233.28, and the boxes are 10 / 2 + 6 / 2 = 8.
            Assert.Equal("14.00", Price(res, "tabBuilding", "Rooms in the building"));
            Assert.Equal("16.00", Price(res, "tabBuilding", "Segments in the building"));
            Assert.Equal("233.28", Price(res, "tabBuilding", "Automated floor area"));
            Assert.Equal("8.00", Price(res, "tabBuilding", "Distribution boxes"));

            Reply cost = c.Do("ACTION=ActionLinkClick&KEY=tabsL2&VALUE=tcpCost");
            // Panel 0 is the first room type: its description is the tab name taken before the
            // second room was added.
            Assert.Equal(Values(rooms.Block("tabsRooms"))[0], cost.Field("costOvRoomTypePanel_0", "Description"));
            Assert.True(cost.Has("costOvRoomTypePanel_1"));
            double sum = Number(Price(cost, "tabContentcostOvRoomTypePanel_0", "Total room type")) + Number(Price(cost, "tabContentcostOvRoomTypePanel_1", "Total room type"));
            // The totals of the room types add up to the building total, to 2 decimals.
            Assert.Equal(Number(Price(cost, Cost, "Total")), sum, 2);

            Reply comp = c.Do("ACTION=ActionLinkClick&KEY=tabsL2&VALUE=tcpComp");
            // The hwGrp column appears only after the btnDbgCols action, which also brings
            // hardware ids such as ShadingTypes.stop3pos230V into the reply.
            Assert.False(comp.Has("hwGrp"));
            Reply dbg = c.Do(Reply.Query(comp.Field("btnDbgCols", "action")));
            Assert.True(dbg.Has("hwGrp"));
            Assert.Contains("ShadingTypes.stop3pos230V", dbg.Text);
        }

        [Fact]
        public void CostDetailsShowTheFiguresOfTheCurrentVariantAndClose()
        {
            Client c = NewProject(out Reply prj);
            Reply details = c.Do(Reply.Query(prj.Field("txtMainResult", "action")));
            string dlg = details.Dialog();
            // These are column 1 of the results rows in order, in whole units with grouping. They
            // include the total 6158.25, the hardware 5355 and the services 803.25. 616 is 6158.25
            // / 10 for 10 rooms of one segment each, and 42 is 6158.25 / 145.80 m2.
            Assert.Equal(new[] { "6,158", "5,355", "803", "0", "0", "616", "616", "42" }, Rows(details, "tabResults" + dlg).ConvertAll(m => Cell(details, "tabResults" + dlg, m.Groups[1].Value, "1")));
            // The dialog's cancel action is sent with its DLGID in front; after closing, the reply
            // marks the dialog invisible.
            Reply closed = c.Do("DLGID=" + dlg + "&" + Reply.Query(details.Field("btnCancel", "action")));
            Assert.Equal("False", closed.Field(dlg, "Visible"));
        }

        [Fact]
        public void VariantsAreCopiedRenamedMovedDeletedAndPicked()
        {
            Client c = NewProject(out _);
            Reply rooms = c.Do(Tab("tabRooms"));
            // The variant menu shows the current variant's name, and its action opens the variant
            // dialog, whose id goes in front of every later step.
            string first = rooms.Field("menBarVarName", "Value");
            Reply sel = c.Do(Reply.Query(rooms.Field("menBarVarName", "action")));
            string dlg = "DLGID=" + sel.Dialog() + "&";
            // Row 0 is copied to a new row 1, which is renamed and moved up, so Option B becomes
            // row 0 and the first variant row 1; copying row 1 then adds row 2, and that row is
            // selected.
            c.Do(dlg + "ACTION=CellClick&KEY=ROWx0&COL=colCopy");
            c.Do(dlg + "ACTION=ValueUpdate&KEY=ROWx1&COL=colName&VALUE=Option%20B");
            c.Do(dlg + "ACTION=CellClick&KEY=ROWx1&COL=colUp");
            Reply copied = c.Do(dlg + "ACTION=CellClick&KEY=ROWx1&COL=colCopy");
            string tab = "tabVar" + sel.Dialog();
            Assert.Equal("Option B", Cell(copied, tab, "ROWx0", "colName"));
            Assert.Equal(first, Cell(copied, tab, "ROWx1", "colName"));
            Assert.Equal("True", copied.Field("ROWx2", "Selected"));
            // Delete asks in a dialog of its own, and after Yes the table keeps 2 rows.
            Reply ask = c.Do(dlg + "ACTION=CellClick&KEY=ROWx2&COL=colDelete");
            Reply deleted = c.Do("DLGID=" + ask.Dialog() + "&ACTION=ButtonClick&KEY=Yes");
            Assert.Equal(2, Rows(deleted, tab).Count);
            c.Do(dlg + "ACTION=RowSelect&KEY=ROWx0");
            // Row 0 was selected before Cancel, and the menu then shows Option B, so Cancel keeps
            // the variant picked in the table.
            Reply closed = c.Do(dlg + "ACTION=ButtonClick&KEY=btnCancel");
            Assert.Equal("Option B", closed.Field("menBarVarName", "Value"));

            // The picked variant is calculated on its own: costs per room are those of its 5 rooms.
            Set(c, Room, Key(rooms, Room, "Number of rooms"), "5");
            Reply details = c.Do("MODULE=RAC&ACTION=ServerEvent&KEY=txtMainResult");
            tab = "tabResults" + details.Dialog();
            double total = Number(Cell(details, tab, "ROWx0", "1"));
            // Row 5 is the cost per room in whole units, so 5 times it can miss the total by up to
            // 2.5; the test allows 5.
            Assert.InRange(Number(Cell(details, tab, "ROWx5", "1")) * 5, total - 5, total + 5);
        }

        private Client NewProject(out Reply prj)
        {
            // Each test gets its own Client on the shared site and starts the GB database in
            // English; the reply to lnkMenuNew is the one that first shows the project tab.
            Client c = new Client(_Site);
            c.Start("GB", "en");
            prj = c.Do("ACTION=Menu&KEY=lnkMenuNew");
            return c;
        }

        private static string Tab(string tab)
        {
            return "ACTION=TabClick&KEY=tabsMain&VALUE=" + tab;
        }

        /// <summary>
        /// A value typed into a property's value field.
        /// </summary>
        private static Reply Set(Client c, string table, string row, string value)
        {
            // The value is escaped for the query, so a space travels as %20; table is sent as PAGE
            // and names the panel whose row changes.
            return c.Do("PAGE=" + table + "&ACTION=ModifyProperty&KEY=" + row + "&COL=val&VALUE=" + Uri.EscapeDataString(value));
        }

        /// <summary>
        /// The action of a cell (a switch or checkbox) sent with the value the client fills in.
        /// </summary>
        private static Reply Send(Client c, string cell, string value)
        {
            // The cell's action line ends with ";\r"; its placeholder VALUE:"value" is swapped for
            // the real value before the action goes to Reply.Query.
            string action = Regex.Match(cell, @"action=(.*);\r").Groups[1].Value;
            return c.Do(Reply.Query(action.Replace("VALUE:\"value\"", "VALUE:\"" + value + "\"")));
        }

        private static List<string> Values(string block)
        {
            List<string> values = new List<string>();
            // Only lines indented by exactly two tabs that start with Value= count, taken in the
            // order the block sends them.
            foreach (Match m in Regex.Matches(block, @"^\t\tValue=(.*);\r$", RegexOptions.Multiline))
                values.Add(m.Groups[1].Value);
            return values;
        }

        private static double Number(string text)
        {
            // NumberStyles.Number with the invariant culture reads "6,158" as 6158 and "291.60" as
            // 291.6.
            return double.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The rows of a table the reply sends (whole rows and cell updates), group 1 is the row key.
        /// </summary>
        private static List<Match> Rows(Reply r, string table, string row = @"ROWx\d+")
        {
            List<Match> rows = new List<Match>();
            // A row block runs from its header to the first line that does not start with a tab.
            // It belongs to the table only if it has a line with two tabs, the table name and
            // =True. The row argument is a regex pattern: the default takes any ROWx key, and
            // CellBlock passes a single key.
            foreach (Match b in Regex.Matches(r.Text, @"^\[WebDataStructure Ident=(" + row + @")\];\r\n(?:\t.*\r\n)*", RegexOptions.Multiline))
                if (b.Value.Contains("\t\t" + table + "=True;\r"))
                    rows.Add(b);
            return rows;
        }

        /// <summary>
        /// The key of the table's row whose name cell shows this name.
        /// </summary>
        private static string Key(Reply r, string table, string name)
        {
            // Only a name cell that is not selected and whose value equals the whole name matches;
            // without a match the key is null.
            Match row = Rows(r, table).Find(b => b.Value.Contains("\t[DomainValue Ident=name];\r\n\t\tSelected=False;\r\n\t\tValue=" + name + ";\r"));
            return row == null ? null : row.Groups[1].Value;
        }

        /// <summary>
        /// A cell as the reply last sends it: the row's domain value, or an update of the cell (updateCol).
        /// </summary>
        private static string CellBlock(Reply r, string table, string row, string col)
        {
            string cell = null;
            // Blocks are read in reply order and the last one wins, so an update sent after the
            // whole row gives the current value. An updateCol block for this column is taken
            // whole; otherwise only that column's DomainValue part is kept.
            foreach (Match b in Rows(r, table, row))
            {
                Match m = Regex.Match(b.Value, @"\t\[DomainValue Ident=" + col + @"\];\r\n(?:\t\t.*\r\n)*");
                if (b.Value.Contains("\t\tupdateCol=" + col + ";\r"))
                    cell = b.Value;
                else if (m.Success)
                    cell = m.Value;
            }
            return cell;
        }

        private static string Cell(Reply r, string table, string row, string col)
        {
            // Takes the first Description or Value line of the cell; a missing cell gives null
            // instead of an exception.
            Match m = Regex.Match(CellBlock(r, table, row, col) ?? "", @"^\t+(?:Description|Value)=(.*);\r$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : null;
        }

        private static string Price(Reply r, string table, string name)
        {
            // The val cell is returned as sent, such as "5355.00", so the tests compare prices as
            // text.
            return Cell(r, table, Key(r, table, name), "val");
        }
    }
}
