/*
 * Reads and writes keys in a Windows INI file through the kernel32 profile functions, using the
 * file path given at construction.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace DDSUtil
{
    public class IniFile
    {
        public string path;
        
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.path);
        }

        public string IniReadValue(string Section, string Key)
        {
            StringBuilder temp = new StringBuilder(255);
            // A missing key reads as an empty string, and a value that doesn't fit the
            // 255-character buffer comes back cut short.
            GetPrivateProfileString(Section, Key, "", temp, 255, this.path);
            return temp.ToString();
        }
    }
}
