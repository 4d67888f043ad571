using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ICCPConfigLoader.Tests;

/// <summary>
/// Starts the program through its own Main, its settings file beside it in the test's output folder.
/// </summary>
internal static class ProgramRunner
{
    public static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, Gemstone.Configuration.Settings.INIFileName);

    /// <summary>
    /// Runs Main and gives back what it printed, and in error what it threw.
    /// </summary>
    public static string Run(out Exception? error)
    {
        error = null;
        TextWriter console = Console.Out;
        StringWriter output = new();
        Console.SetOut(TextWriter.Synchronized(output));

        try
        {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        }
        catch (TargetInvocationException ex)
        {
            error = ex.InnerException;
        }
        finally
        {
            Console.SetOut(console);
        }

        return output.ToString();
    }
}
