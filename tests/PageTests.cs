/*
 * Drives Default.aspx over HTTP. Get fetches a page, and Click posts its hidden fields back with
 * the import button's name, so the server handles the post as a click on that button. One test
 * checks that each refused menu case shows an alert and no button. The other writes Trl files into
 * the configured read folder, clicks, and checks the results in the database through Trl.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace TrlDataCollection.Tests
{
    /// <summary>Default.aspx through the host that start.sh starts (nginx on 127.0.0.1:8080).</summary>
    public class PageTests
    {
        const string Refused = "您沒有權限進入此單元。";
        /// <summary>
        /// One client is shared by all tests, and every call blocks on .Result.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { BaseAddress = new System.Uri("http://127.0.0.1:8080/") };

        static string Get(string url)
        {
            return Http.GetStringAsync(url).Result;
        }

        /// <summary>Posts the page back as its import button does.</summary>
        static string Click(string page, string url)
        {
            // Collects hidden fields such as the view state. The regex only matches attributes in
            // the order type, name, id, value.
            Dictionary<string, string> form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"")
                .Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            form["btnTrlDataCollectionImport"] = "import";
            return Http.PostAsync(url, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void Refuses_without_a_menu_an_unknown_menu_or_a_mode_other_than_2()
        {
            // Adds menu TRL09 with mod=1, so the third URL tests a known menu whose mode is not 2;
            // NONE has no row at all.
            Trl.Query("delete from SysMenu where PK_MnuNo='TRL09'; insert into SysMenu values ('TRL09', 'prg=TrlDataCollection&mod=1')");

            foreach (string url in new[] { "Default.aspx", "Default.aspx?MenuID=NONE", "Default.aspx?MenuID=TRL09" })
            {
                string page = Get(url);
                Assert.Contains("alert('" + Refused + "')", page);
                Assert.DoesNotContain("btnTrlDataCollectionImport", page);
            }
        }

        [Fact]
        public void The_button_imports_the_files_of_the_read_folder_and_says_when_it_fails()
        {
            string url = "Default.aspx?MenuID=TRL01";
            string page = Get(url);
            Assert.Contains("name=\"btnTrlDataCollectionImport\"", page);
            string read = Trl.Setting("DataPathRead");

            // A start of 11413450800 has month 13 and day 45, so the import must fail: no
            // completion alert, some other alert, and the file stays. It is deleted so the next
            // click does not fail on it again.
            string bad = Trl.Write(read, "T1140001201P0001", "114121010000000", Trl.Main("T1140001201P0001", "1", "李壞檔", "1", "11413450800"));
            string failed = Click(page, url);
            Assert.DoesNotContain("匯入完畢", failed);
            Assert.Matches("alert\\('.+'\\);", failed);
            Assert.True(File.Exists(bad));
            File.Delete(bad);

            // The third amount, 300, is expected in acdTrlTtrain. This click reuses the hidden
            // fields of the first page.
            string good = Trl.Write(read, "T1140001201P0002", "114121010000000",
                Trl.Main("T1140001201P0002", "1", "李好檔", "00001200"),
                Trl.Detail("T1140001201P0002", "001", "台南市", "", "", "300", "", "", "", ""));
            Assert.Contains("alert('匯入完畢');", Click(page, url));
            Assert.False(File.Exists(good));
            Assert.Equal("李好檔", Trl.Rows("Z_TrlDataMain", "T1140001201P0002").Single()["acpTrlEmpName"]);
            Assert.Equal(300.0, Trl.Rows("Z_TrlDomesticDtl", "T1140001201P0002").Single()["acdTrlTtrain"]);
        }
    }
}
