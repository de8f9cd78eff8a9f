/*
 * Finds the accounting install folder and the POS backend folder by trying candidates in a fixed
 * order: config value, environment variable, uninstall registry entries, then built-in defaults.
 * The first folder that holds the required DLLs wins, and the label of the candidate that won is
 * kept for reporting. Initialize and InitializePos then load a fixed set of assemblies and hook
 * AssemblyResolve so that dependencies are loaded from those folders. The static paths and the
 * loadedNames set are shared by every loader method, so Initialize must run before LoadIfExists,
 * which combines installPath with each file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

internal static class TelroNexAssemblyLoader
{
    /// <summary>
    /// Pairs a label such as "registry" or "default" with a raw path, so a failed search can report
    /// where each checked path came from.
    /// </summary>
    private sealed class InstallPathCandidate
    {
        public readonly string Source;
        public readonly string Path;

        public InstallPathCandidate(string source, string path)
        {
            Source = source;
            Path = path;
        }
    }

    /// <summary>
    /// Fallback folders, tried only after the config, environment and registry candidates.
    /// </summary>
    private const string DefaultInstallPath = @"C:\Program Files\TelroNex\Accounting 2.2";
    private const string DefaultX86InstallPath = @"C:\Program Files (x86)\TelroNex\Accounting 2.2";
    private const string DefaultPosBackendPath = @"C:\Program Files (x86)\TelroNex\POS 5.2 Backend";
    private const string DefaultPosPath = @"C:\Program Files (x86)\TelroNex\POS 5.2";
    private const string InstallPathEnvironmentVariable = "TELRONEX_ACCOUNTING_PATH";
    private const string PosInstallPathEnvironmentVariable = "TELRONEX_POS_BACKEND_PATH";
    /// <summary>
    /// Set by Initialize and InitializePos, and read by the load methods and by the AssemblyResolve
    /// handler.
    /// </summary>
    private static string installPath;
    private static string posInstallPath;
    /// <summary>
    /// Simple assembly names loaded through this class, compared case-insensitively, so a repeated
    /// load returns the assembly already in the AppDomain.
    /// </summary>
    private static readonly HashSet<string> loadedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static string installSource;
    private static string posInstallSource;

    public static string TelroNexInstallPath { get { return installPath; } }
    public static string TelroNexInstallSource { get { return installSource; } private set { installSource = value; } }
    public static string TelroNexPosInstallPath { get { return posInstallPath; } }
    public static string TelroNexPosInstallSource { get { return posInstallSource; } private set { posInstallSource = value; } }

    /// <summary>
    /// Candidates are produced lazily, so the registry is only scanned when the config and
    /// environment candidates fail. Each non-blank path is trimmed, has %VAR% references expanded,
    /// is made absolute and is logged as label=path before it is validated. For example, an
    /// environment value of " D:\Apps\Acct " becomes "D:\Apps\Acct", and if that folder lacks a
    /// required DLL the next candidate is tried.
    /// </summary>
    public static string ResolveInstallPath(string configuredPath)
    {
        List<string> checkedPaths = new List<string>();
        foreach (InstallPathCandidate candidate in InstallPathCandidates(configuredPath))
        {
            if (string.IsNullOrWhiteSpace(candidate.Path)) continue;
            // GetFullPath resolves a relative candidate against the current directory at the time
            // of the call, which Initialize changes only after resolution.
            string fullCandidatePath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(candidate.Path.Trim()));
            checkedPaths.Add(candidate.Source + "=" + fullCandidatePath);
            if (IsValidInstallPath(fullCandidatePath))
            {
                TelroNexInstallSource = candidate.Source;
                return fullCandidatePath;
            }
        }

        // The message lists every non-blank candidate that was checked, in the order it was tried.
        throw new DirectoryNotFoundException("TelroNex Accounting 2.2 install path not found. Checked: " + string.Join("; ", checkedPaths.ToArray()) + ". Set telroNexInstallPath in the connector config or set TELRONEX_ACCOUNTING_PATH to the TelroNex Accounting 2.2 folder.");
    }

    /// <summary>
    /// Works like ResolveInstallPath, but uses the POS candidate list, the POS validity check and
    /// the POS source property.
    /// </summary>
    public static string ResolvePosInstallPath(string configuredPath)
    {
        List<string> checkedPaths = new List<string>();
        foreach (InstallPathCandidate candidate in PosInstallPathCandidates(configuredPath))
        {
            if (string.IsNullOrWhiteSpace(candidate.Path)) continue;
            string fullCandidatePath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(candidate.Path.Trim()));
            checkedPaths.Add(candidate.Source + "=" + fullCandidatePath);
            if (IsValidPosInstallPath(fullCandidatePath))
            {
                TelroNexPosInstallSource = candidate.Source;
                return fullCandidatePath;
            }
        }

        throw new DirectoryNotFoundException("TelroNex POS 5.2 Backend install path not found. Checked: " + string.Join("; ", checkedPaths.ToArray()) + ". Install TelroNex POS 5.2 Backend, set telroNexPosInstallPath in the connector config, or set TELRONEX_POS_BACKEND_PATH to the TelroNex POS 5.2 Backend folder.");
    }

    /// <summary>
    /// The config value is yielded even when null; the caller skips blank paths. The registry can
    /// contribute several candidates, one per matching uninstall entry.
    /// </summary>
    private static IEnumerable<InstallPathCandidate> InstallPathCandidates(string configuredPath)
    {
        yield return new InstallPathCandidate("config:telroNexInstallPath", configuredPath);
        yield return new InstallPathCandidate("env:" + InstallPathEnvironmentVariable, Environment.GetEnvironmentVariable(InstallPathEnvironmentVariable));
        foreach (string registryPath in RegistryInstallPaths()) yield return new InstallPathCandidate("registry", registryPath);
        yield return new InstallPathCandidate("default", DefaultInstallPath);
        yield return new InstallPathCandidate("default-x86", DefaultX86InstallPath);
    }

    private static IEnumerable<InstallPathCandidate> PosInstallPathCandidates(string configuredPath)
    {
        yield return new InstallPathCandidate("config:telroNexPosInstallPath", configuredPath);
        yield return new InstallPathCandidate("env:" + PosInstallPathEnvironmentVariable, Environment.GetEnvironmentVariable(PosInstallPathEnvironmentVariable));
        foreach (string registryPath in RegistryPosInstallPaths()) yield return new InstallPathCandidate("registry", registryPath);
        yield return new InstallPathCandidate("default-pos-backend", DefaultPosBackendPath);
        yield return new InstallPathCandidate("default-pos", DefaultPosPath);
    }

    /// <summary>
    /// Scans the 64-bit and 32-bit uninstall roots in both the machine and user hives, and yields
    /// the InstallLocation of each entry whose DisplayName contains the accounting product name.
    /// Roots or subkeys that cannot be opened are skipped, and each key is disposed before the next
    /// entry is read.
    /// </summary>
    private static IEnumerable<string> RegistryInstallPaths()
    {
        RegistryKey[] hives = new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser };
        foreach (RegistryKey hive in hives)
        {
            string[] roots = new string[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (string root in roots)
            {
                using (RegistryKey uninstall = hive.OpenSubKey(root))
                {
                    if (uninstall == null) continue;
                    foreach (string subKeyName in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey product = uninstall.OpenSubKey(subKeyName))
                        {
                            if (product == null) continue;
                            string displayName = Convert.ToString(product.GetValue("DisplayName"));
                            if (displayName == null || displayName.IndexOf("TelroNex Accounting 2.2", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            string installLocation = Convert.ToString(product.GetValue("InstallLocation"));
                            if (!string.IsNullOrWhiteSpace(installLocation)) yield return installLocation;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same scan as RegistryInstallPaths, but it matches on the POS product name.
    /// </summary>
    private static IEnumerable<string> RegistryPosInstallPaths()
    {
        RegistryKey[] hives = new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser };
        foreach (RegistryKey hive in hives)
        {
            string[] roots = new string[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (string root in roots)
            {
                using (RegistryKey uninstall = hive.OpenSubKey(root))
                {
                    if (uninstall == null) continue;
                    foreach (string subKeyName in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey product = uninstall.OpenSubKey(subKeyName))
                        {
                            if (product == null) continue;
                            string displayName = Convert.ToString(product.GetValue("DisplayName"));
                            // This matches any "TelroNex POS" product. IsValidPosInstallPath then
                            // rejects folders that lack the backend DLLs.
                            if (displayName == null || displayName.IndexOf("TelroNex POS", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            string installLocation = Convert.ToString(product.GetValue("InstallLocation"));
                            if (!string.IsNullOrWhiteSpace(installLocation)) yield return installLocation;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves the folder, makes it the process current directory, and registers the resolve
    /// handler before any load, so the dependencies of these DLLs are found in the install folder.
    /// The fifteen DLLs load in this order, and the first missing one throws and stops the rest. A
    /// folder accepted by resolution can still fail here, because validation checks only six of
    /// these files.
    /// </summary>
    public static void Initialize(string path)
    {
        path = ResolveInstallPath(path);
        installPath = Path.GetFullPath(path);
        // After this, relative paths used anywhere in the process resolve against the install
        // folder.
        Directory.SetCurrentDirectory(installPath);
        AppDomain.CurrentDomain.AssemblyResolve += ResolveFromInstallPath;
        LoadIfExists("TelroNex.dll");
        LoadIfExists("TelroNex.UI.dll");
        LoadIfExists("TelroNex.Accounting.dll");
        LoadIfExists("TelroNex.Accounting.UI.dll");
        LoadIfExists("TelroNex.GeneralMaint.dll");
        LoadIfExists("TelroNex.GST.dll");
        LoadIfExists("TelroNex.EInvoice.dll");
        LoadIfExists("TelroNex.ARAP.dll");
        LoadIfExists("TelroNex.Stock.dll");
        LoadIfExists("TelroNex.StockMaint.dll");
        LoadIfExists("TelroNex.Invoicing.dll");
        LoadIfExists("TelroNex.Sales.dll");
        LoadIfExists("TelroNex.Purchase.dll");
        LoadIfExists("TelroNex.GL.dll");
        LoadIfExists("TelroNex.Manufacturing.dll");
    }

    /// <summary>
    /// Unlike Initialize, this leaves the current directory unchanged and loads only the two POS
    /// DLLs that IsValidPosInstallPath required.
    /// </summary>
    public static void InitializePos(string configuredPath)
    {
        posInstallPath = ResolvePosInstallPath(configuredPath);
        AppDomain.CurrentDomain.AssemblyResolve += ResolveFromInstallPath;
        LoadFromDirectoryIfExists(posInstallPath, "TelroNex.POS.dll");
        LoadFromDirectoryIfExists(posInstallPath, "TelroNex.POS.Backend.dll");
    }

    /// <summary>
    /// Throws FileNotFoundException when the file is absent. It reads the assembly name from the
    /// file without loading it, and returns the copy already in the AppDomain if this class loaded
    /// that name before. Otherwise it loads the file with LoadFrom and records the name.
    /// </summary>
    public static Assembly LoadIfExists(string fileName)
    {
        string path = Path.Combine(installPath, fileName);
        if (!File.Exists(path)) throw new FileNotFoundException("Required TelroNex DLL not found.", path);
        string name = AssemblyName.GetAssemblyName(path).Name;
        if (loadedNames.Contains(name))
        {
            // If the name is recorded but no matching assembly is found, control falls through and
            // the file is loaded again.
            foreach (Assembly existing in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (existing.GetName().Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return existing;
            }
        }
        Assembly assembly = Assembly.LoadFrom(path);
        loadedNames.Add(assembly.GetName().Name);
        return assembly;
    }

    /// <summary>
    /// Searches every assembly currently in the AppDomain for the full type name and returns the
    /// first match in enumeration order. GetType with throwOnError false returns null for a miss,
    /// so only the final throw reports a missing type.
    /// </summary>
    public static Type RequireType(string typeName)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type type = assembly.GetType(typeName, false);
            if (type != null) return type;
        }
        throw new TypeLoadException("TelroNex type not found: " + typeName);
    }

    /// <summary>
    /// Turns the requested display name into a file name, for example "Foo.Bar, Culture=neutral"
    /// becomes "Foo.Bar.dll". It checks the accounting folder first and then the POS folder.
    /// Returning null lets the runtime's normal failure proceed. Version and culture in the request
    /// are ignored, so any file with a matching name is loaded.
    /// </summary>
    private static Assembly ResolveFromInstallPath(object sender, ResolveEventArgs args)
    {
        string name = new AssemblyName(args.Name).Name + ".dll";
        string path = Path.Combine(installPath, name);
        if (File.Exists(path)) return Assembly.LoadFrom(path);
        if (!string.IsNullOrEmpty(posInstallPath))
        {
            path = Path.Combine(posInstallPath, name);
            if (File.Exists(path)) return Assembly.LoadFrom(path);
        }
        return null;
    }

    /// <summary>
    /// POS counterpart of LoadIfExists, taking the folder as an argument instead of reading
    /// installPath.
    /// </summary>
    private static Assembly LoadFromDirectoryIfExists(string directory, string fileName)
    {
        string path = Path.Combine(directory, fileName);
        if (!File.Exists(path)) throw new FileNotFoundException("Required TelroNex POS DLL not found.", path);
        string name = AssemblyName.GetAssemblyName(path).Name;
        if (loadedNames.Contains(name))
        {
            foreach (Assembly existing in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (existing.GetName().Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return existing;
            }
        }
        Assembly assembly = Assembly.LoadFrom(path);
        loadedNames.Add(assembly.GetName().Name);
        return assembly;
    }

    /// <summary>
    /// A folder counts as an accounting install only if it exists and holds all six of these core
    /// DLLs.
    /// </summary>
    private static bool IsValidInstallPath(string path)
    {
        return Directory.Exists(path)
            && File.Exists(Path.Combine(path, "TelroNex.dll"))
            && File.Exists(Path.Combine(path, "TelroNex.Accounting.dll"))
            && File.Exists(Path.Combine(path, "TelroNex.ARAP.dll"))
            && File.Exists(Path.Combine(path, "TelroNex.Stock.dll"))
            && File.Exists(Path.Combine(path, "TelroNex.Invoicing.dll"))
            && File.Exists(Path.Combine(path, "TelroNex.GL.dll"));
    }

    /// <summary>
    /// Both POS DLLs must be present; this is what filters out registry matches for other POS
    /// products.
    /// </summary>
    private static bool IsValidPosInstallPath(string path)
    {
        return Directory.Exists(path)
            && File.Exists(Path.Combine(path, "TelroNex.POS.dll"))
            && File.Exists(Path.Combine(path, "TelroNex.POS.Backend.dll"));
    }
}
