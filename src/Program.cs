/*
 * Loads the tool's settings from an INI file and prints them. It then finds the host service's
 * config file through the registry and reads its connection settings from that file. With that
 * connection it resolves the node, historian and ICCP protocol IDs, creating the ICCP protocol row
 * when it is missing, and looks up two signal type IDs. These values go into one ProcessParameters
 * object that the device CSV step and the optional adapter initialization share. Both steps use
 * the single connection, which stays open until Main returns.
 */
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Expressions.Model;
using Gemstone.IO;
using Gemstone.StringExtensions;
using Gemstone.Units;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System.Diagnostics;
using System.Xml.Linq;

namespace ICCPConfigLoader;

internal class Program
{
    /// <summary>
    /// The host service name fills the placeholder, so a HostService of "Svc" gives
    /// "Svc.exe.config".
    /// </summary>
    public const string ConfigFileNameTemplate = "{0}.exe.config";

    /// <summary>
    /// Reads InstallPath from the host service's key under HKLM\SOFTWARE\Grid Protection Alliance.
    /// DefaultInstallPath is used when the key is absent or the value is not a string. The file
    /// name is then joined onto the chosen folder.
    /// </summary>
    private static string GetConfigFilePath(Settings settings)
    {
        using RegistryKey? regKey = Registry.LocalMachine.OpenSubKey($"SOFTWARE\\Grid Protection Alliance\\{settings.HostService}");
        string installPath = regKey?.GetValue("InstallPath") as string ?? settings.DefaultInstallPath;
        return Path.Combine(installPath, string.Format(ConfigFileNameTemplate, settings.HostService));
    }

    /// <summary>
    /// Swaps the System.Data provider strings for their Microsoft.Data equivalents. SQLite is
    /// tested first, and any other string is returned unchanged.
    /// </summary>
    private static string GetCoreDataProviderString(string dataProviderString)
    {
        if (dataProviderString.Contains("System.Data.SQLite"))
            return "AssemblyName=Microsoft.Data.Sqlite; ConnectionType=Microsoft.Data.Sqlite.SqliteConnection";

        if (dataProviderString.Contains("System.Data.SqlClient"))
            return "AssemblyName=Microsoft.Data.SqlClient; ConnectionType=Microsoft.Data.SqlClient.SqlConnection";

        return dataProviderString;
    }

    /// <summary>
    /// The returned connection belongs to the caller, and Main disposes it through its using
    /// declaration.
    /// </summary>
    private static AdoDataConnection OpenConnection(Settings settings)
    {
        string configFilePath = GetConfigFilePath(settings);

        if (!File.Exists(configFilePath))
            throw new InvalidOperationException($"{settings.HostService} configuration database cannot be opened, config file \"{configFilePath}\" cannot be found.");

        XDocument configFile = XDocument.Load(configFilePath);

        // Takes the value attribute of the first "add" element, under any systemSettings element,
        // whose name matches ConnectionString ignoring case. The result is null when there is no
        // such entry or it has no value attribute.
        string? connectionString = configFile.Descendants("systemSettings").SelectMany(systemSettings => systemSettings.Elements("add"))
            .Where(element => "ConnectionString".Equals((string?)element.Attribute("name"), StringComparison.OrdinalIgnoreCase))
            .Select(element => (string?)element.Attribute("value"))
            .FirstOrDefault();

        // Stops here with ArgumentNullException when the host config has no usable
        // ConnectionString entry.
        ArgumentNullException.ThrowIfNull(connectionString);

        string? dataProviderString = configFile.Descendants("systemSettings").SelectMany(systemSettings => systemSettings.Elements("add"))
            .Where(element => "DataProviderString".Equals((string?)element.Attribute("name"), StringComparison.OrdinalIgnoreCase))
            .Select(element => (string?)element.Attribute("value"))
            .FirstOrDefault();

        ArgumentNullException.ThrowIfNull(dataProviderString);

        // The connection string is split into a key/value map so individual keys can be
        // overwritten, then joined back into a string below.
        Dictionary<string, string> connectionStringMap = connectionString.ParseKeyValuePairs();
        // For SQL Server these two keys are forced on, whatever the host's config file says, so the
        // connection uses integrated security and accepts the server certificate without
        // validation. Other providers do not know these keys.
        if (dataProviderString.Contains("SqlClient"))
        {
            connectionStringMap["Trusted_Connection"] = "true";
            connectionStringMap["TrustServerCertificate"] = "true";
        }

        connectionString = connectionStringMap.JoinKeyValuePairs();

        // The rewritten connection string is paired with the provider string after it has been
        // mapped for this runtime.
        return new AdoDataConnection(connectionString, GetCoreDataProviderString(dataProviderString));
    }

