/*
 * Each test builds a fresh HostFolder, a temporary copy of the host files and SQLite database that
 * serves as the working directory, and runs the program through HostFolder.Run with "Name=value"
 * overrides. It then checks printed output, a thrown error's message, database rows read through
 * Rows, or the files the program writes. Several tests run the program more than once in the same
 * folder, so a later run must update what an earlier run created rather than add to it. The only
 * state shared between tests is the registry folder beside the test binaries, which one test
 * creates and deletes.
 */
using System.Xml.Linq;

namespace ICCPConfigLoader.Tests;

/// <summary>
/// Jobs 2 to 7, each through the program's own start against a copy of the stand-in host.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The joins turn HistorianID, ProtocolID and NodeID into readable names, so each row ends like
    /// "PPA|ICCP|Default". Ordering by ID keeps the row order stable for Assert.Equal.
    /// </summary>
    private const string DeviceColumns = "SELECT Device.ID, Device.Acronym, Device.Name, ConnectionString, AccessID, FramesPerSecond, MeasurementReportingInterval, Enabled, IsConcentrator, Historian.Acronym, Protocol.Acronym, Node.Name FROM Device JOIN Historian ON HistorianID = Historian.ID JOIN Protocol ON ProtocolID = Protocol.ID JOIN Node ON NodeID = Node.ID ORDER BY Device.ID";
    /// <summary>
    /// Rows joins boolean columns as 1 or 0, so "1|0|1" reads as Internal, not Subscribed, Enabled.
    /// </summary>
    private const string MeasurementColumns = "SELECT PointTag, AlternateTag, SignalReference, Description, SignalType.Acronym, HistorianID, DeviceID, Multiplier, Internal, Subscribed, Enabled FROM Measurement JOIN SignalType ON SignalTypeID = SignalType.ID ORDER BY PointID";

    [Fact]
    public void HostDatabaseIsFoundThroughTheRegistryFirstAndAMissingConfigFileStops()
    {
        using HostFolder host = new();
        // Points the install path at a folder that holds no config file.
        string elsewhere = $"DefaultInstallPath={host.In("elsewhere")}";

        host.Run(out Exception? error, elsewhere);
        // Without a registry key, the program falls back to DefaultInstallPath and stops with this
        // exact message.
        Assert.Equal($"openPDC configuration database cannot be opened, config file \"{host.In("elsewhere/openPDC.exe.config")}\" cannot be found.", error?.Message);

        string registry = Path.Combine(AppContext.BaseDirectory, "registry");
        // Here a registry key is a folder and a value is a file, so this folder is the key holding
        // the InstallPath value.
        string key = Path.Combine(registry, "HKEY_LOCAL_MACHINE", "SOFTWARE", "Grid Protection Alliance", "openPDC");

        try
        {
            Directory.CreateDirectory(key);
            // The trailing newline is written on purpose: GetValue trims it, so the path must
            // still resolve.
            File.WriteAllText(Path.Combine(key, "InstallPath"), host.Folder + "\n");
            // The run now succeeds even though DefaultInstallPath still points elsewhere, showing
            // that the registry is read first.
            Assert.Contains("ICCP Configuration Loader complete!", host.Run(elsewhere));
        }
        finally
        {
            // The folder sits beside the test binaries for every test, so it is removed even if an
            // assertion fails.
            Directory.Delete(registry, true);
        }
    }

    [Fact]
    public void ReferenceRecordsAreLookedUpAndTheProtocolIsCreatedOnce()
    {
        using HostFolder host = new();

        Assert.Contains("ICCP protocol not found, creating...", host.Run());
        // The second run finds the protocol the first run created, so the Protocol table keeps a
        // single row.
        Assert.DoesNotContain("ICCP protocol not found", host.Run());
        Assert.Equal(["ICCP|ICCP/TASE.2|Device|ICCPAdapters.ICCPInputAdapter"], host.Rows("SELECT Acronym, Name, Category, TypeName FROM Protocol"));

        // TargetSource names a historian acronym; with no match, the run throws instead of
        // printing.
        host.Run(out Exception? error, "TargetSource=NONE");
        Assert.Equal("Failed to load historian record for target source: \"NONE\"", error?.Message);
    }

    [Fact]
    public void DevicesAreCreatedWithTheDefaultSettingsAndUpdatedInPlace()
    {
        using HostFolder host = new();

        // The new devices take these values: AccessID 7, 60 frames per second, 5000 interval and
        // Enabled 0, as the rows show.
        host.Run("DefaultEnableDevices=false", "DefaultAccessID=7", "DefaultFramesPerSecond=60", "DefaultMeasurementReportingInterval=5000");
        Assert.Equal(
        [
            "1|SUBSTATION_A|Substation A|server=localhost; port=102|7|60|5000|0|0|PPA|ICCP|Default",
            "2|SUBSTATION_C|Substation C|server=localhost; port=105|7|60|5000|0|0|PPA|ICCP|Default"
        ], host.Rows(DeviceColumns));

        // "SUBSTATION a" still maps to the acronym SUBSTATION_A and so to device 1.
        File.WriteAllText(host.In("Devices.csv"), "Name,ConnectionString,TagMapFileName\nSUBSTATION a,server=localhost; port=202,SubstationA.csv\n");
        host.Run();
        // The second run's settings file is rewritten without the overrides, yet the row keeps
        // 7|60|5000|0. An update changes only the name and connection string.
        Assert.Equal("1|SUBSTATION_A|SUBSTATION a|server=localhost; port=202|7|60|5000|0|0|PPA|ICCP|Default", host.Rows(DeviceColumns)[0]);

        File.Delete(host.In("Devices.csv"));
        // A missing device CSV is printed as an error; this Run overload asserts that nothing was
        // thrown.
        Assert.Contains($"ERROR: Device CSV file not found: {host.In("Devices.csv")}", host.Run());
    }

    [Fact]
    public void MeasurementsFollowTheTagMaps()
    {
        using HostFolder host = new();
        // These overrides name the CSV columns that hold each point's scope and a given signal ID.
        string[] columns = ["ColScope=scope", "ColSignalID=signal_id"];

        Assert.Contains("ERROR: undefined CSV data type \"UNKNOWN\" encountered for device - row skipped", host.Run(columns));
        // Signal references count per type within a device: ALOG points get AV1, AV2, AV3, and
        // DIGI points get DV1, DV2. A "VMD" scope is left out of the alternate tag, while "Bus"
        // appears as "Bus/FREQ".
        Assert.Equal(
        [
            "DOM_SUBSTATION_A-BUS1_KV:ALOG1|ICCP{BUS1_KV:Real}|SUBSTATION_A-AV1|Substation A Real BUS1_KV in VMD scope -- ALOG 1|ALOG|1|1|1|1|0|1",
            "DOM_SUBSTATION_A-BRK1_STATUS:DIGI1|ICCP{BRK1_STATUS:StateQ}|SUBSTATION_A-DV1|Substation A StateQ BRK1_STATUS in VMD scope -- DIGI 1|DIGI|1|1|1|1|0|1",
            "LINE_1_MW|ICCP{LINE1_MW:RealQTimeTag}|SUBSTATION_A-AV2|Substation A RealQTimeTag LINE1_MW in VMD scope -- ALOG 2|ALOG|1|1|1|1|0|1",
            "DOM_SUBSTATION_A-BRK2_STATUS:DIGI2|ICCP{BRK2_STATUS:State}|SUBSTATION_A-DV2|Substation A State BRK2_STATUS in VMD scope -- DIGI 2|DIGI|1|1|1|1|0|1",
            "DOM_SUBSTATION_A-PUMP_STARTS:ALOG3|ICCP{PUMP_STARTS:Discrete}|SUBSTATION_A-AV3|Substation A Discrete PUMP_STARTS in VMD scope -- ALOG 3|ALOG|1|1|1|1|0|1",
            "DOM_SUBSTATION_C-FREQ:ALOG1|ICCP{Bus/FREQ:Real}|SUBSTATION_C-AV1|Substation C Real FREQ in Bus scope -- ALOG 1, ID: 3f2504e0-4f89-11d3-9a0c-0305e82c3301|ALOG|1|2|1|1|0|1",
            "DOM_SUBSTATION_C-GEN1_STATUS:DIGI1|ICCP{GEN1_STATUS:State}|SUBSTATION_C-DV1|Substation C State GEN1_STATUS in VMD scope -- DIGI 1|DIGI|1|2|1|1|0|1"
        ], host.Rows(MeasurementColumns));
        // A signal ID given in the CSV is stored as given; the other six points get distinct new
        // IDs, for seven in all.
        Assert.Equal(["3f2504e0-4f89-11d3-9a0c-0305e82c3301"], host.Rows("SELECT SignalID FROM Measurement WHERE SignalReference = 'SUBSTATION_C-AV1'"));
        Assert.Equal(7, host.Rows("SELECT DISTINCT SignalID FROM Measurement").Count);

        List<string> firstRun = host.Rows("SELECT * FROM Measurement");
        host.Run(columns);
        // Every column, including PointID and SignalID, is unchanged by a repeated run.
        Assert.Equal(firstRun, host.Rows("SELECT * FROM Measurement"));

        // Cuts SubstationA.csv down to its first three lines. Only AV1 and DV1 remain for that
        // device, and SUBSTATION_C is untouched.
        File.WriteAllLines(host.In("SubstationA.csv"), File.ReadAllLines(host.In("SubstationA.csv"))[..3]);
        host.Run(columns);
        Assert.Equal(["SUBSTATION_A-AV1", "SUBSTATION_A-DV1", "SUBSTATION_C-AV1", "SUBSTATION_C-DV1"], host.Rows("SELECT SignalReference FROM Measurement ORDER BY PointID"));
    }

    [Fact]
    public void IccpConfigurationIsWrittenFromTheTemplateWithThePackedDatasets()
    {
        using HostFolder host = new();
        string sisco = host.In("siscoiccpcfg.xml");
        File.WriteAllText(host.In("Devices.csv"), "Name,ConnectionString,TagMapFileName\nSubstation A,,SubstationA.csv\n");
        // A file already at the output path is moved to ".bak" before the new one is written.
        File.WriteAllText(sisco, "<old />");

        // RemoteArNames is split on commas, with spaces trimmed, into one RemoteAr element per
        // name.
        host.Run("MaxDatasets=9", "LocalArNames=Local1", "RemoteArNames=Remote1, Remote2");
        Assert.Equal("<old />", File.ReadAllText(sisco + ".bak"));

        XElement root = XElement.Load(sisco);
        Assert.Equal(["9", "9", "32000"], new[] { "MaxDsTs", "MaxDataSets", "MaxMmsMsgSize" }.Select(name => root.Element(name)!.Value));
        Assert.Equal(["Name", "LocalAr:Local1", "RemoteAr:Remote1", "RemoteAr:Remote2", "MaxMmsMsgSize:32000"],
            root.Descendants("Association").Single().Elements().Select(element => element.Name == "Name" ? "Name" : $"{element.Name}:{element.Value}"));
        Assert.Equal(["BUS1_KV:Real", "BRK1_STATUS:StateQ", "LINE1_MW:RealQTimeTag", "BRK2_STATUS:State", "PUMP_STARTS:Discrete"],
            root.Descendants("Cdv").Select(cdv => $"{cdv.Element("ObjName")!.Value}:{cdv.Element("DataType")!.Value}"));
        // With the default message size of 32000, all five points fit in one dataset.
        Assert.Equal(["EGRID01:5"], root.Descendants("Cds").Select(cds => $"{cds.Element("Name")!.Value}:{cds.Descendants("CdsVar").Count()}"));
        Assert.Equal(["EGRID01"], root.Descendants("Cdsts").Select(cdsts => cdsts.Element("DsName")!.Value));

        // At 800 bytes a dataset holds at most two points, so five points pack as 2, 2 and 1.
        host.Run("MaxMmsMsgSize=800");
        root = XElement.Load(sisco);
        Assert.Equal(["EGRID01:2", "EGRID02:2", "EGRID03:1"], root.Descendants("Cds").Select(cds => $"{cds.Element("Name")!.Value}:{cds.Descendants("CdsVar").Count()}"));
        Assert.Equal(["EGRID01", "EGRID02", "EGRID03"], root.Descendants("Cdsts").Select(cdsts => cdsts.Element("DsName")!.Value));
        // NumIccDv counts points, while NumIccDs and NumDsTs count the three datasets.
        Assert.Equal(["5", "3", "3"], new[] { "NumIccDv", "NumIccDs", "NumDsTs" }.Select(name => root.Descendants(name).Single().Value));
    }

    [Fact]
    public void AdaptersAreInitialisedThroughTheHostConsole()
    {
        using HostFolder host = new();
        string log = host.In("commands.log");

        host.Run();
        // HostFolder.Run sets InitializeAdapters to false, so the console never runs and writes no
        // log.
        Assert.False(File.Exists(log));

        // A host that is still working through its commands when its input ends is given time to finish.
        File.WriteAllText(host.In("openPDCConsole"), File.ReadAllText(host.In("openPDCConsole")).Replace("while", "sleep 1\nwhile"));
        Assert.Contains("Initialized 2 adapters.", host.Run("InitializeAdapters=true", "CommandDelayMilliseconds=0"));
        // One init command is sent per device acronym, in device order.
        Assert.Equal(["init SUBSTATION_A", "init SUBSTATION_C"], File.ReadAllLines(log));

        // A console path that does not exist produces only a warning, and the run still completes.
        string output = host.Run("InitializeAdapters=true", $"ConsolePath={host.In("missing")}");
        Assert.Contains("WARNING: host console application not found. Skipping adapter initialization.", output);
        Assert.Contains("ICCP Configuration Loader complete!", output);
    }
}
