namespace Keysight.BenchVue.Common.Locator
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Microsoft.Win32;

    /// <summary>
    /// Provides information for the locating of BenchVue software
    /// </summary>
    internal class BenchVueLocatorHelper
    {
        /// <summary>
        /// The top level path note for the registry keys
        /// </summary>
        public const string KeysightSoftwareRegistryPath = @"SOFTWARE\Keysight";

        /// <summary>
        /// The BenchView registry key
        /// </summary>
        public const string BenchViewRegistryNode = "BenchVue";

        /// <summary>
        /// The application plugins registry node.
        /// </summary>
        public const string BenchApplicationPluginsRegistryNode = "ApplicationPlugins";

        /// <summary>
        /// The bench connectivity service registry node.
        /// </summary>
        public const string BenchConnectivityServiceRegistryNode = "ConnectivityService";

        /// <summary>
        /// The install location registry value.
        /// </summary>
        public const string InstallLocationRegistryValue = "InstallLocation";

        /// <summary>
        /// The current version registry value.
        /// </summary>
        public const string CurrentVersionRegistryValue = "CurrentVersion";

        /// <summary>
        /// The assembly name
        /// </summary>
        public const string  AssemblyNameRegistryValue = "AssemblyName";


        /// <summary>
        /// The BenchVue laucher shell executable name.
        /// </summary>
        public const string BenchVueLauncherExecutableName = "Keysight BenchVue Launcher.exe";

        /// <summary>
        /// The BenchVue Shell exe name.
        /// </summary>
        public const string BenchVueShellExeName = "Keysight BenchVue.exe";

        /// <summary>
        /// The BenchVue SHell relative path from root.
        /// </summary>
        public const string BenchVueShellRelativePathFromRoot = "Platform\\BenchVue\\Keysight BenchVue.exe";

        /// <summary>
        /// The BenchVue Service exe name.
        /// </summary>
        public const string BenchVueServiceExeName = "Keysight BenchVue Service.exe";

        /// <summary>
        /// Gets the bench registry key.
        /// </summary>
        private static RegistryKey GetBenchRegistryKey
        {
            get
            {
                RegistryKey benchViewKey = null;
                try
                {
                    // Registry.LocalMachine follows the bitness of the process, so a 32-bit
                    // process reads the redirected 32-bit view of this key.
                    RegistryKey keysightKey = Registry.LocalMachine.OpenSubKey(BenchVueLocatorHelper.KeysightSoftwareRegistryPath, false);
                    if (keysightKey != null)
                    {
                        benchViewKey = keysightKey.OpenSubKey(BenchVueLocatorHelper.BenchViewRegistryNode, false);
                        keysightKey.Close();
                    }
                }
                catch
                {
                    // Do not make the Read Only properties throw exceptions; too nasty to catch
                }

                // This is null when either key is missing or the registry cannot be read. Callers
                // must treat null as "not installed".
                return benchViewKey;
            }
        }

        /// <summary>
        /// Determines whether or not BenchVue is installed by the registry value
        /// </summary>
        public static bool IsBenchVueInstalled
        {
            get
            {
                // Assume either it is not installed or we cannot find it
                bool isInstalled = false;
                try
                {
                    RegistryKey benchViewKey = GetBenchRegistryKey;
                    if (benchViewKey == null)
                    {
                        // Missing BenchView root key, not installed
                        return isInstalled;
                    }

                    // The install, running and path properties all require this
                    // ConnectivityService subkey; ApplicationPlugins and CurrentVersion are not
                    // read by them.
                    RegistryKey benchCSKey = benchViewKey.OpenSubKey(BenchVueLocatorHelper.BenchConnectivityServiceRegistryNode);
                    if (benchCSKey == null)
                    {
                        // Missing BenchConnectivityService node key, not installed
                        return isInstalled;
                    }

                    // Get the install location
                    string installLocation = benchCSKey.GetValue(BenchVueLocatorHelper.InstallLocationRegistryValue, string.Empty).ToString();
                    if (String.IsNullOrEmpty(installLocation))
                    {
                        // Missing some data, assume the worse
                        return isInstalled;
                    }

                    // Check to see if the path to the exe exists
                    if (!File.Exists(installLocation))
                    {
                        // Missing the main exe, not installed
                        return isInstalled;
                    }

                    // We have everything we need to believe that BenchVue is installed.
                    // THis doesn't mean that services/UI are loaded, but they are installed
                    isInstalled = true;
                }
                catch
                {
                    // Do not make the Read Only properties throw exceptions; too nasty to catch
                }

                return isInstalled;
            }
        }

        /// <summary>
        /// Determines whether a process that seems to be the previously launched connectivity service is running
        /// </summary>
        public static bool IsBenchVueServiceRunningFromRegistry
        {
            get
            {
                bool isServiceRunning = false;
                try
                {
                    // Get the current process name from the registry
                    RegistryKey benchViewKey = GetBenchRegistryKey;
                    if (benchViewKey == null)
                    {
                        // Missing BenchView root key, not installed
                        return isServiceRunning;
                    }

                    RegistryKey benchCSKey = benchViewKey.OpenSubKey(BenchVueLocatorHelper.BenchConnectivityServiceRegistryNode);
                    if (benchCSKey == null)
                    {
                        // Missing BenchConnectivityService node key, not installed
                        return isServiceRunning;
                    }

                    // Get the assembly name
                    string assemblyName = benchCSKey.GetValue(BenchVueLocatorHelper.AssemblyNameRegistryValue, string.Empty).ToString();
                    if (String.IsNullOrEmpty(assemblyName))
                    {
                        // Missing some data, assume the worse
                        return isServiceRunning;
                    }

                    // Get all the processes and look for a match
                    Process[] processes = Process.GetProcesses();
                    // Every process on the machine is scanned. The loop stops at the first name
                    // match and does not check the path or owner of that process.
                    foreach (Process process in processes)
                    {
                        string processName = process.ProcessName;
                        // Removing ".vshost" lets a process hosted by the debugger count as the
                        // real service.
                        if (processName.Contains(".vshost"))
                        {
                            // This is another debug only process (According to Process class)
                            processName = processName.Replace(".vshost", "");
                        }

                        // The check looks for "Console" but only " Console", with a leading space,
                        // is removed. A name holding "Console" without that space is left
                        // unchanged and will not match.
                        if (processName.Contains("Console"))
                        {
                            // This is another debug only process (Renamed to see connectivity service logs inside VS)
                            processName = processName.Replace(" Console", "");
                        }

                        // Only names without ".exe" get the suffix, so a name that already
                        // contains it is compared as it stands.
                        if (!processName.Contains(".exe"))
                        {
                            // Add the exe in order to perform a comparison below
                            processName += ".exe";
                        }

                        // Process names never carry an extension, so the registry AssemblyName
                        // must include ".exe" to match. The comparison ignores case.
                        if (String.Compare(processName, assemblyName, true) == 0)
                        {
                            // We have a match, assume it is running, don't kill it
                            isServiceRunning = true;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors such as being denied access to a process are only traced, and the
                    // property then reports false.
                    Trace.WriteLine(ex.Message);
                    // Do not make the Read Only properties throw exceptions; too nasty to catch
                }

                return isServiceRunning;
            }
        }

        /// <summary>
        /// Launches the BenchVue process.
        /// </summary>
        /// <returns></returns>
        public static bool LaunchBenchVue()
        {
            bool isRunning = false;
            try
            {
                string benchVueExePath = BenchVueLocatorHelper.GetBenchVueExecutablePath;
                if (string.IsNullOrEmpty(benchVueExePath))
                {
                    return isRunning;
                }

                // Any failure to start, such as a missing file at the combined path, is swallowed
                // by the catch below and reported as false.
                Process.Start(benchVueExePath)?.Dispose();
                // This wait blocks the calling thread for a fixed 20 seconds, so the result only
                // says whether the service process had appeared by then. A slower start reports
                // false even though it may come up later.
                Thread.Sleep(20000); // 20 seconds
                // The check goes by the service name stored in the registry, not by the shell that
                // was started, so it confirms the background service rather than the window.
                isRunning = BenchVueLocatorHelper.IsBenchVueServiceRunningFromRegistry;
            }
            catch
            {
            }

            return isRunning;
        }

        /// <summary>
        /// Gets the bench vue service directory path.
        /// </summary>
        public static string GetBenchVueServiceDirectoryPath
        {
            get
            {
                // An empty string, never null, means "not found", and every derived path property
                // tests for it.
                string benchViewServiceDirectory = "";

                try
                {
                    // Get the current process name from the registry
                    RegistryKey benchViewKey = GetBenchRegistryKey;
                    if (benchViewKey == null)
                    {
                        // Missing BenchView root key, not installed
                        return benchViewServiceDirectory;
                    }

                    RegistryKey benchCSKey = benchViewKey.OpenSubKey(BenchVueLocatorHelper.BenchConnectivityServiceRegistryNode); // BenchConnectivityService
                    if (benchCSKey == null)
                    {
                        // Missing BenchConnectivityService node key, not installed
                        return benchViewServiceDirectory;
                    }

                    // Get the install location
                    string installLocation = benchCSKey.GetValue(BenchVueLocatorHelper.InstallLocationRegistryValue, string.Empty).ToString();
                    if (String.IsNullOrEmpty(installLocation))
                    {
                        // Missing some data, assume the worse
                        return benchViewServiceDirectory;
                    }

                    // Check to see if the path to the exe exists
                    if (!File.Exists(installLocation))
                    {
                        // Missing the main exe, not installed
                        return benchViewServiceDirectory;
                    }

                    // The service folder is the parent of the executable named by InstallLocation.
                    // Every other folder path is derived from this one.
                    DirectoryInfo info = Directory.GetParent(installLocation);
                    if (info != null)
                    {
                        // This stays empty when the executable has no parent, as for a root path,
                        // so callers see the same result as "not installed".
                        benchViewServiceDirectory = info.FullName;
                    }
                }
                catch
                {
                    // Do not make the Read Only properties throw exceptions; too nasty to catch
                }

                return benchViewServiceDirectory;
            }
        }

        /// <summary>
        /// Gets the executable path.
        /// </summary>
        public static string GetBenchVueExecutablePath
        {
            get
            {
                string benchViewExePath = "";

                try
                {
                    // Without a service folder the path stays empty and is not combined, so
                    // LaunchBenchVue gives up before starting anything.
                    benchViewExePath = BenchVueLocatorHelper.GetBenchVueServiceDirectoryPath;
                    if (!String.IsNullOrEmpty(benchViewExePath))
                    {
                        // Go up one, then down to the shell executable
                        benchViewExePath = Path.Combine(benchViewExePath, "..\\" + BenchVueLocatorHelper.BenchVueShellRelativePathFromRoot);
                    }
                }
                catch
                {

                }

                return benchViewExePath;
            }
        }

        /// <summary>
        /// Gets the path to the tools directory which contains the location of all independent widgets available within BenchVue
        /// </summary>
        public static string GetBenchVueToolDirectoryPath
        {
            get
            {
                string benchViewToolDirectory = "";

                try
                {
                    benchViewToolDirectory = BenchVueLocatorHelper.GetBenchVueServiceDirectoryPath;
                    if (!String.IsNullOrEmpty(benchViewToolDirectory))
                    {
                        // Go up one, then down one to the tools directory
                        benchViewToolDirectory = Path.Combine(benchViewToolDirectory, "..\\Tools");
                    }
                }
                catch
                {

                }

                return benchViewToolDirectory;
            }
        }

        /// <summary>
        /// Gets the path to the application directory.
        /// </summary>
        public static string GetBenchVueApplicationDirectoryPath
        {
            get
            {
                string benchViewAppDirectory = "";

                try
                {
                    benchViewAppDirectory = BenchVueLocatorHelper.GetBenchVueServiceDirectoryPath;
                    if (!String.IsNullOrEmpty(benchViewAppDirectory))
                    {
                        // Go up one, then down one to the applications directory
                        benchViewAppDirectory = Path.Combine(benchViewAppDirectory, "..\\Applications");
                    }
                }
                catch
                {

                }

                return benchViewAppDirectory;
            }
        }

        /// <summary>
        /// Gets the path to the common directory.
        /// </summary>
        public static string GetBenchVueCommonDirectoryPath
        {
            get
            {
                string benchViewCommonDirectory = "";

                try
                {
                    benchViewCommonDirectory = BenchVueLocatorHelper.GetBenchVueServiceDirectoryPath;
                    if (!String.IsNullOrEmpty(benchViewCommonDirectory))
                    {
                        // Go up one, then down one to the common directory
                        benchViewCommonDirectory = Path.Combine(benchViewCommonDirectory, "..\\Common");
                    }
                }
                catch
                {

                }

                return benchViewCommonDirectory;
            }
        }
        /// <summary>
        /// Gets the path to the root directory of BenchVue
        /// </summary>
        public static string GetBenchVueDirectoryPath
        {
            get
            {
                string benchViewDirectory = "";

                try
                {
                    benchViewDirectory = BenchVueLocatorHelper.GetBenchVueServiceDirectoryPath;
                    if (!String.IsNullOrEmpty(benchViewDirectory))
                    {
                        // Go up one to the root
                        benchViewDirectory = Path.Combine(benchViewDirectory, "..\\");
                    }
                }
                catch
                {

                }

                return benchViewDirectory;
            }
        }

        /// <summary>
        /// Determines whether a process matching the shell executable is running.
        /// </summary>
        public static bool IsBenchVueShellProcessRunning()
        {
            bool isShellRunning = false;
            try
            {
                // Get all the processes and look for a match
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    string processName = process.ProcessName;
                    // The name is normalised the same way as in the registry-based check, but "
                    // Console" is not removed here.
                    if (processName.Contains(".vshost"))
                    {
                        // This is another debug only process (According to Process class)
                        processName = processName.Replace(".vshost", "");
                    }

                    if (!processName.Contains(".exe"))
                    {
                        // Add the exe in order to perform a comparison below
                        processName += ".exe";
                    }

                    // This compares against the shell executable, not the launcher, so a running
                    // launcher alone returns false.
                    if (String.Compare(processName, BenchVueLocatorHelper.BenchVueShellExeName, true) == 0)
                    {
                        // We have a match, assume it is running, don't kill it
                        isShellRunning = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are traced and leave the result false, so a failed scan looks the same as
                // "not running".
                Trace.WriteLine(ex.Message);
            }

            return isShellRunning;
        }

        /// <summary>
        /// Determines whether a process matching the service executable is running.
        /// </summary>
        public static bool IsBenchVueServiceProcessRunning()
        {
            bool isServiceRunning = false;
            try
            {
                // Get all the processes and look for a match
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    string processName = process.ProcessName;
                    if (processName.Contains(".vshost"))
                    {
                        // This is another debug only process (According to Process class)
                        processName = processName.Replace(".vshost", "");
                    }

                    if (!processName.Contains(".exe"))
                    {
                        // Add the exe in order to perform a comparison below
                        processName += ".exe";
                    }

                    // This matches the fixed service executable name rather than the registry
                    // AssemblyName, so the two service checks can disagree if the stored name
                    // differs.
                    if (String.Compare(processName, BenchVueLocatorHelper.BenchVueServiceExeName, true) == 0)
                    {
                        // We have a match, assume it is running, don't kill it
                        isServiceRunning = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }

            return isServiceRunning;
        }
    }
}
