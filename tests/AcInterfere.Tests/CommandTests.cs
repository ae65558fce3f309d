/*
 * Drives the interference commands end to end: each test loads a small text drawing, makes it the
 * active document, feeds typed answers through the console and checks the printed prompts, counts
 * and screen lines together with the drawing listed afterwards. One test starts the separate host
 * process instead, so the plug-in's loading and unloading are covered as well. Run swaps the
 * process-wide console streams and the static active document, so this attribute keeps the tests
 * from running in parallel.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Autodesk.AutoCAD.Interfere.Tests
{
    using AcadHost;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Xunit;

    public class CommandTests
    {
        // handles 6 to A: boxes A and C each overlap B but not each other, a line, a box that only touches the others
        // blocks 6 CUBE (box 7), 8 PAIR (CUBE 9 and box A), B LINES (line C); D inserts PAIR, E inserts LINES, box F overlaps both boxes of D
        private const string Blocks = "block CUBE\nbox 0 0 0 2 2 2\nend\nblock PAIR\ninsert CUBE 0 0 0\nbox 3 0 0 4 1 1\nend\nblock LINES\nline 0 0 0 1 1 1\nend\n" +
            "insert PAIR 20 0 0\ninsert LINES 0 0 0\nbox 21 0 0 24 1 1\n";

        /// <summary>
        /// Handles 6, 7 and 8 are boxes, 9 is the line and A is the last box. Box 6 (x 0..2)
        /// overlaps box 8 (x 1..5, y 1..3, z 0..1) in x 1..2, y 1..2, z 0..1, and box 7 (x 4..6)
        /// overlaps 8 in x 4..5. The overlaps are therefore boxes 1 1 0 2 2 1 and 4 1 0 5 2 1, and
        /// they take the next handles, B and C. Boxes 6 and 7 are apart, and A only touches them.
        /// </summary>
        internal const string Drawing = "box 0 0 0 2 2 2\nbox 4 0 0 6 2 2\nbox 1 1 0 5 3 1\nline 0 0 0 6 6 6\nbox 2 0 0 4 1 1\n";

        /// <summary>
        /// Runs a command on the drawing with the typed input; returns what it printed and the drawing after it
        /// </summary>
        internal static string Run(Action command, string drawing, string input, Action<Database> change = null)
        {
            // The drawing is read before the change hook runs, so a test can alter objects the
            // text created, and before the document is made active, so the command sees the
            // changed database.
            Database db = Program.ReadDrawing(new StringReader(drawing));
            if (change != null)
            {
                change(db);
            }
            Application.DocumentManager.MdiActiveDocument = new Document(db);
            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            command();
            // The listing is taken from the same database after the command returns, so the
            // objects the command kept or erased show up after the printed text.
            return output + "\n" + Program.ListDrawing(db);
        }

        [Fact]
        public void HostLoadsThePlugInAndRunsATypedCommand()
        {
            // The host takes a drawing path, so the text goes to a temporary file; the host runs
            // from the test's output folder, where it loads AcInterfere.dll.
            string drawing = Path.GetTempFileName();
            File.WriteAllText(drawing, Drawing);
            ProcessStartInfo start = new ProcessStartInfo("mono", "AcadHost.exe \"" + drawing + "\"");
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process host = Process.Start(start))
            {
                // Answers in order: the command name, the first set 6 and 7, an empty line to end
                // it, the second set 8, another empty line, then Yes to keep the two overlap
                // boxes.
                host.StandardInput.Write("-interfere\n6 7\n\n8\n\nYes\n");
                // Closing input gives the host end of input after the last answer, so it can
                // finish and ReadToEnd can return.
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();

                Assert.Contains("Loaded AcInterfere.dll: INTERFERE, -INTERFERE", output);
                Assert.Contains("Interfering pairs: 2", output);
                // After unloading, the listing holds the five objects plus the kept overlaps: B
                // from 7 and 8, and C from 6 and 8.
                Assert.EndsWith("Terminated AcInterfere.dll\nDrawing:\n[6] box 0 0 0 2 2 2\n[7] box 4 0 0 6 2 2\n[8] box 1 1 0 5 3 1\n[9] line 0 0 0 6 6 6\n[A] box 2 0 0 4 1 1\n[B] box 4 1 0 5 2 1\n[C] box 1 1 0 2 2 1\n", output);
            }
        }

        [Fact]
        public void TwoSetsReportThenKeepOrEraseTheOverlaps()
        {
            // Yes after the second set keeps the overlap boxes in the drawing; in the second run,
            // No leaves none, so handle B never appears.
            string kept = Run(Commands.DashDoIt, Drawing, "6 7\n\n8\n\nYes\n");
            Assert.Contains("Objects compared: 2 in the first set with 1 in the second set\nInterfering objects in the first set: 2\nInterfering objects in the second set: 1\nInterfering pairs: 2", kept);
            Assert.Contains("[B] box 4 1 0 5 2 1\n[C] box 1 1 0 2 2 1", kept);

            string erased = Run(Commands.DashDoIt, Drawing, "6 7\n\n8\n\nNo\n");
            Assert.Contains("Interfering pairs: 2", erased);
            Assert.DoesNotContain("[B]", erased);
        }

        [Fact]
        public void SecondSetDropsNonSolidsAndFirstSetObjects()
        {
            string output = Run(Commands.DashDoIt, Drawing, "6 7\n\n9 6 8\n\n");
            Assert.Contains("3 found, 2 removed, 1 total", output);
            Assert.Contains("Objects compared: 2 in the first set with 1 in the second set\nInterfering objects in the first set: 2\nInterfering objects in the second set: 1\nInterfering pairs: 2", output);
        }

        [Fact]
        public void CheckKeywordComparesEveryPairInTheFirstSet()
        {
            // Typing k at the second-set prompt compares the first set with itself. Among 6, 7 and
            // 8, only 6-8 and 7-8 overlap, so all three objects interfere in two pairs, and the
            // new boxes come in the opposite order from the two-set run.
            string output = Run(Commands.DashDoIt, Drawing, "6 7 8\n\nk\nYes\n");
            Assert.Contains("Objects compared: 3 in the first set with each other\nInterfering objects in the first set: 3\nInterfering objects in the second set: 0\nInterfering pairs: 2", output);
            Assert.Contains("[B] box 1 1 0 2 2 1\n[C] box 4 1 0 5 2 1", output);
        }

        [Fact]
        public void OneObjectAloneAndNoOverlapAreReported()
        {
            // One object with an empty second set stops before any comparison. Boxes 6 and 7 only
            // touch box A, which counts as no interference and skips the keep prompt.
            string alone = Run(Commands.DashDoIt, Drawing, "6\n\n\n");
            Assert.Contains("Only one object in the first set and no second set: nothing to compare.", alone);
            Assert.DoesNotContain("Objects compared", alone);

            string apart = Run(Commands.DashDoIt, Drawing, "6 7\n\nA\n\n");
            Assert.Contains("Objects do not interfere.", apart);
            Assert.DoesNotContain("Create interference objects?", apart);
        }

        [Fact]
        public void ReviewLoopHighlightsEachPairInTurn()
        {
            // The answers are No to keeping, Yes to zooming, then Next twice and x. Each pair
            // shown is highlighted and framed alone; exiting clears the highlight and frames both
            // pairs.
            string zoomed = Run(Commands.DashDoIt, Drawing, "6 7\n\n8\n\nNo\nYes\nN\nN\nx\n");
            Assert.Contains("Zoom to pairs of interfering objects? [Yes/No] <No>: Yes\n[screen] highlighted: 7 8; view frames: 7 8\n" +
                "Enter an option [Next pair/eXit] <Next>: N\n[screen] highlighted: 6 8; view frames: 6 8\n" +
                "Enter an option [Next pair/eXit] <Next>: N\nEnter an option [Next pair/eXit] <Next>: x\n[screen] highlighted: ; view frames: 7 8 6 8\n", zoomed);

            // Without zoom, the frames stay on both pairs. Empty answers take the default Next,
            // wrapping from pair 6-8 back to 7-8, and once the input runs out the highlight is
            // cleared.
            string wrapped = Run(Commands.DashDoIt, Drawing, "6 7\n\n8\n\nNo\nNo\n\n\n");
            Assert.Contains("[screen] highlighted: 7 8; view frames: 7 8 6 8\nEnter an option [Next pair/eXit] <Next>: \n[screen] highlighted: 6 8; view frames: 7 8 6 8\n" +
                "Enter an option [Next pair/eXit] <Next>: \n[screen] highlighted: 7 8; view frames: 7 8 6 8\nEnter an option [Next pair/eXit] <Next>: \n[screen] highlighted: ; ", wrapped);
        }

        [Fact]
        public void BlockReferencesSelectedWholeHaveTheirSolidsChecked()
        {
            // D is the PAIR reference at x 20 and E is the LINES reference. E holds no solid and
            // is removed, while D's cube (x 20..22) and box (x 23..24) are both compared with F (x
            // 21..24). This gives overlaps at 21..22 and 23..24, listed after F as 13 and 12.
            string output = Run(Commands.DashDoIt, Blocks, "D E\n\nF\n\nYes\n");
            Assert.Contains("2 found, 1 removed, 1 total", output);
            Assert.Contains("Objects compared: 2 in the first set with 1 in the second set\nInterfering objects in the first set: 2\nInterfering objects in the second set: 1\nInterfering pairs: 2", output);
            Assert.Contains("[F] box 21 0 0 24 1 1\n[12] box 23 0 0 24 1 1\n[13] box 21 0 0 22 1 1\nblock", output);
        }

        [Fact]
        public void NestedPickClonesTheSolidWhereTheBlockReferencePutsIt()
        {
            // n starts nested picking. The path D/9/7 runs from reference D through the CUBE
            // reference 9 to box 7, and picking it again adds nothing. The clone sits at x 20..22,
            // where D places the cube, so F overlaps it in x 21..22; the clone itself is absent
            // from the listing afterwards.
            string output = Run(Commands.DashDoIt, Blocks, "n\nD/9/7\nD/9/7\n\n\nF\n\nYes\n");
            Assert.Contains("Select nested objects or [eXit] <eXit>: D/9/7 1 found\nSelect nested objects or [eXit] <eXit>: D/9/7\nSelect nested objects or [eXit] <eXit>: \n1 found, 0 removed, 1 total", output);
            Assert.Contains("Interfering pairs: 1", output);
            Assert.Contains("[F] box 21 0 0 24 1 1\n[11] box 21 0 0 22 1 1\nblock", output);
        }

        [Fact]
        public void HiddenLayersAndNonSolidPicksAreLeftOut()
        {
            string output = Run(Commands.DashDoIt, Blocks, "D\n\nF\n\nYes\n", db =>
            {
                ObjectId frozen = db.AddDBObject(new LayerTableRecord { IsFrozen = true });
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    // The first entity of the current space is the PAIR reference D, and the first
                    // entity of its block is the CUBE reference 9, which is moved to the frozen
                    // layer.
                    BlockReference pair = (BlockReference)trans.GetObject(((BlockTableRecord)trans.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).First(), OpenMode.ForRead);
                    ((Entity)trans.GetObject(((BlockTableRecord)trans.GetObject(pair.BlockTableRecord, OpenMode.ForRead)).First(), OpenMode.ForWrite)).LayerId = frozen;
                    trans.Commit();
                }
            });
            // With the cube hidden, only D's box at x 23..24 is compared, so only the 23..24
            // overlap is created.
            Assert.Contains("Objects compared: 1 in the first set with 1 in the second set", output);
            Assert.Contains("[F] box 21 0 0 24 1 1\n[12] box 23 0 0 24 1 1\nblock", output);

            // A nested pick of the line C inside E is filtered out as not a solid, and x exits
            // with nothing selected.
            string picked = Run(Commands.DashDoIt, Blocks, "n\nE/C\nx\n");
            Assert.Contains("E/C\n1 was filtered out (not a solid), 0 total", picked);
        }
    }
}
