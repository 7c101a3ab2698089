namespace TalraDex.Tests
{
    using System.IO;
    using Xunit;

    public class RuleTests
    {
        [Fact]
        public void RplsRefusesInputItCannotFit()
        {
            // 9: no dimensions; 4: one X variable; 5: a stored dimension past NPLS; 6: a constant without Beta; 7: neither 1 nor N leave lines
            Assert.Equal(new[] { "9", ":  Ifail" }, JobTests.Run("Rpls", "6", "2", "0", "1"));
            Assert.Equal(new[] { "4", ":  Ifail" }, JobTests.Run("Rpls", "6", "1", "1", "1"));
            Assert.Equal(new[] { "5", ":  Ifail" }, JobTests.Run("Rpls", "6", "2", "2", "1", "3"));
            Assert.Equal(new[] { "6", ":  Ifail" }, JobTests.Rpls("0", "0", "0", "0", "1"));
            Assert.Equal(new[] { "7", ":  Ifail" }, JobTests.Rpls("0", "0", "0", "0", "0", "2"));
        }

        [Fact]
        public void RselectTakesACpPenaltyOfZeroAsTwo()
        {
            // the Cp column with a penalty of 0; {x3}: 0.84 / 1 + 2 * 2 - 20
            string[] result = JobTests.Rselect("0");
            // Both sides are rounded to 9 decimal places, so the worked value 0.84 + 4 - 20 =
            // -15.16 must come out exactly.
            Assert.Equal(-15.16, System.Convert.ToDouble(result[9]), 9);
            Assert.Equal(-13.4, System.Convert.ToDouble(result[10]), 9);
            Assert.Equal(-11.56, System.Convert.ToDouble(result[11]), 9);
        }

        [Fact]
        public void PermuteFaultsOnAZeroCount()
        {
            // A zero count leaves a single line holding only -1.
            Assert.Equal(new[] { "-1" }, JobTests.Run("Permute", "2", "2", "0", "1", "1"));
        }

        [Fact]
        public void QfilenameReportsAMissingFolder()
        {
            // Joining a name onto a freshly made folder gives a path that cannot exist yet.
            string missing = Path.Combine(JobTests.NewFolder(), "missing");
            string[] result = JobTests.Run("Qfilename",
                "'Pick a file'", "'" + missing + "'", "'" + Path.GetTempPath() + "'", "NO", "NO", "gen", "1", "'Gen files|*.gen'");
            // Only the code is written, with nothing after the colon.
            Assert.Equal(new[] { "-1 :" }, result);
            // a missing starting folder is another error
            result = JobTests.Run("Qfilename",
                "'Pick a file'", "''", "'" + missing + "'", "NO", "NO", "gen", "1", "'Gen files|*.gen'");
            Assert.Equal(new[] { "-2 :" }, result);
        }

        [Fact]
        public void QdirectoryReportsAMissingRootOrInitialFolder()
        {
            string folder = JobTests.NewFolder();
            string missing = Path.Combine(folder, "missing");
            // A missing path in the third argument gives -1, and in the fourth -2; the other
            // argument is left blank.
            Assert.Equal(new[] { "-1 :" }, JobTests.Run("Qdirectory", "' Pick'", "'" + folder + "'", "' " + missing + "'", "' '", "NO"));
            Assert.Equal(new[] { "-2 :" }, JobTests.Run("Qdirectory", "' Pick'", "'" + folder + "'", "' '", "' " + missing + "'", "NO"));
        }
    }
}
