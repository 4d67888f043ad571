/*
 * Checks three rules against their own classes rather than through Main: how DatasetPacker groups
 * points under the MMS message size, where ICCPConfigUpdater puts the AR names in the SISCO
 * config, and which measurements MeasurementOperations deletes. The packer and updater tests use
 * an in-memory SQLite connection, while the removal test uses a HostFolder database.
 */
using System.Xml.Linq;
using Gemstone.Data;
using Gemstone.Data.Model;
using ICCPConfigLoader.TableOperations;

namespace ICCPConfigLoader.Tests;

/// <summary>
/// The rules that the jobs rest on: dataset packing, the AR insert positions and the removal of
/// unreferenced measurements.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Tells AdoDataConnection which assembly and connection type to load for SQLite.
    /// </summary>
    private const string SqliteProvider = "AssemblyName=Microsoft.Data.Sqlite; ConnectionType=Microsoft.Data.Sqlite.SqliteConnection";

    private static ProcessParameters Parameters(Settings settings) => new(settings, new AdoDataConnection("Data Source=:memory:", SqliteProvider), Guid.Empty, 1, 1, []);

    [Fact]
    public void PointsArePackedSmallestFirstUnderTheMessageSize()
    {
        // The expected result shows A and BB sharing DS01, while the longer tag does not fit
        // beside them under 800 bytes and opens DS02.
        ProcessParameters parameters = Parameters(new Settings { MaxMmsMsgSize = 800, DatasetPrefix = "DS" });

        List<PackedDataset> datasets = DatasetPacker.PackPointsIntoDatasets(parameters, [("LONGER_TAG_NAME", "Real"), ("A", "Real"), ("BB", "State")]);
        Assert.Equal(["DS01:A,BB:129", "DS02:LONGER_TAG_NAME:78"], datasets.Select(dataset => $"{dataset.Name}:{string.Join(",", dataset.Points)}:{dataset.EstimatedBytes}"));

        // 802 leaves 194 bytes: a 129-character tag takes 194 with its two-byte BER lengths, a 130-character one 195
        parameters = Parameters(new Settings { MaxMmsMsgSize = 802 });
        // A tag whose estimate equals the space left still fits; one more character cannot fit in
        // any dataset and throws.
        Assert.Equal(194, DatasetPacker.PackPointsIntoDatasets(parameters, [(new string('T', 129), "Real")]).Single().EstimatedBytes);
        Assert.Throws<InvalidOperationException>(() => DatasetPacker.PackPointsIntoDatasets(parameters, [(new string('T', 130), "Real")]));
    }

    [Fact]
    public void ArNamesReplaceTheTemplatesOwnRightAfterTheAssociationName()
    {
        string folder = Directory.CreateTempSubdirectory("iccp-rule-").FullName;
        string template = Path.Combine(folder, "template.xml");
        string sisco = Path.Combine(folder, "sisco.xml");
        XElement root = XElement.Load(Path.Combine(AppContext.BaseDirectory, "ICCPConfigTemplate.xml"));
        // The old AR elements are placed before Name, so the check below shows that they are
        // dropped and that the new ones go right after Name, not where the old ones stood.
        root.Descendants("Association").Single().AddFirst(new XElement("RemoteAr", "Old"), new XElement("LocalAr", "Old"));
        root.Save(template);

        Settings settings = new() { ICCPConfigTemplatePath = template, SiscoICCPConfigPath = sisco, LocalArNames = "L1,L2", RemoteArNames = "R1" };
        ICCPConfigUpdater.UpdateICCPConfig(Parameters(settings), [("P", "Real")], [new PackedDataset { Name = "DS01", Points = ["P"] }]);
        Assert.Equal(["Name", "LocalAr:L1", "LocalAr:L2", "RemoteAr:R1", "MaxMmsMsgSize"],
            XElement.Load(sisco).Descendants("Association").Single().Elements().Select(element => element.Name.LocalName.EndsWith("Ar") ? $"{element.Name}:{element.Value}" : element.Name.LocalName));

        // A list holding only a blank and a comma yields no remote AR name, and this must fail
        // before the existing SISCO file is backed up, hence no .bak.
        settings.RemoteArNames = " , ";
        Assert.Throws<InvalidOperationException>(() => ICCPConfigUpdater.UpdateICCPConfig(Parameters(settings), [("P", "Real")], []));
        Assert.False(File.Exists(sisco + ".bak"));

        Directory.Delete(folder, true);
    }

    [Fact]
    public void OnlyMeasurementsOfTheDeviceAndTypePastTheLastIndexAreRemoved()
    {
        using HostFolder host = new();
        // Seeds two devices and six measurements whose SignalReference equals the point tag; the
        // join turns each acronym into its SignalType ID, and the first value goes straight into
        // DeviceID.
        host.Execute("""
            INSERT INTO Device (NodeID, Acronym, AccessID, IsConcentrator, MeasurementReportingInterval, Enabled) SELECT ID, 'DEV', 0, 0, 0, 1 FROM Node;
            INSERT INTO Device (NodeID, Acronym, AccessID, IsConcentrator, MeasurementReportingInterval, Enabled) SELECT ID, 'OTHER', 0, 0, 0, 1 FROM Node;
            INSERT INTO Measurement (SignalID, DeviceID, PointTag, SignalTypeID, SignalReference, Multiplier, Internal, Subscribed, Enabled)
            SELECT lower(hex(randomblob(16))), column1, column3, ID, column3, 1, 1, 0, 1
            FROM (VALUES (1, 'DIGI', 'DEV-DV1'), (1, 'DIGI', 'DEV-DV2'), (1, 'DIGI', 'DEV-DV10'), (1, 'DIGI', 'DEV'), (1, 'ALOG', 'DEV-AV5'), (2, 'DIGI', 'OTHER-DV9'))
            JOIN SignalType ON Acronym = column2
            """);
        using AdoDataConnection connection = new($"Data Source={host.In("openPDC.db")}", SqliteProvider);
        TableOperations<Measurement> measurements = new(connection);
        int digi = int.Parse(host.Rows("SELECT ID FROM SignalType WHERE Acronym = 'DIGI'")[0]);

        // A second argument of 0 removes nothing, and all six rows stay.
        MeasurementOperations.RemoveUnreferencedMeasurements(measurements, 0, 1, digi, "DIGI");
        Assert.Equal(6, host.Rows("SELECT PointID FROM Measurement").Count);

        MeasurementOperations.RemoveUnreferencedMeasurements(measurements, 1, 1, digi, "DIGI");
        // With 1, only DEV-DV2 and DEV-DV10 go: DEV-DV1 is within the index, DEV has no index,
        // DEV-AV5 has another signal type and OTHER-DV9 another device.
        Assert.Equal(["DEV", "DEV-AV5", "DEV-DV1", "OTHER-DV9"], host.Rows("SELECT SignalReference FROM Measurement ORDER BY SignalReference"));
    }
}
