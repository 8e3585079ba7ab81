/*
 * Holds a process-wide default list height, initially 175, that any caller can read or change
 * through a static property; instances carry no state.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Pelvitix.Webframework.WebControls {
    public class OBDELINMatchCodeControl
    {
        private static int defListHeight = 175;
        public static int DefaultListHeight { 
            get { return defListHeight; }
            set { defListHeight = value; }
        }
        public OBDELINMatchCodeControl()
        {
        }

    } // class
} // ns
