/*
 * Runs the game launcher and the calvevik link handler against the real shell and registry. The
 * launch test replaces motor.exe with a shell script and checks where and with what arguments it
 * was started. The handler test registers and then removes the per-user URL protocol key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibCalvevik;
using Microsoft.Win32;
using Xunit;

namespace LibCalvevik.Tests
{
    public class ShellTests
    {
        [Fact]
        public void JoiningAServersGameStartsMotorInTheGameFolderWithTheAddress()
        {
            using (var game = new TestGame())
            {
                // motor.exe as a script that fills its output pipe, then writes where it ran and what it was given.
                game.Write("motor.exe", "#!/bin/sh\nhead -c 200000 /dev/zero\necho \"$PWD $*\" > launched.tmp && mv launched.tmp launched.txt\n");
                // The script writes launched.tmp and renames it, so launched.txt appears only once
                // complete.
                Process.Start("chmod", "+x " + Path.Combine(game.Folder, "motor.exe")).WaitForExit();

                Game.JoinLobby("127.0.0.1", 16000);

                string launched = Path.Combine(game.Folder, "launched.txt");
                Assert.True(SpinWait.SpinUntil(() => File.Exists(launched), 5000));
                Assert.Equal(game.Folder + " 127.0.0.1:16000", File.ReadAllText(launched).Trim());
                // The script's output fills its pipe, so RunWait returning within 5 s shows it is
                // not held up by unread output.
                Assert.True(Task.Run(() => Shell.RunWait(Path.Combine(game.Folder, "motor.exe"), "")).Wait(5000));
            }
        }

        [Fact]
        public void LinkHandlerIsRegisteredForCalvevikAndRemoved()
        {
            Shell.EnableProtocolHandler();
            using (RegistryKey command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\calvevik\shell\open\command"))
                Assert.Equal("\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mhpowertool.exe") + "\" \"%1\"", command.GetValue(""));
            using (RegistryKey calvevik = Registry.CurrentUser.OpenSubKey(@"Software\Classes\calvevik"))
                Assert.NotNull(calvevik.GetValue("URL Protocol"));

            Shell.DisableProtocolHandler();

            // Disabling deletes the whole calvevik key, not just the command beneath it.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\calvevik"));
        }
    }
}
