/*
 * A Windows Forms user control that lets the user pick a brand and one of its categories from two
 * drop-down lists filled from a SiteCategory tree, and that starts product searches through an
 * ISearch. Setting Data fills the brand list, selecting a brand fills the category list, and
 * selecting a category raises OnSelectedChanged with that category's url.
 * FetchSelectedBrandCategory runs one asynchronous search, gathers its records into a shared list
 * until progress reaches 100, and then raises OnFetchCompleted. FetchAll and FetchBranch hand
 * brands to a BackgroundWorker that searches every category, writes one CSV file per brand and
 * reports progress through OnProgressChanged. MySearch must be set before any fetch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Velnefen.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace Velnefen.Search
{
    public partial class BrandCategory : UserControl
    {
        /// <summary>
        /// Set only through MySearch and read by FetchSelectedBrandCategory and by the background
        /// worker, so it must be assigned before either runs.
        /// </summary>
        private ISearch _search;

        public ISearch MySearch
        {
            set { this._search = value; }
        }

        /// <summary>
        /// Brand entries in the same order as the Brand items, so Brand.SelectedIndex indexes this
        /// list directly and Category.SelectedIndex indexes the selected brand's SubCategory list.
        /// </summary>
        private List<SiteCategory> data = new List<SiteCategory>();
        public bool isFixed
        {
            get
            {
                // True only when both lists have a selection and neither the selected brand nor
                // its selected subcategory is null.
                if (this.Brand.SelectedIndex != -1 &&
                    this.Category.SelectedIndex != -1 &&
                    this.data[this.Brand.SelectedIndex] != null &&
                    this.data[this.Brand.SelectedIndex].SubCategory[this.Category.SelectedIndex] != null
                    )
                    return true;
                else
                    return false;
            }
        }

        public string SelectedBrand
        {
            get { return (string)this.Brand.SelectedItem; }
        }

        public string SelectedCategory
        {
            get { return (string)this.Category.SelectedItem; }
        }

        public SiteCategory[] Data
        {
            set
            {
                // The array is copied into a new list before the lists are rebuilt; a null array
                // makes ToList throw ArgumentNullException.
                this.data = value.ToList<SiteCategory>();
                Reload();
            }
        }

        /// <summary>
        /// Rebuilds the brand list from data and empties the category list; with an empty data list
        /// nothing stays selected and the category list stays empty.
        /// </summary>
        private void Reload()
        {
            this.Brand.Items.Clear();
            this.Category.Items.Clear();

            foreach (SiteCategory category in data)
            {
                this.Brand.Items.Add(category["name"]);
            }

            if (Brand.Items.Count > 0)
            {
                // Selecting the first brand raises Brand_SelectedIndexChanged, which fills the
                // categories and so also raises OnSelectedChanged for the first category.
                Brand.SelectedIndex = 0;
            }
        }

        private void Brand_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The brand index doubles as the data index because Reload added the names in data
            // order.
            SiteCategory cat = data[Brand.SelectedIndex];

            Category.Items.Clear();
            if (cat != null && cat.SubCategory.Count > 0)
            {
                int max = 0;
                foreach (SiteCategory category in cat.SubCategory)
                {
                    Category.Items.Add(category["name"]);
                    // Tracks the longest category name in characters: names of length 4 and 5
                    // leave max at 5, which becomes DropDownWidth.
                    max = max > category["name"].Length ? max : category["name"].Length;
                }
                // Selecting the first category raises Category_SelectedIndexChanged, so a brand
                // change always ends in OnSelectedChanged when the brand has categories.
                Category.SelectedIndex = 0;
                Category.DropDownWidth = max;
            }
        }

        /// <summary>
        /// Records from the current asynchronous fetch, kept unique by Name and handed to
        /// OnFetchCompleted when it finishes.
        /// </summary>
        private List<Record> _list = new List<Record>();

        private void Category_SelectedIndexChanged(object sender, EventArgs e)
        {
            // BrandChanged is always false from here; Url is the url entry of the selected
            // subcategory of the selected brand.
            this.SelectedChanged(
                new BrandCategoryChangedEventArg
                {
                    BrandChanged = false,
                    Url = data[Brand.SelectedIndex].SubCategory[Category.SelectedIndex]["url"]
                });
        }

        public void FetchSelectedBrandCategory()
        {
            SiteCategory cat = data[Brand.SelectedIndex];

            // Both handlers are attached on every call and detached in search_OnProgressChanged
            // once progress reaches 100.
            _search.OnProgressChanged += new EventHandler(search_OnProgressChanged);
            _search.Status.PropertyChanged += new PropertyChangedEventHandler(Status_PropertyChanged);
            // The collected records are cleared only when DoAsync reports that the search started.
            if (_search.DoAsync(new Condition { Category = cat.SubCategory[Category.SelectedIndex]["url"] }))
            {
                _list.Clear();
            }
        }

        void search_OnProgressChanged(object sender, EventArgs e)
        {
            ISearch search = (ISearch)sender;
            SearchEventArgs ev = (SearchEventArgs)e;

            // A product whose Name is already in the list is dropped; each check scans the whole
            // list.
            if (ev.Product != null && _list.Where(rec => rec.Name.Equals(ev.Product.Name)).Count() == 0)
            {
                _list.Add(ev.Product);
            }

            // With a known total, the percentage is unique records over Count: 30 records of 120
            // give 25. Without a total the search's own Progress is passed on.
            if (ev.Count != 0)
            {
                this.ProgressChanged((int)(100.0 * _list.Count / ev.Count));
            }
            else
            {
                this.ProgressChanged((int)ev.Progress);
            }
            // Reaching 100 reports 100 again, detaches both handlers and raises OnFetchCompleted.
            if ((int)ev.Progress == 100)
            {
                this.ProgressChanged(100);
                search.OnProgressChanged -= new EventHandler(search_OnProgressChanged);
                _search.Status.PropertyChanged -= new PropertyChangedEventHandler(Status_PropertyChanged);
                // The _list field itself is passed, and the next started fetch clears it.
                this.FetchCompleted(_list);
            }
        }

        private void Status_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SearchStatus status = (SearchStatus)sender;

            object current = status.Value;
        }

        public void FetchAll()
        {
            // Sends the whole brand list to the worker; BackgroundWorker throws
            // InvalidOperationException if a run is still in progress.
            WorkerFetchAll.RunWorkerAsync(data);
        }

        public void FetchBranch()
        {
            // A one-element list holding only the selected brand; this local hides the data field.
            List<SiteCategory> data = new List<SiteCategory>(new SiteCategory[] { this.data[this.Brand.SelectedIndex] });

            this.WorkerFetchAll.RunWorkerAsync(data);
        }

        /// <summary>
        /// Runs on a worker thread and reads only the list passed as its argument and _search, so
        /// progress reaches the UI only through ReportProgress.
        /// </summary>
        private void WorkerFetchAll_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            List<SiteCategory> data = e.Argument as List<SiteCategory>;

            // The total number of categories across all brands; progress counts finished
            // categories against it, over all brands together.
            int max = 0;
            foreach (SiteCategory brand in data)
            {
                max += brand.SubCategory.Count;
            }

            worker.ReportProgress(0);
            int index = 0;
            foreach (SiteCategory brand in data)
            {
                // One CSV file per brand, named after the brand, starting with a header row of ten
                // columns that matches the rows written below.
                CSV _csv = new CSV(10, 0, brand["name"] + ".csv", true);
                _csv.Add(new string[]{
                        "商品ＵＲＬ","商品カテゴリ","商品名","商品名　日本語","商品イメージ画像１","商品イメージ画像２","商品イメージ画像３","商品説明文","商品説明文　日本語","商品価格"
                    }
                );
                List<SiteCategory> categories = brand.SubCategory;
                ParallelOptions _parallelOptions = new ParallelOptions();
                // Caps at 8 parallel categories and keeps at least 1, which ParallelOptions needs
                // for a brand with zero categories.
                _parallelOptions.MaxDegreeOfParallelism = Math.Max(Math.Min(brand.SubCategory.Count, 8), 1);
                Parallel.ForEach(categories, _parallelOptions, (category, loopState) =>
                {                    
                    List<string> urls = new List<string>();
                    // A category with subcategories is searched through each subcategory url; a
                    // category without any is searched through its own url.
                    if (category.SubCategory.Count > 0)
                    {
                        urls.AddRange(
                            category.SubCategory.Select(item => item["url"]).ToArray());
                    }
                    else
                    {
                        urls.Add(category["url"]);
                    }

                    ParallelOptions parallelOptions = new ParallelOptions();
                    parallelOptions.MaxDegreeOfParallelism = Math.Min(brand.SubCategory.Count, 8);
                    Parallel.ForEach(urls, parallelOptions, url =>
                    {
                        // A synchronous search, unlike the DoAsync call used for a single
                        // category.
                        List<Record> list = this._search.Do(new Condition { Category = url });

                        System.Diagnostics.Trace.WriteLine(string.Format("{0}[{1}]:{2}個 URL:[{3}]", brand["name"], category["name"], list.Count, url));
                        if (list.Count > 0)
                        {
                            Parallel.ForEach(list, new ParallelOptions { MaxDegreeOfParallelism = list.Count }, rec =>
                            {
                                // Details are fetched only for records that came back with neither
                                // a description nor any image link.
                                if (rec.Description.Length == 0 && rec.ImageLinks.Count == 0)
                                {
                                    this._search.GetProductDetails(ref rec);
                                }
                            });
                        }

                        foreach (Record rec in list)
                        {
                            // Image columns take the first three links and fall back to an empty
                            // string when fewer exist; the two empty columns sit beside the name
                            // and the description.
                            _csv.Add(new string[]{
                                    rec.Uri, category["name"], rec.Name, string.Empty,
                                    rec.ImageLinks.ElementAtOrDefault(0) ?? string.Empty, rec.ImageLinks.ElementAtOrDefault(1) ?? string.Empty, rec.ImageLinks.ElementAtOrDefault(2) ?? string.Empty,
                                    rec.Description, string.Empty, rec.Price
                                }
                            );
                        }

                        // The rows gathered so far are written out with the shift_jis encoding
                        // after each url.
                        _csv.flush("shift_jis");
                    });

                    // Categories finish in parallel, so the shared counter is raised atomically.
                    Interlocked.Increment(ref index);
                    // With 8 categories in total, the fourth finished category reports 100.0 * 4 /
                    // 8 = 50.
                    worker.ReportProgress((int)(100.0 * index / max));
                });
            }
        }

        private void WorkerFetchAll_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Passes the worker's percentage on to OnProgressChanged subscribers.
            this.ProgressChanged(e.ProgressPercentage);
        }

        private void WorkerFetchAll_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Always passes an empty list; the rows have already been written to the CSV files. A
            // failed fetch passes its error in ErrMsg.
            this.FetchAllCompleted(new List<Record>(), e.Error != null ? e.Error.Message : string.Empty);
        }

        #region イベント
        /// <summary>
        /// Setメソッドのデリゲート宣言
        /// </summary>
        private delegate void SetDelegate();

        #region フェッチ完了イベント

        /// <summary>
        /// フェッチ完了イベントの宣言
        /// </summary>
        public event EventHandler OnFetchCompleted
        {
            // The public event only forwards to the private delegate field, which FetchCompleted
            // invokes.
            add { FetchCompletedEvent += value; }
            remove { FetchCompletedEvent -= value; }
        }

        event EventHandler FetchCompletedEvent;

        /// <summary>
        /// フェッチ完了イベントの発生
        /// 派生クラスがオーバーライドする場合は、必ず基本クラスのメソッドを呼び出すこと。
        /// </summary>
        protected void FetchCompleted(List<Record> data)
        {
            if (FetchCompletedEvent != null)
            {
                // The record list is passed in the DataSet property of a SearchEventArgs.
                FetchCompletedEvent.Invoke(this, new SearchEventArgs { DataSet = data });
            }
        }
        #endregion

        #region フェッチ完了イベント

        /// <summary>
        /// フェッチ完了イベントの宣言
        /// </summary>
        public event EventHandler OnFetchAllCompleted
        {
            add { FetchAllCompletedEvent += value; }
            remove { FetchAllCompletedEvent -= value; }
        }

        event EventHandler FetchAllCompletedEvent;

        /// <summary>
        /// フェッチ完了イベントの発生
        /// 派生クラスがオーバーライドする場合は、必ず基本クラスのメソッドを呼び出すこと。
        /// </summary>
        protected void FetchAllCompleted(List<Record> data, string errMsg = "")
        {
            if (FetchAllCompletedEvent != null)
            {
                // Also carries ErrMsg, which is empty unless the worker run failed.
                FetchAllCompletedEvent.Invoke(this, new SearchEventArgs { DataSet = data, ErrMsg = errMsg });
            }
        }
        #endregion

        #region 変更完了イベント

        /// <summary>
        /// ブランドもしくはカテゴリが選択された場合に渡される委譲を提供します。 
        /// </summary>
        /// <param name="sender">コントロール</param>
        /// <param name="e">イベントデータ</param>
        public delegate void SelectedChangedEventHandler(object sender, BrandCategoryChangedEventArg e);

        /// <summary>
        /// ブランドもしくはカテゴリが選択された場合に発生するイベントを制御します。
        /// </summary>
        public event SelectedChangedEventHandler OnSelectedChanged;

        /// <summary>
        /// ブランドもしくはカテゴリの選択変更イベントの発生
        /// 派生クラスがオーバーライドする場合は、必ず基本クラスのメソッドを呼び出すこと。
        /// </summary>
        protected void SelectedChanged(BrandCategoryChangedEventArg e)
        {
            if (OnSelectedChanged != null)
            {
                // Not raised when nothing is subscribed.
                OnSelectedChanged(this, e);
            }
        }
        #endregion

        #region プログレスバー変更イベント

        /// <summary>
        /// 取得中の状態が更新された場合に渡される委譲を提供します。 
        /// </summary>
        /// <param name="sender">コントロール</param>
        /// <param name="percentage">進捗率</param>
        public delegate void ProgressChangedEventHandler(object sender, Int32 percentage);

        /// <summary>
        /// 取得中の状態が更新された場合に発生するイベントを制御します。
        /// </summary>
        public event ProgressChangedEventHandler OnProgressChanged;

        /// <summary>
        /// 取得中の状態が変更した場合のイベント
        /// 派生クラスがオーバーライドする場合は、必ず基本クラスのメソッドを呼び出すこと。
        /// </summary>
        protected void ProgressChanged(int percentage)
        {
            if (OnProgressChanged != null)
            {
                // Not raised when nothing is subscribed.
                OnProgressChanged(this, percentage);
            }
        }
        #endregion
        #endregion
    }
    /// <summary>
    /// Event data for OnSelectedChanged: the url of the chosen category and whether the brand
    /// changed.
    /// </summary>
    public class BrandCategoryChangedEventArg : EventArgs
    {
        private bool brandChanged;

        private string url;

        public string Url
        {
            get { return url; }
            set { url = value; }
        }


        public bool BrandChanged
        {
            get { return brandChanged; }
            set { brandChanged = value; }
        }
    }

    #region サイトのブランドとカテゴリを管理するコントローラ

    public partial class BrandCategory : UserControl
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox Category;
        private System.Windows.Forms.ComboBox Brand;
        private System.ComponentModel.BackgroundWorker WorkerFetchAll;

        /// <summary>
        /// Builds the two drop-down lists and the worker and wires their events.
        /// </summary>
        public BrandCategory()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the container of components, if any, before the base control.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both lists take no typed text, only choices from their items. WorkerReportsProgress must
        /// be true or ReportProgress in the worker throws InvalidOperationException.
        /// </summary>
        private void InitializeComponent()
        {
            this.Category = new System.Windows.Forms.ComboBox();
            this.Brand = new System.Windows.Forms.ComboBox();
            this.WorkerFetchAll = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // Category
            // 
            this.Category.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.Category.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.Category.Font = new System.Drawing.Font("Pericles", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Category.FormattingEnabled = true;
            this.Category.Location = new System.Drawing.Point(130, 2);
            this.Category.Name = "Category";
            this.Category.Size = new System.Drawing.Size(169, 24);
            this.Category.TabIndex = 12;
            this.Category.SelectedIndexChanged += new System.EventHandler(this.Category_SelectedIndexChanged);
            // 
            // Brand
            // 
            this.Brand.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.Brand.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.Brand.Font = new System.Drawing.Font("MS UI Gothic", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Brand.FormattingEnabled = true;
            this.Brand.Location = new System.Drawing.Point(4, 4);
            this.Brand.Name = "Brand";
            this.Brand.Size = new System.Drawing.Size(120, 21);
            this.Brand.TabIndex = 13;
            this.Brand.SelectedIndexChanged += new System.EventHandler(this.Brand_SelectedIndexChanged);
            // 
            // WorkerFetchAll
            // 
            this.WorkerFetchAll.WorkerReportsProgress = true;
            this.WorkerFetchAll.DoWork += new System.ComponentModel.DoWorkEventHandler(this.WorkerFetchAll_DoWork);
            this.WorkerFetchAll.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.WorkerFetchAll_ProgressChanged);
            this.WorkerFetchAll.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.WorkerFetchAll_RunWorkerCompleted);
            // 
            // BrandCategory
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.Category);
            this.Controls.Add(this.Brand);
            this.Name = "BrandCategory";
            this.Size = new System.Drawing.Size(302, 29);
            this.ResumeLayout(false);
        }
    }
    #endregion
}
