/*
 * Runs GuardianLib.Run inside the test process with a callback called once per round. It checks,
 * through guardian.log and captured console output, several behaviours: guardian.cfg is created
 * listing MelletraUpdate.exe, and the list is reloaded after the file changes. Newly listed
 * programs are started, an updater already running is left alone, and a killed one is started
 * again. Two threads keep starting and ending mono processes meanwhile, so the guardian's process
 * search also meets processes that vanish while being read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using UpdateLib;
using Xunit;

public class GuardianTests
{
    [Fact]
    public void GuardianCreatesItsListReloadsItOnceChangedAndRestartsAProgramThatDied()
    {
        // The console goes through a synchronized wrapper, and reloadsPrinted locks that same
        // wrapper, so counting does not overlap a write from the guardian's threads.
        TextWriter console = Console.Out, text = new StringWriter(), printed = TextWriter.Synchronized(text);
        Console.SetOut(printed);
        Func<int> reloadsPrinted = () => { lock (printed) return Regex.Matches(text.ToString(), "Updated: guardian.cfg").Count; };
        string cfg = Path.Combine(Utils.GetProcessPath(), "guardian.cfg");
        string log = Path.Combine(Utils.GetProcessPath(), "guardian.log");
        File.Delete(cfg);
        File.Delete(log);
        ULSettings.setSetting("soft_melletra_config>receiver>hostname", "127.0.0.1:1"); // the updater it starts finds no server
        Func<string> written = () =>
        {
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return reader.ReadToEnd();
        };
        // an updater that runs from before the guardian
        Process earlier = Process.Start(new ProcessStartInfo("mono", "MelletraUpdate.exe") { WorkingDirectory = Utils.GetProcessPath(), UseShellExecute = false });
        // The guardian starts only once the earlier updater can be found by name.
        Assert.True(Wait.For(() => Utils.GetProcessPID("MelletraUpdate.exe") == earlier.Id));

        // other mono programs end all the time while the guardian looks through the running ones
        bool churning = true;
        ThreadStart churn = () => { while (churning) Process.Start(new ProcessStartInfo("mono", "Ending.exe") { UseShellExecute = false, RedirectStandardError = true }).WaitForExit(); };
        new Thread(churn).Start();
        new Thread(churn).Start();

        int round = 0, firstPid = 0, secondPid = 0, reloads = 0;
        try
        {
            // The callback returns true in rounds 1 and 2 and false from round 3 on.
            GuardianLib.GuardianLib.Run(() =>
            {
                round++;
                if (round == 1)
                {
                    Assert.Equal("MelletraUpdate.exe", File.ReadAllText(cfg).Trim());
                    File.AppendAllText(cfg, "NotThere.exe\nAfterIt.exe\n"); // its mono ends at once, while the next one is looked for
                    Thread.Sleep(1000); // the file watcher reloads the list
                    reloads = reloadsPrinted();
                }
                else if (round == 2)
                {
                    // Round 2: the updater that ran before the guardian was not started again.
                    // That process is then killed, and firstPid is checked to be it.
                    Assert.DoesNotContain("Creating process: MelletraUpdate.exe", written());
                    firstPid = Utils.GetProcessPID("MelletraUpdate.exe");
                    Utils.killProcess(firstPid);
                    Process.GetProcessById(firstPid).WaitForExit(5000);
                }
                else
                {
                    // Round 3: a running updater here was started by the guardian after the kill.
                    // It is killed so it does not outlive the test.
                    secondPid = Utils.GetProcessPID("MelletraUpdate.exe");
                    if (secondPid != 0) Utils.killProcess(secondPid);
                }
                return round < 3;
            });
        }
        finally
        {
            // Runs even when an assertion inside the callback throws, so the churn threads stop
            // and the console is restored.
            churning = false;
            Console.SetOut(console);
            if (!earlier.HasExited) earlier.Kill();
        }

        Assert.Contains("File guardian.cfg not found. Created a new guardian file with execution of MelletraUpdate.exe", written());
        Assert.Contains("Creating process: NotThere.exe", written());
        Assert.Contains("Creating process: AfterIt.exe", written());
        Assert.DoesNotContain("| ERROR |", written()); // no pass ended at a process that ended while looked at
        Assert.Equal(earlier.Id, firstPid);
        Assert.NotEqual(0, secondPid);
        Assert.NotEqual(firstPid, secondPid);
        // One append to guardian.cfg may be reported from one to five times, but not zero.
        Assert.InRange(reloads, 1, 5);
        Assert.Equal(reloads, reloadsPrinted()); // idle since
    }
}
