/*
 * Finds the game's installation folder, preferring the current directory and then the registry's
 * install path, and reads a version code out of motor.exe to name the release and suggest an
 * upgrade. Detect and Use both clear Path and Version first, so a failed lookup leaves both null.
 * Release, ReleaseVersion, NeedsUpgrade and UpgradePath all read the shared static Version and
 * return null or false while it is unset. GetAspectRatio stands apart and uses no shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Extensions;
using Microsoft.Win32;

namespace LibCalvevik
{
    public static class Installation
    {
        public const string MOTOR_EXE = "motor.exe";
        public const string CALVEVIK_CFG = "calvevik.cfg";

        public static string Path { get; set; } = null;

        /// <summary>
        /// While Path is null this still returns a string, "\motor.exe", rather than null.
        /// </summary>
        public static string ExePath { get { return $"{Path}\\{MOTOR_EXE}"; } }

        public static string Version { get; set; } = null;

        public static string ReleaseVersion
        {
            get
            {
                if (Version == null) return null;
                return $"{Release} {Version}";
            }
        }

        public static string Release
        {
            get
            {
                if (Version == null) return null;
                // The first character of the version picks the release, e.g. "u3.5" gives "u" and
                // so "US Retail"; a letter not in the table gives "Unknown Release".
                var versionLetter = Version.Substring(0, 1);
                return Releases.ContainsKey(versionLetter) ? Releases[versionLetter] : "Unknown Release";
            }
        }

        private static readonly Dictionary<string, string> Releases = new Dictionary<string, string>
        {
            {"f", "Euro Retail"},
            {"p", "Euro Retail"},
            {"u", "US Retail"},
            {"a", "Creative Bundle"},
            {"m", "Matrox Bundle"},
            {"d", "Diamond Bundle" },
            {"l", "Logitech Bundle" },
            {"y", "Sony Bundle" },
        };

        /// <summary>
        /// Both "f" and "p" map to "p3.5", so any version starting with "f" never equals its latest
        /// entry and always counts as needing an upgrade.
        /// </summary>
        private static readonly Dictionary<string, string> LatestVersions = new Dictionary<string, string>
        {
            {"f", "p3.5"},
            {"p", "p3.5"},
            {"u", "u3.5"},
            {"a", "a3.5"},
            {"m", "m3.0"},
            {"d", "d3.0"},
            {"l", "l3.0"},
            {"y", "y3.0"},
        };

        public static void Detect()
        {
            Forget();
            var calvevikPath = DetectCalvevikPath();
            if (calvevikPath == null) return;
            Use(calvevikPath);
        }

        public static bool Use(string folder)
        {
            Forget();
            // Forget has already run, so a rejected folder also clears any earlier detected Path
            // and Version.
            if (!IsInstallationFolder(folder))
                return false;

            Path = folder;
            DetectExeProperties(ExePath);
            return true;
        }

        public static bool IsInstallationFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return false;
            return File.Exists($"{folder}\\{MOTOR_EXE}");
        }

        private static void Forget()
        {
            Path = null;
            Version = null;
        }

        public static void DetectExeProperties(string motorExePath)
        {
            Version = DetectCalvevikVersion(motorExePath);
        }

        private static string DetectCalvevikPath()
        {
            // A motor.exe in the working directory wins over whatever the registry says.
            if (File.Exists($"{Environment.CurrentDirectory}\\{MOTOR_EXE}"))
            {
                return Environment.CurrentDirectory;
            }
            return DetectCalvevikPathFromRegistry();
        }

        private static string GetCalvevikRegKey()
        {
            // A 64-bit process is redirected away from the 32-bit software hive, so the
            // Wow6432Node path is named explicitly to reach it.
            var wowNode = Environment.Is64BitProcess ? "Wow6432Node\\" : "";
            return $"Software\\{wowNode}Digital Illusions\\Calvevik";
        }

        private static string DetectCalvevikPathFromRegistry()
        {
            var regKey = GetCalvevikRegKey();
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey))
                {
                    // A missing key or value becomes "", which after quote stripping turns into
                    // null below.
                    var installDir = key?.GetValue("InstallDir")?.ToString() ?? "";
                    installDir = installDir.StripQuotesIfFound();
                    return installDir.Length > 0 ? installDir : null;
                }
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
                return null;
            }
        }

        public static string DetectCalvevikVersion(string motorExePath)
        {
            try
            {
                using (var reader = new StreamReader(File.Open(motorExePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    var contents = reader.ReadToEnd();
                    // The version is the 4 characters starting 8 before the first "MenuSnapShot"
                    // text in the file. If the marker is absent, IndexOf gives -1, the start
                    // becomes -9, Substring throws, and the catch returns null.
                    var versionStart = contents.IndexOf("MenuSnapShot") - 8;
                    return contents.Substring(versionStart, 4);
                }
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
                return null;
            }
        }

        private static readonly Dictionary<double, string> AspectRatios = new Dictionary<double, string>
        {
            {1.33, "4:3"},
            {1.25, "5:4"},
            {1.77, "16:9"},
            {1.6, "16:10"},
            {1.56, "25:16"},
            {2.4, "12:5"},
            {1.66, "15:9"},
            {2.38, "43:18"},
            {2.37, "64:27"},
            {1.89, "256:135"},
        };

        public static string GetAspectRatio(int width, int height)
        {
            // The ratio is truncated, not rounded, to two decimals: 1920x1080 gives 1.777… and so
            // 1.77, "16:9"; 1024x768 gives 1.33, "4:3". A height of 0 yields Infinity or NaN,
            // which matches no key.
            var ratio = Math.Floor(((double)width / (double)height) * 100) / 100;
            return AspectRatios.ContainsKey(ratio) ? AspectRatios[ratio] : "Unknown AR";
        }

        public static bool NeedsUpgrade()
        {
            if (Version == null) return false;
            var releaseChar = Version.Substring(0, 1);
            // A version whose first letter is not in LatestVersions never needs an upgrade.
            return LatestVersions.ContainsKey(releaseChar) && Version != LatestVersions[releaseChar];
        }

        public static string UpgradePath()
        {
            if (!NeedsUpgrade()) return null;
            var releaseChar = Version.Substring(0, 1);
            var latestVersion = LatestVersions[releaseChar];
            // The text starts with a space so it can be appended straight after a version string.
            return $" (consider upgrading to {latestVersion})";
        }
    }
}
