/*
 * Concatenates several per-folder cutscene exports into one output folder. PreProcess reads the
 * folder list and settings from an XML job file and hands them to Process. Process collects the
 * anims and clips that each folder's data_stream.cutxml names, then makes one run per distinct
 * anim name. A run holds one entry per folder: either that folder's anim path, or the folder's
 * total duration as text, which later becomes lead-in or lead-out padding. Runs go through
 * animconcat and clip groups through cutfclipconcat, either in a bounded pool of threads or one by
 * one; cutfconcat then merges the cut files. Intermediate anims go to the system temp folder under
 * a shared prefix and a lock-guarded counter, and every failure comes back as an empty string,
 * false or -1, which Process turns into -1 after closing its log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Threading;
using RSG.SourceControl.Perforce;
using P4API;


namespace AnimConcatDriver
{
    /// <summary>
    /// Keeps all job state in instance fields and only ever adds to its lists, so it expects one
    /// Process call per instance.
    /// </summary>
    class AnimConcat
    {
        /// <summary>
        /// When false, RunP4Command returns true without doing anything, and Process neither
        /// connects nor disconnects, so output is written as plain files only.
        /// </summary>
        public bool m_P4Integration = false;
        /// <summary>
        /// Created and connected in Process only when integration is on. Run and clip threads share
        /// this one connection, which is why RunP4Command locks on it.
        /// </summary>
        P4 m_P4;
        
        /// <summary>
        /// Replaced at the start of every Process call; worker threads write to the same log as the
        /// calling thread.
        /// </summary>
        Log lgLog;
        /// <summary>
        /// Counter behind the temp file names. Process resets it to 0 and then calls
        /// DeleteAllTempFiles, so numbering restarts in a cleared temp area as far as those
        /// deletions succeed.
        /// </summary>
        int m_UniqueFileIdentifier;
        /// <summary>
        /// Created in Process, so temp names can only be requested after Process has begun; before
        /// that the lock target is null.
        /// </summary>
        object m_FileIdentifierLock;
        /// <summary>
        /// Returns the current value and then increments it, so successive reads give 0, 1, 2. The
        /// increment itself takes no lock, which is why both temp-name methods read it inside lock
        /// (m_FileIdentifierLock).
        /// </summary>
        public int UniqueFileIdentifier
        {
            get
            {
                return m_UniqueFileIdentifier++;
            }
        }

        /// <summary>
        /// One AnimConcatEntry per non-blank input folder, in input order. A folder's index here is
        /// also the index of its entry in every run's Operations and in every processed clip list.
        /// </summary>
        private ArrayList lstAnimConcatEntries = new ArrayList();
        /// <summary>
        /// Distinct anim file names (name only, compared without regard to case) across all
        /// folders. Each one becomes one run, and PerformMarkForDelete uses this list as the set of
        /// output files to keep.
        /// </summary>
        private ArrayList lstEveryPossibleAnim = new ArrayList();
        /// <summary>
        /// One ClipEntry per distinct clip name. Its ClipFiles holds the found .clip paths until
        /// ProcessClipEntry rewrites it to one item per folder.
        /// </summary>
        private ArrayList lstClipEntries = new ArrayList();
        /// <summary>
        /// One AnimRun per entry of lstEveryPossibleAnim, filled by ProcessIntoRuns and shortened
        /// in place by CompressRuns.
        /// </summary>
        private ArrayList lstRuns = new ArrayList();
        /// <summary>
        /// Process stores the folder here exactly as given, before it appends a trailing slash.
        /// Worker threads read it from here, while the serial path passes the slashed local copy;
        /// Path.Combine gives the same file either way.
        /// </summary>
        private String OutputFolder;

        /// <summary>
        /// Tool paths are built once at construction from RS_TOOLSROOT. animconcat joins and pads
        /// anims, cutfclipconcat joins clips, and cutfconcat merges the cut files.
        /// </summary>
        private String strAnimConcatPath = Environment.GetEnvironmentVariable("RS_TOOLSROOT") + "/bin/anim/animconcat.exe";
        private String strClipConcatPath = Environment.GetEnvironmentVariable("RS_TOOLSROOT") + "/bin/cutscene/cutfclipconcat.exe";
        private String strCutXMLConcatPath = Environment.GetEnvironmentVariable("RS_TOOLSROOT") + "/bin/cutscene/cutfconcat.exe";
        /// <summary>
        /// Used both to build temp names and as DeleteAllTempFiles's search pattern, so every file
        /// in the temp folder whose name starts with this text is removed when Process starts.
        /// </summary>
        private String TempFileNamePrefix = "animconcatdriver";

        /// <summary>
        /// Threads started and not yet swept. The run phase and then the clip phase both reuse this
        /// list.
        /// </summary>
        protected List<Thread> ActiveThreads;
        /// <summary>
        /// Pool size is the processor count plus two; for example, 8 cores give at most 10
        /// concurrent tool runs.
        /// </summary>
        protected Int32 MaximumThreads;
        /// <summary>
        /// Set to true before each phase; workers only ever set it to false, so one failure
        /// anywhere fails the phase whatever order the threads finish in.
        /// </summary>
        protected Boolean ProcessRunsSuccess;
        /// <summary>
        /// True by default. When false, Process handles runs and then clips one by one on the
        /// calling thread.
        /// </summary>
        public bool Multithreaded;

        public AnimConcat()
        {
            this.ActiveThreads = new List<Thread>();
            this.MaximumThreads = (Environment.ProcessorCount + 2);
            this.OutputFolder = null;
            this.Multithreaded = true;
        }

        /// <summary>
        /// Thread entry for one run. ParameterizedThreadStart passes the AnimRun in as an object,
        /// and the result is reported only through ProcessRunsSuccess.
        /// </summary>
        public void ProcessRunThread(object run)
        {
            AnimRun AR = (AnimRun)run;
            
            try
            {
                if (this.ProcessRun(AR, this.OutputFolder) == false)
                    this.ProcessRunsSuccess = false;
            }
            catch (Exception ex)
            {
                // An exception left on a worker thread would end the whole process, so it fails
                // the job as Process's own catch does.
                lgLog.LogLine("**EXCEPTION** : " + ex.Message);
                this.ProcessRunsSuccess = false;
            }
        }

        /// <summary>
        /// Thread entry for one clip group. ConcatClip returns 0 on success and -1 on failure, and
        /// only -1 marks the phase as failed.
        /// </summary>
        public void ProcessClipThread(object clip)
        {
            ClipEntry CE = (ClipEntry)clip;
            try
            {
                int iResult = ConcatClip(CE, this.OutputFolder);

                if (iResult == -1)
                    this.ProcessRunsSuccess = false;
            }
            catch (Exception ex)
            {
                lgLog.LogLine("**EXCEPTION** : " + ex.Message);
                this.ProcessRunsSuccess = false;
            }
        }
        
        /// <summary>
        /// Opens the job file once for each setting, each time with a fresh reader from the start,
        /// so every lookup takes the first matching element anywhere in the document. A missing
        /// element leaves the default: an empty string for the path or audio, or 0 for the section
        /// values. An empty output path then fails in CreateOutputFolder.
        /// </summary>
        public int PreProcess(string strFile)
        {
            string[] folderList;
            string audioFile = string.Empty;
            string outputFolder = string.Empty;
            int sectionMethod = 0;
            int sectionDuration = 0;
            

            List<string> stringList = new List<string>();
            using (XmlTextReader reader = new XmlTextReader(strFile))
            {
                // Each Item under the first parts element is one input folder. Only the first
                // filename inside an Item is used, and an Item without one adds nothing.
                reader.ReadToFollowing("parts");
                XmlReader subReader = reader.ReadSubtree();
                while (subReader.ReadToFollowing("Item"))
                {
                    XmlReader innerReader = subReader.ReadSubtree();
                    if (innerReader.ReadToFollowing("filename"))
                    {
                        // ReadInnerXml returns the element's raw markup, so entity escapes such as
                        // &amp; stay in the text as written.
                        string innerText = innerReader.ReadInnerXml();
                        // Replace removes every occurrence of the extension text, not only the one
                        // at the end of the name. A name without an extension is kept as it is.
                        if (Path.HasExtension(innerText))
                            innerText = innerText.Replace(Path.GetExtension(innerText), "");
                        stringList.Add(innerText);
                    }
                }
            }

            // Order is kept: the folder order here becomes the entry order of every run and clip
            // list.
            folderList = stringList.ToArray();

            using (XmlTextReader reader = new XmlTextReader(strFile))
            {
                if (reader.ReadToFollowing("path"))
                {
                    // The first path element in the file is the output folder.
                    outputFolder = reader.ReadInnerXml();
                }
            }

            using (XmlTextReader reader = new XmlTextReader(strFile))
            {
                if (reader.ReadToFollowing("audio"))
                {
                    // The first audio element is passed through unchanged to cutfconcat's
                    // -audioFile.
                    audioFile = reader.ReadInnerXml();
                }
            }
            using (XmlTextReader reader = new XmlTextReader(strFile))
            {
                if (reader.ReadToFollowing("sectionMethodIndex"))
                {
                    // Reads the element's first attribute whatever its name. An element with no
                    // attributes makes GetAttribute(0) throw, while an unparseable value leaves 0
                    // because TryParse writes 0 when it fails.
                    int.TryParse(reader.GetAttribute(0), out sectionMethod);
                }
            }
            using (XmlTextReader reader = new XmlTextReader(strFile))
            {
                if (reader.ReadToFollowing("sectionTimeDuration"))
                {
                    int.TryParse(reader.GetAttribute(0), out sectionDuration);
                }
            }

            // Returns Process's result unchanged: 0 on success, -1 on any failure.
            return Process(folderList, outputFolder, audioFile, sectionMethod, sectionDuration);
        }

        /// <summary>
        /// Runs the whole job and returns 0 or -1. Order matters: folders are scanned before the P4
        /// sync, runs are built and compressed before any concatenation, every run finishes before
        /// clips start, and the cut files are merged last. Every early return closes the log first.
        /// </summary>
        public int Process(String[] folderList, String strOutputFolder, String strAudio, int iSectionMethod, int iSectionDuration)
        {
            // A new log per call; this must happen before anything else here writes to lgLog.
            this.lgLog = new Log(Environment.GetEnvironmentVariable("RS_TOOLSROOT") + "/logs/cutscene/process/animconcatdriver");
            if (this.m_P4Integration)
            {
                this.m_P4 = new P4();
                this.m_P4.Connect();
            }
            // Counter and lock are set up before DeleteAllTempFiles and before any worker can
            // request a temp name.
            m_UniqueFileIdentifier = 0;
            m_FileIdentifierLock = new Object();
            this.DeleteAllTempFiles();

            this.OutputFolder = strOutputFolder;

            // The elapsed time covers folder scanning through the cut-file merge, but not the P4
            // deletes that follow.
            DateTime dtBegin = System.DateTime.Now;
            try
            {
                Console.WriteLine("processing..");
                PrintCommandLine(folderList, strOutputFolder);
                if (CreateOutputFolder(strOutputFolder) == false)
                {
                    lgLog.CloseFile();
                    return -1;
                }

                // The trailing slash lets later code build paths by plain concatenation, such as
                // ConcatCutXML's strOutputFolder + "data_stream.cutxml".
                if (strOutputFolder.EndsWith("\\") == false && strOutputFolder.EndsWith("/") == false)
                {
                    strOutputFolder += "/";
                }

                // Entries that are empty or only spaces do not count; for example, {"A", " ", "B"}
                // has two real folders and passes.
                if (Array.FindAll(folderList, strFolder => strFolder.Replace(" ", "") != String.Empty).Length < 2)
                {
                    lgLog.LogLine("ERROR: 2 or more folders must be specified");
                    lgLog.CloseFile();
                    return -1;
                }

                // Fills the entry, anim and clip lists and checks that every anim and clip file
                // exists; it stops at the first missing folder, cut file or file.
                if (ProcessFolders(folderList) == false)
                {
                    lgLog.CloseFile();
                    return -1;
                }

                // Syncs everything under the output folder before edits begin. The "..." filename
                // also makes RunP4Command skip its fstat, warning and error checks.
                if (RunP4Command("sync", strOutputFolder, "", "...") == false)
                {
                    lgLog.LogLine("ERROR: Unable to synchronize " + strOutputFolder + "\\... to the latest.");
                    lgLog.CloseFile();
                    return -1;
                }

                // Runs are built in full first because CompressARun only merges durations that sit
                // next to each other within a run.
                ProcessIntoRuns();
                
                CompressRuns();

                lgLog.LogLine("Processing " + this.lstRuns.Count + " Runs");
                if (this.Multithreaded)
                {
                    Int32 iIndex = 0;
                    // Reset before the run phase so that a value left from an earlier call cannot
                    // leak into this one.
                    this.ProcessRunsSuccess = true;
                    this.ActiveThreads.Clear();
                    // Polls without sleeping: each pass sweeps finished threads, then tops the
                    // pool back up to MaximumThreads, until every run has started.
                    while (iIndex < this.lstRuns.Count)
                    {
                        for (Int32 idx = 0; idx < this.ActiveThreads.Count; ++idx)
                        {
                            Thread thr = this.ActiveThreads[idx];
                            if (thr.IsAlive == false)
                            {
                                // Decrementing idx after RemoveAt makes the next iteration check
                                // the thread that moved into the freed slot.
                                this.ActiveThreads.RemoveAt(idx);
                                --idx;
                            }
                        }
                        
                        while (this.ActiveThreads.Count < this.MaximumThreads && iIndex < this.lstRuns.Count)
                        {
                            Thread thr = new Thread(this.ProcessRunThread);
                            
                            // The thread name carries the run's index, which matches the position
                            // shown in the log line below.
                            thr.Name = "Process Run Thread " + (iIndex);
                            this.ActiveThreads.Add(thr);

                            AnimRun run = (AnimRun)lstRuns[iIndex];

                            this.lgLog.LogLine("Processing run: " +
                                               run.AnimName +
                                               " - " +
                                               run.Operations.Count +
                                               " entries - " +
                                               (iIndex + 1) +
                                               "/" +
                                               this.lstRuns.Count);
                            
                            // The run object is passed as the thread argument; ProcessRunThread
                            // casts it back.
                            thr.Start(run);

                            iIndex++;
                        }
                    }

                    // Joins the last threads so every run's output exists before success is
                    // checked and the clip phase starts.
                    foreach (Thread thr in this.ActiveThreads)
                        thr.Join();

                    if (this.ProcessRunsSuccess == false)
                    {
                        lgLog.CloseFile();
                        return -1;
                    }

                    // The clip phase uses the same scheduling; ActiveThreads still holds the
                    // finished run threads, which the first sweep removes.
                    iIndex = 0;
                    this.ProcessRunsSuccess = true;
                    while (iIndex < this.lstClipEntries.Count)
                    {
                        for (Int32 idx = 0; idx < this.ActiveThreads.Count; ++idx)
                        {
                            Thread thr = this.ActiveThreads[idx];
                            if (thr.IsAlive == false)
                            {
                                this.ActiveThreads.RemoveAt(idx);
                                --idx;
                            }
                        }

                        while (this.ActiveThreads.Count < this.MaximumThreads && iIndex < this.lstClipEntries.Count)
                        {
                            Thread thr = new Thread(this.ProcessClipThread);

                            thr.Name = "Process Clip Thread " + (iIndex);
                            this.ActiveThreads.Add(thr);

                            ClipEntry clip = (ClipEntry)this.lstClipEntries[iIndex];
                            this.lgLog.LogLine("Concatting clips for: " +
                                               clip.ClipName +
                                               " - " +
                                               (iIndex + 1) +
                                               "/" +
                                               this.lstClipEntries.Count);

                            // Each worker calls ConcatClip, which rewrites that ClipEntry's
                            // ClipFiles; each entry goes to exactly one thread.
                            thr.Start(clip);

                            iIndex++;
                        }
                    }

                    foreach (Thread thr in this.ActiveThreads)
                        thr.Join();

                    if (this.ProcessRunsSuccess == false)
                    {
                        lgLog.CloseFile();
                        return -1;
                    }
                }
                else
                {
                    // Serial path: the first failed run ends the job at once, without trying the
                    // runs after it.
                    for (int iIndex = 0; iIndex < lstRuns.Count; iIndex++)
                    {
                        AnimRun AR = (AnimRun)lstRuns[iIndex];

                        this.lgLog.LogLine("Processing run: " +
                                           AR.AnimName +
                                           " - " +
                                           AR.Operations.Count +
                                           " entries - " +
                                           (iIndex + 1) +
                                           "/" +
                                           this.lstRuns.Count);

                        if (ProcessRun(AR, strOutputFolder) == false)
                        {
                            lgLog.CloseFile();
                            return -1;
                        }
                    }

                    lgLog.LogLine("Concatenating Clips");
                    // Processes clips in list order and stops at the first one that fails.
                    if (ConcatClips(strOutputFolder) == -1)
                    {
                        lgLog.CloseFile();
                        return -1;
                    }
                }

                lgLog.LogLine("Concatenating Cut Files");
                // Runs in both modes once all runs and clips are done. folderList is passed
                // unfiltered, so ConcatCutXML writes a line for every entry, blanks included.
                if (ConcatCutXML(folderList, strOutputFolder, strAudio, iSectionMethod, iSectionDuration) == -1)
                {
                    lgLog.CloseFile();
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // Waits for any workers already started before the log they write to is closed.
                if (this.Multithreaded)
                {
                    foreach (Thread thr in this.ActiveThreads)
                        thr.Join();
                }
                lgLog.LogLine("**EXCEPTION** : " + ex.Message);
                lgLog.CloseFile();
                return -1;
            }

            DateTime dtEnd = System.DateTime.Now;
            TimeSpan Difference = dtEnd - dtBegin;

            Console.WriteLine("Time Elapsed: " + Difference.TotalSeconds);

            // Only reached on success. It P4-deletes output files that no input produced, so with
            // integration off nothing is removed.
            PerformMarkForDelete(strOutputFolder);
            lgLog.CloseFile();
            if (this.m_P4Integration)
                m_P4.Disconnect();

            return 0;
        }

        /// <summary>
        /// Returns the extra arguments followed by the file; for example, {"-f", "-ttext"} with
        /// "out/x.txt" gives {"-f", "-ttext", "out/x.txt"}.
        /// </summary>
        String[] GenerateCommands(string[] strArgs, String strFile)
        {
            List<string> strCommands = new List<string>();
            foreach (string strCommand in strArgs)
            {
                strCommands.Add(strCommand);
            }

            strCommands.Add(strFile);

            return strCommands.ToArray();
        }

        /// <summary>
        /// Runs one P4 command on output folder plus sub-folder plus file name. After a single-file
        /// command other than add, it re-adds the file with -f when fstat shows a deleted head
        /// revision, or when a warning says the file is not on the client or does not exist. Any
        /// error returned by the first command then makes the whole call fail. The nested add skips
        /// this checking block, so it recurses only one level.
        /// </summary>
        Boolean RunP4Command(String strCommand, String strOutputFolder,
                             String strAdditionalFolder, String strFilename,
                             params String[] strArgs)
        {
            // With integration off every P4 step counts as success, so callers carry on and write
            // files directly.
            if (!this.m_P4Integration)
                return true;

            P4RecordSet p4RS = null;
            // An empty sub-folder drops out of Path.Combine. A sub-folder ending in a separator
            // joins directly; for example, "C:/out/", "faces\\" and "a_face.anim" give
            // "C:/out/faces\\a_face.anim".
            String strLongFilename = Path.Combine(strOutputFolder, strAdditionalFolder, strFilename);
            
            try
            {
                lgLog.LogLine("DEBUG: P4 " + strCommand + ", " + strLongFilename);

                // Connect, CWD and Run happen under one lock, so another thread cannot change the
                // working folder between setting it and running the command.
                lock (m_P4)
                {
                    m_P4.Connect();
                    m_P4.CWD = strOutputFolder;
                    p4RS = m_P4.Run(strCommand, GenerateCommands(strArgs, strLongFilename));
                }
            }
            catch (Exception ex)
            {
                // A failure whose message mentions chmod is only logged. It leaves p4RS null,
                // which skips every later check, and the call returns true.
                if (ex.Message.IndexOf("chmod") != -1)
                {
                    lgLog.LogLine("\twarning:" + ex.Message);
                }
                else
                {
                    throw ex;
                }
            }

            if (p4RS != null)
            {
                // An add, or a command on the whole tree ("..."), is accepted as it comes back,
                // with no fstat, warning or error check.
                if (strCommand != "add" && strFilename != "...")
                {
                    lgLog.LogLine("DEBUG: P4 fstat, " + strLongFilename);
                    P4RecordSet fstatRecordset = null;
                    lock (m_P4)
                    {
                        fstatRecordset = m_P4.Run("fstat", strLongFilename);
                    }
                    if (fstatRecordset != null)
                    {
                        foreach (P4Record record in fstatRecordset.Records)
                        {
                            // A head action of delete means the depot holds this file only as
                            // deleted, so it is added again before it is written.
                            if (record.Fields.ContainsKey("headAction") && record.Fields["headAction"] == "delete")
                            {
                                // Names containing .cutxml or .txt anywhere become text; all
                                // others become binary with the +m modifier. For example,
                                // data.cutxml gets -ttext and a.anim gets -tbinary+m.
                                string strFiletype = "-tbinary+m";
                                if ((strFilename.IndexOf(".cutxml") != -1) || (strFilename.IndexOf(".txt") != -1))
                                {
                                    strFiletype = "-ttext";
                                }
                                if (!RunP4Command("add", strOutputFolder, strAdditionalFolder, strFilename, new string[2] { "-f", strFiletype }))
                                {
                                    return false;
                                }
                            }
                        }
                    }

                    if (p4RS.HasWarnings())
                    {
                        foreach (string warning in p4RS.Warnings)
                        {
                            lgLog.LogLine("\twarning:" + warning);

                            // These two warnings mean P4 does not track the file yet, so it is
                            // added the same way as a deleted one.
                            if (warning.IndexOf("not on client") != -1 ||
                                warning.IndexOf("no such file") != -1)
                            {
                                String strFiletype = "-tbinary+m";
                                if ((strFilename.IndexOf(".cutxml") != -1) || (strFilename.IndexOf(".txt") != -1))
                                {
                                    strFiletype = "-ttext";
                                }
                                if (!RunP4Command("add", strOutputFolder, strAdditionalFolder, strFilename, new string[2] { "-f", strFiletype }))
                                {
                                    return false;
                                }
                            }
                        }
                    }

                    // Errors fail the call even when one of the re-adds above succeeded.
                    if (p4RS.HasErrors())
                    {
                        foreach (string errors in p4RS.Errors)
                        {
                            lgLog.LogLine("ERROR:" + errors);
                        }
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false, after logging, for an empty string or when the folder cannot be created.
        /// Only an exactly empty string counts as blank, so a path of spaces goes on to
        /// CreateDirectory.
        /// </summary>
        bool CreateOutputFolder(String strOutputFolder)
        {
            if (strOutputFolder == "")
            {
                lgLog.LogLine("Unable to process blank output directory.");
                return false;
            }
            if (Directory.Exists(strOutputFolder) == false)
            {
                try
                {
                    Directory.CreateDirectory(strOutputFolder);
                }
                catch (Exception )
                {
                    lgLog.LogLine("Unable to create directory '" + strOutputFolder + "'");
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Builds one run's anim in temp files, then P4-edits the output file and copies the result
        /// over it. Names containing _face go to the faces sub-folder. Returns false at the first
        /// failed step.
        /// </summary>
        bool ProcessRun(AnimRun arRun, String strOutputFolder)
        {
            LogRunOperations(arRun);
            // A two-entry run needs only the initial combine. Longer runs append the rest one by
            // one. Every run has at least 2 operations because Process rejects fewer than two
            // folders. An empty anim from any step means that a concat step failed.
            if (arRun.Operations.Count == 2)
            {
                String strAnim = CreateInitialAnim((string)arRun.Operations[0], (string)arRun.Operations[1]);
                if (strAnim != String.Empty)
                {
                    // The check is case-sensitive and matches _face anywhere in the file name.
                    if (arRun.AnimName.Contains("_face"))
                    {
                        // The P4 path uses "faces\\" while the copy uses Path.Combine with
                        // "faces"; both separators name the same folder on Windows.
                        if (RunP4Command("edit", strOutputFolder, "faces\\", arRun.AnimName) == false)
                        {
                            return false;
                        }
                        if (CopyFile(strAnim, Path.Combine(strOutputFolder, "faces", arRun.AnimName)) == false)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (RunP4Command("edit", strOutputFolder, "", arRun.AnimName) == false)
                        {
                            return false;
                        }
                        if (CopyFile(strAnim, Path.Combine(strOutputFolder, arRun.AnimName)) == false)
                        {
                            return false;
                        }
                    }
                    // Only the final temp anim is left at this point, because CreateInitialAnim
                    // and AppendOperation delete the temp inputs they consume.
                    File.Delete(strAnim);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                String strAnim = CreateInitialAnim((string)arRun.Operations[0], (string)arRun.Operations[1]);
                if (strAnim != String.Empty)
                {
                    // Each step takes the previous temp anim and returns a new temp name;
                    // AppendOperation deletes the older file whether or not the step succeeds.
                    for (int iIndex = 2; iIndex < arRun.Operations.Count; ++iIndex)
                    {
                        strAnim = AppendOperation(strAnim, arRun.Operations[iIndex].ToString());
                        // An empty result means a concat step failed and was logged. The run
                        // returns false, so this failure sets ProcessRunsSuccess to false.
                        if (strAnim == String.Empty)
                            return false;
                    }
                    if (arRun.AnimName.Contains("_face"))
                    {
                        if (RunP4Command("edit", strOutputFolder, "faces\\", arRun.AnimName) == false)
                        {
                            return false;
                        }
                        if (CopyFile(strAnim, Path.Combine(strOutputFolder, "faces", arRun.AnimName)) == false)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (RunP4Command("edit", strOutputFolder, "", arRun.AnimName) == false)
                        {
                            return false;
                        }
                        if (CopyFile(strAnim, Path.Combine(strOutputFolder, arRun.AnimName)) == false)
                        {
                            return false;
                        }
                    }
                    // Removes the run's last temp file once it has been copied into the output
                    // folder.
                    File.Delete(strAnim);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Chooses animconcat's arguments from which of the two entries are durations: a duration
        /// then an anim gives lead-in padding, an anim then a duration gives lead-out padding, and
        /// two anims are joined. After CompressRuns the first two entries can never both be
        /// durations, so the final empty return is reached only without compression. The result
        /// anim is written under a fresh temp name.
        /// </summary>
        String CreateInitialAnim(String strOperation1, String strOperation2)
        {
            // The name is reserved from the counter before the tool runs, so concurrent runs never
            // write to the same temp file.
            String strResultAnim = GetTempAnimFileName();
            
            if (RunEntryIsPadded(strOperation1) && !RunEntryIsPadded(strOperation2))
            {
                String strAnim = strOperation2;
                String strOutput = String.Empty;

                // The padding is inserted as the entry's own text; for example, entries "2.5" and
                // "C:\\A\\x.anim" give -anims="C:\\A\\x.anim" -leadin=2.5.
                if (RunProcess(this.strAnimConcatPath,
                               "-anims=\"" + strAnim + "\"" +
                               " -leadin=" + strOperation1 +
                               " -overlap=0" +
                               " -out=\"" + strResultAnim + "\"" +
                               " " + "-absolutemover -superset -ulog -output",
                               out strOutput,
                               true))
                {
                    // DeleteFileIfTemp removes an input only when it sits in the temp folder, so
                    // source anims in the input folders are kept.
                    DeleteFileIfTemp(strAnim);
                    return strResultAnim;
                }
                DeleteFileIfTemp(strAnim);
                // On failure the tool's standard output is logged again here, after RunProcess has
                // already logged the exit error.
                lgLog.LogLine(strOutput);
                return String.Empty;
            }
            
            if (!RunEntryIsPadded(strOperation1) && RunEntryIsPadded(strOperation2))
            {
                String strAnim = strOperation1;
                String strOutput = String.Empty;

                if (RunProcess(this.strAnimConcatPath,
                               "-anims=\"" + strAnim + "\"" +
                               " -leadout=" + strOperation2 +
                               " -overlap=0" +
                               " -out=\"" + strResultAnim + "\"" +
                               " " + "-absolutemover -superset -ulog -output",
                               out strOutput,
                               true))
                {
                    DeleteFileIfTemp(strAnim);
                    return strResultAnim;
                }
                DeleteFileIfTemp(strAnim);
                lgLog.LogLine(strOutput);
                return String.Empty;
            }
            
            if (!RunEntryIsPadded(strOperation1) && !RunEntryIsPadded(strOperation2))
            {
                String strAnim1 = strOperation1;
                String strAnim2 = strOperation2;
                String strOutput = String.Empty;

                if (RunProcess(this.strAnimConcatPath,
                               "-anims=\"" + strAnim1 +
                               "," + strAnim2 + "\"" +
                               " -overlap=0" +
                               " -out=\"" + strResultAnim + "\"" +
                               " " + "-absolutemover -superset -ulog -output",
                               out strOutput,
                               true))
                {
                    DeleteFileIfTemp(strAnim1);
                    DeleteFileIfTemp(strAnim2);
                    return strResultAnim;
                }
                DeleteFileIfTemp(strAnim1);
                DeleteFileIfTemp(strAnim2);
                lgLog.LogLine(strOutput);
                return String.Empty;
            }
            return String.Empty;
        }

        /// <summary>
        /// Extends the current temp anim by one entry. A duration is added as lead-out padding, and
        /// an anim is joined after the current one. The current temp input is deleted on success
        /// and on failure, and an empty return signals failure to ProcessRun.
        /// </summary>
        String AppendOperation(String strCurrentAnim, String strOperation)
        {
            String strResultAnim = GetTempAnimFileName();
            double fPaddedFloat = 0.0f;
            if (RunEntryIsPadded(strOperation, out fPaddedFloat))
            {
                String strOutput = String.Empty;

                if (RunProcess(this.strAnimConcatPath,
                               "-anims=\"" + strCurrentAnim + "\"" +
                               " -leadout=" + fPaddedFloat.ToString() +
                               " -overlap=0" +
                               " -out=\"" + strResultAnim + "\"" +
                               " " + "-absolutemover -superset -ulog -output",
                                out strOutput,
                                true))
                {
                    DeleteFileIfTemp(strCurrentAnim);
                    return strResultAnim;
                }
                DeleteFileIfTemp(strCurrentAnim);
                lgLog.LogLine(strOutput);
                return String.Empty;
            }
            else
            {
                String strAnim = strOperation;
                String strOutput = String.Empty;

                if (RunProcess(this.strAnimConcatPath,
                               "-anims=\"" + strCurrentAnim +
                               "," + strAnim + "\"" +
                               " -overlap=0" +
                               " -out=\"" + strResultAnim + "\"" +
                               " " + "-absolutemover -superset -ulog -output",
                               out strOutput,
                               true))
                {
                    DeleteFileIfTemp(strCurrentAnim);
                    // The joined anim is deleted only if it is a temp file, which input-folder
                    // anims never are.
                    DeleteFileIfTemp(strAnim);
                    return strResultAnim;
                }
                DeleteFileIfTemp(strCurrentAnim);
                DeleteFileIfTemp(strAnim);
                lgLog.LogLine(strOutput);
                return String.Empty;
            }
        }

        /// <summary>
        /// An entry counts as padding exactly when it parses as a double. Entries are either full
        /// anim paths, which do not parse, or numbers written by ToString().
        /// </summary>
        bool RunEntryIsPadded(String strRunEntry)
        {
            double fThroawyValue = 0.0f;

            return (Double.TryParse(strRunEntry, out fThroawyValue));
        }
        bool RunEntryIsPadded(String strRunEntry, out double dPadding)
        {
            return Double.TryParse(strRunEntry, out dPadding);
        }

        /// <summary>
        /// Merges padding across every run; it runs after ProcessIntoRuns and before any
        /// concatenation.
        /// </summary>
        void CompressRuns()
        {
            for (int iIndex = 0; iIndex < lstRuns.Count; ++iIndex)
            {
                AnimRun AR = (AnimRun)lstRuns[iIndex];
                CompressARun(AR);
            }
        }

        /// <summary>
        /// Repeats passes until one pass merges nothing, replacing each pair of adjacent durations
        /// with their sum. For example, ["1","2","3"]: the first pass merges at index 0 to give
        /// ["3","3"] and then finds nothing after index 1; the second pass gives ["6"]; the third
        /// changes nothing and ends the loop.
        /// </summary>
        void CompressARun(AnimRun arRun)
        {
            bool bRunIsCompressed = false;
            while (!bRunIsCompressed)
            {
                Boolean bCompressingRun = false;
                for (int iOperationIndex = 0; iOperationIndex < arRun.Operations.Count; ++iOperationIndex)
                {
                    double fPaddedFloat = 0.0f;
                    if (RunEntryIsPadded(arRun.Operations[iOperationIndex].ToString(), out fPaddedFloat))
                    {
                        if (iOperationIndex + 1 < arRun.Operations.Count)
                        {
                            double fPaddedFloat2 = 0.0f;
                            if (RunEntryIsPadded(arRun.Operations[iOperationIndex + 1].ToString(), out fPaddedFloat2))
                            {
                                // The sum is stored back as text so later steps can tell it apart
                                // from anim paths by parsing.
                                arRun.Operations[iOperationIndex] = (fPaddedFloat + fPaddedFloat2).ToString();
                                // Removing the next entry moves the following one into its place;
                                // the loop index then moves past it, so the next pass handles any
                                // further merge.
                                arRun.Operations.RemoveAt(iOperationIndex + 1);
                                bCompressingRun = true;
                            }
                        }
                    }
                }
                if (bCompressingRun == false)
                {
                    bRunIsCompressed = true;
                }
            }
        }

        /// <summary>
        /// Adds the file name only. Duplicates are found without regard to case, and the first
        /// spelling seen is the one kept.
        /// </summary>
        void AddAnimToList(String strAnim)
        {
            FileInfo FI = new FileInfo(strAnim);
            for (int iIndex = 0; iIndex < this.lstEveryPossibleAnim.Count; ++iIndex)
            {
                if (String.Compare(FI.Name, this.lstEveryPossibleAnim[iIndex].ToString(), true) == 0)
                {
                    return;
                }
            }
            this.lstEveryPossibleAnim.Add(FI.Name);
        }

        /// <summary>
        /// Collects every cName inside the first pCutsceneObjects, cut at the first colon; for
        /// example, "Player:Body" gives "Player". If there is no pCutsceneObjects the list is
        /// empty, and every top-level anim in that folder is then rejected.
        /// </summary>
        ArrayList ValidateAnimNames(String strCutFile)
        {
            ArrayList lstValidAnimNames = new ArrayList();

            XmlTextReader xmlReader = new XmlTextReader(strCutFile);

            if (xmlReader.ReadToFollowing("pCutsceneObjects"))
            {
                XmlReader subXMLReader = xmlReader.ReadSubtree();

                while (subXMLReader.ReadToFollowing("cName"))
                {
                    String strInnerText = subXMLReader.ReadInnerXml();
                    int iColonIndex = strInnerText.IndexOf(":");
                    if (iColonIndex != -1)
                    {
                        String strSubString = strInnerText.Substring(0, iColonIndex);
                        lstValidAnimNames.Add(strSubString);
                    }
                    else
                    {
                        lstValidAnimNames.Add(strInnerText);
                    }

                }
            }
            xmlReader.Close();
            return lstValidAnimNames;
        }

        /// <summary>
        /// Compares the anim's name without its extension against each valid name with spaces
        /// turned into underscores, ignoring case. For example, the valid name "Player 1" matches
        /// "player_1.anim".
        /// </summary>
        bool ValidateAnim(ArrayList lstValidAnims, String strAnimName)
        {
            FileInfo FI = new FileInfo(strAnimName);

            foreach (String str in lstValidAnims)
            {
                String strValidAnimStrip = str.Replace(" ", "_");

                if (String.Compare(strValidAnimStrip, FI.Name.Replace(FI.Extension, ""), true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clip paths are derived from anim names by AddClip, so an anim without a .clip of the
        /// same base name beside it fails the job here.
        /// </summary>
        bool ValidateAllFilesExist()
        {
            foreach (AnimConcatEntry ace in lstAnimConcatEntries)
            {
                foreach (String str in ace.AnimFiles)
                {
                    if (File.Exists(str) == false)
                    {
                        lgLog.LogLine("ERROR: Anim file does not exist: " + str);
                        return false;
                    }
                }
            }

            foreach (ClipEntry ce in lstClipEntries)
            {
                foreach (String str in ce.ClipFiles)
                {
                    if (File.Exists(str) == false)
                    {
                        lgLog.LogLine("ERROR: Clip file does not exist: " + str);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Collects the anims of each folder. Top-level anims are kept only when named in the
        /// folder's cut file. Every anim in the faces subfolder is taken without that check. Blank
        /// entries are skipped, and Process does not count them toward the two-folder minimum.
        /// </summary>
        public bool ProcessFolders(String[] folderList)
        {
            // Blank entries are skipped without creating an entry, so indexes in
            // lstAnimConcatEntries count only real folders.
            for (int iIndex = 0; iIndex < folderList.Length; ++iIndex)
            {
                if ((folderList[iIndex].Replace(" ", "")) == String.Empty)
                {
                }
                else
                {
                    lgLog.LogLine("Processing folder: " + folderList[iIndex]);
                    AnimConcatEntry ACE = new AnimConcatEntry();
                    if (!Directory.Exists(folderList[iIndex]))
                    {
                        lgLog.LogLine("ERROR:  Folder does not exist: " + folderList[iIndex] + ".");
                        return false;
                    }

                    // The cut file name is fixed and is joined to the folder with a backslash.
                    ACE.CutFile = folderList[iIndex] + "\\data_stream.cutxml";
                    if (!File.Exists(ACE.CutFile))
                    {
                        lgLog.LogLine("ERROR: Cutfile does not exist: " + ACE.CutFile);
                        return false;
                    }

                    ArrayList ValidAnims = ValidateAnimNames(ACE.CutFile);

                    // Only top-level .anim files are checked against the cut file. Each accepted
                    // file also registers its name for the runs and a .clip with the same base
                    // name for the clip groups.
                    String[] strAnims = Directory.GetFiles(folderList[iIndex], "*.anim");
                    for (int iFileIndex = 0; iFileIndex < strAnims.Length; ++iFileIndex)
                    {
                        if (ValidateAnim(ValidAnims, strAnims[iFileIndex]) == false)
                        {
                            lgLog.LogLine("Warning: Found a rogue anim file, ignoring: " + strAnims[iFileIndex]);
                            continue;
                        }
                        ACE.AddAnim(strAnims[iFileIndex]);
                        AddAnimToList(strAnims[iFileIndex]);
                        AddClip(strAnims[iFileIndex]);
                    }

                    // Face anims are taken from the faces sub-folder without being checked against
                    // the cut file.
                    if (Directory.Exists(folderList[iIndex] + "/faces"))
                    {
                        String[] strFaceAnims = Directory.GetFiles(folderList[iIndex] + "/faces", "*.anim");
                        for (int iFileIndex = 0; iFileIndex < strFaceAnims.Length; ++iFileIndex)
                        {
                            ACE.AddAnim(strFaceAnims[iFileIndex]);
                            AddAnimToList(strFaceAnims[iFileIndex]);
                            AddClip(strFaceAnims[iFileIndex]);
                        }
                    }
                    // The entry is added only after all its files are gathered, so entries follow
                    // the order of the non-blank folders.
                    lstAnimConcatEntries.Add(ACE);
                }
            }

            // Checks every entry gathered so far, so one missing anim or clip file fails the whole
            // job.
            return ValidateAllFilesExist();
        }

        /// <summary>
        /// Gives each distinct anim name a run with one entry per folder in order: the folder's
        /// path to that anim, or else the folder's total duration. For example, folders A (has
        /// x.anim), B (no x.anim) and C (has x.anim) give [A\\x.anim, "12.5", C\\x.anim], with 12.5
        /// read from B's cut file. If a duration cannot be read, the method logs and returns, and
        /// lstRuns keeps only the runs finished before that.
        /// </summary>
        void ProcessIntoRuns()
        {
            //Everypossibleanim is a list of every anim across the concat. It will be used to run the
            //master loop, to create up to the # of anims X # of cut files entries
            for (int iAnimIndex = 0; iAnimIndex < lstEveryPossibleAnim.Count; ++iAnimIndex)
            {
                //Add a run
                AnimRun AR = new AnimRun();

                //iterate over every cut file in our concat
                for (int iCutFileIndex = 0; iCutFileIndex < lstAnimConcatEntries.Count; ++iCutFileIndex)
                {
                    //bAnimWasAdded lets us know if we added the current anim
                    bool bAnimWasAdded = false;

                    //get our first cut file
                    AnimConcatEntry ACE = (AnimConcatEntry)lstAnimConcatEntries[iCutFileIndex];

                    //loop over the current cut file's buckets
                    for (int iAnimFileIndex = 0; iAnimFileIndex < ACE.AnimFiles.Count; ++iAnimFileIndex)
                    {
                        // Matching is on the file name alone and ignores case; only the first
                        // match in each folder is used.
                        FileInfo FI = new FileInfo(ACE.AnimFiles[iAnimFileIndex].ToString());
                        if (String.Compare(FI.Name, lstEveryPossibleAnim[iAnimIndex].ToString(), true) == 0)
                        {
                            bAnimWasAdded = true;
                            AR.Operations.Add(ACE.AnimFiles[iAnimFileIndex].ToString());
                            // Each folder with a match sets the name again, so the last such
                            // folder's spelling names the output file.
                            AR.AnimName = FI.Name;
                            break;
                        }
                    }
                    if (!bAnimWasAdded)
                    {
                        double Duration = 0.0f;
                        if (GetDurationFromCutFile(ACE.CutFile, out Duration))
                        {
                            // The duration is stored as text; RunEntryIsPadded later tells it
                            // apart from anim paths.
                            AR.Operations.Add(Duration.ToString());
                        }
                        else
                        {
                            lgLog.LogLine("ERROR: Unable to retrieve duration from cutfile: " + ACE.CutFile);
                            return;
                        }
                    }
                }
                lstRuns.Add(AR);
            }
        }

        /// <summary>
        /// Groups .clip paths by clip name, ignoring case. The path is the anim's folder plus its
        /// base name plus .clip; for example, "C:\\A\\faces\\x_face.anim" gives the name
        /// "x_face.clip" and the path "C:\\A\\faces\\x_face.clip".
        /// </summary>
        void AddClip(String strAnimFile)
        {
            for (int iIndex = 0; iIndex < this.lstClipEntries.Count; ++iIndex)
            {
                ClipEntry CE = (ClipEntry)lstClipEntries[iIndex];
                if (String.Compare(Path.GetFileNameWithoutExtension(strAnimFile) + ".clip", CE.ClipName, true) == 0)
                {
                    CE.ClipFiles.Add(Path.Combine(Path.GetDirectoryName(strAnimFile), Path.GetFileNameWithoutExtension(strAnimFile) + ".clip"));
                    return;
                }
            }

            //Add a new entry
            ClipEntry Entry = new ClipEntry();
            Entry.ClipName = Path.GetFileNameWithoutExtension(strAnimFile) + ".clip";
            Entry.ClipFiles.Add(Path.Combine(Path.GetDirectoryName(strAnimFile), Path.GetFileNameWithoutExtension(strAnimFile) + ".clip"));
            lstClipEntries.Add(Entry);
        }
        
        /// <summary>
        /// Rewrites ClipFiles to one item per folder in folder order: the clip whose path text
        /// contains that folder's path followed by a separator, or else the folder's duration.
        /// Clips under a folder's faces sub-folder also contain the folder's path, so they match
        /// their own folder.
        /// </summary>
        void ProcessClipEntry(ClipEntry ceClip)
        {
            ArrayList lstProcessedList = new ArrayList();
            for (int iIndex = 0; iIndex < lstAnimConcatEntries.Count; ++iIndex)
            {
                AnimConcatEntry ACE = (AnimConcatEntry)lstAnimConcatEntries[iIndex];
                // DirectoryName of the cut file is the input folder it was built from.
                FileInfo FI = new FileInfo(ACE.CutFile);
                bool bClipWasFound = false;
                for (int iClip = 0; iClip < ceClip.ClipFiles.Count; ++iClip)
                {
                    String strFullFilePath = (String)ceClip.ClipFiles[iClip];
                    if (strFullFilePath.Contains(FI.DirectoryName + Path.DirectorySeparatorChar) ||
                        strFullFilePath.Contains(FI.DirectoryName + Path.AltDirectorySeparatorChar))
                    {
                        lstProcessedList.Add(ceClip.ClipFiles[iClip]);
                        bClipWasFound = true;
                        break;

                    }
                }

                if (!bClipWasFound)
                {
                    double dDuration = 0.0f;
                    if (GetDurationFromCutFile(ACE.CutFile, out dDuration))
                    {
                        lstProcessedList.Add(dDuration.ToString());
                    }
                    else
                    {
                        // If the duration cannot be read, that folder gets no item in the list,
                        // and the rest keep their order.
                        lgLog.LogLine("ERROR: Unable to retrieve duration from cutfile: " + ACE.CutFile);
                    }
                }
            }

            ceClip.ClipFiles = lstProcessedList;
        }

        /// <summary>
        /// Rewrites the entry's ClipFiles, then passes every item, durations included, in one comma
        /// list to cutfclipconcat. For example, -clips="C:\\A\\x.clip,12.5,C:\\C\\x.clip". The
        /// output clip goes straight into the output folder, or its faces sub-folder for _face
        /// names, after a P4 edit.
        /// </summary>
        int ConcatClip(ClipEntry ceClip, String strOutputFolder)
        {
            ProcessClipEntry(ceClip);

            // Every input is remembered so that any that lie in the temp folder can be deleted.
            // Input-folder clips and duration numbers never contain the temp path, so
            // DeleteFileIfTemp leaves them alone.
            ArrayList lstTempFiles = new ArrayList();
            String strClips = "-clips=\"";
            for (int iIndex = 0; iIndex < ceClip.ClipFiles.Count; ++iIndex)
            {
                String strFile = (string)ceClip.ClipFiles[iIndex];
                lstTempFiles.Add(strFile);

                strClips += strFile;

                // A comma goes between items but not after the last one.
                if (iIndex != ceClip.ClipFiles.Count - 1)
                {
                    strClips += ",";
                }
            }

            if (ceClip.ClipName.Contains("_face"))
            {
                // This P4 path uses "faces/", where ProcessRun uses "faces\\"; both separators
                // name the same folder on Windows.
                if (RunP4Command("edit", strOutputFolder, "faces/", ceClip.ClipName) == false)
                {
                    return -1;
                }

                strClips += "\" -out=\"" + Path.Combine(strOutputFolder, "faces", ceClip.ClipName) +
                            "\" " + "-ulog -output";
            }
            else
            {
                if (RunP4Command("edit", strOutputFolder, "", ceClip.ClipName) == false)
                {
                    return -1;
                }

                strClips += "\" -out=\"" + Path.Combine(strOutputFolder, ceClip.ClipName) +
                            "\" " + "-ulog -output";
            }

            String strOutput = String.Empty; 
            lgLog.LogLine("Concatting clips for: " + ceClip.ClipName);

            if (RunProcess(this.strClipConcatPath,
                           strClips,
                           out strOutput,
                           true) == false)
            {
                // Temp inputs are removed on failure too, before the tool output is logged and -1
                // is returned.
                for (int iIndex = 0; iIndex < lstTempFiles.Count; ++iIndex)
                {
                    DeleteFileIfTemp((string)lstTempFiles[iIndex]);
                }
                lgLog.LogLine(strOutput);
                return -1;
            }

            for (int iIndex = 0; iIndex < lstTempFiles.Count; ++iIndex)
            {
                DeleteFileIfTemp((string)lstTempFiles[iIndex]);
            }
            return 0;
        }

        /// <summary>
        /// Serial form of the clip phase; the first failing clip stops the loop and returns -1.
        /// </summary>
        int ConcatClips(String strOutputFolder)
        {
            for (int iIndex = 0; iIndex < this.lstClipEntries.Count; ++iIndex)
            {
                ClipEntry ce = (ClipEntry)lstClipEntries[iIndex];
                if (ConcatClip(ce, strOutputFolder) == -1)
                    return -1;
            }
            return 0;
        }

        /// <summary>
        /// Writes each folder's cut-file path, one per line, into a temporary list file and runs
        /// cutfconcat into the output folder. It then replaces data_stream.cutxml with a copy of
        /// data.cutxml, which it expects to find in the output folder after the tool runs, and
        /// deletes every other .cutxml there. It relies on Process having already added a trailing
        /// slash to strOutputFolder.
        /// </summary>
        int ConcatCutXML(String[] folderList, String strOutputFolder, String strAudio, int iSectionMethod, int iSectionDuration)
        {
            // GetTempFileName creates an empty file with its own name, outside TempFileNamePrefix,
            // so this method deletes it itself after the tool runs.
            String strTempFile = Path.GetTempFileName();
            TextWriter tw = new StreamWriter(strTempFile);

            for (int iIndex = 0; iIndex < folderList.Length; ++iIndex)
            {
                tw.WriteLine(folderList[iIndex] + "\\data_stream.cutxml");
            }

            tw.Close();
            
            // data.cutxml is opened for edit before the tool writes it.
            if (RunP4Command("edit", strOutputFolder, "", "data.cutxml") == false)
            {
                return -1;
            }

            String strOutput = String.Empty;

            // The section method and duration are passed as the integers PreProcess parsed. A
            // folder given as C:\\out\\ becomes -outputDir="C:\\out\\\\".
            if (RunProcess(this.strCutXMLConcatPath,
                           "-cutlistFile=\"" + strTempFile + "\"" +
                           // A backslash before the closing quote is doubled so that it does not
                           // escape the quote.
                           " -outputDir=\"" + strOutputFolder + (strOutputFolder.EndsWith("\\") ? "\\" : "") + "\"" +
                           " -audioFile=\"" + strAudio + "\"" +
                           " -ulog -output -hidealloc -external" +
                           " -sectionMethod=" + iSectionMethod +
                           " -sectionDuration=" + iSectionDuration,
                           out strOutput,
                           true) == false)
            {
                // The logged command line is shortened and omits the audio and section arguments.
                lgLog.LogLine(strCutXMLConcatPath +
                              " -cutlistFile=" + strTempFile +
                              " -outputDir=" + strOutputFolder +
                              " -ulog -output");

                lgLog.LogLine(strOutput);
                lgLog.LogLine("Deleting file: " + strTempFile);
                File.Delete(strTempFile);
                return -1;
            }

            File.Delete(strTempFile);

            // data_stream.cutxml is opened for edit so that its read-only flag, if P4 keeps one on
            // it, is cleared before the file is replaced.
            if (RunP4Command("edit", strOutputFolder, "", "data_stream.cutxml") == false)
            {
                return -1;
            }
            if (File.Exists(strOutputFolder + "data_stream.cutxml"))
            {
                // A read-only data_stream.cutxml is not overwritten; the step fails instead.
                if ((File.GetAttributes(strOutputFolder + "data_stream.cutxml") & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    lgLog.LogLine("ERROR: File is read-only: " + strOutputFolder + "data_stream.cutxml");
                    return -1;
                }

                File.Delete(strOutputFolder + "data_stream.cutxml");
            }

            // File.Copy without overwrite needs the target gone, which the delete above ensures
            // whenever the file existed.
            File.Copy(strOutputFolder + "data.cutxml", strOutputFolder + "data_stream.cutxml");

            if (Directory.Exists(strOutputFolder))
            {
                // Only data.cutxml and data_stream.cutxml stay; any other .cutxml at the top of
                // the output folder is deleted locally, not through P4.
                String[] CutXMLFiles = Directory.GetFiles(strOutputFolder, "*.cutxml");
                for (int iIndex = 0; iIndex < CutXMLFiles.Length; ++iIndex)
                {
                    if (Path.GetFileNameWithoutExtension(CutXMLFiles[iIndex]) != "data" &&
                        Path.GetFileNameWithoutExtension(CutXMLFiles[iIndex]) != "data_stream")
                    {
                        File.Delete(CutXMLFiles[iIndex]);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// P4-deletes top-level files in the output folder unless the name is a known anim or its
        /// matching .clip, contains .cutsub or .lightxml, or is one of the two cut files.
        /// ArrayList.Contains compares with case-sensitive equality, so a name kept here must match
        /// the stored spelling exactly.
        /// </summary>
        void PerformMarkForDelete(String strPath)
        {
            ArrayList animFileList = new ArrayList();

            String[] files = Directory.GetFiles(strPath);
            foreach (String str in files)
            {
                animFileList.Add(Path.GetFileName(str));
            }

            //This is so we don't delete the clip file entries accidentally
            for (int iIndex = 0; iIndex < this.lstEveryPossibleAnim.Count; ++iIndex)
            {
                // Adds a .clip name for every .anim name; for example, x.anim adds x.clip. The
                // loop re-reads Count, so the added names are visited as well, and Replace changes
                // every ".anim" in a name.
                if (lstEveryPossibleAnim[iIndex].ToString().Contains(".anim"))
                {
                    lstEveryPossibleAnim.Add(lstEveryPossibleAnim[iIndex].ToString().Replace(".anim", ".clip"));
                }
            }

            foreach (String strFile in animFileList)
            {
                if (!lstEveryPossibleAnim.Contains(strFile) &&
                    !strFile.Contains(".cutsub") &&
                    !strFile.Contains(".lightxml") &&
                    strFile != "data.cutxml" && strFile != "data_stream.cutxml")
                {
                    // The result is ignored, so a failed delete does not change Process's return
                    // value.
                    RunP4Command("delete", strPath, "", strFile);
                }
            }
        }

        /// <summary>
        /// For example, counter 7 gives &lt;temp folder&gt;animconcatdriver00007.anim. D5 pads to
        /// at least five digits, so 123456 is written in full. GetTempPath returns a path ending in
        /// a separator, so plain concatenation works.
        /// </summary>
        String GetTempAnimFileName()
        {
            String strFile = TempFileNamePrefix;
            lock (m_FileIdentifierLock)
            {
                // Reading the counter inside the lock keeps concurrent workers from getting the
                // same number.
                strFile += UniqueFileIdentifier.ToString("D5");
            }

            return Path.GetTempPath() + Path.GetFileNameWithoutExtension(strFile) + ".anim";
        }

        /// <summary>
        /// Draws from the same counter as the anim names, so a clip and an anim never share a
        /// number.
        /// </summary>
        String GetTempClipFileName()
        {
            String strFile = TempFileNamePrefix;
            lock (m_FileIdentifierLock)
            {
                strFile += UniqueFileIdentifier.ToString("D5");
            }

            return Path.GetTempPath() + Path.GetFileNameWithoutExtension(strFile) + ".clip";
        }

        /// <summary>
        /// Clears every file in the temp folder that starts with TempFileNamePrefix. Attributes are
        /// reset to Normal first so that read-only files can be deleted too. A failure on one file,
        /// or on listing the folder, is ignored, and the job continues.
        /// </summary>
        void DeleteAllTempFiles()
        {
            try
            {
                String[] tempFiles = Directory.GetFiles(Path.GetTempPath(), TempFileNamePrefix + "*.*");

                foreach (String tempFile in tempFiles)
                {
                    try
                    {
                        File.SetAttributes(tempFile, FileAttributes.Normal);
                        File.Delete(tempFile);
                    }
                    catch (Exception )
                    {
                        //Hey look who cares if we can't delete the files!
                    }
                }
            }
            catch (Exception )
            {
                //Or if we can't delete any temporary files!
            }
        }
        /// <summary>
        /// Reads lines until the first one containing fTotalDuration whose text between its first
        /// two double quotes parses. For example, &lt;fTotalDuration value="12.5" /&gt; gives 12.5.
        /// A line whose quoted text does not parse is skipped. The value is narrowed to float, so
        /// 12.5 stays 12.5 but 0.1 becomes 0.100000001490116 before it is written into a run.
        /// </summary>
        bool GetDurationFromCutFile(String strCutFile, out double fDuration)
        {
            String str = String.Empty;
            StreamReader sr = new StreamReader(strCutFile);
            while ((str = sr.ReadLine()) != null)
            {
                if (str.Contains("fTotalDuration"))
                {
                    int iStartNumeric = str.IndexOf("\"");
                    int iEndNumeric = str.IndexOf("\"", iStartNumeric + 1);

                    String strTimeValue = str.Substring(iStartNumeric + 1, iEndNumeric - iStartNumeric - 1);
                    double fTimeValue = 0.0f;

                    if (Double.TryParse(strTimeValue, out fTimeValue))
                    {
                        fDuration = (float)(fTimeValue);
                        sr.Close();
                        return true;
                    }
                }
            }
            sr.Close();
            // With no usable line the out value is 0 and the result is false, which callers log as
            // an unreadable duration.
            fDuration = 0.0f;
            return false;
        }
        /// <summary>
        /// Creates the target folder when needed and copies the file. A writable existing target is
        /// deleted and replaced, while a read-only one fails with a log line and leaves the target
        /// untouched.
        /// </summary>
        bool CopyFile(String strLocation1, String strLocation2)
        {
            FileInfo fi = new FileInfo(strLocation2);

            if (!Directory.Exists(fi.DirectoryName))
            {
                Directory.CreateDirectory(fi.DirectoryName);
            }

            strLocation2.Replace("\"", "");
            lgLog.LogLine("Copying file from " + strLocation1 + " to " + strLocation2);
            if (File.Exists(strLocation2))
            {
                if ((File.GetAttributes(strLocation2) & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
                {
                    File.Delete(strLocation2);
                    File.Copy(strLocation1, strLocation2);
                }
                else
                {
                    lgLog.LogLine("ERROR: File is read-only: " + strLocation2);
                    return false;
                }
            }
            else
            {
                File.Copy(strLocation1, strLocation2);
            }

            return true;
        }

        /// <summary>
        /// Acts only on paths whose text contains the temp folder path, and keeps retrying the
        /// delete until the file no longer exists, ignoring each failure.
        /// </summary>
        void DeleteFileIfTemp(String strFile)
        {
            if (strFile.Contains(Path.GetTempPath()))
            {
                while (File.Exists(strFile))
                {
                    try
                    {
                        File.Delete(strFile);
                    }
                    catch (Exception)
                    {
                        //quietly fail and contiune if we cannot delete the file
                        //Lets try again.
                    }
                }
            }
        }

        /// <summary>
        /// Starts the tool without a window and captures its standard output. With bWaitForExit, it
        /// reads all output before WaitForExit so the child cannot block on a full pipe, and a
        /// nonzero exit code is logged and returns false. Without waiting it returns true as soon
        /// as the tool starts, but every call here waits. A tool that cannot be started returns
        /// false with empty output; other exceptions are not caught here.
        /// </summary>
        bool RunProcess(String strExe, String strArguments, out String strOutput, bool bWaitForExit)
        {
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = strExe;
                process.StartInfo.Arguments = strArguments;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                
                lgLog.LogLine("DEBUG: " + strExe + " " + strArguments);

                // The out parameter needs a value on every return path, so it is cleared before
                // the optional read.
                strOutput = String.Empty;
                if (bWaitForExit)
                {
                    strOutput = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        lgLog.LogLine("ERROR: Executing " + strExe +
                                      " " + strArguments +
                                      "\n" + strOutput);
                        process.Close();
                        return false;
                    }
                }
                process.Close();
                return true;
            }
             catch (System.ComponentModel.Win32Exception ex)
             {
                 lgLog.LogLine("ERROR: " + ex.Message +
                               " :" + strExe +
                               " " + strArguments);
             }
             strOutput = String.Empty;
             return false;
        }

        /// <summary>
        /// Logs one tab-indented line per run entry, so the padding values and anim paths show up
        /// in the log before the run is processed.
        /// </summary>
        private void LogRunOperations(AnimRun arRun)
        {
            for (Int32 iIndex = 0; iIndex < arRun.Operations.Count; ++iIndex)
            {
                lgLog.LogLine("\t" + arRun.Operations[iIndex].ToString());
            }
        }

        /// <summary>
        /// Logs the job as one equivalent command line: the folders joined with commas (no trailing
        /// comma), then the output folder as given.
        /// </summary>
        private void PrintCommandLine(string[] folderList, string strOutputFolder)
        {
            string strFolders = string.Empty;
            int iIndex;

            for (iIndex = 0; iIndex < folderList.Length; ++iIndex)
            {
                strFolders += folderList[iIndex];

                if (iIndex != folderList.Length - 1)
                {
                    strFolders += ",";
                }
            }
            
            lgLog.LogLine("animconcatdriver.exe " + strFolders + " " + strOutputFolder + "\r\n");
        }
    }
}
