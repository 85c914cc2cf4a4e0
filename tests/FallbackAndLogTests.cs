/*
 * Tests two parts of the locator that need no config file: stepping the resolve type along the
 * fallback order, and the static light log's file writing. One locator goes through several
 * Fallback cases, each setting the type (and once the order) just before the call. The log test
 * swaps the shared static log file name and restores it in finally, so later logging elsewhere in
 * the run goes to the usual file.
 */
using System;
using System.IO;
using Xunit;

namespace Keysight.BenchVue.Common.Locator.Tests
{
    public class FallbackAndLogTests
    {
        [Fact]
        public void Fallback_MovesToTheNextTypeInTheOrder()
        {
            // Directory follows Auto in the default order, so one step lands there and the type
            // still counts as valid.
            var locator = new TestLocator { AssemblyResolveType = AssemblyResolveType.Auto };
            locator.Fallback();
            Assert.Equal(AssemblyResolveType.Directory, locator.AssemblyResolveType);
            Assert.True(locator.ResolveTypeValid);

            // The last type, and a type missing from the order, stay. The search loop must then
            // end, or it tries the same failing type forever.
            locator.AssemblyResolveType = AssemblyResolveType.UserPrompt;
            locator.Fallback();
            Assert.Equal(AssemblyResolveType.UserPrompt, locator.AssemblyResolveType);
            // ResolveTypeValid turning false is how a caller learns there is nothing left to try.
            Assert.False(locator.ResolveTypeValid);
            locator.AssemblyResolveFallbackOrder = new[] { AssemblyResolveType.Auto, AssemblyResolveType.Directory };
            locator.AssemblyResolveType = AssemblyResolveType.EnvironmentVariable;
            // EnvironmentVariable is not in this two-entry order, so it has no successor to move
            // to.
            locator.Fallback();
            Assert.Equal(AssemblyResolveType.EnvironmentVariable, locator.AssemblyResolveType);

            // With fallback disabled, even a type that has a successor stays where it is.
            locator.AllowFallbackResolveType = false;
            locator.AssemblyResolveType = AssemblyResolveType.Auto;
            locator.Fallback();
            Assert.Equal(AssemblyResolveType.Auto, locator.AssemblyResolveType);
        }

        [Fact]
        public void LightLog_CreatesFolderAppendsLinesAndNeverThrows()
        {
            string folder = TestLocator.NewTempFolder();
            string before = LightLog.Filename;
            try
            {
                // Neither nested folder exists yet, so the log must create both before writing.
                LightLog.Filename = Path.Combine(folder, "Logs", "Sub", "Locator.log");
                LightLog.Log("first");
                LightLog.Log("second");
                // Each call appends exactly one line, in call order.
                Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(LightLog.Filename));

                // A file stands where the folder should be, so nothing can be written.
                string blocker = Path.Combine(folder, "Blocker");
                File.WriteAllText(blocker, "");
                LightLog.Filename = Path.Combine(blocker, "Locator.log");
                // The test passes only if this call returns without throwing.
                LightLog.Log("lost");
            }
            finally
            {
                LightLog.Filename = before;
                Directory.Delete(folder, true);
            }
        }
    }
}
