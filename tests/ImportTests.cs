/*
 * Tests the import of Trl*.txt files into the database from end to end. Trl builds fixed-width
 * Big5 records and file names the way the travel system writes them, and puts the files in a temp
 * read folder. ImportTests then runs TrlTxtFileTransferBiz.TxtFileTransfer on that folder, using
 * the connection string from the web root's Web.config. The results are read back from
 * Z_TrlDataMain and the detail tables with plain queries, and the tests check that the files were
 * removed. All tests share the same temp folders and database, so the assembly runs them one at a
 * time and each test starts with an empty read folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using TrlDataCollection.Biz;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrlDataCollection.Tests
{
    /// <summary>The web root's settings, Big5 Trl*.txt files as the travel system writes them, and the database.</summary>
    static class Trl
    {
        /// <summary>
        /// Four levels up from the test output folder, then into src/TrlDataCollection, where the
        /// Web.config that Setting reads lives.
        /// </summary>
        public static readonly string WebRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../src/TrlDataCollection"));
        /// <summary>
        /// Code page 950 is Big5, in which each Chinese character takes two bytes, so every width
        /// in Fields counts bytes, not characters.
        /// </summary>
        static readonly Encoding Big5 = Encoding.GetEncoding(950);

        public static string Setting(string key)
        {
            // Reads appSettings straight from the file on each call; Single throws when the key is
            // missing or appears twice.
            return XDocument.Load(Path.Combine(WebRoot, "Web.config")).Descendants("add")
                .Single(add => (string)add.Attribute("key") == key).Attribute("value").Value;
        }

        /// <summary>A main record; kind 1 has domestic details, any other kind foreign ones.</summary>
        public static string Main(string no, string kind, string name, string money, string start = "11412010800")
        {
            // The widths add up to 295 bytes. Start and end are ROC times in yyyMMddHHmm form, so
            // 11412010800 is 2025-12-01 08:00 (114 + 1911 = 2025), as the import test asserts.
            return Fields(no, 20, "114", 3, kind, 1, "0012", 4, "會計室", 50, "00001", 5, name, 20, "A123456789", 10,
                "009", 3, "一般行政", 20, "0A01", 4, "科員", 20, "01", 2, "赴外地開會", 80, "0001.5", 7, money, 8,
                start, 11, "11412021700", 11, "1141203100700", 16);
        }

        /// <summary>A detail record: 7 amounts for a domestic one, 9 for a foreign one.</summary>
        public static string Detail(string no, string seq, string address, params string[] amounts)
        {
            // The fixed part is 100 bytes, and each amount follows as its own 8-byte field. An
            // empty amount becomes 8 spaces, which the tests expect to be imported as 0.
            return Fields(no, 20, seq, 3, "114", 3, "12", 2, "01", 2, address, 30, "洽公", 40)
                + string.Concat(amounts.Select(amount => Fields(amount, 8)));
        }

        static string Fields(params object[] textsAndWidths)
        {
            StringBuilder line = new StringBuilder();
            // Takes the pairs as text then width, and pads each text with spaces to its width in
            // Big5 bytes: 會計室 is 6 bytes, so 44 spaces fill its 50. A text wider than its width
            // gives a negative count, and Append throws.
            for (int i = 0; i < textsAndWidths.Length; i += 2)
                line.Append(textsAndWidths[i]).Append(' ', (int)textsAndWidths[i + 1] - Big5.GetByteCount((string)textsAndWidths[i]));
            return line.ToString();
        }

        /// <summary>Writes Trl + the 25-character key, a separator and the 15-digit ROC time, in Big5.</summary>
        public static string Write(string folder, string no, string rocTime, params string[] lines)
        {
            Directory.CreateDirectory(folder);
            // "Trl" plus a 16-character number is 19 characters, so six zeros are added, e.g.
            // TrlT1140001201D0001000000_114120310070000.txt.
            string file = Path.Combine(folder, ("Trl" + no).PadRight(25, '0') + "_" + rocTime + ".txt");
            // Records are joined by CRLF, and the file ends with one too.
            File.WriteAllText(file, string.Join("\r\n", lines) + "\r\n", Big5);
            return file;
        }

        public static DataTable Query(string sql)
        {
            DataTable table = new DataTable();
            // The adapter opens and closes the connection itself.
            using (SqlConnection connection = new SqlConnection(Setting("SqlDbConnStr")))
                new SqlDataAdapter(sql, connection).Fill(table);
            return table;
        }

        public static DataRow[] Rows(string table, string no)
        {
            // Main rows are left unordered because the tests expect only one. Detail rows are
            // sorted by acpTrlSeq so assertions can compare them in file order.
            return Query("select * from " + table + " where acpTrlAbsenceNo='" + no + "'" + (table == "Z_TrlDataMain" ? "" : " order by acpTrlSeq")).Select();
        }
    }

    public class ImportTests
    {
        /// <summary>
        /// The same paths for every test; Import passes them to TxtFileTransfer as its read and
        /// write folders.
        /// </summary>
        readonly string read = Path.Combine(Path.GetTempPath(), "TrlTest", "Read");
        readonly string write = Path.Combine(Path.GetTempPath(), "TrlTest", "Write");

        public ImportTests()
        {
            // Removes files an earlier test left behind, so only this test's files are imported;
            // the write folder is kept.
            if (Directory.Exists(read))
                Directory.Delete(read, true);
        }

        void Import()
        {
            new TrlTxtFileTransferBiz().TxtFileTransfer(read, write, Trl.Setting("SqlDbConnStr"));
        }

        [Fact]
        public void Imports_main_records_with_their_domestic_and_foreign_details_and_deletes_the_files()
        {
            // A domestic record with 7 amounts per detail. The 1490 in the first amount goes to
            // acdTrlThsrc, and the 2000 in the sixth goes to acdTrlStay. The blank first amount of
            // row 002 is expected to be 0.
            string domestic = Trl.Write(read, "T1140001201D0001", "114120310070000",
                Trl.Main("T1140001201D0001", "1", "王小明", "00003500"),
                Trl.Detail("T1140001201D0001", "001", "台北市信義區", "1490", "", "00000200", "", "", "2000", ""),
                Trl.Detail("T1140001201D0001", "002", "新竹市", "", "300", "", "", "50", "", ""));
            // Kind 2 makes a foreign record with 9 amounts: the blank first becomes acdTrlTAir 0,
            // the fourth (3000) becomes acdTrlLivingCost, and the ninth (10) becomes acdTrlFMisce.
            // No domestic rows may appear for it.
            string foreign = Trl.Write(read, "T1140001201F0001", "114120409000000",
                Trl.Main("T1140001201F0001", "2", "陳大華", "00098000"),
                Trl.Detail("T1140001201F0001", "001", "日本東京", "", "100", "200", "3000", "", "50", "", "", "10"));

            Import();

            DataRow main = Trl.Rows("Z_TrlDataMain", "T1140001201D0001").Single();
            Assert.Equal("王小明", main["acpTrlEmpName"]);
            Assert.Equal("會計室", main["acpTrlDepName"]);
            Assert.Equal(114, main["acpTrlYear"]);
            // The 0001.5 field is read as 1.5 days, and 00003500 as 3500.
            Assert.Equal(1.5, main["acpTrlDateCount"]);
            Assert.Equal(3500.0, main["acpTrlMoneyTot"]);
            Assert.Equal(new DateTime(2025, 12, 1, 8, 0, 0), main["acpTrlSDate"]);
            Assert.Equal(new DateTime(2025, 12, 2, 17, 0, 0), main["acpTrlEDate"]);
            DataRow[] details = Trl.Rows("Z_TrlDomesticDtl", "T1140001201D0001");
            Assert.Equal(new object[] { "台北市信義區", "新竹市" }, details.Select(row => row["acdTrlAddress"]));
            Assert.Equal(new object[] { 1490.0, 0.0 }, details.Select(row => row["acdTrlThsrc"]));
            Assert.Equal(2000.0, details[0]["acdTrlStay"]);

            Assert.Equal(98000.0, Trl.Rows("Z_TrlDataMain", "T1140001201F0001").Single()["acpTrlMoneyTot"]);
            DataRow abroad = Trl.Rows("Z_TrlForeignDtl", "T1140001201F0001").Single();
            Assert.Equal("日本東京", abroad["acdTrlAddress"]);
            Assert.Equal(0.0, abroad["acdTrlTAir"]);
            Assert.Equal(3000.0, abroad["acdTrlLivingCost"]);
            Assert.Equal(10.0, abroad["acdTrlFMisce"]);
            Assert.Empty(Trl.Rows("Z_TrlDomesticDtl", "T1140001201F0001"));

            // Imported files must be deleted from the read folder.
            Assert.False(File.Exists(domestic) || File.Exists(foreign));
        }

        [Fact]
        public void Imports_only_the_latest_file_of_a_key_and_replaces_the_rows_of_its_absence_number()
        {
            // Two files share one key. 114120609000000 is later than 114120510000000, so only the
            // later file's rows may be imported, yet both files must be deleted.
            string older = Trl.Write(read, "T1140001201D0002", "114120510000000",
                Trl.Main("T1140001201D0002", "1", "林舊檔", "00000100"),
                Trl.Detail("T1140001201D0002", "001", "台中市", "1", "", "", "", "", "", ""));
            string later = Trl.Write(read, "T1140001201D0002", "114120609000000",
                Trl.Main("T1140001201D0002", "1", "林新檔", "00000200"),
                Trl.Detail("T1140001201D0002", "001", "高雄市", "2", "", "", "", "", "", ""),
                Trl.Detail("T1140001201D0002", "002", "屏東縣", "3", "", "", "", "", "", ""));

            Import();

            Assert.Equal("林新檔", Trl.Rows("Z_TrlDataMain", "T1140001201D0002").Single()["acpTrlEmpName"]);
            Assert.Equal(new object[] { "高雄市", "屏東縣" }, Trl.Rows("Z_TrlDomesticDtl", "T1140001201D0002").Select(row => row["acdTrlAddress"]));
            Assert.False(File.Exists(older) || File.Exists(later));

            // A later import of the same number must replace both earlier detail rows with its
            // single one, not add to them.
            Trl.Write(read, "T1140001201D0002", "114120710000000",
                Trl.Main("T1140001201D0002", "1", "林再傳", "00000300"),
                Trl.Detail("T1140001201D0002", "001", "花蓮縣", "4", "", "", "", "", "", ""));
            Import();

            Assert.Equal("林再傳", Trl.Rows("Z_TrlDataMain", "T1140001201D0002").Single()["acpTrlEmpName"]);
            Assert.Equal(new object[] { "花蓮縣" }, Trl.Rows("Z_TrlDomesticDtl", "T1140001201D0002").Select(row => row["acdTrlAddress"]));
        }

        [Fact]
        public void A_read_folder_that_does_not_exist_imports_nothing_and_empties_the_write_folder()
        {
            // A file put in the write folder beforehand must be gone after the call, even though
            // there is nothing to read.
            Trl.Write(write, "T1140001201D0003", "114120609000000", Trl.Main("T1140001201D0003", "1", "張三", "1"));

            new TrlTxtFileTransferBiz().TxtFileTransfer(read + "-missing", write, Trl.Setting("SqlDbConnStr"));

            Assert.Empty(Directory.GetFiles(write));
        }
    }
}
