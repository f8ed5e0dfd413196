/*
 * Each test builds a small MSI in its own temporary directory with msibuild, runs MSIFixer.exe on
 * it under mono, and then reads the tables and the InstallUtil binary back with msiinfo. Start,
 * Finish and Run are the process helpers under every other call. Run and Fix fail the test on a
 * nonzero exit code, and Fix also requires the completion marker. The error-case tests cannot use
 * Fix: they start MSIFixer, let xdotool dismiss its message box, and only then collect its exit
 * code and output.
 */
using System.Diagnostics;
using Xunit;

// Runs the built MSIFixer.exe with mono as a user does, on MSIs made with msibuild, and reads them back with msiinfo.
public class MSIFixerTests : IDisposable
{
    /// <summary>
    /// The build output path is mapped to the program's own output path, for example
    /// ".../tests/MSIFixer.Tests/bin/Debug/net10.0/" becomes ".../src/MSIFixer/bin/Debug/net48/".
    /// </summary>
    static readonly string ExeDirectory = AppContext.BaseDirectory
        .Replace("tests/MSIFixer.Tests", "src/MSIFixer").Replace("net10.0", "net48");
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh directory, and
    /// Dispose deletes it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("msifixer").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // without errorRows the MSI has no Error table
    string MakeMsi(string template, string? errorRows = "")
    {
        Directory.CreateDirectory(Path.Combine(_dir, "Binary"));
        File.WriteAllText(Path.Combine(_dir, "Binary", "original.bin"), "original");
        // Each IDT file lists the column names, the column types, and the table name with its key,
        // then the rows. DeferredCA's 3073 is 1025 plus the 2048 no-impersonate bit, which the
        // VS2010 test expects to be cleared.
        File.WriteAllText(Path.Combine(_dir, "CustomAction.idt"), "Action\tType\tSource\tTarget\ns72\ti2\tS72\tS255\nCustomAction\tAction\n" +
            "DeferredCA\t3073\tInstallUtil\tManagedInstall\nFixedCA\t1025\tInstallUtil\tFixed\nImmediateCA\t1\tInstallUtil\tImmediate\n");
        File.WriteAllText(Path.Combine(_dir, "Error.idt"), "Error\tMessage\ni2\tL0\nError\tError\n" + errorRows);
        File.WriteAllText(Path.Combine(_dir, "Binary.idt"), "Name\tData\ns72\tv0\nBinary\tName\nInstallUtil\toriginal.bin\n");
        // With errorRows null, Error.idt is still written but not imported, which leaves the MSI
        // without an Error table.
        string[] tables = errorRows == null ? ["CustomAction", "Binary"] : ["CustomAction", "Error", "Binary"];
        // The template, such as "x64;1033", becomes the summary's platform;language value that
        // decides whether MSIFixer treats the MSI as 64-bit.
        Run("msibuild", ["setup.msi", .. tables.SelectMany(table => new[] { "-i", table + ".idt" }), "-s", "Setup", "Tests", template]);
        return Path.Combine(_dir, "setup.msi");
    }

    Process Start(string file, string? systemroot, params string[] args)
    {
        var info = new ProcessStartInfo(file) { WorkingDirectory = _dir, RedirectStandardOutput = true };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        // MONO_IOMAP=all lets mono resolve the backslash and wrong-case paths the program uses.
        info.Environment["MONO_IOMAP"] = "all";
        // MSIFixer is run with this systemroot, and the test then expects it to take
        // InstallUtilLib from the Framework64 folder under it rather than the bundled copy.
        if (systemroot != null) info.Environment["systemroot"] = systemroot;
        return Process.Start(info)!;
    }

    // the exit code, or -1 when it had not ended within a minute, and the output
    static (int, string) Finish(Process process)
    {
        bool exited = process.WaitForExit(60000);
        // A run that is still going after the minute is killed, and the second WaitForExit waits
        // for that kill to finish before -1 is returned.
        if (!exited) process.Kill();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (exited ? process.ExitCode : -1, output);
    }

    string Run(string file, params string[] args)
    {
        using var process = Start(file, null, args);
        var (exitCode, output) = Finish(process);
        Assert.True(exitCode == 0, file + " failed: " + output);
        return output;
    }

    Process StartMSIFixer(string? systemroot, string[] args) =>
        Start("mono", systemroot, [Path.Combine(ExeDirectory, "MSIFixer.exe"), .. args]);

    string Fix(string? systemroot, params string[] args)
    {
        using var process = StartMSIFixer(systemroot, args);
        var (exitCode, output) = Finish(process);
        Assert.True(exitCode == 0, output);
        Assert.Contains("Completed.....", output);
        return output;
    }

    string Export(string table) => Run("msiinfo", "export", "setup.msi", table);

