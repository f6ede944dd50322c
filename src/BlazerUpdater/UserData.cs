/*
 * Finds the program's user data directory and caches it in a static field, and creates uniquely
 * named temp directories. GetUserDataDirectory computes the path once through
 * GetUserDataDirectoryImpl. That method first tries a UserDataDir policy value under HKLM, then
 * HKCU. Next it tries a path cut from the UninstallString in HKCU Software\Blazer, and last
 * LocalApplicationData (or the temp path) plus Blazer. A policy value ends the search even when
 * empty, and an empty one is replaced by a new temp directory registered for cleanup.
 */
using System;
using Microsoft.Win32;

namespace BlazerUpdater
{
    public static class UserData
    {
        /// <summary>
        /// Empty means not yet found. Only a non-empty result is kept, so a failed lookup is
        /// repeated on the next call.
        /// </summary>
        private static string _blazer_user_data_dir_path = "";

        /// <summary>
        /// Gets the user data directory as a full file system path
        /// </summary>
        public static bool GetUserDataDirectory(out string userDataDir)
        {
            if (string.IsNullOrEmpty(_blazer_user_data_dir_path))
            {
                _blazer_user_data_dir_path = string.Empty;
                if (!GetUserDataDirectoryImpl(out _blazer_user_data_dir_path))
                {
                    userDataDir = string.Empty;
                    return false;
                }

                // The policy branch can report success with an empty path when no temp directory
                // could be made; that case is rejected here.
                if (string.IsNullOrEmpty(_blazer_user_data_dir_path))
                {
                    userDataDir = string.Empty;
                    return false;
                }
            }

            userDataDir = _blazer_user_data_dir_path;
            return true;
        }

        private static bool GetUserDataDirectoryImpl(out string result)
        {
            result = string.Empty;
            string userDataDir = "";

            // Check for user data directory set by policy
            if (GetUserDataDirFromRegistryPolicyIfSet(ref userDataDir))
            {
                // An empty policy value still counts as set and is replaced by a fresh
                // Blazer_<guid> temp directory.
                if (string.IsNullOrEmpty(userDataDir))
                {
                    string tempDir = CreateUniqueTempDirectory("Blazer");
                    if (!string.IsNullOrEmpty(tempDir))
                    {
                        userDataDir = tempDir;
                        TempDirectoryCleanup.RegisterTempDirectory(tempDir);
                    }
                }

                // Strips trailing separators, so C:\Data\ becomes C:\Data. This branch returns the
                // path without making it absolute.
                while (!string.IsNullOrEmpty(userDataDir) && (userDataDir.EndsWith("\\") || userDataDir.EndsWith("/")))
                {
                    userDataDir = userDataDir.TrimEnd('\\', '/');
                }

                result = userDataDir;
                return true;
            }

            bool hasValidUserDataDir = !string.IsNullOrEmpty(userDataDir) &&
                  RecursiveDirectoryCreate(userDataDir);

            // Falls back first to the uninstall-string location and then to the default location;
            // the first that succeeds is made absolute.
            if (!hasValidUserDataDir)
            {
                hasValidUserDataDir = GetFromRegistryKey(out userDataDir);
            }

            if (!hasValidUserDataDir)
            {
                hasValidUserDataDir = GetDefaultUserDataDirectory(out userDataDir);
            }

            if (!hasValidUserDataDir)
            {
                return false;
            }

            // MakeAbsoluteFilePath yields an empty string on failure, which GetUserDataDirectory
            // then rejects.
            result = MakeAbsoluteFilePath(userDataDir);
            return true;
        }

