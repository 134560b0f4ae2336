/*
 * Three methods each return an empty DataTable that carries the column layout of one Z_Trl table.
 * Delete_Table removes the rows for one acpTrlAbsenceNo from a table named by the caller. BulkCopy
 * writes every table of a DataSet into the database tables of the same name. Each method opens its
 * own connection from the given connection string, does its work in a transaction, commits, and
 * closes the connection in finally. The inherited getDatatable runs the SQL for the first four
 * methods.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using ToolsFun;
using ToolsFun.Common;

namespace TrlDataCollection.DAT
{
    /// <summary>
    /// 主檔類別(Main)
    /// </summary>
    public partial class TrlDataCollectionDat02 : DATBase
    {
        /// <summary>
        /// 抓異動主檔Table control
        /// </summary>
        /// <returns></returns>
        public System.Data.DataTable getTrlDataMain_Field(string tmpConnectionTxt)
        {
            // WHERE 1=2 is never true, so no rows come back, but the result still has every column
            // of Z_TrlDataMain.
            string tmpSQL = @"
               select top 1 * from  Z_TrlDataMain where 1=2";

            // A new connection is made for each call; finally closes it, and the returned
            // DataTable stays usable afterwards.
            System.Data.SqlClient.SqlConnection tmpConnection = new System.Data.SqlClient.SqlConnection(tmpConnectionTxt);
            System.Data.SqlClient.SqlTransaction sqlTransaction = null;
            tmpConnection.Open();
            sqlTransaction = tmpConnection.BeginTransaction();
            try
            {
                System.Data.DataTable theTable = getDatatable(tmpSQL,
                                            ref tmpConnection,
                                            sqlTransaction, null);
                // The read changes nothing; the commit just ends the transaction before the
                // connection closes.
                sqlTransaction.Commit();
                return theTable;
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace, and finally still closes the
                // connection.
                throw;

            }
            finally
            {
                tmpConnection.Close();
            }
        }

        /// <summary>
        /// 抓異動內銷明細Table control
        /// </summary>
        /// <returns></returns>
        public System.Data.DataTable getTrlDomesticDtl_Field(string tmpConnectionTxt)
        {
            // Same empty-schema query as getTrlDataMain_Field, here for Z_TrlDomesticDtl.
            string tmpSQL = @"
               select top 1 * from  Z_TrlDomesticDtl where 1=2";

            System.Data.SqlClient.SqlConnection tmpConnection = new System.Data.SqlClient.SqlConnection(tmpConnectionTxt);
            System.Data.SqlClient.SqlTransaction sqlTransaction = null;
            tmpConnection.Open();
            sqlTransaction = tmpConnection.BeginTransaction();
            try
            {
                System.Data.DataTable theTable = getDatatable(tmpSQL,
                                            ref tmpConnection,
                                            sqlTransaction, null);
                sqlTransaction.Commit();
                return theTable;
            }
            catch (Exception)
            {
                throw;

            }
            finally
            {
                tmpConnection.Close();
            }
        }

        /// <summary>
        /// 抓異動外銷明細Table control
        /// </summary>
        /// <returns></returns>
        public System.Data.DataTable getTrlForeignDtl_Field(string tmpConnectionTxt)
        {
            // Same empty-schema query, here for Z_TrlForeignDtl.
            string tmpSQL = @"
               select top 1 * from  Z_TrlForeignDtl where 1=2";

            System.Data.SqlClient.SqlConnection tmpConnection = new System.Data.SqlClient.SqlConnection(tmpConnectionTxt);
            System.Data.SqlClient.SqlTransaction sqlTransaction = null;
            tmpConnection.Open();
            sqlTransaction = tmpConnection.BeginTransaction();
            try
            {
                System.Data.DataTable theTable = getDatatable(tmpSQL,
                                            ref tmpConnection,
                                            sqlTransaction, null);
                sqlTransaction.Commit();
                return theTable;
            }
            catch (Exception)
            {
                throw;

            }
            finally
            {
                tmpConnection.Close();
            }
        }


        #region 刪除DB/刪掉Table

        /// <summary>
        /// 刪除Table
        /// </summary>
        public void Delete_Table(string tmpConnectionTxt, string tmpTableName, string tmpacpTrlAbsenceNo)
        {
            // {@tableName} is plain text replaced below because a table name cannot be a
            // SqlParameter; the absence number is a real parameter.
            string tmpSQL = @"
               delete   from  {@tableName} where acpTrlAbsenceNo=@tmpacpTrlAbsenceNo";

            if (!string.IsNullOrEmpty(tmpTableName))
                tmpTableName = string.Join(".", tmpTableName.Split('.').Select(p => "[" + p.Trim('[', ']').Replace("]", "]]") + "]"));
            // A null or empty name removes the placeholder, which leaves a DELETE with no table
            // that the server rejects.
            tmpSQL = tmpSQL.Replace("{@tableName}", tmpTableName);

            //將參數放到SqlParameter變數中
            SqlParameter[] sqlParams = new SqlParameter[]
            {
                new System.Data.SqlClient.SqlParameter("@tmpacpTrlAbsenceNo", tmpacpTrlAbsenceNo)
            };

            System.Data.SqlClient.SqlConnection tmpConnection =
                new System.Data.SqlClient.SqlConnection(tmpConnectionTxt);
            System.Data.SqlClient.SqlTransaction sqlTransaction = null;
            tmpConnection.Open();
            sqlTransaction = tmpConnection.BeginTransaction();
            try
            {
                // getDatatable runs the DELETE here, and its result is ignored.
                getDatatable(tmpSQL,
                             ref tmpConnection,
                             sqlTransaction, sqlParams);
                // If getDatatable throws, this commit is skipped, and closing the connection
                // discards the uncommitted delete.
                sqlTransaction.Commit();
            }
            catch (Exception)
            {
                throw;

            }
            finally
            {
                tmpConnection.Close();
            }
        }
        #endregion


        #region 寄庫<資料量大之後再use>
        /// <summary>
        /// The handler is empty, so the progress events raised every NotifyAfter rows have no
        /// effect.
        /// </summary>
        private static void OnSqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
        {
        }
        /// <summary>
        /// 寄庫
        /// </summary>
        public bool BulkCopy(string tmpConnectionTxt, System.Data.DataSet tmpDataSet)
        {
            // Open is inside the try here, so connection failures are wrapped by the catch below
            // as well.
            SqlTransaction sqlTransaction = null;
            SqlConnection tmpConnection = new SqlConnection(tmpConnectionTxt);

            try
            {
                tmpConnection.Open();
                sqlTransaction = tmpConnection.BeginTransaction();

                // The bulk copy joins the transaction, so either all tables in the DataSet are
                // committed or none are.
                SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(tmpConnection, SqlBulkCopyOptions.Default, sqlTransaction);  //bulkcopy物件
                sqlBulkCopy.BatchSize = 1000;                   //每1000筆ByBatch
                sqlBulkCopy.BulkCopyTimeout = 60;               //time out期限
                // For example, a table of 25,000 rows is sent in 25 batches and raises
                // SqlRowsCopied twice.
                sqlBulkCopy.NotifyAfter = 10000;                //一萬筆檢查一次

                sqlBulkCopy.SqlRowsCopied +=
                    new SqlRowsCopiedEventHandler(OnSqlRowsCopied);
                foreach (DataTable rtnTemp in tmpDataSet.Tables)
                {
                    // The target comes from DataTable.TableName, so each table must be named after
                    // its database table.
                    sqlBulkCopy.DestinationTableName = rtnTemp.TableName;

                    // The same SqlBulkCopy is reused, so the mappings from the previous table must
                    // be cleared first.
                    sqlBulkCopy.ColumnMappings.Clear();
                    foreach (System.Data.DataColumn rtnTempCol in rtnTemp.Columns)
                    {
                        // Columns are mapped by name, so their order may differ from the database,
                        // but every name must exist there.
                        sqlBulkCopy.ColumnMappings.Add(rtnTempCol.ColumnName, rtnTempCol.ColumnName);
                    }

                    sqlBulkCopy.WriteToServer(rtnTemp);        //rtnTemp 欄位名稱要同DB欄位名稱
                }

                sqlTransaction.Commit();
                // The method returns true on success and throws on failure, so it never returns
                // false.
                return true;
            }
            catch (Exception err)
            {
                // sqlTransaction is still null when Open or BeginTransaction failed, and then
                // there is nothing to roll back.
                if (sqlTransaction != null)
                    sqlTransaction.Rollback();
                // Only the message is kept; the original exception's type and stack trace are not
                // attached as InnerException.
                throw new Exception("DB error !! (" + err.Message + ")");
            }
            finally
            {
                tmpConnection.Close();
            }
        }

        #endregion
    }
}
