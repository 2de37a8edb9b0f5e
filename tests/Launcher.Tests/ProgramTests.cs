/*
 * Runs the built launcher as a separate Mono process and drives its dialogs with xdotool clicks.
 * The tests check exit codes, log lines and the game's output. Dispose kills every process whose
 * command line names the scratch folder before deleting it, so a hung launcher or game can't keep
 * files open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lunar.Delivery;
using Xunit;

namespace Lunar.Launcher.Tests
{
    // The built launcher, run as a person runs it; one class, so its windows come one at a time.
    public class ProgramTests : IDisposable
    {
        readonly Scratch _s = new Scratch();
        string Rel { get { return _s["release"]; } }
        string Dir { get { return _s["install"]; } }

        public void Dispose()
        {
            Exe.End(_s.Dir);
            _s.Dispose();
        }

        // An install of the stand-in game, made behind the signature check; the release stays unsigned.
        Layout Installed()
        {
            // Chunks of 64 KiB keep a real executable to a modest number of blobs.
            Latest latest = Release.Write(Rel, "1.0.0", new Dictionary<string, byte[]> {
                { Layout.GameName, File.ReadAllBytes(Path.Combine(Exe.Here, Layout.GameName)) } }, chunk: 64 * 1024);
            Install i = new Install("--dir=" + Dir, "--source=" + Rel);
            i.Update(latest);
            return i.Layout;
        }

        static int Logged(string log, string text) { return File.ReadAllLines(log).Count(x => x.Contains(text)); }

        static int Exited(Process p)
        {
            Assert.True(p.WaitForExit(30000), "the launcher did not exit");
            return p.ExitCode;
        }

        [Fact]
        public void AnUnknownOptionWarnsAndExitsWithTwo()
        {
            Process p = Exe.Start(Exe.Launcher, "--dir=\"" + Dir + "\" --bogus");
            // The warning box has one OK button, and the exit code follows it.
            Exe.Click("OK");
            Assert.Equal(2, Exited(p));
        }

        [Fact]
        public void PlayStartsTheGameWithItsArgumentsAndNoLaunchCloses()
        {
            Layout l = Installed();
            string args = "--dir=\"" + Dir + "\" --source=\"" + Rel + "\" ";
            // --no-launch exits 0 without starting the game.
            Assert.Equal(0, Exited(Exe.Start(Exe.Launcher, args + "--no-launch")));

            List<string> output = new List<string>();
            Process first = Exe.Start(Exe.Launcher, args + "-- --map moon \"two words\"", output);
            string expected = l.GameDir + " | --map | moon | two words";
            // The expected line is the game directory, then each argument joined by " | ", so "two
            // words" must arrive as one argument.
            Assert.True(Exe.Until(() => { lock (output) return output.Contains(expected); }), string.Join("\n", output));
            Exe.Click("Close");
            Assert.Equal(0, Exited(first));

            // A game that closes as it starts the first time, then runs: Retry starts it again, and
            // Close ends the launcher as after a start that ran.
            File.Move(l.Game, l.Game + ".real");
            // The script exits 3 on its first run and leaves a marker in its working directory,
            // then hands later runs to the real game.
            File.WriteAllText(l.Game, "#!/bin/sh\n[ -e first-run ] || { touch first-run; exit 3; }\nexec mono \"$0.real\" \"$@\"\n");
            Process.Start("chmod", "+x \"" + l.Game + "\"").WaitForExit();
            int before = Logged(l.LogFile, "starting the game");
            Process p = Exe.Start(Exe.Launcher, args);
            Exe.Click("Retry");
            // Two more starts are logged: the failed one and the one after Retry.
            Assert.True(Exe.Until(() => Logged(l.LogFile, "starting the game") == before + 2));
            Exe.Click("Close");
            Assert.Equal(0, Exited(p));
        }

        [Fact]
        public void AFailureOffersRetryAndCloseExitsWithOne()
        {
            Directory.CreateDirectory(Rel);
            Process p = Exe.Start(Exe.Launcher, "--dir=\"" + Dir + "\" --source=\"" + Rel + "\" --scale=1");
            string log = new Layout(Dir).LogFile;
            Exe.Click("Retry");
            // An empty release folder gives nothing to fetch, so the error is logged once at start
            // and once after Retry.
            Assert.True(Exe.Until(() => Logged(log, "Can't reach the download server") == 2));
            Exe.Click("Close");
            Assert.Equal(1, Exited(p));
        }

        [Fact]
        public void UninstallRemovesTheWholeFolder()
        {
            Layout l = Installed();
            // The launcher is run from inside the install, so uninstall works on its own folder.
            File.Copy(Exe.Launcher, l.Launcher);
            Process p = Exe.Start(l.Launcher, "--uninstall");
            Exe.Click("Yes");
            Exe.Click("OK");
            Assert.Equal(0, Exited(p));
            // Polled, because the folder may go only after the launcher has exited.
            Assert.True(Exe.Until(() => !Directory.Exists(Dir), 15000));
        }

        [Fact]
        public void ASecondLauncherGivesUpAtOnce()
        {
            using (ManualResetEvent held = new ManualResetEvent(false), done = new ManualResetEvent(false))
            {
                // The mutex is held on another thread because a mutex may be taken again by its
                // owning thread, so Main on the test thread would get it.
                new Thread(() =>
                {
                    using (Mutex m = new Mutex(true, @"Local\LunarProtocolLauncher"))
                    {
                        held.Set();
                        done.WaitOne();
                        m.ReleaseMutex();
                    }
                }).Start();
                held.WaitOne();
                MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                Stopwatch sw = Stopwatch.StartNew();
                // Main returns 0 at once instead of waiting; the 5-second bound checks it didn't
                // block on the mutex.
                Assert.Equal(0, main.Invoke(null, new object[] { new[] { "--dir=" + Dir } }));
                Assert.True(sw.ElapsedMilliseconds < 5000);
                done.Set();
            }
            Assert.Contains("another launcher is running", File.ReadAllText(new Layout(Dir).LogFile));
        }
    }
}
