namespace Velnefen.IO
{
   using System.Runtime.InteropServices;
   using System.Text;

   /// <summary>
   /// The kernel32 profile functions that Ini reads and writes INI files with; where the OS is
   /// not Windows, stubs/kernel32 stands in for them.
   /// </summary>
   internal static class NativeMethods
   {
      [DllImport("kernel32", CharSet = CharSet.Ansi)]
      internal static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

      [DllImport("kernel32", CharSet = CharSet.Ansi)]
      [return: MarshalAs(UnmanagedType.Bool)]
      internal static extern bool WritePrivateProfileString(string section, string key, string val, string filePath);
   }
}
