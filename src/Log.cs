/*
 * Appends timestamped lines to two text files in a per-day folder under Logs, beside the entry
 * executable: a general log and a session log. The constructor fixes both paths once from the
 * current date, so an instance kept past midnight keeps writing to the earlier day's folder. Write
 * and WriteSession open the file, append and close it on each call, and swallow any I/O error, so
 * logging never throws to the caller.
 */
using System;
using System.IO;
using System.Globalization;
using System.Reflection;

namespace SelriRex
{
    class Log
    {
        private string _Path, _PathSession;
        private string EXE = Assembly.GetExecutingAssembly().GetName().Name;
        private string directory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Built from the entry assembly's location, while EXE takes its name from the executing
        /// assembly.
        /// </summary>
        private string PATH_LOGS = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Logs";
       

        public Log(string IniPath = null)
        {
            // Formatted with en-US so the folder name is digits in year, month, day order whatever
            // the machine culture is.
            string pasta = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));
            // The day subfolder is created here, with the Logs root when that is missing too.
            if (!Directory.Exists(PATH_LOGS + "\\" + pasta))
            {
                Directory.CreateDirectory(PATH_LOGS + "\\" + pasta);
            }

            directory = PATH_LOGS + "\\" + pasta;
            // Main log, named after the assembly, for example Logs\20240131\SelriRex.log.
            _Path = new System.IO.FileInfo(directory + "\\" + EXE + ".log").FullName;
            // Separate file for session lines, for example Logs\20240131\SelriRex-MFE.log.
            _PathSession = new System.IO.FileInfo(directory + "\\" + EXE + "-MFE.log").FullName;
        }

       
        /// <summary>
        /// The date and time in each line follow the current culture; with Debug the text after the
        /// dash is prefixed by [DEBUG].
        /// </summary>
        public void Write(string Message, bool Debug = false)
        {
            try
            {
                using (StreamWriter txtWriter = File.AppendText(_Path))
                {
                    Logger(Message, txtWriter, Debug);
                }
            }
            catch (Exception) { }
        }

        public void WriteSession(string sessionNum, string sessionState, string sessionFunction)
        {
            try
            {
                using (StreamWriter txtWriter = File.AppendText(_PathSession))
                {
                    LoggerSession(sessionNum, sessionState, sessionFunction, txtWriter);
                }
            }
            catch (Exception) { }
        }
        public void Logger(string logMessage, TextWriter txtWriter, bool Debug)
        {
            try
            {
                string message = "[LOG]: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " - " + logMessage;
                if (Debug)
                {
                    message = "[LOG]: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " - " + "[DEBUG] " + logMessage;
                }
                txtWriter.WriteLine(message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Session lines have no [LOG] prefix: date time, then number, state and function joined by
        /// " - ".
        /// </summary>
        public void LoggerSession(string sessionNum, string sessionState, string sessionFunction, TextWriter txtWriter)
        {
            try
            {
                string message = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " - " + sessionNum + " - " + sessionState + " - " + sessionFunction;
                txtWriter.WriteLine(message);
            }
            catch (Exception) { }
        }
      
    }
}
