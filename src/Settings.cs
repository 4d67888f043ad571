/*
 * Defines the settings for a tool that loads ICCP configuration into an openPDC host, with a
 * default value on every property. DefineSettings registers each setting, with its default and a
 * description, in a Gemstone configuration section and keeps that section in a static field. A
 * Settings built after that call copies each public property from the section by name. One built
 * before it keeps the initializer defaults, so DefineSettings must run first. Helper methods split
 * the delimited settings into a list or a dictionary and normalize scope text read from the CSV.
 */
using System.Reflection;
using Gemstone.Configuration;

namespace ICCPConfigLoader;

public class Settings : IDefineSettings
{
    /// <summary>
    /// Shared by every instance and null until DefineSettings runs; dynamic, so member names on it
    /// are resolved at run time.
    /// </summary>
    private static dynamic? s_section;

    // General openPDC Settings
    public string HostService { get; set; } = "openPDC";
    public string DefaultInstallPath { get; set; } = @"C:\Program Files\openPDC\";
    public string ConsolePath { get; set; } = @"C:\Program Files\openPDC\openPDCConsole.exe";
    public string DeviceCSVFilePath { get; set; } = "Devices.csv";
    public string ConnectionString { get; set; } = "Data Source=.\\SQLEXPRESS; Initial Catalog=openPDC; Integrated Security=SSPI";
    public string TargetSource { get; set; } = "PPA";
    public string CompanyAcronym { get; set; } = "DOM";
    public string ICCPConfigTemplatePath { get; set; } = "ICCPConfigTemplate.xml";
    public string SiscoICCPConfigPath { get; set; } = @"C:\ProgramData\SISCO\Network\Config\siscoiccpcfg.xml";

    // ICCP Configuration Settings
    public string DatasetPrefix { get; set; } = "EGRID";
    /// <summary>
    /// Size limit in bytes, per the description registered for it in DefineSettings.
    /// </summary>
    public int MaxMmsMsgSize { get; set; } = 32000;
    public int MaxDatasets { get; set; } = 25;
    public string LocalArNames { get; set; } = "ICCPClient";
    /// <summary>
    /// One comma-separated string; GetRemoteArNamesList turns it into a trimmed list.
    /// </summary>
    public string RemoteArNames { get; set; } = "ICCPServer01,ICCPServer02";
    /// <summary>
    /// An empty column name is registered as optional, matching ColScope below.
    /// </summary>
    public string ColSignalID { get; set; } = "";
    public string ColTagName { get; set; } = "id_di";
    public string ColOutputName { get; set; } = "output_name";
    public string ColDataType { get; set; } = "ntyp_remote_di";
    public string ColScope { get; set; } = "";
    /// <summary>
    /// Key=Value pairs separated by ';'; GetDataTypeMapDictionary parses this into a lookup.
    /// </summary>
    public string DataTypeMap { get; set; } = "REAL32=Real;REAL32-Q=RealQ;REAL32-Q-T=RealQTimeTag;STATUS=State;STATUS-Q=StateQ;STATUS-Q-T=StateQTimeTag;EMSCOUNT=Discrete;EMSCOUNT-Q=DiscreteQ;EMSCOUNT-Q-T=DiscreteQTimeTag";

    // Device Initialization Settings
    public bool InitializeAdapters { get; set; } = true;
    public char CommentChar { get; set; } = '#';
    public int DefaultAccessID { get; set; } = 0;
    public int DefaultFramesPerSecond { get; set; } = 30;
    public int DefaultMeasurementReportingInterval { get; set; } = 100000;
    public bool DefaultEnableDevices { get; set; } = true;

    // Process Management Settings
    public int CommandDelayMilliseconds { get; set; } = 1000;
    public int ProcessTimeoutMilliseconds { get; set; } = 30000;

    /// <summary>
    /// Takes each setting's value from the section that DefineSettings filled, once one has been.
    /// </summary>
    public Settings()
    {
        // With no section defined yet, the property initializers above stay in effect.
        if (s_section is null)
            return;

        // Each public property is looked up in the section under its own name. A property added
        // here needs a matching line in DefineSettings so the names line up.
        foreach (PropertyInfo property in typeof(Settings).GetProperties())
            property.SetValue(this, s_section[property.Name]);
    }

