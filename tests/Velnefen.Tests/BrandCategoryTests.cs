/*
 * Drives the BrandCategory control with a Zappos search. The constructor loads Zappos's
 * categories, hands Zappos to the control and sets Data to Adidas, which selects a brand and a
 * category and raises OnSelectedChanged. A single-category fetch ends through OnFetchCompleted.
 * FetchBranch and FetchAll end through OnFetchAllCompleted and leave a CSV per brand in the
 * working directory, which the tests delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Velnefen.Search;
using Velnefen.Search.Zappos;
using Xunit;
using Record = Velnefen.Search.Record;

namespace Velnefen.Tests
{
    /// <summary>
    /// The WinForms brand/category control (under Xvfb) with Zappos against the site stand-in.
    /// </summary>
    public class BrandCategoryTests
    {
        private readonly Zappos _zappos = new Zappos();
        private readonly BrandCategory _control = new BrandCategory();
        private readonly List<string> _urls = new List<string>();

        public BrandCategoryTests()
        {
            Sites.Use();
            _zappos.LoadCategory();
            _control.MySearch = _zappos;
            // The handler is attached before Data is set, so the URL raised by setting Data is
            // captured in _urls.
            _control.OnSelectedChanged += (sender, e) => _urls.Add(e.Url);
            // The indexer looks up a brand by name in the categories LoadCategory read.
            _control.Data = new[] { _zappos["Adidas"] };
        }

        [Fact]
        public void DataListsTheBrandsAndTheChosenBrandsCategories()
        {
            Assert.Equal("Adidas", _control.SelectedBrand);
            Assert.Equal("Shoes", _control.SelectedCategory);
            Assert.Equal(new[] { "http://www.zappos.com/adidas-shoes" }, _urls);
        }

        [Fact]
        public void FetchSelectedBrandCategoryBringsTheRecords()
        {
            List<Record> records = null;
            List<int> progress = new List<int>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            // Progress is reported from the fetch's thread while the test thread waits, so the
            // list is locked.
            _control.OnProgressChanged += (sender, percentage) => { lock (progress) progress.Add(percentage); };
            _control.OnFetchCompleted += (sender, e) => { records = ((SearchEventArgs)e).DataSet; done.Set(); };
            _control.FetchSelectedBrandCategory();
            Assert.True(done.Wait(20000), "the fetch did not complete");
            Assert.Equal(new[] { "Samba", "Gazelle" }, records.Select(r => r.Name));
            // The last progress report is 100.
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void FetchBranchWritesTheBrandsCsvWithItsRecords()
        {
            // Deleted first so that a file left by another test cannot satisfy the check.
            File.Delete("Adidas.csv");
            ManualResetEventSlim done = new ManualResetEventSlim();
            _control.OnFetchAllCompleted += (sender, e) => done.Set();
            _control.FetchBranch();
            PumpUntil(done);
            // The CSV is written in Shift JIS, so reading it in another encoding would garble the
            // Japanese header.
            string[] lines = File.ReadAllLines("Adidas.csv", Encoding.GetEncoding("shift_jis"));
            File.Delete("Adidas.csv");
            Assert.StartsWith("商品ＵＲＬ,商品カテゴリ,商品名", lines[0]);
            // Rows are compared on their first three columns, URL, category and name, after
            // sorting, so the order of writing does not matter.
            Assert.Equal(new[] { "http://www.zappos.com/p/gazelle,Shoes,Gazelle", "http://www.zappos.com/p/samba,Shoes,Samba" },
                lines.Skip(1).Select(l => string.Join(",", l.Split(',').Take(3))).OrderBy(l => l));
            // Every row has 10 columns.
            Assert.All(lines.Skip(1), l => Assert.Equal(10, l.Split(',').Length));
        }

        [Fact]
        public void FetchAllProgressCountsTheCategoriesOfAllBrands()
        {
            List<int> progress = new List<int>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            // Bogs has no categories; the fetch goes on past it.
            _control.Data = new[] { _zappos["Bogs"], _zappos["Adidas"], _zappos["Asics"] };
            // Unlike the single fetch, these reports are read only after PumpUntil returns.
            _control.OnProgressChanged += (sender, percentage) => progress.Add(percentage);
            _control.OnFetchAllCompleted += (sender, e) => done.Set();
            _control.FetchAll();
            PumpUntil(done);
            Assert.True(File.Exists("Adidas.csv"));
            File.Delete("Adidas.csv");
            File.Delete("Asics.csv");
            // The highest report is checked rather than the last.
            Assert.Equal(100, progress.Max());
        }

        /// <summary>The worker reports to the control's thread through its message loop.</summary>
        private static void PumpUntil(ManualResetEventSlim done)
        {
            // At most 300 rounds of 100 ms, about 30 seconds. DoEvents runs the queued messages on
            // the test thread between sleeps.
            for (int wait = 0; wait < 300 && !done.IsSet; wait++)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(100);
            }
            Assert.True(done.IsSet, "the fetch did not complete");
        }
    }
}
