/*
 * Reads and writes INI values for one file through the GetPrivateProfileString and
 * WritePrivateProfileString wrappers; the path is fixed at construction.
 */
namespace Velnefen.IO
{
   using System.IO;
   using System.Security.AccessControl;
   using System.Text;

   public sealed class Ini
   {
      #region Public
      private static string TempPath = Path.GetTempPath() + @"Ini\";

       private string filePath = string.Empty;
      /// <summary>
      /// The path is set only when create is true or the file exists. When the user lacks
      /// WriteData, the file is moved into TempPath under the same name; otherwise the path stays
      /// empty.
      /// </summary>
      public Ini(string name, bool create = false)
      {
         name = Path.GetFullPath(name);
         if (create || File.Exists(name))
         {
            var access = AccessPermission.GetCurrentAccessRule(name);
            if (!access.FileSystemRights.HasFlag(FileSystemRights.WriteData))
            {
               if (!Directory.Exists(TempPath))
                  Directory.CreateDirectory(TempPath);

               name = TempPath + Path.GetFileName(name);
            }

            filePath = name;
         }
      }

      public string FilePath
      {
         get { return filePath; }
      }

      public string this[string section, string key]
      {
         get
         {
            // Values longer than the 256-character buffer are cut off. A missing key reads as an
            // empty string here, while GetValue returns the given default.
            StringBuilder res = new StringBuilder(256);
            NativeMethods.GetPrivateProfileString(section, key, string.Empty, res, res.Capacity, filePath);
            return res.ToString();
         }
         set
         {
            NativeMethods.WritePrivateProfileString(section, key, value, filePath);
         }
      }

      public string GetValue(string section, string key, string defaultvalue)
      {
         StringBuilder res = new StringBuilder(256);
         NativeMethods.GetPrivateProfileString(section, key, defaultvalue, res, res.Capacity, filePath);
         return res.ToString();
      }
      #endregion
   } // end of class

}
