/*
 * Holds a table as a list of string-array rows with a fixed column count, filled either by parsing
 * a delimited file or by adding rows in memory. Parsing runs in two passes: the first sizes the
 * table and the second fills the preallocated cells. Add cleans each row of commas and newlines.
 * flush appends the rows to the file chosen at construction and clears them on success, while
 * flush(file) rewrites a given file. Add and flush share one lock.
 */
namespace Velnefen.IO
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Reflection;
   using System.Security.AccessControl;
   using System.Text;

   public class CSV : List<string[]>
   {
      private static AssemblyTitleAttribute asmttl = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute));
      private static string TempPath = Path.GetTempPath() + asmttl.Title + "\\";

      /// <summary>
      /// Keeps the file name but moves it into TempPath when the current user lacks WriteData on
      /// it.
      /// </summary>
      private string getTempPathIfNotAuth(string fullpath)
      {
         fullpath = Path.GetFullPath(fullpath);
         var access = AccessPermission.GetCurrentAccessRule(fullpath);
         if (!access.FileSystemRights.HasFlag(FileSystemRights.WriteData))
         {
            if (!Directory.Exists(TempPath))
               Directory.CreateDirectory(TempPath);

            fullpath = TempPath + Path.GetFileName(fullpath);
         }
         return fullpath;
      }

      #region Public Method
      public CSV(System.Collections.Generic.IEnumerable<string[]> _base)
         : base(_base)
      {
         thisLock = new Object();
      }
      /// <summary>
      /// Parses with a comma delimiter; a missing file leaves an empty table.
      /// </summary>
      public CSV(string csv)
         : base(new List<string[]>())// dummy
      {
         Read(csv, new string[] { "," });
      }
      public CSV(string csv, string spliter)
         : base(new List<string[]>())// dummy
      {
         Read(csv, new string[] { spliter });
      }
      public CSV(string csv, string[] spliter)
         : base(new List<string[]>())// dummy
      {
         Read(csv, spliter);
      }

      /// <summary>
      /// A non-empty csv names the output file, which may be redirected to TempPath. With recreate,
      /// an existing file is deleted so that the first flush starts it fresh. Any failure here
      /// becomes a CsvException saying the file is in use.
      /// </summary>
      public CSV(int Col, int Row, string csv = "", bool recreate = true) : base(new List<string[]>())
      {
         if (csv.Length > 0)
         {
            try
            {
               _file = getTempPathIfNotAuth(csv);
               
               if (File.Exists(_file))
               {
                  if (recreate)
                     File.Delete(_file);
               }
            }
            catch (System.Exception)
            {
               throw new CsvException()
               {
                  Message = @"The output file maybe under using right now by other programs." + '\n'
                          + "Shutdown those program to continue."
               };
            }
         }
         this._RowCount = Row;
         this._ColCount = Col;
         thisLock = new Object();
      }

      /*!
       * Index operater[int,int]
       */
      public string this[int col, int row]
      {
         get
         {
            // The column comes first in the arguments, but the row is looked up first: [2, 0] is
            // the third cell of the first row.
            return this[row][col];
         }
         set
         {
            this[row][col] = value;
         }
      }

      public bool Add(string[] _1Row)
      {
         // Only rows exactly ColCount wide are accepted.
         if (_1Row.Length != _ColCount)
            return false;

         lock (thisLock)
         {
            // Commas become spaces and newlines are removed, so each cell stays one field on one
            // line once joined; for example, "a,b\nc" becomes "a bc". Null cells stay null. The
            // caller's array is changed in place, and a clone is stored so that later changes to
            // it do not reach the table.
            for (int i = 0; i < _1Row.Length; i++)
               _1Row[i] = _1Row[i]?.Replace(",", " ").Replace("\n", "");

            base.Add((string[])_1Row.Clone());
            this._RowCount = Count;
         }
         return true;
      }

      public int RowCount { get { return this.Count; } }
      public int ColCount
      {
         get { return this._ColCount; }
      }

      /// <summary>
      /// リソース(ファイル)は、他アプリケーションに使用されているため、使用できません
      /// File Path to put into reousce using(and blocking).
      /// So, You have to shutdown file-using-application.
      /// </summary>
      public void flush(string encoding = "shift_jis")
      {
         flush(Encoding.GetEncoding(encoding));
      }

      /// <summary>
      /// リソース(ファイル)は、他アプリケーションに使用されているため、使用できません
      /// File Path to put into reousce using(and blocking).
      /// So, You have to shutdown file-using-application.
      /// </summary>
      public void flush(Encoding encoding)
      {
         lock (thisLock)
         {
            // Write is repeated for as long as it returns 6, the code for an IOException such as
            // the file being held by another program; any other code ends the loop.
            int result;
            while ((result = Write(this, _file, encoding, FileMode.Append, ",")) == 6) ;
            // Rows are cleared after writing so later flushes append only new rows; a failed write
            // keeps them.
            if (result == 0)
            {
               Clear();
               _RowCount = Count;
            }
         }
      }

      /// <summary>
      /// Writes once with Create, which replaces an existing file; errors are not reported and rows
      /// are kept.
      /// </summary>
      public void flush(string file, string encode = "shift_jis")
      {
         Write(this, file, Encoding.GetEncoding(encode), FileMode.Create, ",");
      }

      public string[] Row(int number)
      {
         return this[number];
      }
      #endregion

      #region Private Methods
      /// <summary>
      /// Returns 0 on success or a code for the exception caught. The catch order puts derived
      /// types first: DirectoryNotFoundException and PathTooLongException derive from IOException,
      /// and ArgumentNullException derives from ArgumentException.
      /// </summary>
      private int Write(List<string[]> TableData, string FileName, Encoding EncoObj, FileMode FMode, string separator)
      {
         StreamWriter sw = null;
         int msgNum = 8;

         try
         {
            using (FileStream fileStream = new FileStream(FileName, FMode))
            {
               sw = new StreamWriter(fileStream, EncoObj);
               foreach (string[] Item in TableData)
               {
                  // A null row is written as an empty line, and cells are joined without quoting.
                  var line = Item != null ? string.Join(separator, Item) : "";
                  sw.WriteLine(line);
               }

               sw.Close();
               sw = null;
            }
            msgNum = 0;
         }
         catch (ArgumentNullException) { msgNum = 1; }
         catch (ArgumentException) { msgNum = 2; }
         catch (NotSupportedException) { msgNum = 3; }
         catch (System.IO.PathTooLongException) { msgNum = 4; }
         catch (System.Security.SecurityException) { msgNum = 5; }
         catch (DirectoryNotFoundException) { msgNum = 9; }
         catch (IOException) { msgNum = 6; }
         catch (SystemException) { msgNum = 7; }
         catch (Exception) { msgNum = 8; }
         finally
         {
            if (sw != null) sw.Close();
         }

         return msgNum;
      }

      private bool Read(string filename, string[] spliter)
      {
         // The counts and lock are reset first, so the lock exists even when the file is missing
         // and false is returned with an empty table.
         _RowCount = 0;
         _ColCount = 0;
         thisLock = new Object();

         if (!File.Exists(filename))
            return false;

         // Only the recorded name is redirected; parsing reads the given file, always as
         // Shift_JIS.
         _file = getTempPathIfNotAuth(filename);
         using (Microsoft.VisualBasic.FileIO.TextFieldParser csvReader =
                  new Microsoft.VisualBasic.FileIO.TextFieldParser(filename, Encoding.GetEncoding("Shift_JIS")))
         {
            csvReader.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited;
            csvReader.SetDelimiters(spliter);

            var first = true;
            while (!csvReader.EndOfData)
            {
               string[] fields = csvReader.ReadFields();

               _RowCount++;
               // first is never cleared, so ColCount becomes the largest field count of any
               // record; records of 3, 5 and 4 fields give 5.
               if (first)
               {
                  int col = 0;
                  foreach (var item in fields)
                     col++;

                  _ColCount = (col > _ColCount) ? col : this._ColCount;
               }
            }

            // Every row is preallocated at full width, so a shorter record leaves trailing nulls.
            for (int i = 0; i < _RowCount; i++)
               base.Add(new string[_ColCount]);
         }

         using (Microsoft.VisualBasic.FileIO.TextFieldParser csvReader =
                  new Microsoft.VisualBasic.FileIO.TextFieldParser(filename, Encoding.GetEncoding("Shift_JIS")))
         {
            csvReader.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited;
            csvReader.SetDelimiters(spliter);

            var row = 0;
            while (!csvReader.EndOfData)
            {
               string[] fields = csvReader.ReadFields();

               var column = 0;
               foreach (var item in fields)
               {
                  string cell = item;
                  // Embedded CRLFs become the letter n and spaces become underscores, so "a b" is
                  // stored as "a_b".
                  cell = cell.Replace("\r\n", "n");
                  cell = cell.Replace(" ", "_");
                  this[row][column] = cell;
                  column++;
               }
               row++;
            }
         }

         return true;
      }

      /// <summary>
      /// Each piece takes rows until its size times num reaches RowCount. For example, 10 rows with
      /// num 3 give pieces of 4, 4 and 2, since 4 × 3 = 12 is the first product not below 10. Each
      /// piece's Add applies the usual width check and cleaning.
      /// </summary>
      public CSV[] Split(int num)
      {
         List<CSV> csvs = new List<CSV>();

         int i = 0;
         do
         {
            CSV temp = new CSV(ColCount, 0);
            do
            {
               temp.Add(Row(i++));
            }
            while ((temp.RowCount * num) < RowCount && i < RowCount);
            csvs.Add(temp);

         } while (i < RowCount);

         return csvs.ToArray();
      }

      /// <summary>
      /// Rows are appended as they are, with no width check and no cleaning, and the same arrays
      /// are shared with the source.
      /// </summary>
      public void AddRange(CSV csv)
      {
         for (int r = 0; r < csv.RowCount; r++)
         {
            base.Add(csv.Row(r));
         }
      }
      public string Name { get { return _file; } }

      public void Discard()
      {
         if (File.Exists(_file))
            File.Delete(_file);
      }
      #endregion

      #region Private Member

      /// <summary>
      /// Output file for flush and Discard, possibly redirected to TempPath.
      /// </summary>
      private string _file = string.Empty;
      private int _RowCount;
      private int _ColCount;
      private Object thisLock;
      #endregion

   } // end of class
}