    public static void DefineSettings(Gemstone.Configuration.Settings settings, string settingsCategory = "ICCPConfigLoader")
    {
        // Replaces any section stored by an earlier call, so every Settings built afterwards reads
        // from this category.
        s_section = settings[settingsCategory];

        // General openPDC Settings
        s_section.HostService = ("openPDC", "Name of the host service to load configuration from");
        // Each assignment is a tuple of the default value and a description. The defaults repeat
        // the property initializers, so a changed default must be changed in both places.
        s_section.DefaultInstallPath = (@"C:\Program Files\openPDC\", "Default installation path for the host service");
        s_section.ConsolePath = (@"C:\Program Files\openPDC\openPDCConsole.exe", "Path to openPDCConsole.exe application");
        s_section.DeviceCSVFilePath = ("Devices.csv", "Source devices CSV file (include path if not in same directory as executable)");
        s_section.ConnectionString = ("Data Source=.\\SQLEXPRESS; Initial Catalog=openPDC; Integrated Security=SSPI", "openPDC database connection string");
        s_section.TargetSource = ("PPA", "Target historian for measurements");
        s_section.CompanyAcronym = ("DOM", "Default company acronym");
        s_section.ICCPConfigTemplatePath = ("ICCPConfigTemplate.xml", "Path to the ICCP configuration XML template file");
        s_section.SiscoICCPConfigPath = (@"C:\ProgramData\SISCO\Network\Config\siscoiccpcfg.xml", "Path to the SISCO ICCP configuration XML file to update");

        // ICCP Configuration Settings
        s_section.DatasetPrefix = ("EGRID", "Prefix for dataset names (e.g., EGRID creates EGRID01, EGRID02, etc.)");
        s_section.MaxMmsMsgSize = (32000, "Maximum MMS message size in bytes");
        s_section.MaxDatasets = (25, "Maximum number of datasets");
        s_section.LocalArNames = ("ICCPClient", "Comma-separated list of local AR names (should already be defined in siscostackfg.xml)");
        s_section.RemoteArNames = ("ICCPServer01,ICCPServer02", "Comma-separated list of remote AR names (should already be defined in siscostackfg.xml)");
        s_section.ColSignalID = (string.Empty, "Column name for signal ID in tag map CSV file (optional)");
        s_section.ColTagName = ("id_di", "Column name for tag name in tag map CSV file");
        s_section.ColOutputName = ("output_name", "Column name for output name in tag map CSV file (optional)");
        s_section.ColDataType = ("ntyp_remote_di", "Column name for data type in tag map CSV file");
        s_section.ColScope = (string.Empty, "Column name for scope in tag map CSV file (optional, defaults to VMD)");
        s_section.DataTypeMap = ("REAL32=Real;REAL32-Q=RealQ;REAL32-Q-T=RealQTimeTag;STATUS=State;STATUS-Q=StateQ;STATUS-Q-T=StateQTimeTag;EMSCOUNT=Discrete;EMSCOUNT-Q=DiscreteQ;EMSCOUNT-Q-T=DiscreteQTimeTag", "Semicolon-delimited data type mappings from CSV data type to ICCP data type (format: CSVType=ICCPType;...)");

        // Device Initialization Settings
        s_section.InitializeAdapters = (true, "Determines if adapters should be initialized after configuration");
        // Stored as a char, so only a single character can mark a comment row.
        s_section.CommentChar = ('#', "Comment character for CSV file rows");
        s_section.DefaultAccessID = (0, "Default access ID for devices");
        s_section.DefaultFramesPerSecond = (30, "Default frames per second for devices");
        s_section.DefaultMeasurementReportingInterval = (100000, "Default measurement reporting interval for devices");
        s_section.DefaultEnableDevices = (true, "Default value for determining if new devices should be enabled");

        // Process Management Settings
        s_section.CommandDelayMilliseconds = (1000, "Delay in milliseconds between commands sent to host console process");
        s_section.ProcessTimeoutMilliseconds = (30000, "Timeout in milliseconds for host console process");
    }

    /// <summary>
    /// Gets the data type mapping dictionary from the DataTypeMap setting.
    /// </summary>
    /// <returns>A dictionary mapping CSV data types to ICCP data types.</returns>
    public Dictionary<string, string> GetDataTypeMapDictionary()
    {
        // Keys are compared ignoring case, so "real32" finds the entry for "REAL32".
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        // Blank and padded entries are dropped, so "REAL32=Real;;STATUS=State;" yields exactly two
        // pairs.
        foreach (string pair in DataTypeMap.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splitting at most twice keeps any further '=' in the value: "A=B=C" gives key "A"
            // and value "B=C".
            string[] parts = pair.Split('=', 2);
            // A pair with no '=' is skipped. A repeated key keeps the value of its last
            // occurrence.
            if (parts.Length == 2)
                map[parts[0].Trim()] = parts[1].Trim();
        }

        // An empty DataTypeMap gives an empty dictionary rather than null.
        return map;
    }

    /// <summary>
    /// Gets the local AR names list.
    /// </summary>
    /// <returns>List of local AR names.</returns>
    public List<string> GetLocalArNamesList() => LocalArNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Gets the remote AR names list.
    /// </summary>
    /// <returns>List of remote AR names.</returns>
    public List<string> GetRemoteArNamesList() => RemoteArNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Extracts the base scope name by removing any " scope" text.
    /// </summary>
    /// <param name="scope">The scope value from the CSV file (e.g., "Bus scope" or "Bus").</param>
    /// <returns>The extracted base scope name (e.g., "Bus").</returns>
    public static string ExtractScope(string scope)
    {
        // A null, empty or whitespace-only scope falls back to "VMD".
        if (string.IsNullOrWhiteSpace(scope))
            return "VMD";

        // Remove " scope" text if present
        scope = scope.Replace(" scope", "", StringComparison.OrdinalIgnoreCase).Trim();

        // Replace removes every " scope", not only a trailing one. "Bus scope" gives "Bus", "Bus
        // scope area" gives "Bus area", and " Scope" becomes empty and so returns "VMD".
        return string.IsNullOrEmpty(scope) ? "VMD" : scope;
    }
}
