/*
 * Maps range names to table cells for automatic refresh. AutoRefreshBase holds a dependency object
 * and a list of table descriptions. It forwards target lookups to the dependency object and
 * resolves a range name back to a row and column of one of its tables.
 */
using System.Collections.Generic;
namespace Pelvitix.Webframework
{
    public class RangeRef
    {
        public TableDescription TabDef;
        public string RowKey;
        public string colName;
    }
    //************************************************************************
    // constructed by module
    public class AutoRefreshBase : ITabAutoRefresh
    {
        Dependencies _Dep;
        public Dependencies Dependencies
        {
            get { return _Dep; }
        }
        /// <summary>
        /// Set by derived classes. While it is null, ResolveRangeName finds nothing.
        /// </summary>
        protected string[] _ColsToCheck;
        List<TableDescription> _Tabs = new List<TableDescription>();
        public AutoRefreshBase(TableDescription tab, Dependencies dep)
        {
            _Dep = dep;
            // A null table leaves the list empty, and tables can still be added later with
            // AddTabDesc.
            if (tab != null)
                _Tabs.Add(tab);
        }
        public void AddTabDesc(TableDescription tabDesc)
        {
            _Tabs.Add(tabDesc);
        }
        public List<string> GetTagetRangeNames(string srcRangeName)
        {
            return _Dep.GetTagetKeys(srcRangeName);
        }
        /// <summary>
        /// Searches the tables in insertion order, then their rows, then the columns in
        /// _ColsToCheck. It returns a one-item list for the first cell whose range name equals
        /// rangeName, and null when no cell matches.
        /// </summary>
        public List<RangeRef> ResolveRangeName(string rangeName)
        {
            if (_ColsToCheck !=null)
            {
                foreach (var tab in _Tabs)
                {
                    foreach (var ri in tab.RowItems)
                    {
                        foreach (string colName in _ColsToCheck)
                        {
                            if (ri.GetRangeName(colName) == rangeName)
                                return new List<RangeRef>()
                                  { new RangeRef {RowKey = ri.RowKey, colName = colName, TabDef=tab } };
                        }
                    }
                }
            }
            return null;
        }
    }

}