        /// <summary>
        /// HKLM is checked before HKCU, so a machine policy wins. Environment variables in the
        /// value are expanded, so %LOCALAPPDATA%\X becomes the full local app data path. A missing
        /// key or value, or any registry error, moves on to the next hive.
        /// </summary>
        private static bool GetUserDataDirFromRegistryPolicyIfSet(ref string userDataDir)
        {
            const string policyKeyPath = @"SOFTWARE\Policies\Blazer";
            
            try
            {
                using (var localMachineKey = Registry.LocalMachine.OpenSubKey(policyKeyPath))
                {
                    if (localMachineKey != null)
                    {
                        var value = localMachineKey.GetValue("UserDataDir");
                        if (value != null)
                        {
                            string? localMachinePolicy = value.ToString();
                            userDataDir = ExpandPathVariables(localMachinePolicy);
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                using (var currentUserKey = Registry.CurrentUser.OpenSubKey(policyKeyPath))
                {
                    if (currentUserKey != null)
                    {
                        var value = currentUserKey.GetValue("UserDataDir");
                        if (value != null)
                        {
                            string? currentUserPolicy = value.ToString();
                            userDataDir = ExpandPathVariables(currentUserPolicy);
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Builds &lt;LocalApplicationData&gt;\Blazer, or &lt;temp path&gt;\Blazer when that folder
        /// path is empty, adding a backslash only if one is missing. The directory is not created
        /// here.
        /// </summary>
        private static bool GetDefaultUserDataDirectory(out string result)
        {
            result = string.Empty;

            // First try LocalApplicationData
            string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            if (string.IsNullOrEmpty(appDataDir))
            {
                // Fall back to temp directory
                appDataDir = System.IO.Path.GetTempPath();

                if (string.IsNullOrEmpty(appDataDir))
                {
                    return false;
                }
            }

            // Add separator if needed
            if (!appDataDir.EndsWith("\\"))
            {
                appDataDir += "\\";
            }

            // Append "Blazer"
            appDataDir += "Blazer";

            result = appDataDir;
            return true;
        }

        /// <summary>
        /// Cuts the UninstallString at its last Application, ignoring case:
        /// C:\Data\Application\setup.exe gives C:\Data\ with its trailing separator. No match, or a
        /// match at index 0, fails.
        /// </summary>
        private static bool GetFromRegistryKey(out string result)
        {
            // Try to get user data directory from Blazer registry key (HKCU Software\Blazer), UninstallString value
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Blazer"))
                {
                    if (key != null)
                    {
                        var uninstallString = key.GetValue("UninstallString");
                        if (uninstallString != null)
                        {
                            string uninstallPath = uninstallString.ToString();
                            
                            // We need to extract the directory part before "Application"
                            int appIndex = uninstallPath.LastIndexOf("Application", StringComparison.OrdinalIgnoreCase);
                            if (appIndex > 0)
                            {
                                result = uninstallPath.Substring(0, appIndex);
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            result = string.Empty;
            return false;
        }

        /// <summary>
        /// Creates a unique temporary directory with the given prefix
        /// </summary>
        public static string CreateUniqueTempDirectory(string prefix)
        {
            try
            {
                // Creates <temp path>\<prefix>_<guid> and returns it, or returns an empty string
                // if anything throws.
                string tempPath = System.IO.Path.GetTempPath();
                string uniqueDir = System.IO.Path.Combine(tempPath, $"{prefix}_{Guid.NewGuid()}");
                
                System.IO.Directory.CreateDirectory(uniqueDir);
                return uniqueDir;
            }   
            catch
            {
                return string.Empty;
            }
        }

        // Helper methods

        private static bool RecursiveDirectoryCreate(string path)
        {
            // Directory.CreateDirectory builds every missing parent and succeeds if the path
            // already exists; any exception becomes false.
            try
            {
                System.IO.Directory.CreateDirectory(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves a relative path against the current working directory; an invalid path gives an
        /// empty string.
        /// </summary>
        private static string MakeAbsoluteFilePath(string input)
        {
            try
            {
                return System.IO.Path.GetFullPath(input);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Expands %NAME% references and leaves unknown names as written; on an exception the input
        /// is returned unchanged.
        /// </summary>
        private static string ExpandPathVariables(string path)
        {
            try
            {
                return Environment.ExpandEnvironmentVariables(path);
            }
            catch
            {
                return path;
            }
        }


    }
}
