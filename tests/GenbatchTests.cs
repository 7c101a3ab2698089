namespace TalraDex.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;
    using Xunit;

    public class GenbatchTests
    {
        /// <summary>
        /// Writes the job file: 'BR' places the window, collect is one line, and the jobs follow
        /// their count; a job whose last field is 0 is listed with code 0.
        /// </summary>
        private static string Write(string folder, string exe, string collect, params string[] jobs)
        {
            string file = Path.Combine(folder, "job.txt");
            List<string> lines = new List<string> { "0", "0", "'Simulation.gen'", "'Simulation.bst'", "'Simulation.lis'", "'Genbatch'", "' '",
                "'" + folder + "'", "'.'", "'" + exe + "'", "1", "2", "YES", "INPUTOUTPUTBACKINGSTORE", "bst", "lis", "86", "0|255|0", "'BR'",
                "Simulation-Batch.gen", collect, jobs.Length.ToString() };
            lines.AddRange(jobs);
            File.WriteAllLines(file, lines);
            return file;
        }

        internal static string[] Run(string folder, string exe, string collect, params string[] jobs)
        {
            JobTests.Main("Genbatch", Write(folder, exe, collect, jobs));
            return Listing(folder);
        }

        private static string[] Listing(string folder)
        {
            string listing = Path.Combine(folder, "Simulation.lis");
            return File.Exists(listing) ? File.ReadAllLines(listing) : null;
        }

        // A batch program that logs its arguments and exits with the first of them.
        private static string FakeGenBatch(string folder)
        {
            string exe = Path.Combine(folder, "fake-genbatch.exe");
            // Appends to calls.log in the working folder, which is the job folder, and exits with
            // its first argument, so each job's arguments choose its code; needs /bin/sh.
            File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" >> calls.log\nexit $1\n");
            Process.Start("chmod", "+x " + exe).WaitForExit();
            return exe;
        }

        [Fact]
        public void ExitCodesAreMappedAndCounted()
        {
            string folder = JobTests.NewFolder();
            Genbatch form = new Genbatch(Write(folder, FakeGenBatch(folder), "'0'", "a|0|0|1", "b|1|0|1", "c|1|0|1", "d|2|0|1", "e|3|0|1", "f|7|0|1"));
            // 'BR': the bottom of its monitor's working area, which on the test display starts at 10,10
            Assert.Equal(Screen.FromControl(form).WorkingArea.Bottom, form.Bottom + SystemInformation.Border3DSize.Height);
            Control warnings = form.Controls["labelWarning"];
            Control faults = form.Controls["labelFault"];
            Application.Run(form);
            Application.DoEvents(); // the count of a last job that ended as the window closed
            string[] listing = Listing(folder);
            string[] exits = new string[6];
            for (int i = 0; i < 6; i++)
            {
                exits[i] = listing[listing.Length - 6 + i].Substring(0, 4);
            }
            // Exit codes 0, 1, 2, 3 and 7 are listed as 1, 2, -2, -3 and -4; the two 1s count as
            // warnings, 2, 3 and 7 as faults.
            Assert.Equal(new[] { "   1", "   2", "   2", "  -2", "  -3", "  -4" }, exits);
            Assert.Equal("2", warnings.Text);
            Assert.Equal("3", faults.Text);
            // another batch program's exit code is kept as it is
            listing = Run(JobTests.NewFolder(), "/bin/sh", "'0'", "f|-c \"exit 5\"|0|1");
            Assert.StartsWith("   5   f", listing[listing.Length - 1]);
        }

        [Fact]
        public void ClosingStartsNoWaitingJob()
        {
            string folder = JobTests.NewFolder();
            string calls = Path.Combine(folder, "calls.log");
            string job = "j|-c \"echo j >> calls.log; sleep 2\"|0|1";
            Genbatch form = new Genbatch(Write(folder, "/bin/sh", "'0'", job, job, job, job));
            int started = 0;
            // Counts the started jobs at closing; 3 s later, past the 2 s of a running job, the
            // log must not have grown.
            form.FormClosing += delegate { started = File.ReadAllLines(calls).Length; };
            JobTests.Answer(delegate(Form running) { System.Threading.Thread.Sleep(1000); running.Close(); });
            Application.Run(form);
            System.Threading.Thread.Sleep(3000);
            Assert.Equal(started, File.ReadAllLines(calls).Length);
        }

        [Fact]
        public void TimesAreShownInWholeSecondsThatCarry()
        {
            // Skips the constructor, which would read a job file; SuppressFinalize keeps the
            // finalizer off the half-built form. 59.6 s rounds up to a whole minute.
            Genbatch form = (Genbatch)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Genbatch));
            GC.SuppressFinalize(form);
            object shown = typeof(Genbatch).GetMethod("showTimeSpan", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(form, new object[] { TimeSpan.FromSeconds(59.6) });
            Assert.Equal("00:01:00", shown);
        }

        [Fact]
        public void NoJobToRunStillWritesTheListing()
        {
            // Closes the window after 3 s should it stay open, so Application.Run returns.
            Timer stop = new Timer();
            stop.Interval = 3000;
            stop.Tick += delegate { Application.OpenForms[0].Close(); };
            stop.Start();
            string[] listing = Run(JobTests.NewFolder(), "/bin/sh", "'0'", "a|-c \"exit 0\"|0|0");
            stop.Stop();
            Assert.StartsWith("   0   a", listing[listing.Length - 1]);
        }

        [Fact]
        public void CollectStepWritesCoutputAndRunsTheProgram()
        {
            string folder = JobTests.NewFolder();
            File.WriteAllText(Path.Combine(folder, "collect.gen"), "");
            string[] listing = Run(folder, FakeGenBatch(folder), "'collect.gen'|'collect.lis'|'collect.bst'", "a.gen|1 BS6=\"a.bst\"|0|1");
            // With a collect step no Simulation.lis is written.
            Assert.Null(listing);
            // Entry 14 holds the job count, entry 16 each job's name, 2 and its bst file, and ':'
            // ends the list.
            string[] coutput = File.ReadAllLines(Path.Combine(folder, "Coutput.dat"));
            Assert.Equal("'collect.gen' :", coutput[6]);
            Assert.Equal("1 :", coutput[14]);
            Assert.StartsWith("'a.gen' 2 '", coutput[16]);
            Assert.EndsWith(" 'a.bst'", coutput[16]);
            Assert.Equal(":", coutput[17]);
            string[] calls = File.ReadAllLines(Path.Combine(folder, "calls.log"));
            // calls[0] is the job, calls[1] the collect run reading Coutput.dat.
            Assert.StartsWith("IN=collect.gen/200, OUT=collect.lis/86, IN4=Coutput.dat/200, BS6=", calls[1]);
            // the collect call fails (its first argument is no exit code): its files are kept
            Assert.True(File.Exists(Path.Combine(folder, "collect.gen")));
        }
    }
}
