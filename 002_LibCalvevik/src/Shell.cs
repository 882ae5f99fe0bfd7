/*
 * Starts external programs and Explorer windows, and adds or removes a per-user calvevik: link
 * handler in the registry. The Explorer helpers do nothing when the path is missing. Run and
 * RunWait both go through RunIn, using the game folder as the working directory. Registry errors
 * are logged, never thrown.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace LibCalvevik
{
    public static class Shell
    {
        public static void ExplorerSelectFile(string filePath)
        {
            if (!File.Exists(filePath) && !Directory.Exists(filePath))
            {
                return;
            }
            // Resolves a relative path against this process's current directory before Explorer
            // gets it. The quotes keep a path with spaces as one argument.
            filePath = Path.GetFullPath(filePath);
            Process.Start("explorer", "/select,\"" + filePath + "\"");
        }

        public static void ExplorerOpenFolder(string filePath)
        {
            if (!Directory.Exists(filePath))
            {
                return;
            }
            Process.Start("explorer", "\"" + filePath + "\"");
        }

        public static void OpenWithDefault(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }
            // Handing a file to Explorer opens it with the program associated with its type.
            Process.Start("explorer", "\"" + filePath + "\"");
        }

        public static void OpenWithEditor(string editorExePath, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }
            // Both paths are quoted so spaces don't split them into extra arguments.
            Process.Start("\"" + editorExePath + "\"", "\"" + filePath + "\"");
        }

        public static void RunWait(string exePath, string args)
        {
            Run(exePath, args, true);
        }

        public static void Run(string exePath, string args = "", bool wait = false)
        {
            RunIn(exePath, args, Game.Folder, wait);
        }

        public static void RunIn(string exePath, string args = "", string workingDir = "", bool wait = false)
        {
            // UseShellExecute must be false for the standard streams to be redirected. An empty
            // workingDir means the current directory.
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                WorkingDirectory = workingDir,
                WindowStyle = ProcessWindowStyle.Normal,
                FileName = exePath,
                Arguments = args,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            var process = new Process() { StartInfo = startInfo };
            process.Start();
            // The redirected output is read and dropped, so a program that writes a lot never
            // blocks on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Without wait, the call returns as soon as the process has started.
            if (wait)
            {
                process.WaitForExit();
            }
        }

        public static void EnableProtocolHandler()
        {
            try
            {
                // Windows runs this command's default value for a calvevik: link and replaces %1
                // with the full link text.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\calvevik\\shell\\open\\command"))
                {
                    key.SetValue("", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mhpowertool.exe") + "\" \"%1\"");
                }

                // The URL Protocol value on this key makes Windows treat calvevik as a link
                // scheme.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\calvevik"))
                {
                    key.SetValue("", "Calvevik");
                    key.SetValue("URL Protocol", "calvevik");
                }
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message ?? string.Empty);
            }
        }

        public static void DisableProtocolHandler()
        {
            try
            {
                // Removes the scheme key and all of its subkeys. If the key is absent, the
                // exception is logged.
                Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\calvevik");
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message ?? string.Empty);
            }
        }
    }
}
