/*
 * Tests that a locator reads its JSON config from a file written beside the library under test,
 * and that startup then walks the search paths. Each test writes its config through Start, which
 * takes the file name from the locator, runs the unit-test startup and then detaches the assembly
 * resolver again. The constructor derives both config paths from a default locator, and Dispose
 * deletes them along with the temp folder, so every test begins with neither config file present.
 */
using System;
using System.IO;
using Keysight.BenchVue.Common.Locator;
using Xunit;

namespace Keysight.BenchVue.Common.Locator.Tests
{
    /// <summary>
    /// Every test here writes the config files beside the library, one pair for the whole run, so
    /// they all stay in this class and never run in parallel.
    /// </summary>
    public class ConfigFileTests : IDisposable
    {
        /// <summary>
        /// The locator looks for its config files in this folder, so the tests write them only
        /// here.
        /// </summary>
        private static readonly string LibraryFolder = Path.GetDirectoryName(TestLocator.LibraryFile);
        private readonly string configFile;
        private readonly string devConfigFile;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty temp folder.
        /// </summary>
        private readonly string tempFolder = TestLocator.NewTempFolder();

        public ConfigFileTests()
        {
            // This locator only supplies the two file names and is never started.
            var defaults = new TestLocator();
            configFile = Path.Combine(LibraryFolder, defaults.ConfigFilename);
            devConfigFile = Path.Combine(LibraryFolder, defaults.DevelopmentConfigFilename);
        }

        public void Dispose()
        {
            // File.Delete does nothing when the file is absent, so tests that never write the
            // development file still clean up without error.
            File.Delete(configFile);
            File.Delete(devConfigFile);
            // The recursive delete also removes library copies placed in subfolders.
            Directory.Delete(tempFolder, true);
        }

        private static TestLocator Start(string json, TestLocator locator = null)
        {
            // Passing a locator lets a test preset properties, such as verbose logging or
            // development mode, before the config is read.
            locator = locator ?? new TestLocator();
            File.WriteAllText(Path.Combine(LibraryFolder, locator.ConfigFilename), json);
            locator.StartupForUnitTest();
            locator.DettachAssemblyResolver();
            return locator;
        }

        [Fact]
        public void StartupForUnitTest_ReadsConfigAndWalksSearchPaths()
        {
            // The locator searches only the temp folder, so the copy under its new name can be
            // found only through the walk.
            string copy = TestLocator.CopyLibrary(tempFolder, "LocatorCopy.dll");
            var locator = Start("{ \"BenchVueVersion\": \"4.2\" }", new TestLocator(tempFolder));

            Assert.Equal("4.2", locator.BenchVueVersion);
            Assert.True(locator.IsInitialized);
            // Resolving the simple name of the copy proves that startup also walked the search
            // paths.
            Assert.Equal(copy, locator.Resolve("LocatorCopy"));
        }

        [Fact]
        public void Header_OtherTypeIgnoresFile_MissingOrMatchingTypeIsRead()
        {
            // A header naming another config type makes the whole file ignored, so the version
            // keeps its default of 3.5. With no header, or with the library's own type written in
            // upper case, the value 9 is read, so the type comparison ignores case.
            Assert.Equal("3.5", Start("{ \"Header\": { \"Type\": \"Other.config\" }, \"BenchVueVersion\": \"9\" }").BenchVueVersion);
            Assert.Equal("9", Start("{ \"BenchVueVersion\": \"9\" }").BenchVueVersion);
            Assert.Equal("9", Start("{ \"Header\": { \"Type\": \"KEYSIGHT.BENCHVUE.COMMON.LOCATOR.CONFIG\", \"Version\": \"1.0\" }, \"BenchVueVersion\": \"9\" }").BenchVueVersion);
        }

        [Fact]
        public void Booleans_AreReadFromStrings()
        {
            // Verbose logging starts as true, so reading "yes" visibly turns it false.
            var locator = new TestLocator { IsLogVerbose = true };
            Start("{ \"IncludeInternal\": \"T\", \"IncludePlatform\": \"1\", \"IncludeCommon\": \"False\", " +
                "\"AllowFallbackResolveType\": \"f\", \"IsLogVerbose\": \"yes\" }", locator);

            // The expected results are that "T" and "1" read as true, while "False", "f" and "yes"
            // read as false.
            Assert.True(locator.IncludeInternal);
            Assert.True(locator.IncludePlatform);
            Assert.False(locator.IncludeCommon);
            Assert.False(locator.AllowFallbackResolveType);
            Assert.False(locator.IsLogVerbose);
        }

        [Fact]
        public void BadValue_StopsReadingInTheCodesOrder()
        {
            // IncludeInternal stands first in the file, but the reader takes BenchVueVersion first.
            var locator = Start("{ \"IncludeInternal\": \"true\", \"BenchVueVersion\": 4 }");
            // A number where a string is expected stops the read, so the version keeps 3.5, and
            // IncludeInternal, which is read later, stays false.
            Assert.Equal("3.5", locator.BenchVueVersion);
            Assert.False(locator.IncludeInternal);

            // The enum's error text quotes the name, braces and all; logging it must not throw.
            locator = Start("{ \"AssemblyResolveFallbackOrder\": [\"Directory\"], \"AssemblyResolveType\": \"{Nope}\", \"BenchVueDirectoryEnvVar\": \"OtherVar\" }");
            // The environment variable name is still applied, but the bad type and the fallback
            // order keep their defaults: Auto, and four entries instead of the file's one.
            Assert.Equal("OtherVar", locator.BenchVueDirectoryEnvVar);
            Assert.Equal(AssemblyResolveType.Auto, locator.AssemblyResolveType);
            Assert.Equal(4, locator.AssemblyResolveFallbackOrder.Length);
        }

        [Fact]
        public void LocalAssemblyDirectories_ReplaceTheDefault()
        {
            var locator = Start("{ \"LocalAssemblyDirectories\": [\"Lib\", \"Plugins\"] }");
            // The file's list replaces the default list outright rather than adding to it.
            Assert.Equal(new[] { "Lib", "Plugins" }, locator.LocalAssemblyDirectories);
        }

        [Fact]
        public void DevelopmentMode_PrefersTheDevFile()
        {
            // Development mode is set before Start runs, because startup is where the dev file is
            // chosen over the normal one.
            var locator = new TestLocator { BenchVueDevelopmentEnabled = true };
            File.WriteAllText(devConfigFile, "{ \"BenchVueVersion\": \"dev\" }");
            Assert.Equal("dev", Start("{ \"BenchVueVersion\": \"normal\" }", locator).BenchVueVersion);

            // With the dev file gone, a development-mode locator reads the normal file instead.
            File.Delete(devConfigFile);
            Assert.Equal("normal", Start("{ \"BenchVueVersion\": \"normal\" }", locator).BenchVueVersion);
        }
    }
}
