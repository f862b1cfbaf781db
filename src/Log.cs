using System;

namespace AnimConcatDriver
{
    /// <summary>
    /// Log file.
    /// Wraps the common log functionality.
    /// </summary>
    class Log
    {
        /// <summary>
        /// Log object.
        /// </summary>
        private RSG.Base.Logging.Universal.IUniversalLog log;

        /// <summary>
        /// Log destination.
        /// </summary>
        private RSG.Base.Logging.Universal.IUniversalLogTarget logTarget;

        // Constructor
        public Log(string strLogFilename)
        {
            log = RSG.Base.Logging.LogFactory.CreateUniversalLog(strLogFilename);
            // The file target is bound to the log just created, so both share one lifetime.
            logTarget = RSG.Base.Logging.LogFactory.CreateUniversalLogFile(log);
        }

        // Destructor
        ~Log()
        {
            // Close the file
            CloseFile();

        }

        /// <summary>
        /// Close the log file
        /// </summary>
        public void CloseFile()
        {
            // Both objects must exist before flushing, since the target is disconnected from this
            // log.
            if (this.logTarget != null)
            {
                if (this.log != null)
                {
                    ((RSG.Base.Logging.Universal.UniversalLogFile)this.logTarget).Flush();
                    // Flush comes first so buffered lines reach the file before the target is
                    // detached.
                    this.logTarget.Disconnect((RSG.Base.Logging.ILog)this.log);
                }
            }
        }

        /// <summary>
        /// Log a line to the file.
        /// </summary>
        /// <param name="strLine">Line to log</param>
        public void LogLine(string strLine)
        {
            // Replace path separators as the logging system doesn't like them.
            strLine = strLine.Replace("\\", "/");

            if (logTarget != null)
            {
                if (log != null)
                {
                    // Serialises writes from several threads onto the one shared log object.
                    lock (log)
                    {
                        // Each prefix is stripped with the space that follows it: "ERROR: x" loses
                        // 7 characters, "WARNING: x" loses 9. A line that is just "ERROR:" (6
                        // characters) makes Substring(7) throw.
                        if (strLine.StartsWith("ERROR:"))
                        {
                            log.Error(strLine.Substring(7));
                        }
                        else if (strLine.StartsWith("WARNING:"))
                        {
                            log.Warning(strLine.Substring(9));
                        }
                        else if (strLine.StartsWith("DEBUG:"))
                        {
                            log.Debug(strLine.Substring(7));
                        }
                        else
                        {
                            log.Message(strLine);
                        }
                    }
                }
            }
        }
    }
}
