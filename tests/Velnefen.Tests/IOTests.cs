/*
 * Exercises the file helpers in Velnefen.IO against real files in a temporary folder. Each test
 * instance creates that folder in its constructor and deletes it, with everything in it, in
 * Dispose. CSV is read from and written to Shift JIS files, flushed and split into parts. Ini,
 * BinaryEditor and AccessPermission are checked against files on disk. The last test reads a
 * setting.ini inside a separate AppDomain, so that the static constructors run afresh with the
 * temporary folder as the current directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Velnefen.IO;
using Xunit;

namespace Velnefen.Tests
{
    public class IOTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps repeated or parallel runs from sharing a folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "VelnefenTests-" + Guid.NewGuid().ToString("N"));

        public IOTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(_dir, name);
        }

        [Fact]
        public void CsvReadsAShiftJisFile()
        {
            File.WriteAllText(PathOf("in.csv"), "名前,価格\r\nりんご,100\r\n\"み かん\",80\r\n", Encoding.GetEncoding("shift_jis"));
            CSV csv = new CSV(PathOf("in.csv"));
            // The header line counts as row 0, so three lines give a RowCount of 3.
            Assert.Equal(3, csv.RowCount);
            Assert.Equal(2, csv.ColCount);
            Assert.Equal(new[] { "りんご", "100" }, csv.Row(1));
            // csv[0, 2] is column 0 of row 2: the quoted "み かん" comes back with its space turned
            // into an underscore.
            Assert.Equal("み_かん", csv[0, 2]);
        }

        [Fact]
        public void CsvWritesRowsOfItsWidthAndAppendsOnFlush()
        {
            CSV csv = new CSV(2, 0, PathOf("out.csv"));
            Assert.True(csv.Add(new[] { "a,b", "c\nd" }));
            // The CSV was made two columns wide, so a one-field row is refused and Add returns
            // false.
            Assert.False(csv.Add(new[] { "only one" }));
            csv.flush();
            // Export.Do adds one row to the CSV it wraps, and the next flush adds it after the
            // rows already in the file.
            new Export(csv).Do(new[] { "e", "f" });
            csv.flush();
            // A comma inside a field is written as a space and a newline is dropped, so "a,b" and
            // "c\nd" become "a b" and "cd". After the flushes the table holds no rows.
            Assert.Equal(new[] { "a b,cd", "e,f" }, File.ReadAllLines(PathOf("out.csv"), Encoding.GetEncoding("shift_jis")));
            Assert.Equal(0, csv.RowCount);
        }

        [Fact]
        public void CsvFlushToAFileReplacesItsContent()
        {
            File.WriteAllText(PathOf("out.csv"), "old,row\r\nold,row\r\n");
            CSV csv = new CSV(1, 0);
            csv.Add(new[] { "new" });
            // Unlike the parameterless flush, flush with a path and an encoding name overwrites
            // the file: the two old rows give way to the single new one.
            csv.flush(PathOf("out.csv"), "shift_jis");
            Assert.Equal(new[] { "new" }, File.ReadAllLines(PathOf("out.csv")));
        }

        [Fact]
        public void CsvKeepsItsRowsWhereFlushCannotWrite()
        {
            // no output file, as ColorMeCsv builds its table
            CSV table = new CSV(2, 0);
            table.Add(new[] { "a", "b" });
            table.flush();
            // With no file to write to, flush leaves the row in place instead of discarding it.
            Assert.Equal(1, table.RowCount);

            // A CSV built from an array of rows has no output file either, and it keeps its row
            // too.
            CSV rows = new CSV(new[] { new[] { "a", "b" } });
            rows.flush();
            Assert.Equal(1, rows.RowCount);

            // the output folder is gone by the time of the flush
            Directory.CreateDirectory(PathOf("sub"));
            CSV csv = new CSV(2, 0, Path.Combine(PathOf("sub"), "out.csv"));
            Directory.Delete(PathOf("sub"));
            csv.Add(new[] { "a", "b" });
            // flush runs on a pool thread with a ten-second limit, so a flush that never returns
            // fails the test instead of hanging the run.
            Assert.True(Task.Run(() => csv.flush()).Wait(10000), "flush did not return");
            Assert.Equal(1, csv.RowCount);
        }

        [Fact]
        public void CsvSplitsAFileWithRowsShorterThanTheWidest()
        {
            File.WriteAllText(PathOf("in.csv"), "a,b,c\r\nd,e\r\nf,g,h\r\n");
            CSV[] parts = new CSV(PathOf("in.csv")).Split(2);
            Assert.Equal(new[] { 2, 1 }, parts.Select(c => c.RowCount).ToArray());
            // The short row d,e is padded with null to the width of the widest row.
            Assert.Equal(new[] { "d", "e", null }, parts[0].Row(1));
        }

        [Fact]
        public void CsvSplitsIntoPartsOfEqualSize()
        {
            CSV csv = new CSV(1, 0);
            for (int i = 0; i < 10; i++)
                csv.Add(new[] { i.ToString() });
            // Split(n) gives n parts of ceil(rows / n) rows, and the last part takes the rest. For
            // 10 rows and n = 3, ceil(10 / 3) = 4, giving parts of 4, 4 and 2.
            Assert.Equal(new[] { 4, 4, 2 }, csv.Split(3).Select(c => c.RowCount).ToArray());
        }

        [Fact]
        public void IniWritesAndReadsValues()
        {
            Ini ini = new Ini(PathOf("a.ini"), true);
            ini["Debug", "Log"] = "trace.log";
            ini["HttpRequest", "Max"] = "8";
            // A second Ini on the same path reads back both values, so each indexer assignment
            // reaches the file without any save call.
            Ini again = new Ini(PathOf("a.ini"));
            // Section and key names are matched without regard to case.
            Assert.Equal("trace.log", again["debug", "log"]);
            Assert.Equal("8", again["HttpRequest", "Max"]);
            // GetValue returns its third argument for a key that is absent, while the indexer
            // returns an empty string, even for a file that does not exist.
            Assert.Equal("none", again.GetValue("HttpRequest", "Min", "none"));
            Assert.Equal("", new Ini(PathOf("missing.ini"))["Debug", "Log"]);
        }

        [Fact]
        public void BinaryEditorReadsAndWritesAtAnAddress()
        {
            using (BinaryEditor bin = new BinaryEditor(PathOf("a.bin")))
            {
                bin.Write(0, new byte[] { 1, 2, 3, 4, 5 });
                bin.Write(3, new byte[] { 9, 9, 9 });
                // The write at address 3 overwrites bytes 4 and 5 and adds a sixth byte, giving 1
                // 2 3 9 9 9. Reading 10 bytes from address 2 gives only the four bytes that exist.
                Assert.Equal(new byte[] { 3, 9, 9, 9 }, bin.Read(2, 10));
                // Address 6 equals the length, so the read is empty. A negative address also gives
                // an empty array instead of an exception.
                Assert.Empty(bin.Read(6, 1));
                Assert.Empty(BinaryEditor.BinaryRead(bin, -1, 1));
            }
            using (FileStream fs = File.OpenRead(PathOf("a.bin")))
                Assert.Equal(new byte[] { 1, 2, 3, 9, 9, 9 }, BinaryEditor.ReadBinaryData(fs));
        }

        [Fact]
        public void AccessPermissionFollowsTheFileSystem()
        {
            File.WriteAllText(PathOf("rw.txt"), "x");
            File.WriteAllText(PathOf("ro.txt"), "x");
            File.SetAttributes(PathOf("ro.txt"), FileAttributes.ReadOnly);
            Assert.True(AccessPermission.IsGotWriteAccessPermission(PathOf("rw.txt")));
            // A read-only file fails the check, and a file that does not exist yet passes it.
            Assert.False(AccessPermission.IsGotWriteAccessPermission(PathOf("ro.txt")));
            Assert.True(AccessPermission.IsGotWriteAccessPermission(PathOf("new.txt")));
            // The read-only flag is cleared because Directory.Delete in Dispose cannot remove a
            // read-only file.
            File.SetAttributes(PathOf("ro.txt"), FileAttributes.Normal);

            string folder = AccessPermission.GetFilePath(Path.Combine(_dir, "img"), 2000);
            Assert.True(Directory.Exists(folder));
            // ImageLocalPath lower-cases the extension and only builds a path; no file is created.
            string image = AccessPermission.ImageLocalPath("http://example.com/a/Big_Photo.JPG");
            Assert.EndsWith(".jpg", image);
            Assert.False(File.Exists(image));
        }

        [Fact]
        public void SettingIniIsReadByTheStaticConstructors()
        {
            File.WriteAllText(PathOf("old.log"), "old");
            // setting.ini sets the HttpRequest maximum to 7 and names old.log as the log, which
            // reading the settings is expected to delete.
            File.WriteAllText(PathOf("setting.ini"), "[HttpRequest]\nMax=7\n[Debug]\nLog=" + PathOf("old.log") + "\n");
            string cwd = Environment.CurrentDirectory;
            // A new AppDomain has its own static state, so its type initializers run there even if
            // earlier tests already ran them in the main domain.
            AppDomain domain = AppDomain.CreateDomain("setting", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The current directory belongs to the whole process, so the callback in the other
                // domain sees it; the finally block restores it.
                Environment.CurrentDirectory = _dir;
                domain.DoCallBack(ReadSettings);
                // DoCallBack returns nothing, so the value comes back through the domain's SetData
                // and GetData.
                Assert.Equal(7, (int)domain.GetData("max"));
                Assert.False(File.Exists(PathOf("old.log")));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                AppDomain.Unload(domain);
            }
        }

        private static void ReadSettings()
        {
            // Creating a Search and then reading HtmlDoc.request_cnt_max runs their static
            // initialization in this domain, with setting.ini in the current directory.
            new Velnefen.Search.Search();
            AppDomain.CurrentDomain.SetData("max", Velnefen.Net.HtmlDoc.request_cnt_max);
        }
    }
}
