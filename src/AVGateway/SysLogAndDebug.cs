/*
 * Writes daily text logs and an optional debug trace of traffic bytes, and deletes dated log files
 * older than a retention period read from the INI file. Debug writes through a static writer on
 * AVGateway that it opens on demand, while CyclicCleanup, called repeatedly with the elapsed time,
 * closes that writer after 10 seconds of accumulated time and deletes expired files when the day
 * of month changes. Both paths lock on this instance around the shared writer.
 */
using System;
using System.Threading;
using System.IO;
using System.Globalization;

namespace nsAVGateway
{
    public class SysLogAndDebug
    {
        public const int Direction_AVGateway2TcpClient = 0;
        public const int Direction_TcpClient2AVGateway = 1;
        public string sLogFilePath;
        public string sIniFile;
        public int DaysToKeepLogFiles = PrivateProfile.GetIniFileInt(PrivateProfile.IniFileFullname(), "General", "DaysToKeepLogFiles", 365);
        public int LastCleanupDay;
        public int DebugFileCloseTimer;
        public SysLogAndDebug()
        {
			sLogFilePath = PrivateProfile.LogFilesPath();
            sIniFile = PrivateProfile.IniFileFullname();
        }
        public void CyclicCleanup(int iElapsedMillisecs)
        {
            // Vid dygnsskifte städa upp gamla loggfiler, typiskt vid midnatt varje natt
            if (LastCleanupDay != DateTime.Now.Day)
            {
                // LastCleanupDay starts at 0 and a day of month is 1 to 31, so the first call
                // always cleans up; later calls clean once whenever the day of month changes.
                DeleteLogFiles(sLogFilePath, "????????.Log");
                DeleteLogFiles(sLogFilePath, "AVGateway_????????.Dbg");
                LastCleanupDay = DateTime.Now.Day;
            }
            if (AVGateway.swDebugFile != null)
            {
                // The timer advances whether or not anything was written, so the debug file is
                // closed about every 10 seconds; the next Debug call reopens it under the current
                // date, which also moves writing to a new file after midnight.
                DebugFileCloseTimer += iElapsedMillisecs;
                if (DebugFileCloseTimer >= 10000)
                {
                    lock (this)
                    {
                        AVGateway.swDebugFile.Close();
                        AVGateway.swDebugFile = null;
                        DebugFileCloseTimer = 0;
                    }
                }
            }
        }
        public void DeleteLogFiles(string LogFilePath, string LogFileName)
        {
            IFormatProvider culture = new CultureInfo("en-US");
            string[] fileEntries = System.IO.Directory.GetFiles(LogFilePath, LogFileName);
            foreach (string sLogFile in fileEntries)
            {
                if (sLogFile.Length >= 12)
                {
                    // Both patterns end in 8 characters plus a 4-character extension, so this
                    // takes the yyyyMMdd part of the name; a name whose part does not parse is
                    // skipped by the empty catch.
                    string sModificationDate = sLogFile.Substring(sLogFile.Length - 12, 8);
                    try
                    {
                        DateTime modificationDate = DateTime.ParseExact(sModificationDate, "yyyyMMdd", culture);
                        // The file goes when its name date plus DaysToKeepLogFiles lies before
                        // now; with 365 days, a file dated yesterday stays.
                        if (modificationDate.AddDays(DaysToKeepLogFiles).CompareTo(DateTime.Now) < 0)
                            File.Delete(sLogFile);
                    }
                    catch { }
                }
            }
        }
        public void SysLog(string sFormat, params object[] pArg)
        {
            string sTimeAndText = string.Format("{0:HH:mm:ss}", System.DateTime.Now) + " " + string.Format(sFormat, pArg);
			string sFileName=sLogFilePath + "\\" + string.Format("{0:yyyyMMdd}", DateTime.Now) + ".Log";
			// Lock för att skydda för samtidig åtkomst 
            lock (this)
            {
                Console.WriteLine(string.Format("{0:yyyy-MM-dd}", System.DateTime.Now) + " " + sTimeAndText);
                StreamWriter swLogFile;
                try
                {
                    swLogFile = File.AppendText(sFileName);
                    // An empty format writes a separator line instead of a timestamped line; file
                    // errors are swallowed here.
                    if (sFormat.Length == 0)
                        swLogFile.WriteLine("------------------------------------------------------------------------------------------------------------------------");
                    else
                        swLogFile.WriteLine(sTimeAndText);
                    swLogFile.Close();
                }
                catch { }
            }
        }
        public void Debug(int iDirection, string sDescription, string sDestinationAddress, byte[] bBuffer, int iOffset, int iBufferLength, string sBuffer = null)
        {
            string sData = "";
            // ContinousDebug is reread from the INI file on every call, so tracing can be switched
            // while running; 0 or a missing key returns without writing.
            if (PrivateProfile.GetIniFileInt(sIniFile, "General", "ContinousDebug", 0)==0)
                return;
            if (iBufferLength > 0 && bBuffer != null)
                for (int i = iOffset; i < iOffset + iBufferLength; i++)
                    if (bBuffer[i] < 32 || bBuffer[i] > 127)
                        sData += "<" + bBuffer[i].ToString("D") + ">";
                    else
                        sData += System.Text.Encoding.Default.GetString(bBuffer, i, 1);
            if (sBuffer != null)
                sData += sBuffer;
            string sText = "" +
                string.Format("{0:yyyy-MM-dd}", System.DateTime.Now) + "\t" +
                string.Format("{0:HH:mm:ss}", System.DateTime.Now) + "\t" +
                sDescription + "\t" +
                sDestinationAddress + "\t";
            switch (iDirection)
            {
                case Direction_AVGateway2TcpClient: sText += "->" + "\t"; break;
                case Direction_TcpClient2AVGateway: sText += "<-" + "\t"; break;
            }
            sText += sData + "\r\n";
			// Lock för att skydda för samtidig åtkomst 
            lock (this)
            {
                // The static writer may have been closed and set to null by CyclicCleanup, so it
                // is reopened in append mode on the file for the current date.
                if (AVGateway.swDebugFile == null)
                {
                    string sFileName = sLogFilePath + "\\AVGateway_" + string.Format("{0:yyyyMMdd}", DateTime.Now) + ".Dbg";
                    AVGateway.swDebugFile = File.AppendText(sFileName);
                }
                AVGateway.swDebugFile.Write(sText);
            }
        }
    }
}
