// Stand-in for the maker's shared library MyLibrary: only the member that this program calls.
using System.Web;
using System.Web.UI;

namespace MyLibrary
{
    public static class JavaScriptExt
    {
        /// <summary>An alert on the page that the current request returns.</summary>
        public static void Alert(string msg)
        {
            Page page = (Page)HttpContext.Current.Handler;
            page.ClientScript.RegisterStartupScript(typeof(JavaScriptExt), "Alert", "alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');", true);
        }
    }
}
