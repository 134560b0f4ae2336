/*
 * Restricts the page by a menu's mode setting and, on a button click, imports text files from
 * configured read and write paths into a SQL database. On first load, the MenuID query string is
 * looked up, and a missing or unknown menu ends the response with a no-permission message.
 * Otherwise the "mod" value from the menu's mode string is kept in ViewState.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using ToolsFun;
using DB.SystemData.DAT;
using MyLibrary;
using System.Configuration;
using TrlDataCollection.Biz;

namespace TrlDataCollection
{
    public partial class Default : System.Web.UI.Page
    {
        /// <summary>
        /// Kept in ViewState so the mode parsed on first load survives postbacks; it stays null
        /// until a mode is found.
        /// </summary>
        public string Mod//操作模式
        {
            get { return ViewState["Mod"] != null ? ViewState["Mod"] as string : null; }
            set { ViewState["Mod"] = value; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                string menuID = Request.QueryString["MenuID"];
                if (menuID != null)
                {
                    SortedList dt;
                    dt = SysDataDT.GetMenuModeDT(menuID, null);
                    if (string.IsNullOrEmpty(dt["PK_MnuNo"] + ""))
                    {
                        WebMsgFun.Show("您沒有權限進入此單元。");
                        Response.End();
                    }
                    else
                    {
                        // For example, "a=1&mod=2" splits into "a=1" and "mod=2"; the first piece
                        // containing "mod" is split on '=' and gives Mod "2".
                        String[] arrayMode = dt["mnuMode"].ToString().Split('&');
                        String modeString = arrayMode.Where(x => x.Contains("mod")).FirstOrDefault() ?? "";
                        if (modeString.Length > 0)
                        {
                            Mod = modeString.Split('=')[1];
                        }
                    }
                }
                else
                {
                    WebMsgFun.Show("您沒有權限進入此單元。");
                    Response.End();
                }
            }

            // Runs on postbacks too, so the import button's handler only runs when Mod is "2".
            if (Mod != "2")
            {
                WebMsgFun.Show("您沒有權限進入此單元。");
                Response.End();
            }
        }

        protected void btnTrlDataCollectionImport_Click(object sender, EventArgs e)
        {
            string sqlConnStr = ConfigurationManager.AppSettings["SqlDbConnStr"].ToString();

            string dataPathRead = ConfigurationManager.AppSettings["DataPathRead"].ToString();

            string dataPathWrite = ConfigurationManager.AppSettings["DataPathWrite"].ToString();

            // Any exception from the transfer is shown to the user as an alert with its message.
            try
            {
                TrlTxtFileTransferBiz trlTxtFileTransferBiz = new TrlTxtFileTransferBiz();

                trlTxtFileTransferBiz.TxtFileTransfer(dataPathRead, dataPathWrite, sqlConnStr);

                JavaScriptExt.Alert("匯入完畢");
            }
            catch (Exception ex)
            {
                JavaScriptExt.Alert(ex.Message);
            }
        }
    }
}
