using System;
using System.IO;
using System.Reflection;

namespace payConnectDatalayer
{
    // The maker's data layer log, with what ApiClass.log calls: one file a name and day, in Logs beside the assembly.
    public class clsLogs
    {
        private string logName;

        public clsLogs(string logName)
        {
            this.logName = logName;
        }

        /// <summary>
        /// Every call creates Logs if needed, then opens, appends to and closes one file per name
        /// per local day. Each line is prefixed with a local timestamp.
        /// </summary>
        public void info(string msg)
        {
            DateTime now = DateTime.Now;
            string logDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, logName + "_" + now.ToString("yyyyMMdd") + ".log"), now.ToString("yyyy-MM-dd HH:mm:ss") + " : " + msg + Environment.NewLine);
        }
    }
}
