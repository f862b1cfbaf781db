// Stand-in for Perforce, its .NET API and its server: only what the program calls. The depot and
// the workspace's pending changelist are two text files in the folder named by P4ROOT:
// depot.txt ("HEADACTION PATH" a line, written by the user) and opened.txt ("ACTION FILETYPE PATH"
// a line, written here after each change).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace P4API
{
    /// <summary>
    /// One record of a command's answer.
    /// </summary>
    public class P4Record
    {
        private Dictionary<string, string> dctFields = new Dictionary<string, string>();
        public Dictionary<string, string> Fields
        {
            get { return this.dctFields; }
        }
    }

    /// <summary>
    /// A command's answer: its records, warnings and errors.
    /// </summary>
    public class P4RecordSet
    {
        private ArrayList lstRecords = new ArrayList();
        public ArrayList Records
        {
            get { return this.lstRecords; }
        }

        private ArrayList lstWarnings = new ArrayList();
        public ArrayList Warnings
        {
            get { return this.lstWarnings; }
        }

        private ArrayList lstErrors = new ArrayList();
        public ArrayList Errors
        {
            get { return this.lstErrors; }
        }

        public bool HasWarnings()
        {
            return this.lstWarnings.Count > 0;
        }

        public bool HasErrors()
        {
            return this.lstErrors.Count > 0;
        }
    }
}

namespace RSG.SourceControl.Perforce
{
    using P4API;

    public class P4
    {
        private string strRoot;

        /// <summary>
        /// Head action of each depot file, by absolute path.
        /// </summary>
        private Dictionary<string, string> dctHeadActions = new Dictionary<string, string>();

        /// <summary>
        /// Opened files in the order they were opened, each { action, filetype, path }.
        /// </summary>
        private List<string[]> lstOpened = new List<string[]>();

        /// <summary>
        /// Folder that relative file arguments are taken from.
        /// </summary>
        private string strCWD = Environment.CurrentDirectory;
        public string CWD
        {
            get { return this.strCWD; }
            set { this.strCWD = value; }
        }

        /// <summary>
        /// Reads the depot and the opened files afresh from the P4ROOT folder.
        /// </summary>
        public void Connect()
        {
            this.strRoot = Environment.GetEnvironmentVariable("P4ROOT");
            if (String.IsNullOrEmpty(this.strRoot) || !Directory.Exists(this.strRoot))
            {
                throw new Exception("Perforce: P4ROOT must name the folder that holds depot.txt; it is '" + this.strRoot + "'.");
            }

            this.dctHeadActions.Clear();
            foreach (string[] fields in ReadLines("depot.txt", 2))
            {
                this.dctHeadActions[Normalise(fields[1])] = fields[0];
            }
            this.lstOpened.Clear();
            foreach (string[] fields in ReadLines("opened.txt", 3))
            {
                fields[2] = Normalise(fields[2]);
                this.lstOpened.Add(fields);
            }
        }

        public void Disconnect()
        {
            // Every change is already written to opened.txt.
        }

        /// <summary>
        /// Runs a command on the file named by the last argument.
        /// </summary>
        public P4RecordSet Run(string strCommand, params string[] args)
        {
            P4RecordSet rs = new P4RecordSet();
            string strFile = Normalise(Path.Combine(this.strCWD, args[args.Length - 1].Replace("\\", "/")));
            string strHeadAction = null;
            this.dctHeadActions.TryGetValue(strFile, out strHeadAction);
            bool bInDepot = strHeadAction != null && strHeadAction != "delete";
            string[] opened = this.lstOpened.Find(o => o[2] == strFile);

            switch (strCommand)
            {
                case "sync":
                    string strFolder = strFile.EndsWith("...") ? strFile.Substring(0, strFile.Length - 3) : strFile;
                    foreach (KeyValuePair<string, string> depotFile in this.dctHeadActions)
                    {
                        if (depotFile.Key.StartsWith(strFolder) && depotFile.Value != "delete" &&
                            File.Exists(depotFile.Key) && this.lstOpened.Find(o => o[2] == depotFile.Key) == null)
                        {
                            File.SetAttributes(depotFile.Key, File.GetAttributes(depotFile.Key) | FileAttributes.ReadOnly);
                        }
                    }
                    break;
                case "edit":
                    if (!bInDepot)
                    {
                        rs.Warnings.Add(strFile + " - file(s) not on client.");
                        break;
                    }
                    Open("edit", "-", strFile);
                    if (File.Exists(strFile))
                    {
                        File.SetAttributes(strFile, File.GetAttributes(strFile) & ~FileAttributes.ReadOnly);
                    }
                    break;
                case "add":
                    if (opened != null)
                    {
                        rs.Warnings.Add(strFile + " - currently opened for " + opened[0]);
                        break;
                    }
                    string strType = "-";
                    foreach (string arg in args)
                    {
                        if (arg.StartsWith("-t"))
                        {
                            strType = arg.Substring(2);
                        }
                    }
                    Open("add", strType, strFile);
                    break;
                case "delete":
                    if (opened != null)
                    {
                        rs.Warnings.Add(strFile + " - can't delete (already opened for " + opened[0] + ")");
                    }
                    else if (!bInDepot)
                    {
                        rs.Warnings.Add(strFile + " - file(s) not on client.");
                    }
                    else
                    {
                        Open("delete", "-", strFile);
                        File.Delete(strFile);
                    }
                    break;
                case "fstat":
                    if (strHeadAction == null)
                    {
                        rs.Warnings.Add(strFile + " - no such file(s).");
                        break;
                    }
                    P4Record record = new P4Record();
                    record.Fields["clientFile"] = strFile;
                    record.Fields["headAction"] = strHeadAction;
                    rs.Records.Add(record);
                    break;
                default:
                    rs.Errors.Add("Unknown command '" + strCommand + "'.");
                    break;
            }
            return rs;
        }

        private void Open(string strAction, string strType, string strFile)
        {
            this.lstOpened.RemoveAll(o => o[2] == strFile);
            this.lstOpened.Add(new string[] { strAction, strType, strFile });
            List<string> lines = this.lstOpened.ConvertAll(o => String.Join(" ", o));
            File.WriteAllLines(Path.Combine(this.strRoot, "opened.txt"), lines.ToArray());
        }

        /// <summary>
        /// Lines of a file in P4ROOT, split into at most iFields fields; none when it is missing.
        /// </summary>
        private List<string[]> ReadLines(string strName, int iFields)
        {
            List<string[]> lines = new List<string[]>();
            string strFile = Path.Combine(this.strRoot, strName);
            if (File.Exists(strFile))
            {
                foreach (string line in File.ReadAllLines(strFile))
                {
                    string[] fields = line.Trim().Split(new char[] { ' ' }, iFields);
                    if (fields.Length == iFields)
                    {
                        lines.Add(fields);
                    }
                }
            }
            return lines;
        }

        private static string Normalise(string strPath)
        {
            return Path.GetFullPath(strPath.Replace("\\", "/"));
        }
    }
}
