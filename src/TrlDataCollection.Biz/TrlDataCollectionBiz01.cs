/*
 * Each method creates a new TrlDataCollectionDat02 and returns its result unchanged, so the work
 * runs in the data layer with the caller's connection string. That work is fetching the three
 * field tables, deleting by absence number and bulk copying. No state is kept between calls.
 */
using System.Data;

using ToolsFun;
using TrlDataCollection.DAT;

namespace TrlDataCollection.Biz
{
    public class TrlDataCollectionBiz01
    {
        public string getSubBankName(string tmpbankSubNo, string tmpConnectionTxt)
        {
            return "";
        }

        public DataTable getTrlDataMain_Field(string tmpConnectionTxt)
        {
            return new TrlDataCollectionDat02().getTrlDataMain_Field(tmpConnectionTxt);
        }

        public DataTable getTrlDomesticDtl_Field(string tmpConnectionTxt)
        {
            return new TrlDataCollectionDat02().getTrlDomesticDtl_Field(tmpConnectionTxt);
        }
        public DataTable getTrlForeignDtl_Field(string tmpConnectionTxt)
        {
            return new TrlDataCollectionDat02().getTrlForeignDtl_Field(tmpConnectionTxt);
        }

        public void Delete_Table(string tmpConnectionTxt,string tmpTableName ,string tmpacpTrlAbsenceNo)
        {
            new TrlDataCollectionDat02().Delete_Table(tmpConnectionTxt, tmpTableName, tmpacpTrlAbsenceNo);
        }

        /// <summary>
        /// SaveData calls this with a DataSet that holds one table, renamed to its Z_ target table
        /// name.
        /// </summary>
        public bool BulkCopy(string tmpConnectionTxt, DataSet tmpDataSet)
        {
            return new TrlDataCollectionDat02().BulkCopy(tmpConnectionTxt, tmpDataSet);
        }
    }
}
