/*
 * Reads a concat list path and an optional "-perforce" flag from the command line, passes both to
 * an AnimConcat instance, and returns the result of its PreProcess call as the exit code.
 */
using System;

using RSG.SourceControl.Perforce;

namespace AnimConcatDriver
{
    class Program
    {
        static void PrintHelp()
        {
            System.Console.WriteLine("Usage:");
            System.Console.WriteLine("note: x amount of input folders can be provided, comma delimited.");
            System.Console.WriteLine("\t 2) animconcatdriver.exe concatList");
            System.Console.WriteLine("\t 2) animconcatdriver.exe concatList -perforce");
        }

        [STAThread]
        static int Main(string[] args)
        {
            // get the arguments
            string concatList = "";
            bool P4Integration = false;
            if (args.Length >= 1)
            {
                concatList = args[0];
                if (args.Length > 1)
                {
                    // Only an exact, case-sensitive "-perforce" as the second argument turns
                    // integration on; any later arguments are ignored.
                    P4Integration = (args[1] == "-perforce");
                }
            }
            else
            {
                // no arguments were passed in so print help
                PrintHelp();
                // With no arguments, -1 is the exit code.
                return -1;
            }

            AnimConcat animConcat = new AnimConcat();
            animConcat.m_P4Integration = P4Integration;

            // Concat the clips
            int result = animConcat.PreProcess(concatList);

            return result;
        }
    }
}
