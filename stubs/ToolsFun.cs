// Stand-in for the maker's shared library ToolsFun: only the members that this program calls.
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;

namespace ToolsFun
{
    public static class StrFun
    {
        /// <summary>C's atoi: the leading integer of the text, 0 when there is none.</summary>
        public static int atoi(string s)
        {
            Match m = Regex.Match(s ?? "", @"^\s*[+-]?\d+");
            return m.Success ? int.Parse(m.Value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>C's atof: the leading number of the text, 0 when there is none.</summary>
        public static double atof(string s)
        {
            Match m = Regex.Match(s ?? "", @"^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?");
            return m.Success ? double.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture) : 0;
        }
    }

    public static class WebMsgFun
    {
        /// <summary>An alert written straight into the response, so that it reaches the browser before Response.End().</summary>
        public static void Show(string msg)
        {
            HttpContext.Current.Response.Write("<script>alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');</script>");
        }
    }
}

namespace ToolsFun.Common
{
    public class DATBase
    {
        /// <summary>Runs the SQL with its parameters on the connection and transaction, and returns what it selects.</summary>
        public DataTable getDatatable(string sql, ref SqlConnection connection, SqlTransaction transaction, SqlParameter[] sqlParams)
        {
            SqlCommand command = new SqlCommand(sql, connection, transaction);
            if (sqlParams != null)
                command.Parameters.AddRange(sqlParams);
            DataTable table = new DataTable();
            new SqlDataAdapter(command).Fill(table);
            return table;
        }
    }
}