    string InstallUtil() => Run("msiinfo", "extract", "setup.msi", "Binary.InstallUtil");

    /// <summary>
    /// This is the copy shipped beside MSIFixer.exe for the given framework version, which the
    /// 64-bit tests expect in the Binary table when no machine copy exists.
    /// </summary>
    static string Bundled(string version) =>
        File.ReadAllText(Path.Combine(ExeDirectory, "InstallUtilLib", "Framework64", version, "InstallUtilLib.dll"));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Vs2010On64BitMsiClearsNoImpersonateAddsError1001AndPutsInInstallUtilLib(bool machineCopy)
    {
        string? systemroot = null;
        if (machineCopy)
        {
            systemroot = Path.Combine(_dir, "Windows");
            string framework = Directory.CreateDirectory(Path.Combine(systemroot, "Microsoft.NET", "Framework64", "v4.0.30319")).FullName;
            File.WriteAllText(Path.Combine(framework, "InstallUtilLib.dll"), "machine's InstallUtilLib");
        }

        string output = Fix(systemroot, MakeMsi("x64;1033"), "VS2010");

        Assert.Contains("Source: InstallUtil", output);
        Assert.Contains("Target: ManagedInstall", output);
        string actions = Export("CustomAction");
        // 3073 loses the 2048 bit and becomes 1025, while the rows already at 1025 or 1 must stay
        // as they were.
        Assert.Contains("DeferredCA\t1025\t", actions);
        Assert.Contains("FixedCA\t1025\t", actions);
        Assert.Contains("ImmediateCA\t1\t", actions);
        Assert.Contains("1001\t[2]", Export("Error"));
        Assert.Equal(machineCopy ? "machine's InstallUtilLib" : Bundled("v4.0.30319"), InstallUtil());
    }

    [Fact]
    public void Vs2008KeepsThePresentError1001AndPutsInTheV2InstallUtilLib()
    {
        // Intel64 marks the MSI as 64-bit, and VS2008 selects the v2.0.50727 copy.
        string output = Fix(null, MakeMsi("Intel64;1033", "1001\tError [1]\n"), "VS2008");

        Assert.Contains("Error Record already present in MSI", output);
        Assert.Single(Export("Error").Split('\n'), row => row.StartsWith("1001\t"));
        Assert.Equal(Bundled("v2.0.50727"), InstallUtil());
    }

    [Fact]
    public void On32BitMsiInstallUtilLibIsLeftAlone()
    {
        // The plain Intel platform is 32-bit, so the Binary row must keep its original content.
        string output = Fix(null, MakeMsi("Intel;1033"), "VS2010");

        Assert.Contains("InstallUtilLib does not need to be updated", output);
        Assert.Equal("original", InstallUtil());
    }

    [Theory]
    [InlineData(160, "One or more arguments are not correct.", "Specify a MSI file path", "setup.msi")]
    [InlineData(160, "One or more arguments are not correct.", "valid Visual Studio Version", "setup.msi", "VS2005")]
    [InlineData(2, "The system cannot find the file specified.", "File Not Found: DIR/missing.msi", "DIR/missing.msi", "VS2010")]
    [InlineData(5, "Access is denied.", "No read and write persmissions to file: setup.msi", "setup.msi", "VS2010")]
    [InlineData(1, "Unspecified error.", "COMException", "DIR/notmsi.msi", "VS2010")]
    [InlineData(1, "Unspecified error.", "COMException", "DIR/setup.msi", "VS2010")] // no Error table to insert into
    public void BadArgumentsOrFilesShowTheMessageExitWithItsCodeAndLeaveTheMsiAsItWas(int exitCode, string caption, string message, params string[] args)
    {
        // Every case gets an MSI without an Error table, and notmsi.msi is plain text, which lets
        // the COMException cases fail on real files.
        MakeMsi("x64;1033", null);
        File.WriteAllText(Path.Combine(_dir, "notmsi.msi"), "not an MSI");
        using var process = StartMSIFixer(null, Array.ConvertAll(args, arg => arg.Replace("DIR", _dir)));

        // xdotool waits for a visible window with the expected caption, focuses it and presses
        // Return, and timeout caps the wait at a minute. Run then fails the test if the box never
        // appeared.
        Run("timeout", "60", "xdotool", "search", "--sync", "--onlyvisible", "--name", caption, "windowfocus", "--sync", "key", "Return");

        var (exitCodeSeen, output) = Finish(process);
        Assert.Equal(exitCode, exitCodeSeen);
        Assert.Contains(caption, output);
        Assert.Contains(message.Replace("DIR", _dir), output);
        // The deferred action still carries 3073, which shows the MSI was not changed.
        Assert.Contains("DeferredCA\t3073\t", Export("CustomAction"));
    }
}
