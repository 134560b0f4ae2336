// Stand-in for the maker's shared library DB.SystemData: only the member that this program calls.
// It reads the system's menu table (SysMenu.sql beside it) in the database that SqlDbConnStr names.
using System.Collections;
using System.Configuration;
using System.Data.SqlClient;

namespace DB.SystemData.DAT
{
    public static class SysDataDT
    {
        /// <summary>The menu's row as column name to value; empty for an unknown menu.</summary>
        public static SortedList GetMenuModeDT(string menuID, string connectionTxt)
        {
            SortedList row = new SortedList();
            using (SqlConnection connection = new SqlConnection(connectionTxt ?? ConfigurationManager.AppSettings["SqlDbConnStr"]))
            using (SqlCommand command = new SqlCommand("select PK_MnuNo, mnuMode from SysMenu where PK_MnuNo=@menuID", connection))
            {
                command.Parameters.AddWithValue("@menuID", menuID);
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                    if (reader.Read())
                        for (int i = 0; i < reader.FieldCount; i++)
                            row[reader.GetName(i)] = reader.GetValue(i);
            }
            return row;
        }
    }
}
