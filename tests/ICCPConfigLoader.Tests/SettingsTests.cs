/*
 * Runs Main over the settings file beside the test output, first with no file so that every
 * setting gets written, then with edited values to see them read, kept and defaulted.
 */
using System.Reflection;

namespace ICCPConfigLoader.Tests;

public class SettingsTests
{
    [Fact]
    public void FirstStartWritesEverySettingAndTheFileDrivesTheNextStart()
    {
        File.Delete(ProgramRunner.SettingsPath);

        ProgramRunner.Run(out Exception? error);
        // The first run fails at the database, yet the settings file has already been written.
        Assert.StartsWith("openPDC configuration database cannot be opened, config file", error?.Message);

        string ini = File.ReadAllText(ProgramRunner.SettingsPath);
        Assert.StartsWith("[ICCPConfigLoader]\n; Name of the host service to load configuration from\nHostService=\n", ini);

        foreach (PropertyInfo property in typeof(Settings).GetProperties())
            Assert.Contains($"\n{property.Name}=\n", ini);

        File.WriteAllText(ProgramRunner.SettingsPath, ini.Replace("\nTargetSource=\n", "\nTargetSource=XYZ\n").Replace("\nCommentChar=\n", "\nCommentChar=!\n"));
        string output = ProgramRunner.Run(out _);
        Assert.Contains("Target Source: XYZ", output);
        Assert.Contains("Comment Char: !", output);

        // The run leaves the edited value in the file.
        ini = File.ReadAllText(ProgramRunner.SettingsPath);
        Assert.Contains("\nTargetSource=XYZ\n", ini);

        // When emptied, TargetSource falls back to PPA.
        File.WriteAllText(ProgramRunner.SettingsPath, ini.Replace("\nTargetSource=XYZ\n", "\nTargetSource=\n"));
        Assert.Contains("Target Source: PPA", ProgramRunner.Run(out _));
    }
}