    /// <summary>
    /// The steps run in order, because each lookup below supplies an ID that ProcessParameters
    /// needs before any CSV row is processed.
    /// </summary>
    private static void Main()
    {
        // The timer starts before settings load, so the total runtime printed at the end covers
        // every step.
        Stopwatch totalTimer = Stopwatch.StartNew();
        Settings settings = LoadSettings();
        // Registers the loaded settings instance under the name "Settings" in the default type
        // registry of the expression parser.
        ValueExpressionParser.DefaultTypeRegistry.RegisterSymbol("Settings", settings);

        Console.WriteLine("Starting ICCP Configuration Loader...");
        Console.WriteLine("    Parameters:");
        Console.WriteLine("        Host Service: " + settings.HostService);
        Console.WriteLine("        Default Install Path: " + settings.DefaultInstallPath);
        Console.WriteLine("        Host Console Path: " + settings.ConsolePath);
        Console.WriteLine("        Device CSV File Path: " + settings.DeviceCSVFilePath);
        Console.WriteLine("        Database Connection String: " + settings.ConnectionString);
        Console.WriteLine("        Target Source: " + settings.TargetSource);
        Console.WriteLine("        Company Acronym: " + settings.CompanyAcronym);
        Console.WriteLine("        ICCP Config Template Path: " + settings.ICCPConfigTemplatePath);
        Console.WriteLine("        SISCO ICCP Config Path: " + settings.SiscoICCPConfigPath);
        Console.WriteLine("        Dataset Prefix: " + settings.DatasetPrefix);
        // N0 adds group separators and drops decimals, so 65000 prints as "65,000".
        Console.WriteLine($"        Max MMS Message Size: {settings.MaxMmsMsgSize:N0}");
        Console.WriteLine($"        Max Datasets: {settings.MaxDatasets}");
        Console.WriteLine("        Local AR Names: " + settings.LocalArNames);
        Console.WriteLine("        Remote AR Names: " + settings.RemoteArNames);
        Console.WriteLine("        Tag Map Column - Signal ID: " + settings.ColSignalID);
        Console.WriteLine("        Tag Map Column - Tag Name: " + settings.ColTagName);
        Console.WriteLine("        Tag Map Column - Output Name: " + settings.ColOutputName);
        Console.WriteLine("        Tag Map Column - Data Type: " + settings.ColDataType);
        Console.WriteLine("        Tag Map Column - Scope: " + settings.ColScope);
        Console.WriteLine("        Data Type Map: " + settings.DataTypeMap);
        Console.WriteLine($"        Initialize Adapters: {settings.InitializeAdapters}");
        Console.WriteLine($"        Comment Char: {settings.CommentChar}");
        Console.WriteLine($"        Default Access ID: {settings.DefaultAccessID}");
        Console.WriteLine($"        Default Frames Per Second: {settings.DefaultFramesPerSecond}");
        Console.WriteLine($"        Default Measurement Reporting Interval: {settings.DefaultMeasurementReportingInterval}");
        Console.WriteLine($"        Default Enable Devices: {settings.DefaultEnableDevices}");
        Console.WriteLine($"        Command Delay Milliseconds: {settings.CommandDelayMilliseconds}");
        Console.WriteLine($"        Process Timeout Milliseconds: {settings.ProcessTimeoutMilliseconds}");
        Console.WriteLine();

        Console.WriteLine("Opening database connection...");

        using AdoDataConnection connection = OpenConnection(settings);

        // Lookup target node for this machine
        Guid? nodeID = connection.ExecuteScalar<Guid?>("SELECT ID FROM Node WHERE Name = 'Default'")
            ?? connection.ExecuteScalar<Guid?>(connection.DatabaseType == DatabaseType.SQLServer ? "SELECT TOP 1 ID FROM Node" : "SELECT ID FROM Node LIMIT 1");

        // When no node is named 'Default', the first row of Node is used instead, with TOP 1 on
        // SQL Server and LIMIT 1 elsewhere. This throws only when that lookup also finds nothing.
        if (!nodeID.HasValue)
            throw new Exception("Failed to load default node ID");

        // Lookup source ID for the historian
        int sourceID = connection.ExecuteScalar<int>("SELECT ID FROM Historian WHERE Acronym = {0}", settings.TargetSource);

        // A result of 0 is treated as no historian whose acronym matches TargetSource.
        if (sourceID == 0)
            throw new Exception("Failed to load historian record for target source: \"" + settings.TargetSource + "\"");

        // Lookup protocol ID for ICCP
        int protocolID = connection.ExecuteScalar<int>("SELECT ID FROM Protocol WHERE Acronym = 'ICCP'");

        // When no ICCP row exists, one is inserted and its ID is read back with the same query. It
        // throws if the ID is still 0.
        if (protocolID == 0)
        {
            Console.WriteLine("ICCP protocol not found, creating...");
            connection.ExecuteNonQuery("INSERT INTO Protocol (Acronym, Name, Type, Category, AssemblyName, TypeName, LoadOrder) VALUES ('ICCP', 'ICCP/TASE.2', 'Measurement', 'Device', 'ICCPAdapters.dll', 'ICCPAdapters.ICCPInputAdapter', 14)");
            protocolID = connection.ExecuteScalar<int>("SELECT ID FROM Protocol WHERE Acronym = 'ICCP'");

            if (protocolID == 0)
                throw new Exception("Failed to load ICCP protocol ID");
        }

        // Lookup signal type IDs
        Dictionary<string, int> signalTypeIDs = new()
        {
            ["ALOG"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'ALOG'"),
            ["DIGI"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'DIGI'")
        };

        // Bundles the settings, the open connection and every resolved ID for the processing steps
        // below.
        ProcessParameters parameters = new(settings, connection, nodeID.Value, sourceID, protocolID, signalTypeIDs);

        // Create indexes if they don't exist
        CreateIndexes(connection);

        // The indexes are already created by this point, even if the CSV is missing. A missing CSV
        // only prints an error and returns normally, and the using declaration still disposes the
        // connection.
        if (!File.Exists(settings.DeviceCSVFilePath))
        {
            Console.WriteLine("ERROR: Device CSV file not found: " + settings.DeviceCSVFilePath);
            return;
        }

        Console.WriteLine("Processing device CSV file...");
        // Runs through the shared parameters and the same open connection.
        DeviceCSVProcessor.ProcessDeviceCSV(parameters);
        Console.WriteLine();

        Console.WriteLine("Closing database connection...");

        // Initialize adapters if requested
        if (settings.InitializeAdapters)
            AdapterInitializer.InitializeAdapters(parameters);

        // The timer stops only after adapter initialization, when it runs, so that time counts
        // toward the total.
        totalTimer.Stop();

        Console.WriteLine();
        Console.WriteLine("ICCP Configuration Loader complete!");
        // The elapsed seconds are formatted with two digits of precision.
        Console.WriteLine("    Total runtime: " + Time.ToElapsedTimeString(totalTimer.Elapsed.TotalSeconds, 2));
        Console.WriteLine();
    }

    /// <summary>
    /// Configures Gemstone settings with SQLite storage disabled and an INI file that is both read
    /// and written. The INI path is the absolute form of an empty relative path.
    /// </summary>
    private static Settings LoadSettings()
    {
        Gemstone.Configuration.Settings settings = new()
        {
            SQLite = ConfigurationOperation.Disabled,
            INIFile = ConfigurationOperation.ReadWrite,
            ConfiguredINIPath = FilePath.GetAbsolutePath(""),
            INIGenerationOption = INIConfigurationExtensions.INIGenerationOption.FullDescriptionEmptyValues
        };

        // Settings must be defined before Bind, so the configuration builder knows which sections
        // and keys exist.
        Settings.DefineSettings(settings);

        settings.Bind(new ConfigurationBuilder().ConfigureGemstoneDefaults(settings));

        // Writes the INI file back out. With FullDescriptionEmptyValues, the file it generates
        // carries descriptions and empty values.
        settings.Save(true);

        // Returns the project's own Settings type, which is separate from the
        // Gemstone.Configuration.Settings object built above.
        return new Settings();
    }

    /// <summary>
    /// Only acts on SQL Server. Each statement first checks sys.indexes for its index name on the
    /// table, so a repeat run skips indexes that already exist.
    /// </summary>
    private static void CreateIndexes(AdoDataConnection connection)
    {
        if (connection.DatabaseType != DatabaseType.SQLServer)
            return;

        Console.WriteLine("Creating database index on Measurement.PointTag...");

        // Create indexes
        connection.ExecuteNonQuery(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_PointTag' AND object_id = OBJECT_ID('Measurement'))
BEGIN
    CREATE INDEX IX_Measurement_PointTag ON Measurement (PointTag)
END");

        Console.WriteLine("Creating database index on Measurement.AlternateTag...");

        // This index is built on a persisted computed column holding the first 900 characters of
        // AlternateTag as varchar(900), not on AlternateTag itself. The column is added in the
        // same block as the index.
        connection.ExecuteNonQuery(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_AlternateTag' AND object_id = OBJECT_ID('Measurement'))
BEGIN
    ALTER TABLE Measurement
    ADD AlternateTagIndexed AS CAST(LEFT(AlternateTag, 900) AS varchar(900)) PERSISTED;
    
    CREATE INDEX IX_Measurement_AlternateTag ON Measurement (AlternateTagIndexed);
END");

        Console.WriteLine("Creating database index on Measurement.SignalReference...");

        connection.ExecuteNonQuery(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_SignalReference' AND object_id = OBJECT_ID('Measurement'))
BEGIN
    CREATE INDEX IX_Measurement_SignalReference ON Measurement (SignalReference)
END");

        Console.WriteLine("Creating database index on Measurement.DeviceID, Measurement.SignalTypeID...");

        // DeviceID is the leading key, so the index serves lookups by device alone as well as by
        // device and signal type together.
        connection.ExecuteNonQuery(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_DeviceID_SignalTypeID' AND object_id = OBJECT_ID('Measurement'))
BEGIN
    CREATE INDEX IX_Measurement_DeviceID_SignalTypeID ON Measurement (DeviceID, SignalTypeID)
END");

        Console.WriteLine("Creating database index on Device.Acronym...");

        // The last index covers Device.Acronym, the only one here that is not on Measurement.
        connection.ExecuteNonQuery(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Device_Acronym' AND object_id = OBJECT_ID('Device'))
BEGIN
    CREATE INDEX IX_Device_Acronym ON Device (Acronym)
END");
    }
}
