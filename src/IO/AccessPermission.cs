/*
 * Decides whether the current user may write to a path and picks fallback locations when the user
 * may not. GetCurrentAccessRule returns the first ACL rule, on the file or on the folder of a
 * missing file, whose identity is the user or one of the user's groups. Outside Windows it builds
 * a rule from the read-only attribute instead. getTempPathIfNotAuth uses that rule to redirect a
 * path into a temp folder named after the assembly. GetFilePath finds a numbered image folder with
 * room left, and ImageLocalPath builds a file name inside it that does not exist yet.
 */
namespace Velnefen.IO
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Linq;
   using System.Reflection;
   using System.Security.AccessControl;
   using System.Security.Principal;

   public static class AccessPermission
   {
      private static AssemblyTitleAttribute asmttl = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute));
      /// <summary>
      /// The trailing backslash lets file names be appended directly.
      /// </summary>
      private static string TempPath = Path.GetTempPath() + asmttl.Title + "\\";
      public static bool IsGotWriteAccessPermission(string path)
      {
         FileSystemAccessRule currentAccessRule = GetCurrentAccessRule(Path.GetFullPath(path));
         // Write is a combination of several bits and counts only when all of them are present;
         // when no rule matches, the result is false.
         return currentAccessRule != null && (currentAccessRule.FileSystemRights & FileSystemRights.Write) == FileSystemRights.Write;
      }

      public static FileSystemAccessRule GetCurrentAccessRule(string path)
      {
         // No ACLs outside Windows (Mono throws for them): a rule for the current user, with write
         // rights unless the file, or for a missing file its folder, is read-only.
         if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return new FileSystemAccessRule(new NTAccount(Environment.UserName),
               (File.GetAttributes(File.Exists(path) ? path : Path.GetDirectoryName(path)) & FileAttributes.ReadOnly) == 0
                  ? FileSystemRights.Read | FileSystemRights.Write : FileSystemRights.Read, AccessControlType.Allow);

	      FileSecurity fsec = null;
         DirectorySecurity dsec = null;

         if (File.Exists(path))
         {
            fsec = File.GetAccessControl(path);
         }
         else // directory
         {
            dsec = Directory.GetAccessControl(Path.GetDirectoryName(path));
         }

         IEnumerable<FileSystemAccessRule> accessRules = (fsec != null ? fsec.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>() 
                                                                       : dsec.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>());
         WindowsIdentity currentUser = WindowsIdentity.GetCurrent();

         // The user's own SID comes first, then the group SIDs; the first rule in ACL order whose
         // identity appears in this list is returned.
         var sids = (new SecurityIdentifier[] { currentUser.User}).Concat<IdentityReference>(currentUser.Groups);

         // Linq: Check if any of the accessrules contains any of the user's sids
         return accessRules.FirstOrDefault(rule => sids.Contains(rule.IdentityReference));
      }

      private static string getTempPathIfNotAuth(string fullpath)
      {
         fullpath = Path.GetFullPath(fullpath);
         var access = AccessPermission.GetCurrentAccessRule(fullpath);
         // Without WriteData the file name is kept but moved into TempPath.
         if (!access.FileSystemRights.HasFlag(FileSystemRights.WriteData))
         {
            if (!Directory.Exists(TempPath))
               Directory.CreateDirectory(TempPath);

            fullpath = TempPath + Path.GetFileName(fullpath);
         }
         return fullpath;
      }

      public static string GetFilePath(string base_path = @"./img", int max = 2000)
      {
         var path = base_path; int i = 0; string pathName = path + i.ToString();
         string[] files = null;
         // Numbering starts at 1: img1 is used if it is missing (and is then created) or holds
         // fewer than max files; otherwise img2 is tried, and so on.
         while (true)
         {
            i++;
            pathName = getTempPathIfNotAuth(@"./") + path + i.ToString();
            if (!Directory.Exists(pathName))
            {
               Directory.CreateDirectory(pathName);
               break;
            }
            files = Directory.GetFiles(pathName);
            if (files.Length < max)
               break;
         }
         return pathName;
      }

      public static string ImageLocalPath(string url)
      {
         string[] parts = url.Split('/');
         string pathName = string.Empty;
         string fileName = parts[parts.Length - 1];
         string random = string.Empty;
         // Only the text after the last dot is used, as the extension; for example, .../Pic_1.JPG
         // becomes pic1.jpg and gives jpg.
         fileName = fileName.ToLower().Replace("%", "");
         fileName = fileName.Replace("_", "");
         parts = fileName.Split('.');
         // The base name is the part of GetRandomFileName before its dot. Each try appends one of
         // its own characters chosen at random, so the name grows until it matches no existing
         // file.
         random = Path.GetRandomFileName().Split('.').First();
         Random R = new Random();

         do
         {
            int sample = R.Next(random.Length);
            char ch = random[sample];
            random += ch;
            string strfile = random + "." + parts[parts.Length - 1];
            pathName = GetFilePath(@"./img", 2000) + @"/" + strfile;
         } while (File.Exists(pathName));
         return pathName;
      }
   }
}
