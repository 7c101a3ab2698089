namespace TalraDex.Tests
{
    using System.IO;
    using TorbeRel;
    using Xunit;

    public class RuleTests
    {
        private static readonly string[] Data = { "3", "4", "8", "9", "14", "17", "1", "2", "3", "4", "5", "6", "2", "1", "4", "3", "6", "8" };

        private static string[] Rpls(params string[][] parts)
        {
            return JobTests.Run(file => new Rpls(file), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(parts, part => part)));
        }

        [Fact]
        public void RplsRefusesInputItCannotFit()
        {
            // 9: no dimensions; 4: one X variable; 5: a stored dimension past NPLS; 6: a constant without Beta; 7: neither 1 nor N leave lines
            Assert.Equal(new[] { "9", ":  Ifail" }, Rpls(new[] { "6", "2", "0", "1" }));
            Assert.Equal(new[] { "4", ":  Ifail" }, Rpls(new[] { "6", "1", "1", "1" }));
            Assert.Equal(new[] { "5", ":  Ifail" }, Rpls(new[] { "6", "2", "2", "1", "3" }));
            Assert.Equal(new[] { "6", ":  Ifail" }, Rpls(new[] { "6", "2", "2", "1", "2" }, Data, new[] { "0", "0", "0", "0", "1" }));
            Assert.Equal(new[] { "7", ":  Ifail" }, Rpls(new[] { "6", "2", "2", "1", "2" }, Data, new[] { "0", "0", "0", "0", "0", "2" }));
        }

        [Fact]
        public void PermuteFaultsOnAZeroCount()
        {
            Assert.Equal(new[] { "-1" }, JobTests.Run(file => new Permute(file), "2", "2", "0", "1", "1"));
        }

        [Fact]
        public void QfilenameReportsAMissingFolder()
        {
            string missing = Path.Combine(JobTests.NewFolder(), "missing");
            string[] result = JobTests.Run(file => new Qfilename(file),
                "'Pick a file'", "'" + missing + "'", "'" + Path.GetTempPath() + "'", "NO", "NO", "gen", "1", "'Gen files|*.gen'");
            Assert.Equal(new[] { "-1 :" }, result);
        }

        [Fact]
        public void QdirectoryReportsAMissingRootOrInitialFolder()
        {
            string folder = JobTests.NewFolder();
            string missing = Path.Combine(folder, "missing");
            Assert.Equal(new[] { "-1 :" }, JobTests.Run(file => new Qdirectory(file), "' Pick'", "'" + folder + "'", "' " + missing + "'", "' '", "NO"));
            Assert.Equal(new[] { "-2 :" }, JobTests.Run(file => new Qdirectory(file), "' Pick'", "'" + folder + "'", "' '", "' " + missing + "'", "NO"));
        }
    }
}
