/*
 * Bundles the settings, the database connection and the IDs used during a run. The cleaned company
 * acronym, the data type map and the AR name lists are derived once, at construction. It also
 * holds a measurement cache for one device at a time, keyed by signal reference without regard to
 * case.
 */
using System.Data.SqlTypes;
using Gemstone.Data;
using Gemstone.Data.Model;
using static ICCPConfigLoader.Common;

namespace ICCPConfigLoader;

public class ProcessParameters
{
    public ProcessParameters(Settings settings, AdoDataConnection connection, Guid nodeID, int historianID, int protocolID, Dictionary<string, int> signalTypeIDs)
    {
        Connection = connection;
        Settings = settings;
        NodeID = nodeID;
        HistorianID = historianID;
        ProtocolID = protocolID;
        SignalTypeIDs = signalTypeIDs;
        CompanyAcronym = GetCleanIdentifier(settings.CompanyAcronym);
        DataTypeMap = settings.GetDataTypeMapDictionary();
        LocalArNames = settings.GetLocalArNamesList();
        RemoteArNames = settings.GetRemoteArNamesList();
        MeasurementTable = new TableOperations<Measurement>(connection);
        DeviceTable = new TableOperations<Device>(connection);
    }

    public AdoDataConnection Connection { get; }
    public Settings Settings { get; }
    public Guid NodeID { get; }
    public int HistorianID { get; }
    public int ProtocolID { get; }
    public Dictionary<string, int> SignalTypeIDs { get; }
    public string CompanyAcronym { get; }
    public Dictionary<string, string> DataTypeMap { get; }
    public List<string> LocalArNames { get; }
    public List<string> RemoteArNames { get; }
    public List<string> ProcessedAcronyms { get; } = new List<string>();
    /// <summary>
    /// A private setter lets LoadMeasurementCache swap in a new dictionary instead of filling this
    /// one.
    /// </summary>
    public Dictionary<string, Measurement> MeasurementCache { get; private set; } = new Dictionary<string, Measurement>(StringComparer.OrdinalIgnoreCase);
    public TableOperations<Measurement> MeasurementTable { get; }
    public TableOperations<Device> DeviceTable { get; }

    public void LoadMeasurementCache(int deviceID)
    {
        // The whole cache is replaced for the given device, skipping measurements with no signal
        // reference. Two references that differ only by case make ToDictionary throw, which leaves
        // the previous cache in place.
        MeasurementCache = MeasurementTable.QueryRecordsWhere("DeviceID = {0}", deviceID)
            .Where(measurement => measurement is not null && !string.IsNullOrEmpty(measurement.SignalReference))
            .ToDictionary(measurement => measurement.SignalReference!, measurement => measurement, StringComparer.OrdinalIgnoreCase);

        Console.WriteLine($"      Loaded {MeasurementCache.Count:N0} existing measurements into cache for device ID {deviceID}");
    }

    public void ClearMeasurementCache()
    {
        // Clear empties the same dictionary instance, keeping its case-insensitive comparer.
        MeasurementCache.Clear();
    }
}
