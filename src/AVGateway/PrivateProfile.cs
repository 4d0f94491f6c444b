/*
 * Wraps the Win32 private-profile functions so the gateway can read and write its INI settings,
 * and builds the log-folder and INI paths from the directory of the running assembly. String reads
 * pass a space-filled string as the buffer the native call writes into, then cut the result at the
 * NUL characters. Section and key listings use the same call with null names, which fills the
 * buffer with NUL-separated names. Item is a split helper unrelated to the INI functions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
namespace nsAVGateway
{
    public class PrivateProfile
    {
        #region Private NTlayer Calls
        // Get ini file values
        [DllImport("KERNEL32.DLL", SetLastError = true, CharSet = CharSet.Unicode,CallingConvention = CallingConvention.StdCall, EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true)]
        private static extern int GetPrivateProfileString ( string lpAppName, string lpKeyName, string lpDefault, string lpReturnString,int nSize, string lpFilename );
        [DllImport("KERNEL32.DLL",        SetLastError = true,CharSet = CharSet.Unicode,CallingConvention = CallingConvention.StdCall, EntryPoint = "GetPrivateProfileIntW", ExactSpelling = true)]
        private static extern int GetPrivateProfileInt    ( string lpAppName, string lpKeyName, int    iDefault, string lpFilename );
        // Write to Ini File
        [DllImport("KERNEL32.DLL",        SetLastError = true,CharSet = CharSet.Unicode,CallingConvention = CallingConvention.StdCall, EntryPoint = "WritePrivateProfileStringW", ExactSpelling = true)]
        private static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFilename );
        #endregion
        public static string ApplicationPath()
        {
            // Location is the full path of the loaded assembly file; its folder is the base for
            // the log folder and the INI file.
            string sPath = Assembly.GetExecutingAssembly().Location;
    		FileInfo fileInfo = new FileInfo(sPath);
            return fileInfo.Directory.FullName;
        }
        public static string LogFilesPath()
        {
            string sLogPath = ApplicationPath() + "\\LogFiles";
			return sLogPath;
        }
        public static string IniFileFullname()
        {
            string sIniFile = ApplicationPath() + "\\AVGateway.ini";
            return sIniFile;
        }
        public static string GetIniFileString(string iniFile, string category, string key, string defaultValue)
        {
            // The native call writes up to 1024 characters into this string; everything after the
            // first NUL is leftover filler, so Split('\0')[0] keeps only the value, or the default
            // when the key is missing.
            String sReturn = new String(' ', 1024); // ini file values
            GetPrivateProfileString(category, key, defaultValue, sReturn, 1024, iniFile);
            return sReturn.Split('\0')[0];
        }
        public static int GetIniFileInt(string iniFile, string category, string key, int defaultValue)
        {
            return(GetPrivateProfileInt(category, key, defaultValue,iniFile));
        }
        public static void WriteIniFileString(string iniFile, string category, string key, string value)
        {
            WritePrivateProfileString(category, key,value,iniFile);
        }
        public static void WriteIniFileInt(string iniFile, string category, string key, int value)
        {
            WritePrivateProfileString(category, key, value.ToString(), iniFile);
        }
        public static List<string> GetCategories(string iniFile)
        {
            String sCategoryNames = new String(' ', 65536);
            // With null section and key the call lists every section name, each ending in NUL,
            // with one more NUL after the last; splitting the 65536-space buffer yields the names,
            // then an empty entry and the unused filler, and RemoveRange drops those final two.
            GetPrivateProfileString(null, null, null, sCategoryNames, 65536, iniFile);
            List<string> CategoryList=new List<string>(sCategoryNames.Split('\0'));
            CategoryList.RemoveRange(CategoryList.Count - 2, 2);
            return CategoryList;
        }
        public static List<string> GetKeys(string iniFile,string category)
        {
            String sKeyNames = new String(' ', 32768);
            // Same scheme as GetCategories, but with a section and a null key the call lists the
            // key names of that section.
            GetPrivateProfileString(category, null, null, sKeyNames, 32768, iniFile);
            List<string> KeyList = new List<string>(sKeyNames.Split('\0'));
            KeyList.RemoveRange(KeyList.Count - 2, 2);
            return KeyList;
        }
        public static string Item(string sString, int iItem, char chDelimiter)
        {
            // Ersätter VB's Split(sString,chDelimiter)(i>0)
            string[] sItem=sString.Split(chDelimiter);
            // Returns field iItem of the split, or an empty string when there are fewer fields;
            // "a;b;c" with iItem 1 and ';' gives "b", with iItem 5 gives "".
            if (sItem.GetLength(0) > iItem)
                return sItem[iItem];
            else
                return "";
        }
    }
}
