using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Web;
using System.Xml.Serialization;
using Pelvitix.Util;
using Pelvitix.GARRITRO.Rac.DB;

namespace Pelvitix.Webframework.Modules
{
    /// <summary>Represents a component and the number of times it's used in the variant.</summary>
    [DebuggerDisplay("{Count} * {HwId}")]
    public class RapHardware
    {
        /// <summary>ID of the component template (as defined in hardware.txt).</summary>
        [XmlAttribute("hwid")]
        public string HwId;
        /// <summary>Usage count of the component.</summary>
        [XmlAttribute("count")]
        public int Count;
        /// <summary>Textual description of what the component count is based on, e.g. attributes and reference functions.</summary>
        [XmlIgnore]
        public string Source
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (SourceInfo source in _Source)
                {
                    if (!String.IsNullOrEmpty(source.Text))
                    {
                        if (sb.Length > 0)
                            sb.Append(", ");
                        // Counts of 1 or less show only the text, e.g. "2*WC, Bath".
                        if (source.Count > 1.0)
                        {
                            sb.Append(source.Count);
                            sb.Append("*");
                        }
                        sb.Append(source.Text);
                    }
                }
                return sb.ToString();
            }
        }
        [XmlIgnore]
        private List<SourceInfo> _Source = new List<SourceInfo>();
        private class SourceInfo
        {
            internal string Text;
            internal double Count;
        }
        /// <summary>Sum of all fractional counts. This is compared to Count to verify that count matches content.</summary>
        [XmlIgnore]
        public double CountFrac
        {
            get
            {
                double result = 0;
                // Holds the unrounded total, e.g. 0.5, 1 and 0.3 give 1.8 while Count is 3.
                foreach (double d in _Instances)
                    result += d;
                return result;
            }
        }
        /// <summary>List of individual usage counts as fractions.</summary>
        /// <remarks>For example, this contains 2 if a single component covers two bathrooms completely or 0.5, 1, 0.3 if
        /// components 1 and 3 cover half of a kitchen (0.5) and a bath (0.3),
        /// respectively, and component 2 covers a whole WC.</remarks>
        private List<double> _Instances = new List<double>();
        /// <summary>Adds a fractional component coverage to the internal list of instances.</summary>
        /// <param name="frac">Fractional coverage to add to the internal list.</param>
        /// <param name="allowOverflow">Specify whether fractions from two or more rooms should be pooled to fill
        /// individual components (true) or whether a new component should be added for each room (false).
        /// Note: Use true for components that apply to half of a room, e.g. short 90° elbow on a wall.</param>
        public void AssignFrac(double frac, bool allowOverflow)
        {
            // First = fill up list of instances:
            for (int i = 0; i < _Instances.Count; i++)
            {
                // Only instances that are not yet full can take more coverage.
                if (_Instances[i] < 1.0)
                {
                    double fNewSum = _Instances[i] + frac;
                    // Fits in full: the fraction is used up and the loop ends at the check below.
                    if (fNewSum <= 1)
                    {
                        _Instances[i] = fNewSum;
                        frac = 0;
                    }
                    else if (allowOverflow)
                    {
                        // Example: an instance at 0.7 given 0.5 fills to 1 and carries 0.2 on to
                        // later instances.
                        double fUsed = 1 - _Instances[i];
                        _Instances[i] = 1;
                        frac -= fUsed;
                    }
                }
                // Exit loop if everything is already covered by existing components:
                if (frac <= 0)
                    break;
            }
            // Add new components if usage is still not covered (e.g. the WCs):
            while (frac > 0)
            {
                // The rest is split into whole instances plus one partial, e.g. 2.3 adds 1, 1 and
                // 0.3.
                double fAssigned = (frac > 1.0) ? 1.0 : frac;
                _Instances.Add(fAssigned); // Also update component's internal list
                frac -= 1.0;
            }
            // Count is the number of instances, so partly used components still count as whole.
            Count = _Instances.Count;
        }
        /// <summary>Sets all component instances to their full count. Overrides any previous assignments.
        /// Used for independent counters.</summary>
        public void FillFrac()
        {
            // Fill up list of instances:
            for (int i = 0; i < _Instances.Count; i++)
                _Instances[i] = 1.0;
            Count = _Instances.Count;
        }
        /// <summary>Applies mathematical rounding to a floating point value, i.e. values larger than
        /// the next lower integer are rounded to the next higher integer.</summary>
        public static int RoundUp(double d)
        {
            // The 0.00001 tolerance absorbs floating point error, so 2.0000000001 stays 2 while
            // 2.1 becomes 3. Values are meant to be non-negative; negatives truncate toward zero.
            int result = (int)(d + 0.00001);
            if (d > Convert.ToDouble(result) + 0.00001)
                result++;
            return result;
        }

        /// <summary>Appends a building description.</summary>
        /// <param name="source">Building part element. This information is evaluated by the drawing manager to
        /// draw a mounting position in the plan that explains why the number of components is different from its
        /// actual position in the plan. Example: Part source "WC" indicates that the component must be deducted
        /// from the actual count, because a whole WC would not be counted.</param>
        /// <param name="count">Number of times the part source applies.</param>
        public void AppendSource(string source, double count = 1.0)
        {
            // Sources are matched by exact text, so repeated calls add to one entry's count
            // instead of listing it twice.
            SourceInfo info = _Source.Find(delegate(SourceInfo s) { return source == s.Text; });
            if (info == null)
            {
                info = new SourceInfo();
                info.Text = source;
                _Source.Add(info);
            }
            info.Count += count;
        }
        [Obsolete]
        public static string SourceStr(double num, string source, string extra = null)
        {
            if (source == null)
                return null;
            // Example: num 2, source "WC", extra "x" gives "2*WC[x]".
            return (num > 1.0 ? num.ToString() + "*" + source : source) + (extra != null ? "[" + extra + "]" : null);
        }
    }
}
