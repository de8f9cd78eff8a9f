/*
 * Keeps a cloud relay's base URL, connector id, enabled flag and API key in a JSON file, with the
 * key encrypted by Windows DPAPI in machine scope and stored as Base64. DefaultPath picks the file
 * location, and every read and write calls it again: an environment variable comes first, then a
 * fixed ProgramData path when the process runs from the installed packages folder, otherwise a
 * path relative to the executable. The first time the ProgramData path is resolved, an existing
 * file from the relative path is copied into it. Save and ImportPortalConfig write the file, while
 * Load and IsEnabled read it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal sealed class CloudRelayConfig
{
    public string BaseUrl;
    public string ConnectorId;
    /// <summary>
    /// Holds Base64 DPAPI output, never the plain key; ApiKey() decrypts it on demand.
    /// </summary>
    public string EncryptedApiKey;
    public bool Enabled;

    public static string DefaultPath
    {
        get
        {
            // A non-blank override skips both the installed-package check and the migration.
            string overridePath = Environment.GetEnvironmentVariable("TELRONEX_CLOUD_CONFIG_PATH");
            if (!String.IsNullOrWhiteSpace(overridePath))
            {
                return Path.GetFullPath(overridePath);
            }
            if (IsRunningFromInstalledPackage())
            {
                // Resolving the path can copy a file, so this getter has side effects.
                return MigrateLegacyInstalledConfig(StableDefaultPath);
            }
            return LegacyDefaultPath;
        }
    }

    private static string StableDefaultPath
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TelroNexConnector",
                "config",
                "cloud-relay-config.json");
        }
    }

    private static string LegacyDefaultPath
    {
        get
        {
            // Goes two directories up from the executable's folder, then into
            // outputs\telronex-service.
            return Path.GetFullPath(Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "..",
                "..",
                "outputs",
                "telronex-service",
                "cloud-relay-config.json"));
        }
    }

    private static bool IsRunningFromInstalledPackage()
    {
        // Trailing separators are trimmed from both roots so the separator added in the prefix
        // test is the only one.
        string installRoot = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string packagesRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TelroNexConnector",
            "packages");
        packagesRoot = Path.GetFullPath(packagesRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For example, a packages root of C:\ProgramData\TelroNexConnector\packages matches
        // ...\packages\v2 but not ...\packagesOld, and it does not match the packages folder
        // itself.
        return installRoot.StartsWith(packagesRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string MigrateLegacyInstalledConfig(string stablePath)
    {
        string legacyPath = LegacyDefaultPath;
        // Copies only when the stable file is absent and the legacy one exists, so an existing
        // stable file is never overwritten.
        if (!File.Exists(stablePath) && File.Exists(legacyPath))
        {
            string directory = Path.GetDirectoryName(stablePath);
            if (!String.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.Copy(legacyPath, stablePath, false);
        }
        return stablePath;
    }

    public static bool Exists()
    {
        return File.Exists(DefaultPath);
    }

    public static bool IsEnabled()
    {
        string overrideValue = Environment.GetEnvironmentVariable("TELRONEX_ENABLE_CLOUD_RELAY");
        if (!String.IsNullOrWhiteSpace(overrideValue))
        {
            // The variable beats the file, so any set value that is not truthy, such as "false" or
            // "no", turns the relay off.
            return IsTruthy(overrideValue);
        }
        if (!Exists())
        {
            return false;
        }
        try
        {
            return Load().Enabled;
        }
        catch
        {
            // Any read, parse or missing-key failure is reported as disabled instead of thrown.
            return false;
        }
    }

    public static CloudRelayConfig Save(string baseUrl, string connectorId, string apiKey)
    {
        // This overload always stores the relay as disabled.
        return Save(baseUrl, connectorId, apiKey, false);
    }

    public static CloudRelayConfig Save(string baseUrl, string connectorId, string apiKey, bool enabled)
    {
        CloudRelayConfig config = new CloudRelayConfig
        {
            BaseUrl = baseUrl,
            ConnectorId = connectorId,
            EncryptedApiKey = Protect(apiKey),
            Enabled = enabled
        };

        string directory = Path.GetDirectoryName(DefaultPath);
        if (!String.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // protectionScope is written for reference only; Load never reads it.
        File.WriteAllText(DefaultPath, JsonWriter.Write(new Dictionary<string, object>
        {
            { "baseUrl", config.BaseUrl },
            { "connectorId", config.ConnectorId },
            { "encryptedApiKey", config.EncryptedApiKey },
            { "enabled", config.Enabled },
            { "protectionScope", "LocalMachine" }
        }));
        return config;
    }

    public static CloudRelayConfig ImportPortalConfig(string filePath)
    {
        // Imported configs are enabled by default, unlike plain Save.
        return ImportPortalConfig(filePath, true);
    }

    public static CloudRelayConfig ImportPortalConfig(string filePath, bool enabled)
    {
        if (String.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Missing connector config file path.");
        }

        // The portal file names its fields cloudBaseUrl and connectorKey; a missing one throws
        // InvalidDataException before anything is saved, and the key is then encrypted again for
        // this machine.
        Dictionary<string, string> values = SimpleJsonParser.ParseObject(File.ReadAllText(Path.GetFullPath(filePath), Encoding.UTF8));
        string baseUrl = GetValue(values, "cloudBaseUrl");
        string connectorId = GetValue(values, "connectorId");
        string connectorKey = GetValue(values, "connectorKey");
        return Save(baseUrl, connectorId, connectorKey, enabled);
    }

    public static CloudRelayConfig Load()
    {
        string json = File.ReadAllText(DefaultPath, Encoding.UTF8);
        Dictionary<string, string> values = SimpleJsonParser.ParseObject(json);

        return new CloudRelayConfig
        {
            BaseUrl = GetValue(values, "baseUrl"),
            ConnectorId = GetValue(values, "connectorId"),
            EncryptedApiKey = GetValue(values, "encryptedApiKey"),
            Enabled = IsTruthy(GetOptionalValue(values, "enabled", "false"))
        };
    }

    public string ApiKey()
    {
        // Reverses Protect; with LocalMachine scope, the stored value decrypts only on the machine
        // that wrote it.
        byte[] protectedBytes = Convert.FromBase64String(EncryptedApiKey);
        byte[] apiKeyBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(apiKeyBytes);
    }

    private static string Protect(string apiKey)
    {
        byte[] apiKeyBytes = Encoding.UTF8.GetBytes(apiKey);
        byte[] protectedBytes = ProtectedData.Protect(apiKeyBytes, null, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(protectedBytes);
    }

    private static string GetValue(IDictionary<string, string> values, string key)
    {
        string value;
        if (!values.TryGetValue(key, out value))
        {
            // Required keys fail loudly; only "enabled" has a fallback.
            throw new InvalidDataException("Missing cloud relay config value: " + key);
        }

        return value;
    }

    private static string GetOptionalValue(IDictionary<string, string> values, string key, string fallback)
    {
        string value;
        return values.TryGetValue(key, out value) ? value : fallback;
    }

    private static bool IsTruthy(string value)
    {
        // Accepts "true", "yes" or "1" in any letter case; anything else, null included, is false.
        return String.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || String.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
            || String.Equals(value, "1", StringComparison.OrdinalIgnoreCase);
    }
}
