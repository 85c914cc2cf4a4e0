/*
 * Test subclass that reaches the locator's protected members through public wrappers and supplies
 * the file helpers the tests share. Every test builds its locator here, passing search folders or
 * none, then calls Walk, Resolve or Fallback to run those protected steps directly.
 */
using System;
using System.IO;
using Keysight.BenchVue.Common.Locator;

namespace Keysight.BenchVue.Common.Locator.Tests
{
    /// <summary>
    /// Reaches the locator's protected members; the constructor is protected.
    /// </summary>
    public class TestLocator : BenchVueLocator
    {
        public TestLocator(params string[] searchPaths)
        {
            // Passing no folders leaves the search paths null rather than set to an empty array.
            AssemblySearchPaths = searchPaths.Length == 0 ? null : searchPaths;
        }

        public static string LibraryFile
        {
            // This is the loaded library's path: config files are written beside it, and copies
            // are made from it.
            get { return typeof(BenchVueLocator).Assembly.Location; }
        }

        /// <summary>
        /// These setters are write-only because the tests only ever set these values.
        /// </summary>
        public string[] Ignored { set { IgnoredFolders = value; } }

        public bool MatchVersionOn { set { MatchVersion = value; } }

        public bool ResolveTypeValid { get { return IsResolveTypeValid; } }

        public void Walk()
        {
            WalkAssemblyFolders();
        }

        public string Resolve(string assemblyFullName)
        {
            return ResolveAssembly(assemblyFullName);
        }

        public void Fallback()
        {
            FallbackOnAssemblyResolve();
        }

        /// <summary>
        /// Copies the library's own file to root/relative and returns the full path.
        /// </summary>
        public static string CopyLibrary(string root, string relative)
        {
            // File.Copy without overwrite throws if the target already exists, so each relative
            // path can be used only once per root.
            string target = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(LibraryFile, target);
            return target;
        }

        public static string NewTempFolder()
        {
            // The GUID in "N" format gives every call its own folder, so tests that do run in
            // parallel never share one.
            string folder = Path.Combine(Path.GetTempPath(), "locator-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
