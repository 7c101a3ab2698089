// The jobs change the current folder, and the dialogs share one display: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TalraDex.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using TorbeRel;
    using Xunit;

    public class JobTests
    {
        // Runs a job the way DaldeVo starts it: TalraDex.exe NAME FILE.
        internal static void Main(string job, string file)
        {
            // Calls the real entry point with the job name and the file, as on the command line.
            typeof(Genbatch).Assembly.EntryPoint.Invoke(null, new object[] { new[] { job, file } });
        }

        internal static string[] Run(string job, params string[] lines)
        {
            // Each job overwrites its input file with its answer, so the same file is read back.
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            Main(job, file);
            return File.ReadAllLines(file);
        }

        // N 6, M 2, NPLS 2, NSTOR 1, stored dimension 2; y = 3 4 8 9 14 17; x1 = 1..6; x2 = 2 1 4 3 6 8
        internal static string[] Rpls(params string[] options)
        {
            string[] data = { "6", "2", "2", "1", "2", "3", "4", "8", "9", "14", "17", "1", "2", "3", "4", "5", "6", "2", "1", "4", "3", "6", "8" };
            return Run("Rpls", data.Concat(options).ToArray());
        }

        // NP 4, 20 observations, criterion 1, one best subset per size, the given Cp penalty; correlations as RselectFindsTheBestSubsetOfEachSize says
        internal static string[] Rselect(string penalty)
        {
            return Run("Rselect",
                "4", "0", "20", "1", penalty, "1", "0", "0", "1", "3", "1", "1", "0", "0", "", "", "", "", "", "",
                "1", "0.8", "0", "0.2", "0.8", "1", "0", "-0.2", "0", "0", "1", "0.4", "0.2", "-0.2", "0.4", "1",
                "0", "0", "0", "0");
        }

        /// <summary>
        /// A fresh folder per test, since jobs change the current folder and write fixed file
        /// names.
        /// </summary>
        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Answers the first dialog that opens, from a timer on the test's own thread.
        internal static void Answer(Action<Form> answer)
        {
            // A Forms timer ticks only while a message loop runs, that is inside the job's dialog
            // or window; it stops before answering, so only the first dialog is answered.
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                if (Application.OpenForms.Count > 0)
                {
                    timer.Stop();
                    answer(Application.OpenForms[0]);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Presses the dialog's accept button; a dialog with none throws.
        /// </summary>
        internal static void Confirm(Form dialog)
        {
            ((Button)dialog.AcceptButton).PerformClick();
        }

        [Fact]
        public void RselectFindsTheBestSubsetOfEachSize()
        {
            // Correlations: x1,x2 0.8 with each other, x3 with neither; y: 0.2, -0.2, 0.4.
            // By hand: {x3} 16 %, {x1,x2} (0.04 + 0.04 + 2 * 0.04 * 0.8) / 0.36 = 40 %, all three 40 + 16 = 56 %.
            string[] result = Rselect("2");
            Assert.Equal("0", result[0]);
            Assert.Equal(16.0, Convert.ToDouble(result[3]), 9);
            Assert.Equal(40.0, Convert.ToDouble(result[4]), 9);
            Assert.Equal(56.0, Convert.ToDouble(result[5]), 9);
            Assert.Equal(new[] { "1", "2", "3" }, new[] { result[12], result[13], result[14] });
            // t-values by variable and subset, NaN where the variable is left out
            Assert.Equal(new[] { "NaN", "NaN", "NaN" }, new[] { result[21], result[24], result[28] });
            Assert.Equal(1.8516401995451, Convert.ToDouble(result[27]), 9); // 0.4 * sqrt(18) / sqrt(0.84)
        }

        [Fact]
        public void RplsWithAllDimensionsIsTheLeastSquaresFit()
        {
            // least squares (numpy): y = -0.585585586 + 1.792792793 x1 + 0.869369369 x2
            string[] result = Rpls("0", "0", "1", "0", "1", "1", "0", "0", "0");
            Assert.Equal("0", result[0]);
            Assert.Equal(0.0518018018, Convert.ToDouble(result[2]), 9); // residual sum of squares / 6
            Assert.Equal(1.792792793, Convert.ToDouble(result[4]), 8);
            Assert.Equal(0.869369369, Convert.ToDouble(result[5]), 8);
            Assert.Equal(-0.585585586, Convert.ToDouble(result[7]), 8);
            Assert.Equal(":  Constant", result[8]);
        }

        [Fact]
        public void RplsPressIsTheLeaveOneOutPredictionError()
        {
            // mean of (e / (1 - h))^2 over the six observations, from the hat matrix (numpy)
            string[] result = Rpls("0", "0", "0", "0", "0", "1", "1", "0", "0");
            Assert.Equal(new[] { "0", ":  Ifail" }, new[] { result[0], result[1] });
            Assert.Equal(0.153697336, Convert.ToDouble(result[2]), 8);
            Assert.Equal(":  Press", result[3]);
        }

        [Fact]
        public void PermuteWritesTheChosenPermutations()
        {
            string[] result = Run("Permute", "2", "2", "1", "3", "1", "2", "3");
            // Counts 2 and 1, permutations 1, 2 and 3: 0, then 1 1 2, 1 2 1, 2 1 1.
            Assert.Equal(new[] { "0", "1", "1", "2", "1", "2", "1", "2", "1", "1" }, result);
            Assert.Equal(new[] { "0" }, Run("Permute", "2", "2", "1", "0")); // none chosen
        }

        [Fact]
        public void RgbconvertWritesTheContrastColours()
        {
            // hue turned by 180 degrees: red to cyan; 0.2 0.4 0.6 (210 degrees) to 30 degrees
            string[] result = Run("Rgbconvert", "1 0 0", "0.2  0.4 0.6");
            Assert.Equal(new[] { "0 1 1", "0.6 0.4 0.2", ":" }, result);
        }

        [Fact]
        public void QtimedelayPausesForTheTimeAsked()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Run("Qtimedelay", "0.3");
            // Sleep waits at least the time asked, so only a lower bound is checked.
            Assert.True(watch.ElapsedMilliseconds >= 300);
            // past 32767 milliseconds
            watch.Restart();
            // 33 s makes 33000 ms, above the Int16 limit; this test takes over half a minute.
            Run("Qtimedelay", "33");
            Assert.True(watch.ElapsedMilliseconds >= 33000);
        }

        [Fact]
        public void FortranIntTruncatesTowardZero()
        {
            Assert.Equal(-2, new Functions().FortranInt(-2.7));
            // 40000 is above Int16's 32767, so the result must be wider.
            Assert.Equal(40000, new Functions().FortranInt(40000.7));
        }

        [Fact]
        public void QyesnoWritesTheAnswer()
        {
            string title = null;
            Answer(dialog => { title = dialog.Text; Confirm(dialog); });
            // The number before the quoted lines matches how many follow: two here, one in the
            // second run. Accepting either dialog writes '1 :'.
            string[] result = Run("Qyesno", "'Question'", "2", "'Go on?'", "'@hrtReally'", "YesNo", "Question");
            Assert.Equal("Question", title);
            Assert.Equal(new[] { "1 :" }, result);
            Answer(Confirm);
            Assert.Equal(new[] { "1 :" }, Run("Qyesno", "'Question'", "1", "'Try again?'", "RetryCancel", "Question"));
        }

        [Fact]
        public void QdirectoryWritesTheChosenFolder()
        {
            string folder = NewFolder();
            string title = null;
            // Controls[4] depends on the dialog's control order; the title's leading space is
            // dropped.
            Answer(dialog => { title = dialog.Controls[4].Text; Confirm(dialog); });
            string[] result = Run("Qdirectory", "' Pick a folder'", "'" + folder + "'", "' '", "' " + folder + "'", "NO");
            Assert.Equal("Pick a folder", title);
            Assert.Equal(new[] { "1 :", "'" + folder + "' :" }, result);
        }

        [Fact]
        public void QfilenameWritesTheChosenFile()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "run1.gen"), "");
            // Controls[7] is taken as the file name box; the target folder holding run1.gen
            // differs from the start folder.
            Answer(dialog => { dialog.Controls[7].Text = "run1.gen"; Confirm(dialog); });
            string[] result = Run("Qfilename",
                "'Pick a file'", "'" + folder + "'", "'" + Path.GetTempPath() + "'", "NO", "NO", "gen", "1", "'Gen files|*.gen'");
            string name = Path.Combine(folder, "run1.gen");
            // The extension is written without its dot.
            Assert.Equal(new[] { "1 :", "'" + folder + "' :", "'" + name + "'", "'run1'", "'gen'", ":" }, result);
        }

        [Fact]
        public void GenbatchRunsTheJobLinesAndWritesTheListing()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "run1.gen"), "first job");
            // GenBatch.exe beside the test binaries copies IN to OUT and exits 0, or 3 without an
            // IN file.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GenBatch.exe");
            string[] listing = GenbatchTests.Run(folder, exe, "'0'",
                "run1.gen|IN=\"run1.gen\"/200, OUT=\"run1.lis\"/86, BS6=\"run1.bst\"|0|1",
                "run2.gen|IN=\"run2.gen\"/200, OUT=\"run2.lis\"/86, BS6=\"run2.bst\"|0|1",
                "run3.gen|IN=\"run3.gen\"/200, OUT=\"run3.lis\"/86, BS6=\"run3.bst\"|0|0");
            // Exit 0 is listed as 1 and exit 3 as -3; run3's last field 0 lists it as 0 though
            // run3.gen does not exist.
            Assert.StartsWith("   1   run1.gen", listing[listing.Length - 3]);
            Assert.StartsWith("  -3   run2.gen", listing[listing.Length - 2]);
            Assert.StartsWith("   0   run3.gen", listing[listing.Length - 1]);
            Assert.Equal("first job", File.ReadAllText(Path.Combine(folder, "run1.lis")).Trim());
        }
    }
}
