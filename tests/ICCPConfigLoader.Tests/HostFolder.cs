using Microsoft.Data.Sqlite;

namespace ICCPConfigLoader.Tests;

/// <summary>
/// A copy of the stand-in host of stubs/host in a folder of its own: its config file, console and sample
/// CSV files, and a configuration database made from openPDC.sql. It is the working directory while it lives.
/// </summary>
internal sealed class HostFolder : IDisposable
{
    private static readonly string s_stubHost = FindStubHost(AppContext.BaseDirectory);
    private readonly string m_previousDirectory = Environment.CurrentDirectory;

    public HostFolder()
    {
        foreach (string name in new[] { "openPDC.exe.config", "openPDCConsole", "Devices.csv", "SubstationA.csv", "SubstationC.csv" })
            File.Copy(Path.Combine(s_stubHost, name), In(name));

        Execute(File.ReadAllText(Path.Combine(s_stubHost, "openPDC.sql")));
        Environment.CurrentDirectory = Folder;
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("iccp-host-").FullName;

    public string In(string name) => Path.Combine(Folder, name);

    /// <summary>
    /// Writes the program's settings file, pointed at this folder and changed by the given "Name=value"
    /// settings, starts the program and gives back what it printed, and in error what it threw.
    /// </summary>
    public string Run(out Exception? error, params string[] settings)
    {
        Dictionary<string, string> values = new()
        {
            ["DefaultInstallPath"] = Folder,
            ["DeviceCSVFilePath"] = In("Devices.csv"),
            ["ConsolePath"] = In("openPDCConsole"),
            ["ICCPConfigTemplatePath"] = Path.Combine(AppContext.BaseDirectory, "ICCPConfigTemplate.xml"),
            ["SiscoICCPConfigPath"] = In("siscoiccpcfg.xml"),
            ["InitializeAdapters"] = "false",
            ["CommandDelayMilliseconds"] = "300"
        };

        foreach (string[] setting in settings.Select(setting => setting.Split('=', 2)))
            values[setting[0]] = setting[1];

        File.WriteAllLines(ProgramRunner.SettingsPath, ["[ICCPConfigLoader]", .. values.Select(value => $"{value.Key}={value.Value}")]);
        return ProgramRunner.Run(out error);
    }

    public string Run(params string[] settings)
    {
        string output = Run(out Exception? error, settings);
        Assert.True(error is null, $"{error}\n{output}");
        return output;
    }

    /// <summary>
    /// Gives each row of a query as its columns joined by '|'.
    /// </summary>
    public List<string> Rows(string query)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = new(query, connection);
        using SqliteDataReader reader = command.ExecuteReader();
        List<string> rows = [];

        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));

        return rows;
    }

    public void Execute(string statements)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = new(statements, connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = m_previousDirectory;
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }

    private SqliteConnection Open()
    {
        SqliteConnection connection = new($"Data Source={In("openPDC.db")}");
        connection.Open();
        return connection;
    }

    private static string FindStubHost(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs", "host")) ? Path.Combine(folder, "stubs", "host") : FindStubHost(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!);
}
