/*
 * Declares a public class with no members, so it adds no behavior.
 */
using ToolsFun;
using ToolsFun.Common;
using System.Data.SqlClient;


namespace TrlDataCollection.DAT
{
    public class TrlDataCollectionDat01
    {
    }
}
