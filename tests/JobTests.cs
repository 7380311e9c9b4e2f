/*
 * Drives BackupUtility.exe end to end: each test copies the registry stubs into its own temporary
 * folder and runs the program with /S, /R or /DeviceSettingApply. It then checks the exit code,
 * the backup files and the PrinterDriverData values that mono keeps in values.xml. SetPrintSpeed
 * and PrintSpeed edit and read that file directly to change and observe the printer's settings
 * between runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// Runs the built exe under mono as the README does, each test on its own copy of stubs/registry
// and its own HOME, with no display: a window or message box there makes the run fail.
public class JobTests
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("backuputility").FullName;
    string Out => dir + "/out";
    string DriverData => dir + "/reg/LocalMachine/system/currentcontrolset/control/print/printers/sample printer/printerdriverdata/values.xml";
    /// <summary>
    /// The test expects Manager's default folder here, because LocalApplicationData resolves under
    /// HOME, which Run sets to dir.
    /// </summary>
    string DefaultFolder => dir + "/.local/share/BackupUtility/Sample Printer";

    public JobTests()
    {
        string stubs = Root + "stubs/registry";
        foreach (string d in Directory.GetDirectories(stubs, "*", SearchOption.AllDirectories)) { Directory.CreateDirectory(dir + "/reg" + d.Substring(stubs.Length)); }
        foreach (string f in Directory.GetFiles(stubs, "*", SearchOption.AllDirectories)) { File.Copy(f, dir + "/reg" + f.Substring(stubs.Length)); }
        Directory.CreateDirectory(Out);
    }

    int Run(params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardError = true };
        start.ArgumentList.Add(Root + "src/bin/Debug/net48/BackupUtility.exe");
        foreach (string arg in args) { start.ArgumentList.Add(arg); }
        // MONO_IOMAP lets the backslash paths Manager builds resolve here, and MONO_REGISTRY_PATH
        // points the LocalMachine store at the copied stubs.
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["MONO_REGISTRY_PATH"] = dir + "/reg";
        start.Environment["HOME"] = dir;
        start.Environment.Remove("DISPLAY");
        using Process process = Process.Start(start);
        // Stderr is drained before waiting, so a full pipe cannot stall the child until the
        // timeout.
        process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    void SetPrintSpeed(int value)
    {
        // "${1}" rather than "$1" keeps the group number apart from the new digits: for 9, "$19"
        // would name group 19.
        File.WriteAllText(DriverData, Regex.Replace(File.ReadAllText(DriverData), @"(""PrintSpeed""\s+type=""int"">)\d+", "${1}" + value));
    }

    int PrintSpeed() => int.Parse(Regex.Match(File.ReadAllText(DriverData), @"""PrintSpeed""\s+type=""int"">(\d+)").Groups[1].Value);

    [Fact]
    public void Save_WritesDevModeAndDeviceSettings()
    {
        Assert.Equal(0, Run("/S", "/n", "Sample Printer", "/f", Out));
        Assert.Equal("Sample DevMode\0", File.ReadAllText(Out + "/PrinterSettings.dat"));
        string xml = File.ReadAllText(Out + "/RegistryData.xml");
        Assert.Contains("<PrintSpeed>2</PrintSpeed>", xml);
        Assert.Contains("<FeatureKeyword>AQIDBA==</FeatureKeyword>", xml);
        Assert.Contains("<a:string>Roll Paper</a:string>", xml);
        Assert.Contains("<ScalingFactor>-1</ScalingFactor>", xml);
    }

    [Fact]
    public void Restore_PutsSavedSettingsBack()
    {
        Run("/S", "/n", "Sample Printer", "/f", Out);
        SetPrintSpeed(9);
        File.WriteAllBytes(Out + "/PrinterSettings.dat", new byte[] { 1, 2 });
        Assert.Equal(0, Run("/R", "/n", "Sample Printer", "/f", Out));
        Assert.Equal(2, PrintSpeed());
        // The two bytes written into PrinterSettings.dat must now sit, base64-encoded, in the
        // printer key's own values.xml one folder above DriverData.
        Assert.Contains(">AQI=<", File.ReadAllText(Path.GetDirectoryName(Path.GetDirectoryName(DriverData)) + "/values.xml"));
    }

    [Fact]
    public void Restore_LeavesValueMissingFromBackupAlone()
    {
        Run("/S", "/n", "Sample Printer", "/f", Out);
        // Removing the element leaves the backup without PrintSpeed, so the restore must keep the
        // 9 set afterwards.
        File.WriteAllText(Out + "/RegistryData.xml", File.ReadAllText(Out + "/RegistryData.xml").Replace("<PrintSpeed>2</PrintSpeed>", ""));
        SetPrintSpeed(9);
        Assert.Equal(0, Run("/R", "/n", "Sample Printer", "/f", Out));
        Assert.Equal(9, PrintSpeed());
    }

    [Fact]
    public void Restore_FromUnreadableBackupFails()
    {
        File.WriteAllText(Out + "/PrinterSettings.dat", "x");
        File.WriteAllText(Out + "/RegistryData.xml", "not xml");
        // Both backup files exist but the XML does not parse, so Restore fails before writing and
        // PrintSpeed keeps the stub's 2.
        Assert.Equal(7, Run("/R", "/n", "Sample Printer", "/f", Out));
        Assert.Equal(2, PrintSpeed());
    }

    /// <summary>
    /// The rows cover an unknown switch, /S without /f, an unknown printer, a missing folder, /R
    /// with an empty backup folder, and the printer named Sample Zoom Printer.
    /// </summary>
    [Theory]
    [InlineData(3, "/X", "/n", "Sample Printer", "/f", "OUT")]
    [InlineData(3, "/S", "/n", "Sample Printer")]
    [InlineData(4, "/S", "/n", "No Printer", "/f", "MISSING")]
    [InlineData(2, "/S", "/n", "Sample Printer", "/f", "MISSING")]
    [InlineData(1, "/R", "/n", "Sample Printer", "/f", "OUT")]
    [InlineData(8, "/S", "/n", "Sample Zoom Printer", "/f", "OUT")]
    public void CommandLine_RefusesWithExitCodeAndWritesNothing(int exitCode, params string[] args)
    {
        // Attribute arguments must be constants, so the words OUT and MISSING are replaced here
        // with the output folder and a folder that does not exist.
        Assert.Equal(exitCode, Run(Array.ConvertAll(args, a => a.Replace("OUT", Out).Replace("MISSING", dir + "/missing"))));
        Assert.Empty(Directory.GetFileSystemEntries(Out));
    }

    [Fact]
    public void DeviceSettingApply_UnchangedSettings_ShowsNothing()
    {
        Directory.CreateDirectory(DefaultFolder);
        // Saving to the default folder first leaves a backup identical to the current settings, so
        // the check finds no change and exits 0 without any window.
        Run("/S", "/n", "Sample Printer", "/f", DefaultFolder);
        Assert.Equal(0, Run("/DeviceSettingApply", "/n", "Sample Printer"));
    }

    [Fact]
    public void DeviceSettingApply_RememberedYes_SavesChangedSettings()
    {
        Directory.CreateDirectory(DefaultFolder);
        Run("/S", "/n", "Sample Printer", "/f", DefaultFolder);
        SetPrintSpeed(9);
        Directory.CreateDirectory(dir + "/.mono/registry/CurrentUser/software/backuputility");
        // 6 is DialogResult.Yes, remembered for Sample Printer in the CurrentUser store under
        // HOME, so the question is answered without a dialog and the changed settings are saved.
        File.WriteAllText(dir + "/.mono/registry/CurrentUser/software/backuputility/values.xml", "<values><value name=\"Sample Printer\" type=\"int\">6</value></values>");
        Assert.Equal(0, Run("/DeviceSettingApply", "/n", "Sample Printer"));
        Assert.Contains("<PrintSpeed>9</PrintSpeed>", File.ReadAllText(DefaultFolder + "/RegistryData.xml"));
    }
}
