/*
 * Reads, writes and removes INI-file entries through the Win32 private-profile functions in
 * kernel32. Each method takes its file path as an argument, and no method here reads the two
 * static file-name fields.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Miravik.Common
{
    public static class IniFunction
    {
        #region DLL 引入
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(string section, string key, string defval, StringBuilder retval, int size, string filepath);

        //write the Ini files specified by section, key
        [DllImport("kernel32.dll")]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filepath);
        #endregion

        #region 文件操作

        //文件名
        public static string FileName;
        //恢复为默认配置的文件名
        public static string recoverFileName;

        /// <summary> get ini string </summary>
        public static string getString(string section, string key, string def, string filename)
        {
            // The buffer holds 1024 characters including the terminator, so a longer stored value
            // comes back cut to 1023 characters; the API's returned length is ignored.
            StringBuilder sb = new StringBuilder(1024);
            GetPrivateProfileString(section, key, def, sb, 1024, filename);
            return sb.ToString();
        }

        /// <summary> set ini string </summary>
        public static void writeString(string section, string key, string val, string filename)
        {
            WritePrivateProfileString(section, key, val, filename);
        }

        /// <summary> delete section </summary>
        public static void deleteSection(string section, string filename)
        {
            // A null key makes the Win32 call remove the whole section with all its keys.
            WritePrivateProfileString(section, null, null, filename);
        }
        #endregion
    }
}
