/*
 * Tests assembly resolution over a folder tree built from copies of the library's own file, so
 * every copy carries a real assembly name. Walk copies the files under a fresh root, builds a
 * locator that searches only that root, and walks it once. Later Resolve calls answer from that
 * single walk, and version settings changed afterwards still change the answer.
 */
using System;
using System.IO;
using Xunit;

namespace Keysight.BenchVue.Common.Locator.Tests
{
    /// <summary>
    /// The folder walk and ResolveAssembly, as the locator joins them, over copies of the
    /// library's own file. Its name is "Keysight.BenchVue.Common.Locator", culture neutral.
    /// </summary>
    public class ResolveTests : IDisposable
    {
        /// <summary>
        /// The assembly name inside every copy, used both as the file name and as the name
        /// requested.
        /// </summary>
        private const string Name = "Keysight.BenchVue.Common.Locator";
        private readonly string root = TestLocator.NewTempFolder();

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private TestLocator Walk(params string[] relativePaths)
        {
            // Relative paths may include subfolders, which CopyLibrary creates.
            foreach (string relative in relativePaths)
                TestLocator.CopyLibrary(root, relative);
            var locator = new TestLocator(root);
            locator.Walk();
            return locator;
        }

        [Fact]
        public void BenchVueVersion_PicksTheCopyUnderItsVersionFolder()
        {
            string v34 = Path.Combine("Common", "3.4", "Lib", Name + ".dll");
            string v35 = Path.Combine("Common", "3.5", "Lib", Name + ".dll");
            // Two copies with the same name sit in different version folders under Common.
            var locator = Walk(v34, v35);

            locator.BenchVueVersion = "3.5";
            Assert.Equal(Path.Combine(root, v35), locator.Resolve(Name));
            locator.BenchVueVersion = "3.4";
            Assert.Equal(Path.Combine(root, v34), locator.Resolve(Name));
            locator.BenchVueVersion = "9.9";
            // A version with no folder of its own finds nothing, even though copies exist under
            // Common.
            Assert.Null(locator.Resolve(Name));
        }

        [Fact]
        public void NameAndCulture_Rules()
        {
            string outside = Path.Combine("Lib", Name + ".dll");
            var locator = Walk(outside);
            // 9.9 matches no version folder, so only the rule for files outside those folders can
            // find the copy.
            locator.BenchVueVersion = "9.9";

            // Outside any Common or Internal folder, any BenchVueVersion is compatible.
            Assert.Equal(Path.Combine(root, outside), locator.Resolve(Name));
            // The upper-case name with neutral culture still matches, so names compare without
            // regard to case. The fr culture does not match the neutral copy.
            Assert.Equal(Path.Combine(root, outside), locator.Resolve(Name.ToUpperInvariant() + ", Culture=neutral"));
            Assert.Null(locator.Resolve(Name + ", Culture=fr"));
            Assert.Null(locator.Resolve("No.Such.Assembly"));
        }

        [Fact]
        public void MatchVersion_RefusesAnotherVersion()
        {
            var locator = Walk(Name + ".dll");
            locator.MatchVersionOn = true;
            // The version is read at run time, so the test holds whatever version the library is
            // built with.
            string version = typeof(BenchVueLocator).Assembly.GetName().Version.ToString();

            // With MatchVersion on, only the exact version resolves, and any other version returns
            // null.
            Assert.Equal(Path.Combine(root, Name + ".dll"), locator.Resolve(Name + ", Version=" + version));
            Assert.Null(locator.Resolve(Name + ", Version=9.9.9.9"));
        }

        [Fact]
        public void Walk_SkipsIgnoredFoldersAndCachesOnlyDllAndExe()
        {
            // The ignored folder is given in upper case below, so the ignore list also compares
            // without regard to case.
            string ignored = Path.Combine("Platform", "Service");
            string exe = Path.Combine("Platform", "Keep", "B.exe");
            TestLocator.CopyLibrary(root, Path.Combine(ignored, "A.dll"));
            // Subfolders of an ignored folder are skipped as well.
            TestLocator.CopyLibrary(root, Path.Combine(ignored, "Sub", "A.dll"));
            // This file holds a valid assembly but is not kept, because only .dll and .exe files
            // are cached.
            TestLocator.CopyLibrary(root, Path.Combine("Platform", "Keep", "C.txt"));
            TestLocator.CopyLibrary(root, exe);
            var locator = new TestLocator(root) { Ignored = new[] { ignored.ToUpperInvariant() } };
            locator.Walk();

            Assert.Null(locator.Resolve("A"));
            // The .exe copy resolves by its simple name, without the extension.
            Assert.Equal(Path.Combine(root, exe), locator.Resolve("B"));
            Assert.Null(locator.Resolve("C"));
        }
    }
}
