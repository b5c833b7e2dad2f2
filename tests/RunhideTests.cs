/*
 * Tests that start runhide.exe under mono as a child process, with SystemDrive and windir pointed
 * at temporary or repository folders, and match the log it leaves against a regex built by Entry.
 * They also drive Clogs directly to check writing, appending and rotation. Each test works in
 * fresh temp folders, so logs never carry over between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using Clases;
using Xunit;

public class RunhideTests
{
    /// <summary>
    /// Four levels above the test output folder is the repository root, where the built exe and the
    /// stubs folder are found.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// The parent of the output folder, such as Debug, so runhide.exe is taken from the same build
    /// configuration.
    /// </summary>
    static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    // The pattern of one log entry holding content (itself a pattern), of the given type and component.
    static string Entry(string content, int type, string component = "") =>
        @"<!\[LOG\[" + content + @"\]LOG\]!><time=""\d\d:\d\d:\d\d\.\d{3}\+0"" date=""\d\d-\d\d-\d{4}"" component=""" + component + @""" context="""" type=""" + type + @""" thread="""" file="""">\r\n";

    static string Tmp()
    {
        // The "N" format gives 32 hex digits with no hyphens.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Runs runhide.exe under mono as the README starts it; returns the log, or null when none was written.
    static string Run(string systemDrive, string windir, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(Root, "src/runhide/bin", Config, "net48/runhide.exe"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        // MONO_IOMAP=all lets mono resolve Windows-style paths, such as backslashes and differing
        // case.
        start.Environment["MONO_IOMAP"] = "all";
        // The log lands under SystemDrive, so each run writes into its own temp folder.
        start.Environment["SystemDrive"] = systemDrive;
        start.Environment["windir"] = windir;
        // Waiting for exit ensures the log is complete before it is read.
        using (Process p = Process.Start(start)) p.WaitForExit();
        string log = Path.Combine(systemDrive, "logs/GLOBAL_DWP_SCR_W1x_ALL_PHY_MEJ_RUN_PS_WITHOUT_WINDOWS.log");
        return File.Exists(log) ? File.ReadAllText(log) : null;
    }

    [Fact]
    public void RunsScriptHiddenAndLogsItsReturnCode()
    {
        string dir = Tmp(), script = Path.Combine(dir, "job.ps1"), made = Path.Combine(dir, "made.txt");
        File.WriteAllText(script, "Set-Content -Path '" + made + "' -Value ran\nexit 3\n");

        string log = Run(dir, Path.Combine(Root, "stubs"), script);

        // The file written by the script proves it really ran.
        Assert.Equal("ran", File.ReadAllText(made).Trim());
        // The ^ and $ anchors demand exactly these two entries; exit 3 shows up as return code 3.
        Assert.Matches("^" + Entry("Run: job.ps1", 1) + Entry("Return code: 3 Script: job.ps1", 1) + "$", log);
    }

    [Fact]
    public void LogsErrorsOfWrongCalls()
    {
        string dir = Tmp(), script = Path.Combine(dir, "job.ps1");
        File.WriteAllText(script, "exit 0\n");

        // No arguments leaves one error entry of type 3.
        Assert.Matches("^" + Entry("err: .+", 3) + "$", Run(Tmp(), Path.Combine(Root, "stubs")));
        // A missing script leaves no log at all.
        Assert.Null(Run(dir, Path.Combine(Root, "stubs"), Path.Combine(dir, "missing.ps1")));
        // With windir lacking the stubs, the run is logged and then fails.
        Assert.Matches("^" + Entry("Run: job.ps1", 1) + Entry("err: .+", 3) + "$", Run(dir, dir, script));
    }

    [Fact]
    public void WritesAppendsAndRotatesTheLog()
    {
        // The folder "sub" does not exist yet, so the first write must create it.
        string dir = Tmp(), log = Path.Combine(dir, "sub/test.log"), old = Path.Combine(dir, "sub/test.old");
        var logs = new Clogs(log) { MaxLogSizeMB = 1 };

        logs.WriteLog("first", Clogs.LogType.Informational, "comp");
        Assert.Matches("^" + Entry("first", 1, "comp") + "$", File.ReadAllText(log));
        logs.WriteLog("second", Clogs.LogType.Warning);
        Assert.Matches("^" + Entry("first", 1, "comp") + Entry("second", 2) + "$", File.ReadAllText(log));

        File.WriteAllText(old, "older");
        // This 1048576-character entry pushes the file past the 1 MB limit; only the next write
        // rotates it.
        logs.WriteLog(new string('x', 1024 * 1024), Clogs.LogType.Error);
        logs.WriteLog("after", Clogs.LogType.Informational);

        Assert.Matches("^" + Entry("after", 1) + "$", File.ReadAllText(log));
        // The rotated file replaced "older" and keeps all three earlier entries.
        Assert.Matches("^" + Entry("first", 1, "comp") + Entry("second", 2) + Entry("x{1048576}", 3) + "$", File.ReadAllText(old));
    }
}
