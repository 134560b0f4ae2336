/*
 * Copies the Trl*.txt files from a source folder into an emptied destination folder. For each
 * 25-character name prefix it keeps only the copy whose name carries the latest timestamp. Each
 * kept fixed-width file is parsed into three DataTables: one main row from its first line, then
 * domestic or foreign detail rows according to that row's kind. SaveData replaces the matching Z_
 * table rows inside one transaction, and only after it returns are the source files deleted. The
 * connection string reaches SaveData through a static field, so TxtFileTransfer must set it first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using ToolsFun;
using System.IO;
using System.Transactions;

namespace TrlDataCollection.Biz
{
    public class TrlTxtFileTransferBiz
    {
        /// <summary>
        /// Set by TxtFileTransfer and read by SaveData for every delete and bulk copy. Being
        /// static, one value serves all instances, and the most recent call's value wins.
        /// </summary>
        static string tmpConnectionTxt="";

        /// <summary>
        /// TXT檔移轉--->會計室電腦化出差系統-檔案傳送
        /// </summary>
        /// <param name="sDataPathRead">讀取TXT檔案路徑--來源</param>
        /// <param name="sDataPathWrite">寫入TXT檔案路徑--目的地</param>
        public void TxtFileTransfer(string sDataPathRead, string sDataPathWrite,string ConnectionTxt)
        {
            tmpConnectionTxt = ConnectionTxt;

            string[] arr, arr_new;
            Dictionary<string, string> latestFiles = new Dictionary<string, string>();
            string _Latest_updatetime = "";
            string _Write_updatetime = "";
            string _Read_acpTrlAbsenceNo = "";

            string _FilePath_Write_DataPath = "";
            string _File="";


            #region　【準備工作】
            string _sDataPathWrite = sDataPathWrite + Path.DirectorySeparatorChar + _FilePath_Write_DataPath;

            // The destination is created if absent and then every file directly in it is deleted,
            // so Step2 only sees copies made in this run.
            if (!Directory.Exists(sDataPathWrite))
            {
                Directory.CreateDirectory(sDataPathWrite);
            }

            //清空寫入目的地的目錄
            String[] files = Directory.GetFiles(sDataPathWrite + Path.DirectorySeparatorChar);
            foreach (var file in files)
            {
                File.Delete(file);
            } 
            #endregion

            DataTable tmpDT_TrlDataMain;
            DataTable tmpDT_TrlDomesticDtl;
            DataTable tmpDT_TrlForeignDtl;



            // When the source folder is missing nothing is copied, parsed, saved or deleted; only
            // a message is written.
            if (Directory.Exists(sDataPathRead))
            {
                #region　【Step1.　All　Txt》XCopy　》movefile　＼D：－－》D：＼】

                // Process the list of files found in the directory.
                arr = Directory.GetFiles(sDataPathRead + Path.DirectorySeparatorChar, "Trl*.txt"); //只抓Trl開頭的txt檔案
                Console.WriteLine("txt檔共有{0}個.", arr.Length);//這裡印出有幾個txt檔在資料夾裡面

                //將 Trl 檔案轉移至寫入路徑（本作業取入來源路徑） 
                foreach (String fileName in arr)
                {
                    // Strips the source folder prefix to leave the bare file name; the copy
                    // overwrites any destination file of that name.
                    _File = fileName.Replace(sDataPathRead + Path.DirectorySeparatorChar, "");     //目標檔案名稱
                    File.Copy(fileName, _sDataPathWrite + Path.DirectorySeparatorChar + _File, true); //資料替代方式
                }
                #endregion

                #region　【Step2.　取最後修改日期：保留最後修改日期--且檔名存在者】


                // Process the list of files found in the directory.
                arr_new = Directory.GetFiles(sDataPathWrite + Path.DirectorySeparatorChar , "Trl*.txt");

                // Groups the copied files by name prefix and keeps, per group, the file whose name
                // encodes the latest time.
                foreach (String fileName in arr_new)
                {
                    //取得文件路徑裡的檔名前25碼
                    _Read_acpTrlAbsenceNo = fileName.Replace(sDataPathWrite + Path.DirectorySeparatorChar, "").Substring(0, 25);

                    //取得-黏貼 -update  完整時間  共15碼
                    _Write_updatetime = fileName.Replace(sDataPathWrite + Path.DirectorySeparatorChar + _Read_acpTrlAbsenceNo, "").Replace(".txt", "");

                    //取得-黏貼 -update 年月日  共7碼
                    _Write_updatetime = _Write_updatetime.Substring(1, _Write_updatetime.Length - 3);

                    if (!latestFiles.ContainsKey(_Read_acpTrlAbsenceNo))
                    {
                        latestFiles.Add(_Read_acpTrlAbsenceNo, fileName);
                    }
                    else
                    {
                        //取得-黏貼 -update  完整時間  共15碼
                        _Latest_updatetime = latestFiles[_Read_acpTrlAbsenceNo].Replace(sDataPathWrite + Path.DirectorySeparatorChar + _Read_acpTrlAbsenceNo, "").Replace(".txt", "");
                        //取得-黏貼 -update 年月日  共7碼
                        _Latest_updatetime = _Latest_updatetime.Substring(1, _Latest_updatetime.Length - 3);

                        //目的.取"修改日期"最大值---移除小的  >> 保留最後修改(最大日期)
                        if (TransferDatatime(_Write_updatetime) > TransferDatatime(_Latest_updatetime))
                        {
                            // Remove then Add replaces the entry. Only a strictly later time
                            // reaches here, so on a tie the file GetFiles listed first is kept.
                            latestFiles.Remove(_Read_acpTrlAbsenceNo);
                            latestFiles.Add(_Read_acpTrlAbsenceNo, fileName);
                        }

                    }
                }

                #endregion


                #region　【Step3.　ReadDataLine To Table】

                tmpDT_TrlDataMain = new TrlDataCollectionBiz01().getTrlDataMain_Field(tmpConnectionTxt);    //主檔
                tmpDT_TrlDomesticDtl = new TrlDataCollectionBiz01().getTrlDomesticDtl_Field(tmpConnectionTxt);   //國內明細檔
                tmpDT_TrlForeignDtl = new TrlDataCollectionBiz01().getTrlForeignDtl_Field(tmpConnectionTxt);  //國外明細檔


                //[修改日期]--最後資料才讀取，以避免重複傳送
                foreach (KeyValuePair<string, string> kvp in latestFiles)
                {
                    // Only the latest file per key is parsed; older versions are copied but never
                    // read.
                    ReadLine(kvp.Value, ref tmpDT_TrlDataMain, ref tmpDT_TrlDomesticDtl, ref tmpDT_TrlForeignDtl);
                }

                #endregion

                #region　【Step4.　BulkCopy_SQLServer】


                //保存TABLE
                if (SaveData(tmpDT_TrlDataMain, tmpDT_TrlDomesticDtl, tmpDT_TrlForeignDtl))
                {
                    //刪除來源TXT檔
                    // Process the list of files found in the directory.
                    foreach (String fileName in arr)
                    {
                        // Deletes every source file matched in Step1, older versions included.
                        // SaveData either returns true or rethrows, so this runs whenever saving
                        // finished.
                        File.Delete(fileName);
                    }

                }


                #endregion

            }
            else
            {
                Console.WriteLine("網路磁碟機：" + sDataPathRead + "，不存在");
            }
        }

        /// <summary>
        /// The first three digits are an ROC year turned into a Gregorian year by adding 1911; the
        /// next ten are month, day, hour, minute and second. For example, 1121231235959 becomes
        /// 2023/12/31 23:59:59. DateTime.Parse reads the built text in the current culture, and
        /// input under 13 characters makes Substring throw.
        /// </summary>
        private static DateTime TransferDatatime(string sDt)//由1030103100700 轉成 2014/01/03 10:07:00
        {
            string sDate = (1911 + StrFun.atoi(sDt.Substring(0, 3))).ToString()+"/"
                    +sDt.Substring(3, 2)+"/"
                    +sDt.Substring(5, 2) +" "
                    +sDt.Substring(7, 2)+":"
                    +sDt.Substring(9, 2) +":"
                    +sDt.Substring(11, 2);
            return DateTime.Parse(sDate);
                
        }


        /// <summary>
        /// Line one is the main record, and the kind it returns routes every later line. The
        /// routing goes to the domestic table when the kind is "1" and to the foreign table for any
        /// other value, including empty.
        /// </summary>
        private static void ReadLine(string sFileName, ref DataTable tmpDT_TrlDataMain, ref DataTable tmpDT_TrlDomesticDtl, ref DataTable tmpDT_TrlForeignDtl)
        {

            int counter = 0;
            string line;
            string _DetailKind="";
            // Read the file and display it line by line.
            System.IO.StreamReader file = new System.IO.StreamReader(sFileName, System.Text.Encoding.GetEncoding("Big5"));
            while ((line = file.ReadLine()) != null)
            {
                Console.WriteLine(line);
                counter++;

                // The file is decoded as Big5, but the fields are cut from this Encoding.Default
                // byte form. Offsets below therefore count bytes, and a character that encodes to
                // two bytes fills two positions of a field.
                byte[] sData = Encoding.Default.GetBytes(line);

                #region 【讀取主結構】
                if (counter == 1)
                {
                    _DetailKind = ToDo_TrlDataMain(sData, ref tmpDT_TrlDataMain);
                }
                else if (_DetailKind == "1")
                {
                    ToDo_TrlDomesticDtl(sData, ref tmpDT_TrlDomesticDtl);
                }
                else
                {
                    ToDo_TrlForeignDtl(sData, ref tmpDT_TrlForeignDtl);
                } 
                #endregion
            }

            file.Close();

            System.Console.WriteLine("There were {0} lines.", counter);
           
        }

        /// <summary>
        /// Cuts one main record into fields by byte offset and length and adds one row. It returns
        /// the one-byte kind field that ReadLine uses to route the detail lines. The last field
        /// ends at byte 295, so a shorter line throws from GetString.
        /// </summary>
        private static string ToDo_TrlDataMain(byte[] sData, ref DataTable tmpDT)
        {
            DataRow tmpDataRow = tmpDT.NewRow();
            //主結構
            string _acpTrlAbsenceNo = Encoding.Default.GetString(sData, 0, 20).Trim();//出差代號=年+明細種類+部門代號+員工代號+日期
            string _acpTrlYear = Encoding.Default.GetString(sData, 20, 3).Trim();//年度
            string _acpTrlKind = Encoding.Default.GetString(sData, 23, 1).Trim();//明細類別
            // Unlike the neighbouring fields this one is not trimmed, so padding spaces stay in
            // the stored code.
            string _acpTrlDepCode = Encoding.Default.GetString(sData, 24, 4);//請假部門代號
            string _acpTrlDepName = Encoding.Default.GetString(sData, 28, 50).Trim();//請假部門名稱
			string _acpTrlEmpCode = Encoding.Default.GetString(sData, 78, 5).Trim();//主辦人代號
			string _acpTrlEmpName = Encoding.Default.GetString(sData, 83, 20).Trim();//主辦人姓名
            string _acpTrlEmpID = Encoding.Default.GetString(sData, 103, 10).Trim();//主辦人ID		
            string _acpTrlRankLevelCode = Encoding.Default.GetString(sData, 113, 3).Trim();//職等
            string _acpTrlRankLevelCode1 = Encoding.Default.GetString(sData, 116, 20).Trim();//職類
            string _acpTrlRankCode = Encoding.Default.GetString(sData, 136, 4).Trim();//職稱代號
            string _acpTrlRankCodeName = Encoding.Default.GetString(sData, 140, 20).Trim();//職稱
            string _acpTrlBillCnt = Encoding.Default.GetString(sData, 160, 2).Trim();//人數 
            string _acpTrlMemo = Encoding.Default.GetString(sData, 162, 80).Trim();//事由
            string _acpTrlDateCount = Encoding.Default.GetString(sData, 242, 7).Trim();//出差天數[小數第一位]
            string _acpTrlMoneyTot = Encoding.Default.GetString(sData, 249, 8).Trim();//支領總額
            string _acpTrlSDate = Encoding.Default.GetString(sData, 257, 11).Trim();//開始日期
            string _acpTrlEDate = Encoding.Default.GetString(sData, 268, 11).Trim();//結束日期
			string _updatetime = Encoding.Default.GetString(sData, 279, 16).Trim();//修改日期

            tmpDataRow["acpTrlAbsenceNo"] = _acpTrlAbsenceNo;
            tmpDataRow["acpTrlYear"] = StrFun.atoi(_acpTrlYear);
            tmpDataRow["acpTrlKind"] = _acpTrlKind;
            tmpDataRow["acpTrlDepCode"] = _acpTrlDepCode;
            tmpDataRow["acpTrlDepName"] = _acpTrlDepName;
			tmpDataRow["acpTrlEmpCode"] = _acpTrlEmpCode;
            tmpDataRow["acpTrlEmpName"] = _acpTrlEmpName;
            tmpDataRow["acpTrlEmpID"] = _acpTrlEmpID;
            tmpDataRow["acpTrlRankLevelCode"] = _acpTrlRankLevelCode;
            tmpDataRow["acpTrlRankLevelCode1"] = _acpTrlRankLevelCode1;
            tmpDataRow["acpTrlRankCode"] = _acpTrlRankCode;
            tmpDataRow["acpTrlRankCodeName"] = _acpTrlRankCodeName;
            tmpDataRow["acpTrlBillCnt"] = StrFun.atoi(_acpTrlBillCnt);            
            tmpDataRow["acpTrlMemo"] = _acpTrlMemo;
            tmpDataRow["acpTrlDateCount"] = StrFun.atof(_acpTrlDateCount);            
            tmpDataRow["acpTrlMoneyTot"] = StrFun.atof(_acpTrlMoneyTot);
            // Start and end dates hold 11 digits, year through minute. Appending "00" as seconds
            // gives the 13 digits TransferDatatime needs, e.g. 10301031007 becomes 2014/01/03
            // 10:07:00.
            tmpDataRow["acpTrlSDate"] = TransferDatatime(_acpTrlSDate + "00");
            tmpDataRow["acpTrlEDate"] = TransferDatatime(_acpTrlEDate +"00" );
            // Kept as the trimmed text; unlike the start and end dates it is not converted to a
            // DateTime.
            tmpDataRow["updatetime"] = _updatetime;

            tmpDT.Rows.Add(tmpDataRow);

            return _acpTrlKind;
        }

        /// <summary>
        /// Cuts one domestic detail line: absence number, sequence, ROC year, month and day, place
        /// and description, then seven 8-byte amounts from byte 100 through 155. A line under 156
        /// bytes throws.
        /// </summary>
        private static void ToDo_TrlDomesticDtl(byte[] sData, ref DataTable tmpDT)
        {
            DataRow tmpDataRow = tmpDT.NewRow();
            //明細結構
            string _acpTrlAbsenceNo = Encoding.Default.GetString(sData, 0, 20).Trim();
            string _acpTrlSeq = Encoding.Default.GetString(sData, 20, 3).Trim();
            string _acdTrlYear = Encoding.Default.GetString(sData, 23, 3).Trim();
            string _acdTrlMonth = Encoding.Default.GetString(sData, 26, 2).Trim();
            string _acdTrlDay = Encoding.Default.GetString(sData, 28, 2).Trim();
            string _acdTrlAddress = Encoding.Default.GetString(sData, 30, 30).Trim();
            string _acdTrlDesc = Encoding.Default.GetString(sData, 60, 40).Trim();
            string _acdTrlThsrc = Encoding.Default.GetString(sData, 100, 8).Trim();
            string _acdTrlTCar = Encoding.Default.GetString(sData, 108, 8).Trim();
            string _acdTrlTtrain = Encoding.Default.GetString(sData, 116, 8).Trim();
            string _acdTrlTBoats = Encoding.Default.GetString(sData, 124, 8).Trim();
            string _acdTrlFMisce = Encoding.Default.GetString(sData, 132, 8).Trim();
            string _acdTrlStay = Encoding.Default.GetString(sData, 140, 8).Trim();
            string _acdTrlSwithT = Encoding.Default.GetString(sData, 148, 8).Trim();

            tmpDataRow["acpTrlAbsenceNo"] = _acpTrlAbsenceNo;
            tmpDataRow["acpTrlSeq"] = StrFun.atoi(_acpTrlSeq);
            tmpDataRow["acdTrlYear"] = StrFun.atoi(_acdTrlYear);
            tmpDataRow["acdTrlMonth"] = StrFun.atoi(_acdTrlMonth);
            tmpDataRow["acdTrlDay"] = StrFun.atoi(_acdTrlDay);
            tmpDataRow["acdTrlAddress"] = _acdTrlAddress;
            tmpDataRow["acdTrlDesc"] = _acdTrlDesc;
            tmpDataRow["acdTrlThsrc"] = StrFun.atof(_acdTrlThsrc);
            tmpDataRow["acdTrlTCar"] = StrFun.atof(_acdTrlTCar);
            tmpDataRow["acdTrlTtrain"] = StrFun.atof(_acdTrlTtrain);
            tmpDataRow["acdTrlTBoats"] = StrFun.atof(_acdTrlTBoats);
            tmpDataRow["acdTrlFMisce"] = StrFun.atof(_acdTrlFMisce);
            tmpDataRow["acdTrlStay"] = StrFun.atof(_acdTrlStay);
            tmpDataRow["acdTrlSwithT"] = StrFun.atof(_acdTrlSwithT);

            tmpDT.Rows.Add(tmpDataRow);
        }
        /// <summary>
        /// Shares the domestic layout through byte 99, then reads nine 8-byte amounts from byte 100
        /// through 171. A line under 172 bytes throws.
        /// </summary>
        private static void ToDo_TrlForeignDtl(byte[] sData, ref DataTable tmpDT)
        {
            DataRow tmpDataRow = tmpDT.NewRow();
            //明細結構
            string _acpTrlAbsenceNo = Encoding.Default.GetString(sData, 0, 20).Trim();
            string _acpTrlSeq = Encoding.Default.GetString(sData, 20, 3).Trim();
            string _acdTrlYear = Encoding.Default.GetString(sData, 23, 3).Trim();
            string _acdTrlMonth = Encoding.Default.GetString(sData, 26, 2).Trim();
            string _acdTrlDay = Encoding.Default.GetString(sData, 28, 2).Trim();
            string _acdTrlAddress = Encoding.Default.GetString(sData, 30, 30).Trim();
            string _acdTrlDesc = Encoding.Default.GetString(sData, 60, 40).Trim();

            string _acdTrlTAir = Encoding.Default.GetString(sData, 100, 8).Trim();
            string _acdTrlTBoats = Encoding.Default.GetString(sData, 108, 8).Trim();
            string _acdTrlTRail = Encoding.Default.GetString(sData, 116, 8).Trim();
            string _acdTrlLivingCost = Encoding.Default.GetString(sData, 124, 8).Trim();
            string _acdTrlFAgency = Encoding.Default.GetString(sData, 132, 8).Trim();
            string _acdTrlFInsurance = Encoding.Default.GetString(sData, 140, 8).Trim();
            string _acdTrlFAdmin = Encoding.Default.GetString(sData, 148, 8).Trim();
            string _acdTrlFEntertain = Encoding.Default.GetString(sData, 156, 8).Trim();
            string _acdTrlFMisce = Encoding.Default.GetString(sData, 164, 8).Trim();



            tmpDataRow["acpTrlAbsenceNo"] = _acpTrlAbsenceNo;
            tmpDataRow["acpTrlSeq"] = StrFun.atoi(_acpTrlSeq);
            tmpDataRow["acdTrlYear"] = StrFun.atoi(_acdTrlYear);
            tmpDataRow["acdTrlMonth"] = StrFun.atoi(_acdTrlMonth);
            tmpDataRow["acdTrlDay"] = StrFun.atoi(_acdTrlDay);
            tmpDataRow["acdTrlAddress"] = _acdTrlAddress;
            tmpDataRow["acdTrlDesc"] = _acdTrlDesc;
            tmpDataRow["acdTrlTAir"] = StrFun.atof(_acdTrlTAir);
            tmpDataRow["acdTrlTBoats"] = StrFun.atof(_acdTrlTBoats);
            tmpDataRow["acdTrlTRail"] = StrFun.atof(_acdTrlTRail);
            tmpDataRow["acdTrlLivingCost"] = StrFun.atof(_acdTrlLivingCost);
            tmpDataRow["acdTrlFAgency"] = StrFun.atof(_acdTrlFAgency);
            tmpDataRow["acdTrlFInsurance"] = StrFun.atof(_acdTrlFInsurance);
            tmpDataRow["acdTrlFAdmin"] = StrFun.atof(_acdTrlFAdmin);
            tmpDataRow["acdTrlFEntertain"] = StrFun.atof(_acdTrlFEntertain);
            tmpDataRow["acdTrlFMisce"] = StrFun.atof(_acdTrlFMisce);
            tmpDT.Rows.Add(tmpDataRow);
        }

        /// <summary>
        /// Runs all deletes and bulk copies inside one TransactionScope, in main, domestic, foreign
        /// order. For each non-empty table it deletes by the absence number of every row, then bulk
        /// copies the whole table. Complete is reached only when every step finishes; an exception
        /// disposes the scope without it, rolling back enlisted work, and is rethrown, so false is
        /// never returned.
        /// </summary>
        public bool SaveData(DataTable tmpDT_TrlDataMain, DataTable tmpDT_TrlDomesticDtl, DataTable tmpDT_TrlForeignDtl)
        {
            bool tmpAns = false;

            using (TransactionScope tmpTP = new TransactionScope())
            {
                try
                {
                    if (tmpDT_TrlDataMain.Rows.Count > 0)
                    {
                        foreach (DataRow tmpDataRow in tmpDT_TrlDataMain.Rows)
                        {
                            new TrlDataCollectionBiz01().Delete_Table(tmpConnectionTxt,"Z_TrlDataMain",tmpDataRow["acpTrlAbsenceNo"].ToString());
                        }

                        //更新後日期才會更新
                        DataSet tmpDataSet = new DataSet();
                        // A DataTable can belong to only one DataSet, so each table gets its own
                        // new set. Renaming it also changes the name of the table the caller
                        // passed in.
                        tmpDataSet.Tables.Add(tmpDT_TrlDataMain);
                        tmpDataSet.Tables[0].TableName = "Z_TrlDataMain";
                        new TrlDataCollectionBiz01().BulkCopy(tmpConnectionTxt, tmpDataSet);
                    }

                    if (tmpDT_TrlDomesticDtl.Rows.Count > 0)
                    {
                        foreach (DataRow tmpDataRow in tmpDT_TrlDomesticDtl.Rows)
                        {
                            // Detail rows of one trip share an absence number, so the same number
                            // can be passed here several times.
                            new TrlDataCollectionBiz01().Delete_Table(tmpConnectionTxt, "Z_TrlDomesticDtl", tmpDataRow["acpTrlAbsenceNo"].ToString());
                        }

                        //更新後日期才會更新
                        DataSet tmpDataSet = new DataSet();
                        tmpDataSet.Tables.Add(tmpDT_TrlDomesticDtl);
                        tmpDataSet.Tables[0].TableName = "Z_TrlDomesticDtl";
                        new TrlDataCollectionBiz01().BulkCopy(tmpConnectionTxt, tmpDataSet);
                    }
                    if (tmpDT_TrlForeignDtl.Rows.Count > 0)
                    {
                        foreach (DataRow tmpDataRow in tmpDT_TrlForeignDtl.Rows)
                        {
                            new TrlDataCollectionBiz01().Delete_Table(tmpConnectionTxt, "Z_TrlForeignDtl", tmpDataRow["acpTrlAbsenceNo"].ToString());
                        }
                        //更新後日期才會更新
                        DataSet tmpDataSet = new DataSet();
                        tmpDataSet.Tables.Add(tmpDT_TrlForeignDtl);
                        tmpDataSet.Tables[0].TableName = "Z_TrlForeignDtl";
                        new TrlDataCollectionBiz01().BulkCopy(tmpConnectionTxt, tmpDataSet);
                    }
             

                    // Reached only after every non-empty table was deleted and copied without an
                    // exception; without this call the scope rolls back on disposal.
                    tmpTP.Complete();
                    tmpAns = true;
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return tmpAns;

        }

    }
}
