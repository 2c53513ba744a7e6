/*
 * Keeps a local Access database file for query results and pages the results into a ListView.
 * DbConnection makes sure the file exists and can be opened, then stores its connection string in
 * the static ListRecordDbGlobVar, which ExecSQLQry needs. ExecSQLQry fills one shared DataTable.
 * FillLsvData reads NRPP and Page from the same static class and writes back the totals and the
 * range of rows shown. MDB wraps the file path, creation through ADOX and the ACE OLEDB connection
 * string, and ObservedList raises PropertyChanged on Add.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;
using System.ComponentModel;

namespace Velnefen.Search.Base
{
    /// <summary>
    /// 全域變數儲存執行SQL後的查詢結果 
    /// </summary>
    public class ListRecordDbGlobVar
    {
        public static String ConStr;
        public static Int32 TotalRec;
        public static Int32 NRPP;  // Number of records to show per page.
        /// <summary>
        /// 1-based page number that the caller sets before FillLsvData; page 1 covers row indexes 0
        /// to NRPP-1.
        /// </summary>
        public static Int32 Page;
        public static Int32 TotalPages;
        /// <summary>
        /// RecStart and RecEnd give the 1-based, inclusive range of rows shown, as written by
        /// FillLsvData.
        /// </summary>
        public static Int32 RecStart;
        public static Int32 RecEnd;
        /// <summary>
        /// Every ExecSQLQry call reuses this one table, so a table reference returned earlier shows
        /// the latest query's contents.
        /// </summary>
        public static DataTable sqlDataTable = new DataTable();
    }

    /// <summary>
    /// mdb測試
    /// </summary>
    public class ListRecordDb
    {
        /// <summary>
        /// Static initializers run in textual order, so dbPath must stay above _db, which is built
        /// from it.
        /// </summary>
        private static String dbPath = Search.TempPath + "temp.mdb";
        private static MDB _db = new MDB(dbPath);

        public static Boolean DbConnection()
        {
            Boolean dbExist = false;
            try
            {
                // A missing or unopenable file is recreated; isValid shows a message box when the
                // file exists but cannot be opened, and Create deletes any existing file first.
                if (!_db.isValid()) _db.Create();

                // ConStr must be set here before ExecSQLQry runs, because that method opens its
                // connection from it.
                ListRecordDbGlobVar.ConStr = _db.ConnectString;
                OleDbConnection sqlCon = new OleDbConnection(ListRecordDbGlobVar.ConStr);
                // A successful open is the only test of the database; any exception, including one
                // thrown during creation, makes the method return false.
                sqlCon.Open();
                dbExist = true;
                sqlCon.Close();
            }
            catch (Exception)
            {
                dbExist = false;
            }

            return dbExist;
        }

        public static DataTable ExecSQLQry(String SQLQuery)
        {
            try
            {
                OleDbConnection sqlCon = new OleDbConnection(ListRecordDbGlobVar.ConStr);
                OleDbDataAdapter sqlDA = new OleDbDataAdapter(SQLQuery, sqlCon);
                OleDbCommandBuilder sqlCB = new OleDbCommandBuilder(sqlDA);

                // Reset drops both rows and columns, so the new query's schema replaces the
                // previous one instead of merging with it.
                ListRecordDbGlobVar.sqlDataTable.Reset();
                sqlDA.Fill(ListRecordDbGlobVar.sqlDataTable);
            }
            catch (Exception)
            {
            }
            // If the query fails, the exception is dropped and the shared table is returned as it
            // stands, which may be empty after the Reset.
            return ListRecordDbGlobVar.sqlDataTable;

        }

        public static void FillLsvData(DataTable sqlData, ListView lvList, Int32 imageID)
        {
            Int32 i = 0;
            Int32 j = 0;
            Int32 z = 0;

            // ListView.Clear removes columns as well as items, so the headers are rebuilt from the
            // table on each call.
            lvList.Clear();

            ListRecordDbGlobVar.TotalRec = sqlData.Rows.Count;
            // Ceiling division: 25 rows with NRPP 10 give 2 pages, and the remainder of 5 adds a
            // third. NRPP must be nonzero or this divides by zero.
            ListRecordDbGlobVar.TotalPages = ListRecordDbGlobVar.TotalRec / ListRecordDbGlobVar.NRPP;
            if (ListRecordDbGlobVar.TotalRec % ListRecordDbGlobVar.NRPP > 0)
            {
                ListRecordDbGlobVar.TotalPages = ListRecordDbGlobVar.TotalPages + 1;
            }

            for (i = 0; i <= sqlData.Columns.Count - 1; i++)
            {
                lvList.Columns.Add(sqlData.Columns[i].ColumnName);
            }

            // For Page 3 and NRPP 10 the loop starts at row index 20 and stops before 30; RecStart
            // becomes 21, and RecEnd is capped at TotalRec, so with 25 rows it is 25. A Page below
            // 1 would give a negative row index.
            Int32 iBlankRec = (ListRecordDbGlobVar.Page - 1) * ListRecordDbGlobVar.NRPP;
            Int32 iActualRecs = ListRecordDbGlobVar.Page * ListRecordDbGlobVar.NRPP;

            ListRecordDbGlobVar.RecStart = iBlankRec + 1;

            if (iActualRecs > ListRecordDbGlobVar.TotalRec)
            {
                ListRecordDbGlobVar.RecEnd = ListRecordDbGlobVar.TotalRec;
            }
            else
            {
                ListRecordDbGlobVar.RecEnd = iActualRecs;
            }

            while (iBlankRec < iActualRecs)
            {
                // Ends a short last page once the rows run out.
                if (iBlankRec >= ListRecordDbGlobVar.TotalRec) break;
                // The first column becomes the item text and the other columns become subitems; z
                // indexes the item just added, because the list was emptied at the start.
                lvList.Items.Add(sqlData.Rows[iBlankRec][0].ToString(), imageID);
                for (j = 1; j <= sqlData.Columns.Count - 1; j++)
                {
                    // DBNull cells are shown as empty strings, so every row keeps one subitem per
                    // column.
                    if (!Convert.IsDBNull(sqlData.Rows[iBlankRec][j]))
                    {
                        lvList.Items[z].SubItems.Add(sqlData.Rows[iBlankRec][j].ToString());
                    }
                    else
                    {
                        lvList.Items[z].SubItems.Add("");
                    }
                }
                z = z + 1;
                iBlankRec = iBlankRec + 1;
            }

            for (i = 0; i <= sqlData.Columns.Count - 1; i++)
            {
                // Each column's share of the list width picks the resize mode: above 1450 the
                // column is fitted to its content, otherwise to its header text, after a starting
                // width is set.
                Int32 colWidth = (lvList.Width / sqlData.Columns.Count) - 8; // 這裡減法好暴力...
                if (colWidth > 1450)
                {
                    lvList.Columns[i].Width = colWidth;
                    lvList.Columns[i].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                }
                else
                {
                    lvList.Columns[i].Width = 2000;
                    lvList.Columns[i].AutoResize(ColumnHeaderAutoResizeStyle.HeaderSize);
                }
            }
        }
    }

    /// <summary>
    /// 操作Mdb文件。
    /// </summary>
    public class MDB
    {
        private readonly string path;

        public MDB(string path) { this.path = path; }

        /// <summary>
        /// Deletes any existing file at path and builds an empty database through the ADOX catalog;
        /// a COM failure returns false, and the catalog is released in either case.
        /// </summary>
        public bool Create()
        {
            ADOX.CatalogClass cat = new ADOX.CatalogClass();
            try
            {
                if (File.Exists(path)) File.Delete(path);
                cat.Create(ConnectString);
                // On success the catalog's open connection is released as well, so the new file is
                // not left held open.
                FinalReleaseComObject(cat.ActiveConnection);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
            finally
            {
                FinalReleaseComObject(cat);
            }
        }

        public bool isValid()
        {
            Boolean dbExist = false;
            // A missing file returns false without a message; only a failed open shows one.
            if (!File.Exists(this.path)) return false;
            try
            {
                OleDbConnection sqlCon = new OleDbConnection(ConnectString);
                sqlCon.Open();
                dbExist = true;
                sqlCon.Close();
            }
            catch (Exception err)
            {
                dbExist = false;
                MessageBox.Show("Error : " + err.ToString());
            }

            return dbExist;
        }

        private static void FinalReleaseComObject(object obj)
        {
            // The ADOX stand-in where there is no COM hands out plain objects, with nothing to release.
            if (!System.Runtime.InteropServices.Marshal.IsComObject(obj)) return;
            // ReleaseComObject returns the remaining reference count, so the loop repeats until
            // the count reaches zero and the runtime wrapper lets go of the object.
            do { } while (System.Runtime.InteropServices.Marshal.ReleaseComObject(obj) > 0);
        }

        public string ConnectString
        {
            // ADOX creation and every OleDbConnection in this file use this ACE OLEDB 12.0 string,
            // with the file path as the data source.
            get { return string.Format("Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0}", path); }
        }
    }

    /// <summary>
    /// ObservedList產生的物件在被add時，將發出list被變更的訊號。
    /// 在這裡，ObservedList會將訊號發送至SearchForm。
    /// 後者以EventHandler 的機制決定如何處理該訊號。
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ObservedList<T> : List<T>, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged(int index)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(index.ToString()));
        }

        /// <summary>
        /// Hides List&lt;T&gt;.Add, which is not virtual, so only calls made through an
        /// ObservedList&lt;T&gt; reference raise the event. The property name in the event args is
        /// the new item's index, for example "2" for the third item, and handlers run while myLock
        /// is held.
        /// </summary>
        public void Add(T info)
        {
            lock (myLock)
            {
                base.Add(info);
                NotifyPropertyChanged(this.Count - 1);
            }
        }

        private object myLock = new object();
    }
}
