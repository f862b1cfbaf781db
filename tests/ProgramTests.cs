/*
 * Runs the program's private Main through reflection on part folders built under a per-user work
 * folder, then checks the joined anims, clips and cut files, the exit code, and the log file. The
 * program reads the tools root from RS_TOOLSROOT and, for the Perforce test, the depot from
 * P4ROOT. The constructor sets the first, clears the work folder, and Dispose clears it again.
 * Tests that fail on purpose read the log after each run. The Perforce test reads opened.txt,
 * which the run rewrites under P4ROOT.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace AnimConcatDriver.Tests
{
    /// <summary>
    /// Runs the program through its own Main on small parts made outside the temp folder. The tests
    /// share environment variables and temp files, so they are one class and run one at a time.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Climbs four folders up from the test assembly's folder to the folder that holds stubs/,
        /// so the tools root and the log path resolve no matter where the build puts its output.
        /// </summary>
        private static readonly string strRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// The run deletes inputs under the temp folder, where a checkout may lie too. The space in
        /// the name reaches every path that the tools are given.
        /// </summary>
        private static readonly string strWork = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "animconcatdriver tests");
        /// <summary>
        /// Written into every concat list as its output path, so all joined anims, clips and cut
        /// files land here and Output reads them back from it.
        /// </summary>
        private static readonly string strOut = Path.Combine(strWork, "out");
        /// <summary>
        /// The log file opens with FileMode.Create, so each run of Main starts it afresh and an
        /// assert sees only the lines of the latest run.
        /// </summary>
        private static readonly string strLog = Path.Combine(strRoot, "stubs/tools/logs/cutscene/process/animconcatdriver.ulog");

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test and also
        /// removes anything a crashed earlier run left behind.
        /// </summary>
        public ProgramTests()
        {
            Environment.SetEnvironmentVariable("RS_TOOLSROOT", Path.Combine(strRoot, "stubs/tools"));
            Dispose();
        }

        public void Dispose()
        {
            if (Directory.Exists(strWork))
            {
                Directory.Delete(strWork, true);
            }
        }

        private static int Main(params string[] args)
        {
            // Main is private and static, so it is looked up by its assembly-qualified type name
            // with NonPublic binding. Wrapping args in an object array passes the string array as
            // Main's single parameter.
            MethodInfo main = Type.GetType("AnimConcatDriver.Program, animconcatdriver").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Makes a part folder with its cut file and, for each anim name, NAME.anim and NAME.clip
        /// holding "PART NAME anim" and "PART NAME clip". Names under faces/ are not in the cut file.
        /// </summary>
        private static void Part(string strPart, string strDuration, params string[] anims)
        {
            // Collects one cut-file object entry per anim that is not a face.
            string strObjects = "";
            Directory.CreateDirectory(Path.Combine(strWork, strPart));
            foreach (string strAnim in anims)
            {
                string strFile = Path.Combine(strWork, strPart, strAnim);
                Directory.CreateDirectory(Path.GetDirectoryName(strFile));
                File.WriteAllText(strFile + ".anim", strPart + " " + strAnim + " anim\n");
                File.WriteAllText(strFile + ".clip", strPart + " " + strAnim + " clip\n");
                if (!strAnim.StartsWith("faces/"))
                {
                    // Underscores become spaces and ":1" is appended, so "Sports_Car" is listed as
                    // "Sports Car:1".
                    strObjects += "<Item><cName>" + strAnim.Replace("_", " ") + ":1</cName></Item>";
                }
            }
            // The duration goes in as given, so a test can pick exact decimals such as "2.5",
            // whose padding and totals it then asserts.
            File.WriteAllText(Path.Combine(strWork, strPart, "data_stream.cutxml"),
                "<cutfile>\n<fTotalDuration value=\"" + strDuration + "\"/>\n<pCutsceneObjects>" + strObjects + "</pCutsceneObjects>\n</cutfile>\n");
        }

        /// <summary>
        /// Writes a concat list of the given part file names; an empty name stays blank.
        /// </summary>
        private static string List(params string[] parts)
        {
            string strItems = "";
            foreach (string strPart in parts)
            {
                // A blank filename lets a test give a list with fewer than two usable folders.
                strItems += "<Item><filename>" + (strPart == "" ? "" : Path.Combine(strWork, strPart)) + "</filename></Item>";
            }
            string strList = Path.Combine(strWork, "list.xml");
            // The section values and audio name are fixed, since no test varies them.
            File.WriteAllText(strList, "<concatList><path>" + strOut + "</path><audio>intro.wav</audio><parts>" + strItems +
                "</parts><sectionMethodIndex value=\"1\"/><sectionTimeDuration value=\"3\"/></concatList>");
            return strList;
        }

        private static void TwoParts()
        {
            // introA has three anims and introB only Player, so Sports_Car and the face anim must
            // be padded by introB's duration.
            Part("introA", "2.5", "Player", "Sports_Car", "faces/Player_face");
            Part("introB", "4", "Player");
            // Rogue.anim has no clip and no cut-file entry, and the test that joins these parts
            // checks that it is left out of the output.
            File.WriteAllText(Path.Combine(strWork, "introA/Rogue.anim"), "rogue\n");
        }

        private static string Output(string strFile)
        {
            return File.ReadAllText(Path.Combine(strOut, strFile));
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            TextWriter twConsole = Console.Out;
            StringWriter sw = new StringWriter();
            // Console output is captured to check the usage text and restored in finally, so a
            // failure cannot leave the console redirected for later tests.
            Console.SetOut(sw);
            try
            {
                Assert.Equal(-1, Main());
            }
            finally
            {
                Console.SetOut(twConsole);
            }
            Assert.Contains("animconcatdriver.exe concatList -perforce", sw.ToString());
        }

        [Fact]
        public void ConcatJoinsAnimsClipsAndCutFiles()
        {
            TwoParts();

            // One list item carries the .cutpart extension and one does not, and the expected
            // outputs draw on both folders.
            Assert.Equal(0, Main(List("introA.cutpart", "introB")));

            Assert.Equal("introA Player anim\nintroB Player anim\n", Output("Player.anim"));
            Assert.Equal("introA Player clip\nintroB Player clip\n", Output("Player.clip"));
            // Sports_Car is missing from introB, so its anim ends with one padding line of
            // introB's 4 seconds.
            Assert.Equal("introA Sports_Car anim\npad 4\n", Output("Sports_Car.anim"));
            Assert.Equal("introA Sports_Car clip\npad 4\n", Output("Sports_Car.clip"));
            Assert.Equal("introA faces/Player_face anim\npad 4\n", Output("faces/Player_face.anim"));
            Assert.Equal("introA faces/Player_face clip\npad 4\n", Output("faces/Player_face.clip"));
            // The joined cut file's total is the sum of the parts, 2.5 + 4 = 6.5.
            Assert.Contains("<fTotalDuration value=\"6.5\"/>", Output("data.cutxml"));
            Assert.Equal(Output("data.cutxml"), Output("data_stream.cutxml"));
            Assert.False(File.Exists(Path.Combine(strOut, "Rogue.anim")));
        }

        [Fact]
        public void AnimInFirstOfThreePartsGetsOneLeadOutOfTheOthersDurations()
        {
            Part("introA", "1", "Solo");
            Part("introB", "2");
            Part("introC", "3.5");

            Assert.Equal(0, Main(List("introA.cutpart", "introB.cutpart", "introC.cutpart")));

            // Solo is only in introA, so introB's 2 and introC's 3.5 join into one padding line of
            // 5.5 instead of two.
            Assert.Equal("introA Solo anim\npad 5.5\n", Output("Solo.anim"));

            // The first combine, then the append of the third part's anim, fails when its temp
            // output name is taken.
            Part("introC", "3.5", "Solo");
            foreach (string strName in new string[] { "animconcatdriver00000.anim", "animconcatdriver00001.anim" })
            {
                string strTaken = Path.Combine(Path.GetTempPath(), strName);
                // A directory holding the temp name stops the tool from writing its output file
                // there.
                Directory.CreateDirectory(strTaken);
                try
                {
                    Assert.Equal(-1, Main(List("introA.cutpart", "introB.cutpart", "introC.cutpart")));
                }
                finally
                {
                    // Removing the directory frees the name for the next loop pass and for later
                    // tests.
                    Directory.Delete(strTaken);
                }
                Assert.Contains("ERROR: Executing", File.ReadAllText(strLog));
            }
        }

        [Fact]
        public void FailuresReturnMinusOneAndLogTheirError()
        {
            TwoParts();
            // The blank second item leaves one folder, which is too few.
            Assert.Equal(-1, Main(List("introA.cutpart", "")));
            Assert.Contains("ERROR: 2 or more folders must be specified", File.ReadAllText(strLog));

            // Moving introB's Player clip away triggers the missing-clip error. The next step
            // moves it back, so each failure in this test isolates one cause.
            File.Move(Path.Combine(strWork, "introB/Player.clip"), Path.Combine(strWork, "Player.clip"));
            Assert.Equal(-1, Main(List("introA.cutpart", "introB.cutpart")));
            Assert.Contains("ERROR: Clip file does not exist: " + Path.Combine(strWork, "introB/Player.clip"), File.ReadAllText(strLog));

            File.Move(Path.Combine(strWork, "Player.clip"), Path.Combine(strWork, "introB/Player.clip"));
            // A plain file named "faces" blocks the output subfolder for the face anims, so the
            // run throws and the program logs the exception.
            File.WriteAllText(Path.Combine(strOut, "faces"), "");
            Assert.Equal(-1, Main(List("introA.cutpart", "introB.cutpart")));
            Assert.Contains("**EXCEPTION** : ", File.ReadAllText(strLog));

            File.Delete(Path.Combine(strOut, "faces"));
            Assert.Equal(0, Main(List("introA.cutpart", "introB.cutpart")));
            // After a good run, a read-only output makes the next run refuse to overwrite it.
            File.SetAttributes(Path.Combine(strOut, "Player.anim"), FileAttributes.ReadOnly);
            Assert.Equal(-1, Main(List("introA.cutpart", "introB.cutpart")));
            Assert.Contains("ERROR: File is read-only: " + Path.Combine(strOut, "Player.anim"), File.ReadAllText(strLog));
        }

        [Fact]
        public void PerforceOpensOutputsAndDeletesStaleFiles()
        {
            TwoParts();
            string strP4Root = Path.Combine(strWork, "p4");
            Directory.CreateDirectory(strP4Root);
            Directory.CreateDirectory(strOut);
            File.WriteAllText(Path.Combine(strOut, "Player.anim"), "earlier\n");
            File.WriteAllText(Path.Combine(strOut, "Stale.anim"), "stale\n");
            // Player.anim is a live depot file, so it is opened for edit. Sports_Car.anim's head
            // action is delete, so it counts as new and is added. Stale.anim is in the depot but
            // not produced, so it is deleted.
            File.WriteAllText(Path.Combine(strP4Root, "depot.txt"),
                "edit " + strOut + "/Player.anim\ndelete " + strOut + "/Sports_Car.anim\nedit " + strOut + "/Stale.anim\n");
            Environment.SetEnvironmentVariable("P4ROOT", strP4Root);

            Assert.Equal(0, Main(List("introA.cutpart", "introB.cutpart"), "-perforce"));

            string[] opened = File.ReadAllLines(Path.Combine(strP4Root, "opened.txt"));
            // Files are opened in run order, which the test does not pin down, so the lines are
            // sorted ordinally before comparing.
            Array.Sort(opened, StringComparer.Ordinal);
            // The expected lines show anims and clips added as binary+m, cut files as text, and no
            // file type recorded for edits and deletes.
            Assert.Equal(new string[] {
                "add binary+m " + strOut + "/Player.clip",
                "add binary+m " + strOut + "/Sports_Car.anim",
                "add binary+m " + strOut + "/Sports_Car.clip",
                "add binary+m " + strOut + "/faces/Player_face.anim",
                "add binary+m " + strOut + "/faces/Player_face.clip",
                "add text " + strOut + "/data.cutxml",
                "add text " + strOut + "/data_stream.cutxml",
                "delete - " + strOut + "/Stale.anim",
                "edit - " + strOut + "/Player.anim" }, opened);
            Assert.Equal("introA Player anim\nintroB Player anim\n", Output("Player.anim"));
            Assert.False(File.Exists(Path.Combine(strOut, "Stale.anim")));
            Assert.True(File.Exists(Path.Combine(strOut, "data.cutxml")));
            Assert.True(File.Exists(Path.Combine(strOut, "data_stream.cutxml")));
        }
    }
}
