/*
 * Builds a single chart control from an ordered list of WebDataStructure items and lets subclasses
 * style it through virtual hooks. CreateChart walks the list once. A Chart item creates the
 * control on its first occurrence and adds one chart area per Chart item. A ChartSeries item adds
 * a series to the area named by its parent_id, with one legend per area and data points from its
 * Domain. Any item's "ChartLayout" auxiliary swaps the layout for itself and all later items, and
 * the layout's ChartType decides the type of the series that follow. Chart items must come before
 * their series, since series look up their area by name in the chart already built.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.DataVisualization.Charting;
using System.Drawing;
using System.Globalization;

namespace Pelvitix.Webframework
{
    public class ChartLayout
    {
        /// <summary>
        /// Defaults to Column. Subclasses can set it, and CreateChart copies it, at each Chart
        /// item, to the series listed after that item.
        /// </summary>
        protected SeriesChartType _ChartType = SeriesChartType.Column;

        public SeriesChartType ChartType
        {
            get { return _ChartType; }
        }


        public static Chart CreateChart(List<WebDataStructure> webData)
        {
            Chart ctl = null;
            ChartLayout cly = null;
            ChartArea cha = null;

            // formats
            Font myChartFontTitle = new Font("Arial", 10, FontStyle.Bold);
            Font myChartFontAxis = new Font("Arial", 8);

            SeriesChartType smstype = SeriesChartType.Column;
            foreach (WebDataStructure wds in webData)
            {
                // An item's own "ChartLayout" entry replaces the current layout and stays in
                // effect for later items. The default ChartLayout is only created when no layout
                // has been seen yet.
                if (wds.Auxiliaries.ContainsKey("ChartLayout"))
                    cly = (ChartLayout)wds.Auxiliaries["ChartLayout"];
                else if (cly == null)
                    cly = new ChartLayout();
                switch (wds.Type)
                {
                case DisplayType.Chart:
                    // Only the first Chart item creates the control, so the event handlers and
                    // FormatChart come from the layout current at that item, and later Chart items
                    // only add areas. Width and height default to 600 by 500.
                    if (ctl == null)
                    {
                        ctl = new Chart();
                        ctl.PostPaint += cly.Chart_PostPaint;
                        ctl.PrePaint += cly.Chart_PrePaint;
                        ctl.CustomizeLegend += cly.Chart_CustomizeLegend;

                        ctl.ID = wds.Ident;
                        if (wds.Auxiliaries.ContainsKey("width"))
                            ctl.Width = System.Convert.ToInt32(wds.Auxiliaries["width"]);
                        else
                            ctl.Width = 600;

                        if (wds.Auxiliaries.ContainsKey("height"))
                            ctl.Height = System.Convert.ToInt32(wds.Auxiliaries["height"]);
                        else
                            ctl.Height = 500;

                        cly.FormatChart(ctl);
                    }

                    // Each Chart item adds a new area named after its Ident, which series items
                    // refer to through parent_id.
                    cha = InitChartArea(ctl, wds.Ident, wds.Description, myChartFontTitle,
                        (string)wds.Auxiliaries["ChartYTitle"], (string)wds.Auxiliaries["ChartXTitle"],
                        (string)wds.Auxiliaries["ChartY2Title"], (string)wds.Auxiliaries["ChartX2Title"],
                        myChartFontAxis);
                    cly.FormatArea(cha);
                    // Series listed after this Chart item use this layout's chart type, even if
                    // they bring their own layout.
                    smstype = cly.ChartType;
                    break;
                case DisplayType.ChartSeries:
                    // A series whose parent_id is null or names no existing area yields null and
                    // is skipped together with its data.
                    Series se = InitSeriesAndLegend(cly, ctl, (string)wds.Auxiliaries["parent_id"],
                        wds.Description, smstype, (string)wds.Auxiliaries["color"], myChartFontAxis);
                    if (se != null)
                    {
                        // se.ChartArea holds the area's name, so this indexes the same area the
                        // series was placed in. FormatAxes runs before the points are added and
                        // FormatDataPoint after.
                        cly.FormatAxes(wds.Domain, ctl.ChartAreas[se.ChartArea]);
                        InitSecondaryAxes(se, (string)wds.Auxiliaries["ChartYAxisType"], (string)wds.Auxiliaries["ChartXAxisType"]);
                        InitDataPoints(se, wds.Domain);
                        cly.FormatDataPoint(se);
                    }
                    break;
                }
            }

            // FinishChart runs once, on the layout current after the last item, which may differ
            // from the layout whose handlers were wired.
            if (ctl != null && cly != null)
                cly.FinishChart(ctl);

            return ctl;
        }

        /// <summary>
        /// Each new area is aligned with the area added just before it, so stacked areas line up;
        /// the first area has nothing to align with.
        /// </summary>
        private static ChartArea InitChartArea(Chart ch, string ident, string description, 
            Font myChartFontTitle, 
            string axisYTitle, string axisXTitle,
            string axisY2Title, string axisX2Title,
            Font myChartFontAxis)
        {
            ChartArea lastChartArea=null;
            if (ch.ChartAreas.Count > 0)
                lastChartArea = ch.ChartAreas[ch.ChartAreas.Count - 1];

            ChartArea ca = new ChartArea(ident);
            if (lastChartArea != null)
                ca.AlignWithChartArea = lastChartArea.Name;
            ch.ChartAreas.Add(ca);

            Title t = new Title(description);
            t.Font = myChartFontTitle;
            ch.Titles.Add(t);
            // The title is tied to this area but drawn outside it.
            t.DockedToChartArea = ident;
            t.IsDockedInsideChartArea = false;
            
            if (axisYTitle != null)
                ca.AxisY.Title = axisYTitle;
            if (axisXTitle != null)
                ca.AxisX.Title = axisXTitle;

            // Secondary axes start disabled and are only turned on by a non-null title; null
            // primary titles leave those axes untitled.
            ca.AxisX2.Enabled = AxisEnabled.False;
            ca.AxisY2.Enabled = AxisEnabled.False;
            if (axisY2Title != null)
            {
                ca.AxisY2.Enabled = AxisEnabled.True;
                ca.AxisY2.Title = axisY2Title;
            }
            if (axisX2Title != null)
            {
                ca.AxisX2.Enabled = AxisEnabled.True;
                ca.AxisX2.Title = axisX2Title;
            }
            
            ca.AxisX.TitleFont=myChartFontAxis;
            ca.AxisY.TitleFont=myChartFontAxis;
            ca.AxisX2.TitleFont=myChartFontAxis;
            ca.AxisY2.TitleFont=myChartFontAxis;

            ca.AxisX.LabelStyle.Font = myChartFontAxis;
            ca.AxisY.LabelStyle.Font = myChartFontAxis;
            ca.AxisX2.LabelStyle.Font = myChartFontAxis;
            ca.AxisY2.LabelStyle.Font = myChartFontAxis;


            return ca;
        }

        /// <summary>
        /// The series is added to the chart before its name, color or legend are set, and it is
        /// bound to the area through the area's name.
        /// </summary>
        private static Series InitSeriesAndLegend(ChartLayout cly, Chart ch, string parentId, string description, SeriesChartType seType, string cs,
            Font myChartFontAxis)
        {
            Series se = null;
            if(parentId!=null)
            {
                ChartArea ca;
                if((ca = ch.ChartAreas.FindByName(parentId))!=null)
                {
                    se = new Series();
                    ch.Series.Add(se);
                    se.ChartArea = ca.Name;
                    se.ChartType = seType;

                    int color;
                    // The color string is read as an int packed as ARGB. "0x"-prefixed text is
                    // parsed as hex, and anything else as decimal. Color.FromArgb(int) takes the
                    // top byte as alpha, so in "0xFF336699" FF is the alpha. Text that does not
                    // parse throws.
                    if(cs!=null)
                    {
                        if(cs.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
                            color = int.Parse(cs.Substring(2), NumberStyles.HexNumber);
                        else
                            color = int.Parse(cs);
                        se.Color = Color.FromArgb(color);
                    }

                    bool withDescription = false;
                    if (description != null &&
                        description != String.Empty)
                    {
                        withDescription = true;
                        // Series names must be unique within the chart, and a clash is caught as
                        // ArgumentException. Up to three attempts are made, each appending "_"
                        // plus the series count. For example, "Sales" with 3 series becomes
                        // "Sales_3", then "Sales_3_3". Setting i to 0 ends the loop on success.
                        for (int i = 3; i > 0; i--)
                        {
                            try
                            {
                                se.Name = description;
                                i = 0;
                            }
                            catch (ArgumentException)
                            {
                                description += "_" + ch.Series.Count;
                            }
                        }
                    }

                    Legend legend;
                    // There is one legend per area, named "Le" plus the area name. A failed lookup
                    // lands in the catch, which creates and registers the legend.
                    string legName = "Le" + parentId;
                    // try to get this Legend, if fails, create a new one
                    try
                    {
                        legend = ch.Legends[legName];
                    }
                    catch (Exception)
                    {
                        legend = new Legend(legName);
                        legend.DockedToChartArea = parentId;
                        legend.IsDockedInsideChartArea = false;
                        legend.Docking = Docking.Bottom;
                        ch.Legends.Add(legend);
                        legend.BackColor = Color.FromArgb(235, 235, 235);
                        legend.Font = myChartFontAxis;

                        // The series that creates the legend decides whether it takes space.
                        // Without a description, its size is set to zero and automatic positioning
                        // is turned off, and later series of the same area do not change this.
                        if (withDescription == false)
                        {
                            legend.Position.Width = 0;
                            legend.Position.Height = 0;
                            legend.Position.Auto = false;
                        }
                        // FormatLegend only runs for newly created legends.
                        cly.FormatLegend(legend);
                    }

                    se.Legend = legName;
                }
            }

            return se;
        }

        private static void InitSecondaryAxes(Series se,
            string axisYTp, string axisXTp)
        {
            // Only the exact, case-sensitive value "secondary" moves the series to a secondary
            // axis; null or anything else keeps the primary one.
            if (axisYTp != null && axisYTp.Equals("secondary"))
                se.YAxisType = AxisType.Secondary;

            if (axisXTp != null && axisXTp.Equals("secondary"))
                se.XAxisType = AxisType.Secondary;
        }

        private static void InitDataPoints(Series se, List<DomainValue> domain)
        {
            // Line series plot numeric X/Y pairs, so each Ident and Value must convert to double.
            // Other types plot Values as categories labelled by Ident.
            if (se.ChartType == SeriesChartType.Line)
            {
                se.BorderWidth = 2;
                foreach (DomainValue dv in domain)
                    se.Points.AddXY(System.Convert.ToDouble(dv.Ident), System.Convert.ToDouble(dv.Value));
            }
            else
            {
                se.XValueType = ChartValueType.String;
                se.ShadowOffset = 0;
                foreach (DomainValue dv in domain)
                {
                    // A null Value converts to 0, and that point then gets a single-space label.
                    DataPoint dp = se.Points.Add(System.Convert.ToDouble(dv.Value));
                    if (dv.Ident != null)
                        dp.AxisLabel = dv.Ident;
                    if (dv.Value == null)
                        dp.Label = " ";
                }
            }
        }


        /// <summary>
        /// The default look is a border, an embossed skin and a top-to-bottom gradient. It runs
        /// once, right after the control's size is set, and subclasses override it to restyle.
        /// </summary>
        protected virtual void FormatChart(Chart ch)
        {
            // Border
            ch.BorderlineWidth = 2;
            ch.BorderlineDashStyle = ChartDashStyle.Solid;
            ch.BorderlineColor = Color.FromArgb(181, 64, 1);


            // 3D Border Effect
            ch.BorderSkin.SkinStyle = BorderSkinStyle.Emboss;

            // Add a color gradient on the chart's backdrop
            ch.BackColor = Color.FromArgb(208, 208, 255);
            ch.BackGradientStyle = GradientStyle.TopBottom;
        }

        /// <summary>
        /// These empty hooks are for subclasses. FormatArea runs per area and FormatLegend per new
        /// legend. FormatAxes and FormatDataPoint run per added series. The paint and legend
        /// handlers run on chart events, and FinishChart runs once at the end.
        /// </summary>
        protected virtual void FormatArea(ChartArea ar)
        {
        }

        protected virtual void FormatAxes(List<DomainValue> domain, ChartArea ar)
        {
        }

        protected virtual void FormatDataPoint(Series se)
        {
        }

        protected virtual void FormatLegend(Legend le)
        {
        }

        protected virtual void Chart_PostPaint(object sender, ChartPaintEventArgs e)
        {
        }

        protected virtual void Chart_PrePaint(object sender, ChartPaintEventArgs e)
        {
        }

        protected virtual void Chart_CustomizeLegend(object sender, CustomizeLegendEventArgs e)
        {
        }

        protected virtual void FinishChart(Chart ch)
        {
        }
    }
}
