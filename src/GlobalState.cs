using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalvoRio
{
    public static class GlobalState
    {
        // If app is licensed
        public static bool isLicensed = false;
        public static bool _settingsChanged = false;
        // This helps the "compiled" app find its files without knowing the user's path
        public static string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talbevex_settings.json");
        // Holds the current device's settings
        public static AppSettings _currentSettings = new AppSettings();
        public static string myName = Environment.MachineName.ToUpper();
        public static string LocalMachineName => Environment.MachineName;
        /// <summary>
        /// When the file is missing, the current settings are kept. A JSON "null" yields fresh
        /// defaults. Read or parse errors propagate.
        /// </summary>
        public static void ReloadSettings()
        {
            if (File.Exists(settingsFile))
            {
                string json = File.ReadAllText(settingsFile);
                _currentSettings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }

        /// <summary>
        /// Writes the current settings to settingsFile, as ReloadSettings reads them.
        /// </summary>
        public static void SaveSettings()
        {
            File.WriteAllText(settingsFile, JsonSerializer.Serialize(_currentSettings));
        }

        public static bool ReloadChangedSettings()
        {
            if (_settingsChanged)
            {
                // The flag is cleared before reloading, so a reload that throws isn't retried on
                // the next call.
                _settingsChanged = false;
                ReloadSettings();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Missing environment variables concatenate as empty strings, so an ID is still produced.
        /// </summary>
        public static string GetMachineId()
        {
            // 1. Gather hardware-specific and environment-specific identifiers
            // PROCESSOR_IDENTIFIER: e.g., "AMD64 Family 23 Model..."
            // NUMBER_OF_PROCESSORS: Total logical cores
            // PROCESSOR_REVISION: Specific silicon revision
            // MachineName: Native C# host identifier
            // Is64BitOperatingSystem: Architecture check

            string rawId = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") +
                           Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS") +
                           Environment.GetEnvironmentVariable("PROCESSOR_REVISION") +
                           Environment.MachineName +
                           Environment.Is64BitOperatingSystem.ToString();

            // 2. Hash the combined string using SHA256 for privacy and consistency
            using (var sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(rawId);
                // SHA-256 gives 32 bytes, which Base64 renders as 44 characters, so taking the
                // first 32 never runs short. Upper-casing merges characters that differ only in
                // case.
                byte[] hashBytes = sha.ComputeHash(bytes);

                // Convert hash to a shorter, readable Base64 string
                string uniqueId = Convert.ToBase64String(hashBytes);

                // Return a truncated version for UI readability
                return uniqueId.Substring(0, 32).ToUpper();
            }
        }
    }
}
