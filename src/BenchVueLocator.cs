/*
 * Locates an installed application directory at startup and resolves assemblies from it for the
 * running process. A single shared instance takes its defaults from the constructor and optional
 * settings from a JSON config file. OnStartup then picks an install root by trying resolve types
 * in a fallback order: the running service process, a configured directory, a machine environment
 * variable, and a folder prompt. It may also start the shell process, scan chosen folders into a
 * list of candidate .exe and .dll files, and hook AppDomain.AssemblyResolve. When the runtime
 * cannot find an assembly, the handler matches the request against the cached candidates by name,
 * folder-derived version, culture, public key and processor architecture, while LightLog appends
 * messages to a file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using Keysight.BenchVue.Common.Locator.Resources.Strings;

namespace Keysight.BenchVue.Common.Locator
{
    /// <summary>
    /// Only Instance creates it, because the constructor is protected; subclasses can still call
    /// it. Callers set properties, then call OnStartup or StartupForUnitTest once, before any
    /// assembly needs resolving.
    /// </summary>
    public class BenchVueLocator
    {
        /// <summary>
        /// volatile, so a thread reading it outside the lock in Instance sees a fully built object
        /// once it is non-null.
        /// </summary>
        private static volatile BenchVueLocator instance;
        /// <summary>
        /// Lock object guarding the second null check in Instance.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Candidate files found by WalkAssemblyFolders, in walk order; ResolveAssembly returns the
        /// first match, so earlier search paths win.
        /// </summary>
        protected List<AssemblyInfo> AssemblyInfos;
        /// <summary>
        /// Root folders walked recursively. InitializeAssemblyResolver rebuilds it with the local
        /// folders first, then Common, Internal and Platform under the install root.
        /// </summary>
        protected string[] AssemblySearchPaths;
        /// <summary>
        /// Path endings whose whole subtree is skipped by the walk; set only when IncludePlatform
        /// is on, otherwise null.
        /// </summary>
        protected string[] IgnoredFolders;

        public static BenchVueLocator Instance
        {
            get
            {
                // Double-checked locking: the outer test avoids the lock after creation, and the
                // inner one stops two threads that both saw null from each building an instance.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new BenchVueLocator();
                    }
                }

                return instance;                
            }
        }

        /// <summary>
        /// Looked up in the folder of the assembly containing this class, not the entry exe's
        /// folder.
        /// </summary>
        public string ConfigFilename { get; set; }
        /// <summary>
        /// Compared with the version folder found by GetBenchVueVersion; candidates under a
        /// different version folder are rejected.
        /// </summary>
        public string BenchVueVersion { get; set; }
        /// <summary>
        /// When true, OnStartup makes sure the shell process is running; StartupForUnitTest forces
        /// it to false.
        /// </summary>
        public bool RequiresBenchVueRunning { get; set; }
        /// <summary>
        /// Used by the Directory resolve type; a relative value is combined with the entry exe's
        /// folder, so the default ..\..\ points two levels above it.
        /// </summary>
        public string BenchVueDirectory { get; set; }
        public AssemblyResolveType AssemblyResolveType { get; set; }
        /// <summary>
        /// Order that FallbackOnAssemblyResolve walks: a failed type moves on to the entry after it
        /// in this array.
        /// </summary>
        public AssemblyResolveType[] AssemblyResolveFallbackOrder { get; set; }
        /// <summary>
        /// Folder names relative to the entry exe's folder, searched before the install folders;
        /// names that don't exist are dropped at initialization.
        /// </summary>
        public List<string> LocalAssemblyDirectories { get; set; }
        public bool IncludeCommon { get; set; }
        public bool IncludeInternal { get; set; }
        /// <summary>
        /// Turning this on also fills IgnoredFolders with three Platform subfolders.
        /// </summary>
        public bool IncludePlatform { get; set; }
        /// <summary>
        /// False while InitializeAssemblyResolver runs; the resolve handler does nothing until it
        /// is true.
        /// </summary>
        public bool IsInitialized { get; private set; }
        public bool AllowFallbackResolveType { get; set; }
        public bool IsLogEnabled { get; set; }
        public bool IsLogVerbose { get; set; }
        public string LogFilename { get; set; }
        /// <summary>
        /// Name of a machine-level environment variable holding the install root for the
        /// EnvironmentVariable resolve type.
        /// </summary>
        public string BenchVueDirectoryEnvVar { get; set; }
        public bool BenchVueDevelopmentEnabled { get; set; }
        public string DevelopmentConfigFilename { get; set; }


        /// <summary>
        /// Install root chosen by DetermineBenchVueInstallDir; Common, Internal and Platform are
        /// looked for under it. Stays null if no resolve type succeeds.
        /// </summary>
        protected string BenchVueDirectoryFullPath { get; set; }
        /// <summary>
        /// Cleared when the fallback order runs out or the folder prompt throws. This ends the loop
        /// in DetermineBenchVueInstallDir and makes the resolve handler return null for every
        /// request.
        /// </summary>
        protected bool IsResolveTypeValid = true;
        public bool UnitTest = false;

        protected BenchVueLocator()
        {
            // Sets the match flags first: version matching off; culture, public key and
            // folder-version matching on.
            ConstructAssemblyResolverManager();

            RequiresBenchVueRunning = true;
            IncludeCommon = true;

            ConfigFilename = "Keysight.BenchVue.Common.Locator.config.json";
            DevelopmentConfigFilename = "Keysight.BenchVue.Common.Locator.Dev.config.json";

            LocalAssemblyDirectories = new List<string>();
            // Default local folder; ReadConfigFile replaces the whole list when the config has
            // LocalAssemblyDirectories.
            AddLocalAssemblyDirectory("Dependencies");

            BenchVueDirectoryEnvVar = "BenchVueInstallDir";
            BenchVueVersion = "3.5";
            AssemblyResolveType = AssemblyResolveType.Auto;
            BenchVueDirectory = @"..\..\";

            AllowFallbackResolveType = true;
            AssemblyResolveFallbackOrder = new AssemblyResolveType[]{ 
                AssemblyResolveType.Auto,
                AssemblyResolveType.Directory, 
                AssemblyResolveType.EnvironmentVariable, 
                AssemblyResolveType.UserPrompt
            };

            // GetEntryAssembly can return null, for example when called from unmanaged code;
            // LogFilename then stays null.
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null)
            {
                // Example: an entry exe named Tool.exe logs to Tool.Locator.log in a Logs folder
                // under local application data.
                string logName = Path.GetFileNameWithoutExtension(entryAssembly.Location) + ".Locator.log";
                LogFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Keysight\BenchVue\Logs", logName);                
            }
        }

        /// <summary>
        /// The order matters. The development flag decides which config file is read. The config
        /// sets the resolve type and directories used to find the install root. The scan must
        /// finish before the handler is attached, so that lookups see a filled AssemblyInfos.
        /// </summary>
        public void OnStartup()
        {
            // Inside a designer the process is the design tool, so no resolving or process checks
            // are done.
            if (IsInDesignMode)
                return;

            // Until ReadConfigFile sets IsLogEnabled, Log writes only to debug output, unless a
            // caller turned logging on beforehand.
            LightLog.Filename = LogFilename;
            Log("-------------- OnStartup -----------------");

            CheckDevelopmentEnabledEnvVar();
            ReadConfigFile();
            DetermineBenchVueInstallDir();
            Log("AssemblyResolveType: " + AssemblyResolveType);
            Log("BenchVueDirectory: " + BenchVueDirectory);
            Log("BenchVueDirectoryFullPath: " + BenchVueDirectoryFullPath);
            // Only an empty BenchVueDirectory setting stops startup here; a failed resolve leaves
            // BenchVueDirectoryFullPath null and carries on.
            if (String.IsNullOrEmpty(BenchVueDirectory))
                throw new Exception("[BenchVueLocator] Unable to determine BenchVueDirectory");

            // May start the shell process, or ask the WPF application to shut down when it is not
            // installed.
            if (RequiresBenchVueRunning)
                CheckBenchVueIsInstalledAndRunning();

            InitializeAssemblyResolver();

            Log("Initialized.  Assemblies found and cached info " + AssemblyInfos.Count);
            AttachAssemblyResolver();
            Log("Successfully attached.");
        }

        /// <summary>
        /// Lighter startup with no development flag, no install-root search and no process check.
        /// Search paths are kept if a caller or subclass already set them, and otherwise default to
        /// this assembly's own folder. InitAssemblyResolverManager is skipped, so the entry
        /// assembly's name and PE kind are not captured.
        /// </summary>
        public void StartupForUnitTest()
        {
            UnitTest = true;
            ReadConfigFile();
            // Assigned after ReadConfigFile so a config value cannot turn it back on.
            RequiresBenchVueRunning = false;
            String assemblyExeLocation = Assembly.GetExecutingAssembly().Location;
            String assemblyExePath = Path.GetDirectoryName(assemblyExeLocation);
            if (AssemblySearchPaths == null)
            {
                AssemblySearchPaths = new string[]{ assemblyExePath };
            }
            WalkAssemblyFolders();
            IsInitialized = true;
            AttachAssemblyResolver();
        }

        /// <summary>
        /// Reads the machine scope only. Any value containing "true" in any case, or exactly "1",
        /// turns development mode on. It never turns it off, so a true value set in code is kept.
        /// </summary>
        public void CheckDevelopmentEnabledEnvVar()
        {
            string envVarBenchVueDevEnabled = Environment.GetEnvironmentVariable("BenchVueDevEnabled", EnvironmentVariableTarget.Machine);
            if (!String.IsNullOrEmpty(envVarBenchVueDevEnabled) && (envVarBenchVueDevEnabled.ToLowerInvariant().Contains("true") || envVarBenchVueDevEnabled.Equals("1")))
            {
                // externally enabled BenchVue Development Enabled via environment variable
                this.BenchVueDevelopmentEnabled = true;
                Log("BenchVueDevEnabled system environment variable is set to true.");
            }

            if (this.BenchVueDevelopmentEnabled)
            {
                Log("BenchVueDevelopmentEnabled is true.");
            }
        }

        /// <summary>
        /// Reads settings from a JSON file beside the assembly containing this class, which can
        /// differ from the entry exe's folder. With development mode on, the development file is
        /// preferred when it exists. A missing file leaves every default in place.
        /// </summary>
        protected void ReadConfigFile()
        {
            String assemblyExeLocation = Assembly.GetExecutingAssembly().Location;
            String assemblyExePath = Path.GetDirectoryName(assemblyExeLocation);
            string filename;
            if (BenchVueDevelopmentEnabled)
            {
                filename = Path.Combine(assemblyExePath, DevelopmentConfigFilename);
                if (!File.Exists(filename))
                {
                    filename = Path.Combine(assemblyExePath, ConfigFilename);
                }
            }
            else
            {
                filename = Path.Combine(assemblyExePath, ConfigFilename);
            }
            if (File.Exists(filename))
            {
                Log("Reading config file: " + filename);
                try
                {
                    string fileContents = File.ReadAllText(filename);
                    var serializer = new JavaScriptSerializer();
                    // JavaScriptSerializer gives JSON objects as Dictionary<string, object> and
                    // arrays as object[]; a top level that is not an object fails this cast and
                    // lands in the catch.
                    var configValues = (Dictionary<string, object>)serializer.DeserializeObject(fileContents);
                    // A missing Header, or a Header without Type, counts as valid; only a Type
                    // that differs when compared case-insensitively rejects the whole file.
                    bool hasValidHeader = true;
                    Version configVersion = null;
                    if (configValues.ContainsKey("Header"))
                    {
                        var header = (Dictionary<string, object>)configValues["Header"];
                        if (header.ContainsKey("Type"))
                        {
                            string headerType = (string)header["Type"];
                            hasValidHeader = (headerType.ToLowerInvariant() == "Keysight.BenchVue.Common.Locator.config".ToLowerInvariant());
                        }

                        if (header.ContainsKey("Version"))
                        {
                            string headerVersion = (string)header["Version"];
                            // Version's constructor throws on a malformed string, so a bad header
                            // version ends the read before any setting is applied.
                            configVersion = new Version(headerVersion);
                        }
                    }
                    
                    if (hasValidHeader)
                    {
                        // Settings are applied one at a time, so an exception part way through
                        // keeps those already assigned and skips the rest. Boolean settings must
                        // be JSON strings such as "true" or "1": a JSON true deserializes to bool,
                        // and the string cast throws.
                        if (configValues.ContainsKey("BenchVueVersion"))
                        {
                            BenchVueVersion = (string)configValues["BenchVueVersion"];
                        }
                        if (configValues.ContainsKey("IncludeCommon"))
                        {
                            IncludeCommon = ToBoolean((string)configValues["IncludeCommon"]);
                        }
                        if (configValues.ContainsKey("IncludeInternal"))
                        {
                            IncludeInternal = ToBoolean((string)configValues["IncludeInternal"]);
                        }
                        if (configValues.ContainsKey("IncludePlatform"))
                        {
                            IncludePlatform = ToBoolean((string)configValues["IncludePlatform"]);
                        }
                        if (configValues.ContainsKey("RequiresBenchVueRunning"))
                        {
                            RequiresBenchVueRunning = ToBoolean((string)configValues["RequiresBenchVueRunning"]);
                        }
                        if (configValues.ContainsKey("AllowFallbackResolveType"))
                        {
                            AllowFallbackResolveType = ToBoolean((string)configValues["AllowFallbackResolveType"]);
                        }
                        if (configValues.ContainsKey("BenchVueDirectory"))
                        {
                            BenchVueDirectory = (string)configValues["BenchVueDirectory"];
                        }
                        // Changes only the name used by later reads; the file being read is not
                        // reopened.
                        if (configValues.ContainsKey("ConfigFilename"))
                        {
                            ConfigFilename = (string)configValues["ConfigFilename"];
                        }
                        if (configValues.ContainsKey("IsLogEnabled"))
                        {
                            IsLogEnabled = ToBoolean((string)configValues["IsLogEnabled"]);
                        }
                        if (configValues.ContainsKey("IsLogVerbose"))
                        {
                            IsLogVerbose = ToBoolean((string)configValues["IsLogVerbose"]);
                        }
                        if (configValues.ContainsKey("BenchVueDirectoryEnvVar"))
                        {
                            BenchVueDirectoryEnvVar = (string)configValues["BenchVueDirectoryEnvVar"];
                        }
                        if (configValues.ContainsKey("LocalAssemblyDirectories"))
                        {
                            object[] arr = (object[])configValues["LocalAssemblyDirectories"];
                            List<string> list = new List<string>();
                            foreach (object obj in arr)
                            {    
                                list.Add((string)obj);                                        
                            }
                            LocalAssemblyDirectories = list;
                        }
                        if (configValues.ContainsKey("AssemblyResolveType"))
                        {
                            string assemblyResolveType = (string)configValues["AssemblyResolveType"];
                            // Enum.Parse without ignoreCase is case-sensitive: "Auto" parses,
                            // while "auto" throws and ends the read.
                            AssemblyResolveType = (AssemblyResolveType)Enum.Parse(typeof(AssemblyResolveType), assemblyResolveType);
                        }


                        if (configValues.ContainsKey("AssemblyResolveFallbackOrder"))
                        {
                            object[] arr = (object[])configValues["AssemblyResolveFallbackOrder"];
                            List<AssemblyResolveType> order = new List<AssemblyResolveType>();
                            foreach (object obj in arr)
                            {
                                AssemblyResolveType type = (AssemblyResolveType)Enum.Parse(typeof(AssemblyResolveType), (string)obj);
                                order.Add(type);
                            }
                            this.AssemblyResolveFallbackOrder = order.ToArray();
                        }
                        // Rebuilds the list through Clear and AddLocalAssemblyDirectory, so the
                        // final list holds exactly the config array's entries.
                        if (configValues.ContainsKey("LocalAssemblyDirectories"))
                        {
                            object[] arr = (object[])configValues["LocalAssemblyDirectories"];
                            ClearLocalAssemblyDirectories();
                            foreach (object obj in arr)
                            {
                                string folder = (string)obj;
                                AddLocalAssemblyDirectory(folder);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only the message is logged; startup continues with whatever was assigned
                    // before the failure.
                    Log("Exception reading Locator config file: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Case-insensitive: "true", "t" and "1" give true, and every other string, including an
        /// empty one, gives false. A null value throws, and ReadConfigFile's catch absorbs it.
        /// </summary>
        protected Boolean ToBoolean(string value)
        {
            switch (value.ToLower())
            {
                case "true":
                    return true;
                case "t":
                    return true;
                case "1":
                    return true;
                case "0":
                    return false;
                case "false":
                    return false;
                case "f":
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds AssemblySearchPaths and scans them. Local folders come first, so their copies of
        /// an assembly win over the install's. With IncludeCommon on and BenchVueDirectoryFullPath
        /// null, Path.Combine throws and startup fails here.
        /// </summary>
        protected void InitializeAssemblyResolver()
        {
            IsInitialized = false;
            List<string> localAssemblyDirectories = new List<string>();

            foreach (string localAssemblyDirectory in LocalAssemblyDirectories)
            {
                // Example: entry exe in C:\App and entry "Dependencies" give C:\App\Dependencies,
                // which is kept only if it exists.
                string assemblyDirectory = System.IO.Path.Combine(EntryExeDirectory, localAssemblyDirectory);
                if (System.IO.Directory.Exists(assemblyDirectory))
                {
                    localAssemblyDirectories.Add(assemblyDirectory);
                }
            }

            List<string> assemblyDirectories = new List<string>();
            assemblyDirectories.AddRange(localAssemblyDirectories);

            // Include Common
            if (IncludeCommon)
            {
                 assemblyDirectories.Add(Path.Combine(BenchVueDirectoryFullPath, "Common"));
            }

            // Include Internal
            if (IncludeInternal)
            {
                assemblyDirectories.Add(Path.Combine(BenchVueDirectoryFullPath, "Internal"));
            }

            // Include Platform
            if (IncludePlatform)
            {
                assemblyDirectories.Add(Path.Combine(BenchVueDirectoryFullPath, "Platform"));

                // Ignored Folders                
                IgnoredFolders = new string[]{
                    Path.Combine("Platform", "BenchVue"),
                    Path.Combine("Platform", "Service"),
                    Path.Combine("Platform", "Video") };
            }
            
            AssemblySearchPaths = assemblyDirectories.ToArray();

            // Captures the entry assembly's identity and walks the folders into AssemblyInfos.
            InitAssemblyResolverManager();            

            IsInitialized = true;
        }
        
        /// <summary>
        /// Throws NullReferenceException when the process has no entry assembly.
        /// </summary>
        public string EntryExeDirectory
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            }
        }

        /// <summary>
        /// If the shell process isn't running, starts it from the install root. If its file is
        /// missing, shows a message and asks the WPF application to shut down. After starting it,
        /// polls once a second for about 30 seconds for both the service and shell processes.
        /// </summary>
        protected void CheckBenchVueIsInstalledAndRunning()
        {
            bool isRunning = BenchVueLocatorHelper.IsBenchVueShellProcessRunning();
            if (!isRunning)
            {
                bool toStart = false;
                String filepath = Path.Combine(BenchVueDirectoryFullPath, BenchVueLocatorHelper.BenchVueShellRelativePathFromRoot);
                if (File.Exists(filepath))
                {
                    toStart = true;
                }
                else
                {
                    System.Windows.MessageBox.Show(Strings.NotInstalled);
                    System.Windows.Application.Current.Shutdown();
                }

                // Start Keysight BenchVue if installed but not started
                if (toStart)
                {
                    var psi = new ProcessStartInfo(filepath);
                    psi.WorkingDirectory = Path.GetDirectoryName(filepath);
                    // Only the Process handle is released; the started program keeps running.
                    Process.Start(psi)?.Dispose();

                    // Wait for potential failure.
                    TimeSpan maxWaitTime = TimeSpan.FromSeconds(30);
                    TimeSpan waitInterval = TimeSpan.FromSeconds(1);
                    TimeSpan timeSpentWaitingFor = TimeSpan.Zero;
                    DateTime localTimeTracker = DateTime.Now;
                    bool detectedServiceProcess = false;
                    bool detectedMainProcess = false;
                    bool isFailure = false;
                    // Each pass checks both processes. A process seen on an earlier pass and now
                    // gone counts as failure; both present ends the wait. Example: service seen at
                    // 1 s, shell never appears, service gone at 5 s gives failure. If neither
                    // appears within 30 s, the method returns with no message.
                    do
                    {
                        bool isServiceRunning = BenchVueLocatorHelper.IsBenchVueServiceProcessRunning();
                        if (detectedServiceProcess && !isServiceRunning)
                        {
                            isFailure = true;
                            break;
                        }
                        detectedServiceProcess = isServiceRunning;

                        bool isMainRunning = BenchVueLocatorHelper.IsBenchVueShellProcessRunning();
                        if (detectedMainProcess && !isMainRunning)
                        {
                            isFailure = true;
                            break;
                        }
                        detectedMainProcess = isMainRunning;

                        // if both spawned, fine. proceed.
                        if (detectedServiceProcess && detectedMainProcess)
                            break;

                        // Elapsed time is measured before sleeping, so the last check can run just
                        // after 30 seconds.
                        timeSpentWaitingFor = DateTime.Now - localTimeTracker;
                        Thread.Sleep(waitInterval);
                    } while (timeSpentWaitingFor < maxWaitTime);

                    if (isFailure)
                    {
                        System.Windows.MessageBox.Show(Strings.UnableToStartBenchVue);
                        System.Windows.Application.Current.Shutdown();
                    }
                }  
              
            }
        }
       
        /// <summary>
        /// Sets BenchVueDirectoryFullPath by trying the current AssemblyResolveType and, on
        /// failure, the next type chosen by FallbackOnAssemblyResolve. Within one pass the blocks
        /// run as Auto, EnvironmentVariable, Directory, UserPrompt. With the default order, a
        /// failed Auto switches to Directory and tries it in the same pass. A failed Directory
        /// switches to EnvironmentVariable, which is only tried on the next pass.
        /// </summary>
        protected void DetermineBenchVueInstallDir()
        {
            // The loop ends on a successful break, when fallback is disabled, or when a prompt
            // error or a failed type with no fallback left clears IsResolveTypeValid.
            while (IsResolveTypeValid)
            {

                if (this.AssemblyResolveType == AssemblyResolveType.Auto)
                {
                    try
                    {
                        // Matched by process name; with several matches only the first is used.
                        Process[] processes = Process.GetProcessesByName("Keysight BenchVue Service");
                        if (processes == null || processes.Length == 0)
                        {
                            Log("[BenchVueLocator] Auto: Unable to find running instance of BenchVue.");
                            FallbackOnAssemblyResolve();
                        }
                        else
                        {
                            string processExePath = GetProcessExecutablePath(processes.First());
                            string exeDir = Path.GetDirectoryName(processExePath);

                            // Two levels above the service exe's folder. Example:
                            // X\Platform\Service\svc.exe gives X\Platform\Service\..\..\, which
                            // refers to X; the path is stored without normalizing.
                            string commonDir = Path.Combine(exeDir, @"..\..\");
                            if (Directory.Exists(commonDir))
                            {
                                BenchVueDirectoryFullPath = commonDir;
                                
                                // this should be the only way out of this statement
                                // all other handles should either fallback or exception out.
                                break;
                            }
                            else
                            {
                                Log("[BenchVueLocator] Auto: Unable to find directory. " + commonDir);
                                FallbackOnAssemblyResolve();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log(e.ToString());
                        FallbackOnAssemblyResolve();
                    }

                }

                if (this.AssemblyResolveType == AssemblyResolveType.EnvironmentVariable)
                {
                    try
                    {
                        // Machine scope only; a user-level variable with the same name is not
                        // seen.
                        string directory = System.Environment.GetEnvironmentVariable(BenchVueDirectoryEnvVar, EnvironmentVariableTarget.Machine);
                        if (String.IsNullOrEmpty(directory) || !System.IO.Directory.Exists(directory))
                        {
                            Log("[BenchVueLocator] EnvironmentVariable: Unable to find directory");
                            FallbackOnAssemblyResolve();
                        }
                        else
                        {
                            BenchVueDirectoryFullPath = directory;

                            // this should be the only way out of this statement
                            // all other handles should either fallback or exception out.
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Log(e.ToString());
                        FallbackOnAssemblyResolve();
                    }
                }

                if (this.AssemblyResolveType == AssemblyResolveType.Directory)
                {
                    try
                    {
                        // This throw is caught below and handled like a missing directory: it is
                        // logged, then the next type is tried.
                        if (string.IsNullOrEmpty(BenchVueDirectory))
                        {
                            throw new Exception("[BenchVueLocator] BenchVueDirectory: BenchVueDirectory is not set.");
                        }

                        string directory;
                        if (!System.IO.Path.IsPathRooted(this.BenchVueDirectory))
                        {
                            directory = System.IO.Path.Combine(EntryExeDirectory, BenchVueDirectory);
                        }
                        else
                        {
                            directory = this.BenchVueDirectory;
                        }
                        if (!Directory.Exists(directory))
                        {
                            Log("[BenchVueLocator] Directory: Unable to find common directory. " + directory);
                            FallbackOnAssemblyResolve();
                        }
                        else
                        {
                            BenchVueDirectoryFullPath = directory;

                            // this should be the only way out of this statement
                            // all other handles should either fallback or exception out.
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Log(e.ToString());
                        FallbackOnAssemblyResolve();
                    }
                }

                if (this.AssemblyResolveType == AssemblyResolveType.UserPrompt)
                {
                    try
                    {
                        // OK opens a folder browser. Cancel in either dialog, or a folder that
                        // doesn't exist, leaves the type as UserPrompt, so with fallback allowed
                        // the loop shows the prompt again.
                        MessageBoxResult result = System.Windows.MessageBox.Show(Strings.UnableToFindBenchVueLocatePrompt, Strings.UnableToFindBenchVueLocatePromptCaption, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.OK);

                        if (result == MessageBoxResult.OK)
                        {
                            var dialog = new FolderBrowserDialog();
                           
                            if (dialog.ShowDialog() == DialogResult.OK)
                            {
                                if (!String.IsNullOrEmpty(dialog.SelectedPath))
                                {
                                    if (Directory.Exists(dialog.SelectedPath))
                                    {
                                        BenchVueDirectoryFullPath = dialog.SelectedPath;

                                        // this should be the only way out of this statement
                                        // all other handles should either fallback or exception out.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log(e.ToString());
                        // Unlike the other types, an exception here does not fall back; it clears
                        // IsResolveTypeValid and so ends the loop.
                        IsResolveTypeValid = false;
                    }
                }

                // Without fallback, exactly one pass is made whatever its result;
                // FallbackOnAssemblyResolve does nothing then, so this break is what ends the
                // loop.
                if (!AllowFallbackResolveType)
                    break;
            }
        }
        
        /// <summary>
        /// MainModule throws for processes this one cannot open, for example a 64-bit process read
        /// from a 32-bit one. The fallback asks WMI's Win32_Process for the path of the row with
        /// the same process ID. Returns an empty string if neither works.
        /// </summary>
        protected string GetProcessExecutablePath(Process process)
        {
            string result;
            try
            {
                result = process.MainModule.FileName;
            }
            catch
            {
                result = "";
                string query = "SELECT ExecutablePath, ProcessID FROM Win32_Process";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject item in searcher.Get())
                {
                    object id = item["ProcessID"];
                    object path = item["ExecutablePath"];

                    // ExecutablePath can be null for processes WMI cannot read, so those rows are
                    // passed over.
                    if (path != null && id.ToString() == process.Id.ToString())
                    {
                        result = path.ToString();
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Designers override the default of this property's metadata to true; in a normal run the
        /// default stays false.
        /// </summary>
        protected bool IsInDesignMode
        {
            get {return (bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue;}            
        }

        /// <summary>
        /// The message is formatted with args only when some are given, so a plain message
        /// containing braces is written unchanged. It goes to the log file only when IsLogEnabled,
        /// and to debug output every time.
        /// </summary>
        protected void Log(string message, params object[] args)
        {
            string fullMsg = String.Format("{0} {1} {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), args.Length > 0 ? String.Format(message, args) : message);
            if (IsLogEnabled)
                LightLog.Log(fullMsg);
            Debug.WriteLine("[Locator] " + fullMsg);
        }

        #region AssemblyResolver

        /// <summary>
        /// Each call adds another handler. The delegate built in DettachAssemblyResolver compares
        /// equal by target and method, so it removes one handler added here.
        /// </summary>
        public void AttachAssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        public void DettachAssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        /// <summary>
        /// Returning null tells the runtime this handler has no assembly, and the load then fails
        /// as usual. Exceptions, including those from reading a candidate's metadata in
        /// ResolveAssembly, are logged and also give null.
        /// </summary>
        protected Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (IsInDesignMode)
                return null;

            if (!IsResolveTypeValid)
            {
                Log("No assembly resolver setup");
                return null;
            }

            string assemblyFullName = args.Name;

            try
            {
                if (IsInitialized)
                {
                    string file = ResolveAssembly(assemblyFullName);
                    if (!string.IsNullOrEmpty(file))
                    {
                        Log("Resolved " + assemblyFullName + "   File: " + file);
                        // LoadFile loads from the exact path found by the scan.
                        return Assembly.LoadFile(file);
                    }
                    else
                    {
                        // Requests whose name contains ".resources", such as satellite assemblies,
                        // are logged only in verbose mode; other failures are marked with stars.
                        bool isResourceAssembly = assemblyFullName.ToLowerInvariant().Contains(".resources");
                        if (IsLogVerbose || !isResourceAssembly)
                        {
                            Log((!isResourceAssembly ? "***** " : "") + "Unable to resolve " + assemblyFullName);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Log(e.Message);
            }

            return null;
        }

        /// <summary>
        /// Fallback to another assembly resolving type if unable to locate directly through current type.
        /// </summary>
        protected void FallbackOnAssemblyResolve()
        {
            if (AllowFallbackResolveType)
            {                
                if (AssemblyResolveFallbackOrder != null)
                {
                    // The fallback is the entry after the current type. If the current type is
                    // missing from the order or is the last entry, the type stays as it is and
                    // IsResolveTypeValid is cleared, so the resolve loop ends.
                    int foundIndex = -1;
                    for (int ctr = 0; ctr < AssemblyResolveFallbackOrder.Length; ctr++)
                    {
                        // try to find current resolve type
                        if (AssemblyResolveFallbackOrder[ctr] == this.AssemblyResolveType)
                        {
                            // store next item as fallback
                            foundIndex = ctr + 1;
                            break;
                        }
                    }

                    // check if next item is still within bounds
                    if (foundIndex >= 0 && foundIndex < AssemblyResolveFallbackOrder.Length)
                        this.AssemblyResolveType = AssemblyResolveFallbackOrder[foundIndex];                    
                    else
                        IsResolveTypeValid = false;
                }
            }
        }

        /// <summary>
        /// No duplicate check. The list is read only by InitializeAssemblyResolver, so changes made
        /// after startup do not affect the scan already done.
        /// </summary>
        public void AddLocalAssemblyDirectory(string directory)
        {
            LocalAssemblyDirectories.Add(directory);
        }

        /// <summary>
        /// List.Remove drops only the first equal entry and compares case-sensitively.
        /// </summary>
        public void RemoveLocalAssemblyDirectory(string directory)
        {
            LocalAssemblyDirectories.Remove(directory);
        }

        public void ClearLocalAssemblyDirectories()
        {
            LocalAssemblyDirectories.Clear();
        }

        #endregion AssemblyResolver

        #region AssemblyResolverManager

        protected string CurrentAssemblyFullName { get; set; }

        protected PortableExecutableKinds CurrentAssemblyPortableExecutableKind { get; set; }

        protected ImageFileMachine CurrentAssemblyImageFileMachine { get; set; }

        /// <summary>
        /// Off by default, so the version number in a request is ignored when picking a file.
        /// </summary>
        protected bool MatchVersion { get; set; }

        /// <summary>
        /// When on, a candidate with a folder-derived version must equal BenchVueVersion.
        /// </summary>
        protected bool MatchBenchVueVersion { get; set; }

        protected bool MatchCulture { get; set; }

        protected bool MatchPublicKey { get; set; }

        private void ConstructAssemblyResolverManager()
        {
            MatchBenchVueVersion = true;
            MatchVersion = false;
            MatchCulture = true;
            MatchPublicKey = true;
        }

        /// <summary>
        /// Falls back to Common two levels above the entry exe when no search paths were set.
        /// Records the entry assembly's full name and PE kind before walking.
        /// </summary>
        protected void InitAssemblyResolverManager()
        {
            if (AssemblySearchPaths == null)
            {
                String assemblyExePath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                string commonPath = System.IO.Path.Combine(assemblyExePath, @"..\..\");
                AssemblySearchPaths = new string[] { Path.Combine(commonPath, "Common") };
            }

            Assembly entryAssembly = Assembly.GetEntryAssembly();
            CurrentAssemblyFullName = entryAssembly.FullName;
            Module module = entryAssembly.ManifestModule;
            PortableExecutableKinds portableExecutableKind;
            ImageFileMachine imageFileMachine;
            module.GetPEKind(out portableExecutableKind, out imageFileMachine);
            CurrentAssemblyPortableExecutableKind = portableExecutableKind;
            CurrentAssemblyImageFileMachine = imageFileMachine;
            WalkAssemblyFolders();
        }

        /// <summary>
        /// Replaces AssemblyInfos with a fresh list, so a second walk discards earlier results. A
        /// failure under one root is logged, and the other roots are still walked.
        /// </summary>
        protected void WalkAssemblyFolders()
        {
            AssemblyInfos = new List<AssemblyInfo>();
            foreach (string path in AssemblySearchPaths)
            {
                try
                {
                    DoWalkAssemblyFolderRecursive(path);
                }
                catch (Exception e)
                {
                    Log(e.ToString());
                }
            }
        }

        /// <summary>
        /// Depth-first: a folder's own .exe and .dll files are added before its subfolders are
        /// entered, so within a root the shallower files come first. Missing folders and ignored
        /// ones, with all their subfolders, are skipped without a log entry.
        /// </summary>
        protected void DoWalkAssemblyFolderRecursive(String path)
        {
            bool ignore = false;
            if (IgnoredFolders != null)
            {
                foreach (string ignoredFolder in IgnoredFolders)
                {
                    // Case-insensitive suffix test: with IncludePlatform on, a path ending in
                    // Platform\Service is skipped.
                    if (path.ToLowerInvariant().EndsWith(ignoredFolder.ToLowerInvariant()))
                    {
                        ignore = true;
                        break;
                    }
                }
            }

            if (Directory.Exists(path) && !ignore)
            {
                String[] files = Directory.GetFiles(path);
                foreach (string pathName in files)
                {
                    string ext = Path.GetExtension(pathName).ToLowerInvariant();
                    if (ext == ".exe" || ext == ".dll")
                    {
                        AssemblyInfo info = new AssemblyInfo();
                        info.NameWithExtension = Path.GetFileName(pathName);
                        info.NameWithoutExtension = Path.GetFileNameWithoutExtension(pathName);
                        info.Path = path;
                        info.PathName = pathName;
                        // Left null so the metadata is read only when a request names this file,
                        // in ResolveAssembly.
                        info.AssemblyName = null;
                        try
                        {
                            // A failure here leaves BenchVueVersion null, which ResolveAssembly
                            // treats as compatible.
                            info.BenchVueVersion = GetBenchVueVersion(path);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine("[AssemblyResolverManager] Error getting BenchVue version from path: " + path + " " + e.Message);
                        }
                        AssemblyInfos.Add(info);
                    }
                }

                string[] paths = Directory.GetDirectories(path);
                foreach (string pathName in paths)
                {
                    try
                    {
                        DoWalkAssemblyFolderRecursive(pathName);
                    }
                    catch (Exception e)
                    {
                        Log(e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Returns the folder name that follows the first path segment named common, or failing
        /// that internal; otherwise null. Example with needle common and C:\X\Common\3.5\Drivers:
        /// the prefixes are C:, C:\X, then C:\X\Common, which starts recording. C:\X\Common\3.5 is
        /// a directory, so "3.5" is returned. For C:\X\Common itself no segment follows, and the
        /// result is null.
        /// </summary>
        protected string GetBenchVueVersion(string path)
        {
            string version = null;
            string[] checkFor = {"common", "internal"};
            foreach (string needle in checkFor)
            {
                // Contains is only a quick filter; the loop still requires a whole segment equal
                // to the needle.
                if (path.ToLowerInvariant().Contains(needle))
                {
                    bool startRecording = false;
                    string combPath = "";
                    for (int ctr = 0; ctr < path.Length; ctr++)
                    {
                        // ctr jumps to the next separator, so each pass adds one segment, and the
                        // loop's increment steps past that separator. With no separator left, the
                        // whole path is taken once.
                        ctr = path.IndexOf(Path.DirectorySeparatorChar, ctr);
                        if (ctr < 0)
                            ctr = path.Length;
                        combPath = path.Substring(0, ctr);
                        string[] tokens = combPath.Split(Path.DirectorySeparatorChar);

                        if (tokens != null && startRecording)
                        {
                            // Only a directory segment counts as the version; a file stops
                            // recording. GetAttributes throws for a missing path, which the caller
                            // catches.
                            FileAttributes attr = File.GetAttributes(combPath);
                            if (attr.HasFlag(FileAttributes.Directory))
                            {
                                version = tokens.Last();
                                break;
                            }
                            else
                            {
                                startRecording = false;
                            }
                        }
                        if (tokens != null && tokens.Last().ToLowerInvariant() == needle)
                            startRecording = true;
                    }
                }
                if (version != null)
                    break;
            }
            return version;
        }

        protected string ResolveAssembly(string assemblyFullName)
        {
            return ResolveAssembly(CurrentAssemblyFullName, CurrentAssemblyPortableExecutableKind, CurrentAssemblyImageFileMachine, assemblyFullName);
        }

        /// <summary>
        /// Resolve an assembly and returns the absolute path of its file.
        /// </summary>
        /// <param name="currentAssemblyFullName">Full name of the entry assembly</param>
        /// <param name="currentAssemblyPortableExecutableKind"></param>
        /// <param name="currentAssemblyImageFileMachine"></param>
        /// <param name="assemblyFullName">Full name of the requested assembly</param>
        /// <returns>Returns the path of the matching assembly file, or null</returns>
        protected string ResolveAssembly(
            string currentAssemblyFullName,
            PortableExecutableKinds currentAssemblyPortableExecutableKind,
            ImageFileMachine currentAssemblyImageFileMachine,
            string assemblyFullName
            )
        {
            bool doMatchVersion = MatchVersion;
            bool doMatchCulture = MatchCulture;
            bool doMatchPublicKey = MatchPublicKey;

            // Parses the requested display name. A part the request leaves out is not compared: no
            // version, no culture or no public key turns that check off.
            var assemblyName = new AssemblyName(assemblyFullName);
            if (assemblyName.Version == null)
                doMatchVersion = false;

            if (assemblyName.CultureInfo == null)
                doMatchCulture = false;

            if (assemblyName.GetPublicKey() == null)
                doMatchPublicKey = false;

            bool isMatching = false;
            foreach (AssemblyInfo info in AssemblyInfos)
            {
                // File names are compared case-insensitively with the simple name, so both Foo.dll
                // and Foo.exe match a request for Foo.
                if (string.Compare(assemblyName.Name, info.NameWithoutExtension, true) == 0)
                {
                    if (info.AssemblyName == null)
                        info.AssemblyName = AssemblyName.GetAssemblyName(info.PathName);

                    AssemblyName details = info.AssemblyName;

                    bool benchVueVersionIsCompatible = true;
                    // Candidates from a folder with no version segment are always allowed. With
                    // BenchVueVersion 3.5, a file under Common\3.4 is skipped.
                    if (MatchBenchVueVersion && !string.IsNullOrEmpty(info.BenchVueVersion))
                    {
                        benchVueVersionIsCompatible = BenchVueVersion == info.BenchVueVersion;
                    }
                    if (benchVueVersionIsCompatible)
                    {
                        // The field-by-field branch runs unless version, culture and public key
                        // all apply; with MatchVersion off, as set by default, this branch is
                        // always the one taken.
                        if (!(doMatchVersion && doMatchCulture) || !doMatchPublicKey)
                        {
                            // After the version, culture and key checks, the result must also pass
                            // an architecture check. A 64-bit process accepts Amd64, MSIL or IA64
                            // files; a 32-bit process accepts X86 or MSIL. Example: an X86-only
                            // file is rejected in a 64-bit process.
                            isMatching = (!doMatchVersion || assemblyName.Version.Equals(details.Version))
                                && (!doMatchCulture || assemblyName.CultureInfo.Equals(details.CultureInfo));

                            if (doMatchPublicKey)
                            {
                                byte[] publicKey = assemblyName.GetPublicKey();
                                isMatching = isMatching && publicKey.SequenceEqual(details.GetPublicKey());
                            }

                            // if this is an 64bit assembly, any non 64bit architecture will not do
                            isMatching = isMatching && (!(!Environment.Is64BitProcess
                                || (details.ProcessorArchitecture != ProcessorArchitecture.Amd64
                                    && details.ProcessorArchitecture != ProcessorArchitecture.MSIL
                                    && details.ProcessorArchitecture != ProcessorArchitecture.IA64))
                                || (!Environment.Is64BitProcess && (details.ProcessorArchitecture == ProcessorArchitecture.X86 || details.ProcessorArchitecture == ProcessorArchitecture.MSIL)));
                        }
                        else
                        {
                            isMatching = details.Equals(assemblyName);
                        }

                        if (isMatching)
                        {
                            // The first match in walk order wins; later copies are never looked
                            // at.
                            return info.PathName;
                        }
                    }
                }
            }

            // null makes the resolve handler report the request as unresolved.
            return null;
        }

        #endregion AssemblyResolverManager
    }

    /// <summary>
    /// Append-only file logger shared by the whole process through a static file name, which
    /// OnStartup sets.
    /// </summary>
    public static class LightLog
    {
        /// <summary>
        /// A relative default, so it resolves against the process's current directory until
        /// replaced.
        /// </summary>
        public static string Filename = "Log.txt";

        /// <summary>
        /// Opens the file, appends one line and closes it on every call; a bare file name with no
        /// folder skips directory creation. Any error, such as a null or locked file, goes to debug
        /// output instead of propagating.
        /// </summary>
        public static void Log(string msg)
        {
            try
            {
                string dir = Path.GetDirectoryName(Filename);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                using (StreamWriter w = new StreamWriter(Filename, true))
                {
                    w.WriteLine(msg);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("[Locator] Log: " + e.Message);
            }
        }
    }
}
