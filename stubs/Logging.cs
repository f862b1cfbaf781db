// Stand-in for the universal logging library: only what the program calls. A log hands each
// message to the targets connected to it; the file target writes it as one line "LEVEL: text".
using System;
using System.IO;

namespace RSG.Base.Logging
{
    /// <summary>
    /// A log that targets can listen to.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Raised for each message with its level and text.
        /// </summary>
        event Action<string, string> Logged;
    }

    public static class LogFactory
    {
        /// <summary>
        /// Creates a log with the given name.
        /// </summary>
        public static Universal.IUniversalLog CreateUniversalLog(string strName)
        {
            return new Universal.UniversalLog(strName);
        }

        /// <summary>
        /// Creates a file target, NAME.ulog, connected to the log.
        /// </summary>
        public static Universal.IUniversalLogTarget CreateUniversalLogFile(Universal.IUniversalLog log)
        {
            return new Universal.UniversalLogFile(log);
        }
    }
}

namespace RSG.Base.Logging.Universal
{
    public interface IUniversalLog : ILog
    {
        string Name { get; }
        void Error(string strMessage);
        void Warning(string strMessage);
        void Debug(string strMessage);
        void Message(string strMessage);
    }

    public interface IUniversalLogTarget
    {
        /// <summary>
        /// Stops taking messages from the log and closes the target.
        /// </summary>
        void Disconnect(ILog log);
    }

    public class UniversalLog : IUniversalLog
    {
        private string strName;
        public string Name
        {
            get { return this.strName; }
        }

        public event Action<string, string> Logged;

        public UniversalLog(string strName)
        {
            this.strName = strName;
        }

        public void Error(string strMessage) { Raise("ERROR", strMessage); }
        public void Warning(string strMessage) { Raise("WARNING", strMessage); }
        public void Debug(string strMessage) { Raise("DEBUG", strMessage); }
        public void Message(string strMessage) { Raise("MESSAGE", strMessage); }

        private void Raise(string strLevel, string strMessage)
        {
            Action<string, string> handler = this.Logged;
            if (handler != null)
            {
                handler(strLevel, strMessage);
            }
        }
    }

    public class UniversalLogFile : IUniversalLogTarget
    {
        /// <summary>
        /// Open writer, or null once the target is disconnected.
        /// </summary>
        private StreamWriter swWriter;

        public UniversalLogFile(IUniversalLog log)
        {
            string strFile = log.Name + ".ulog";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strFile)));
            this.swWriter = new StreamWriter(new FileStream(strFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
            this.swWriter.AutoFlush = true;
            log.Logged += this.Write;
        }

        private void Write(string strLevel, string strMessage)
        {
            lock (this)
            {
                if (this.swWriter != null)
                {
                    this.swWriter.WriteLine(strLevel + ": " + strMessage);
                }
            }
        }

        public void Flush()
        {
            lock (this)
            {
                if (this.swWriter != null)
                {
                    this.swWriter.Flush();
                }
            }
        }

        public void Disconnect(ILog log)
        {
            log.Logged -= this.Write;
            lock (this)
            {
                if (this.swWriter != null)
                {
                    this.swWriter.Close();
                    this.swWriter = null;
                }
            }
        }
    }
}
