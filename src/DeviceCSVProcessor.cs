/*
 * Reads the device CSV and handles each device row in turn. For each row it gets or creates the
 * device record, reads the device's tag map, and adds or updates one measurement per mapped tag.
 * It also passes the final per-type point counts to the removal of unreferenced measurements,
 * packs the points into datasets and updates the ICCP configuration. Each device's measurement
 * cache is loaded before its tag loop and cleared after it. The acronyms of processed devices are
 * collected in ProcessedAcronyms, which InitializeAdapters later reads to send one init command
 * each.
 */
using System.Diagnostics;
using Gemstone.Units;
using ICCPConfigLoader.TableOperations;

namespace ICCPConfigLoader;

public static class DeviceCSVProcessor
{
    /// <summary>
    /// Keyed by the first four characters of a configured type, case-insensitively: Real and Disc
    /// become ALOG, and Stat becomes DIGI. Any other key makes ProcessTagMapCSVRow throw.
    /// </summary>
    private static readonly Dictionary<string, string> s_mapTypes = new(StringComparer.OrdinalIgnoreCase) { { "Real", "ALOG" }, { "Stat", "DIGI" }, { "Disc", "ALOG" } };

    // Processes a device CSV file using provided process parameters
    public static void ProcessDeviceCSV(ProcessParameters processParams)
    {
        // The whole file is read first so the total row count is known for progress and percentage
        // output.
        List<DeviceCSVRow> deviceRows = ReadDeviceCSV(processParams.Settings.DeviceCSVFilePath, processParams.Settings.CommentChar);
        int deviceRowCount = deviceRows.Count;

        Console.WriteLine($"\nProcessing device CSV file \"{processParams.Settings.DeviceCSVFilePath}\" with {deviceRowCount:N0} rows...");

        int totalProcessed = 0;
        double elapsedSeconds = 0.0D;
        int totalTagCount = 0;

        foreach (DeviceCSVRow row in deviceRows)
        {
            Stopwatch stopWatch = Stopwatch.StartNew();
            (string? processedDevice, int tagCount) = ProcessDeviceCSVRow(processParams, row);

            // A null device means the row was commented out or no device record was returned. Such
            // rows add no time, tags or count, but they stay in deviceRowCount.
            if (processedDevice == null)
                continue;

            stopWatch.Stop();
            elapsedSeconds += stopWatch.Elapsed.TotalSeconds;
            totalTagCount += tagCount;
            totalProcessed++;

            string estTime;

            if (totalTagCount > 0)
            {
                // Example: with 2 devices done, 300 tags and 30 s elapsed, the rate is 0.1 s per
                // tag and the average is 150 tags per device. With 10 rows in total, 8 × 150 =
                // 1200 tags remain, so the estimate is 120 s.
                double secondsPerTag = elapsedSeconds / totalTagCount;
                // The estimate of remaining time is remaining devices × average tags × seconds per tag.
                double averageTagsPerDevice = (double)totalTagCount / totalProcessed;
                double tagsRemaining = (deviceRowCount - totalProcessed) * averageTagsPerDevice;

                estTime = Time.ToElapsedTimeString(secondsPerTag * tagsRemaining, 2);
            }
            else
            {
                // Until some tags have been timed there is no per-tag rate to extrapolate from.
                estTime = "calculating...";
            }

            Console.WriteLine("\nProcessing complete for " + processedDevice + "\n");
            // The percentage is over all data rows, including rows that were skipped.
            Console.WriteLine($"{totalProcessed:N0} out of {deviceRowCount:N0} CSV device rows processed, {(double)totalProcessed / deviceRowCount * 100.0D:F2}% complete...");
            Console.WriteLine($"{totalTagCount:N0} total tag map rows processed");

            if (deviceRowCount - totalProcessed > 0)
                Console.WriteLine("Estimated time remaining: " + estTime);

            Console.WriteLine();
            Console.WriteLine(new string('-', 80));

            // The acronym is added only after the device row has been fully processed.
            processParams.ProcessedAcronyms.Add(processedDevice);
        }
    }

    // Reads a device CSV file and converts each data row into a DeviceCSVRow
    private static List<DeviceCSVRow> ReadDeviceCSV(string csvPath, char commentChar)
    {
        List<DeviceCSVRow> deviceRows = [];

        using StreamReader streamReader = new(csvPath);
        string? header = streamReader.ReadLine();

        // An empty file has no header and yields no rows.
        if (header == null)
            return deviceRows;

        string[] headers = Common.ParseCSVLine(header);

        // Both the configured comment character and ';' mark comment lines here.
        while (streamReader.ReadLine() is { } line)
        {
            // Skip comment lines
            if (line.StartsWith(commentChar) || line.StartsWith(';'))
                continue;

            string[] data = Common.ParseCSVLine(line);
            Dictionary<string, string> columnValues = [];

            // Fields are paired with headers by position up to the shorter of the two. Extra
            // fields are ignored, missing columns are simply absent, and if a header name repeats,
            // the later column wins.
            for (int i = 0; i < headers.Length && i < data.Length; i++)
                columnValues[headers[i].Trim()] = data[i].Trim();

            // Rows whose Name is missing or blank are dropped silently.
            if (!columnValues.TryGetValue("Name", out string? name) || string.IsNullOrWhiteSpace(name))
                continue;

            deviceRows.Add(new DeviceCSVRow
            {
                Name = name,
                ConnectionString = columnValues.GetValueOrDefault("ConnectionString", "") ?? "",
                TagMapFileName = columnValues.GetValueOrDefault("TagMapFileName", "") ?? ""
            });
        }

        return deviceRows;
    }

    // Processes one device row - gets or creates its Device record, reads its tag map,
    // packs tags into right-sized MMS datasets, and updates the ICCP configuration file.
    // Returns the cleaned device name and tag count so callers can track progress.
    private static (string? processedDevice, int tagCount) ProcessDeviceCSVRow(ProcessParameters processParams, DeviceCSVRow deviceInfo)
    {
        string deviceName = deviceInfo.Name;

        // ParseCSVLine trims unquoted fields, so a line like " #DEV,..." passes the comment check
        // in ReadDeviceCSV and is caught here. The message drops the marker character.
        if (deviceName.StartsWith('#') || deviceName.StartsWith(';'))
        {
            Console.WriteLine($">> Skipping device: {deviceName[1..]} -- row commented out in CSV file");
            return (null, 0);
        }

        // Example: "Sub A" becomes "SUB_A". This acronym is both what is returned and what is
        // later used for adapter init.
        string deviceAcronym = Common.GetCleanIdentifier(deviceName);

        Console.WriteLine();
        Console.WriteLine(">> Processing device: " + deviceName);

        Device? deviceRecord = DeviceOperations.GetDeviceRecord(processParams.DeviceTable, processParams.NodeID, processParams.HistorianID, processParams.ProtocolID, deviceAcronym, deviceName, deviceInfo.ConnectionString, processParams.Settings.DefaultEnableDevices);

        // Without a device record the row is skipped and not counted.
        if (deviceRecord == null)
            return (null, 0);

        string tagMapPath = deviceInfo.TagMapFileName;

        // Read tag map CSV rows
        List<TagMapRow> tagMapResults = ReadTagMapCSV(processParams, tagMapPath);

        Console.WriteLine($"      Processing tag map \"{Path.GetFileName(tagMapPath)}\" with {tagMapResults.Count:N0} rows...");

        // GetMeasurementRecord receives this cache for each tag. It must be loaded before the loop
        // and is cleared right after it.
        processParams.LoadMeasurementCache(deviceRecord.ID);

        // Per-type counters passed into ProcessTagMapCSVRow, which increments one of them for each
        // mapped row. Indexes start at 1, so after the loop each counter equals the number of
        // points of that type.
        Dictionary<string, int> indexes = new()
        {
            ["digitalIndex"] = 0,
            ["analogIndex"] = 0
        };

        int currentRow = 0;
        DateTime lastProgressUpdate = DateTime.Now;
        List<(string tagName, string dataType)> discoveredPoints = [];

        foreach (TagMapRow tagMapRow in tagMapResults)
        {
            (string tag, string dataType) = ProcessTagMapCSVRow(processParams, tagMapRow, deviceRecord, indexes);

            // Rows with an unmapped data type return empty strings and are left out of packing,
            // but they still count in currentRow.
            if (!string.IsNullOrEmpty(tag) && !string.IsNullOrEmpty(dataType))
                discoveredPoints.Add((tag, dataType));

            currentRow++;

            // Show progress every 2 seconds
            if ((DateTime.Now - lastProgressUpdate).TotalSeconds >= 2.0D)
            {
                Console.WriteLine($"         >> Processed {currentRow:N0} ICCP measurement definitions so far...");
                lastProgressUpdate = DateTime.Now;
            }
        }

        Console.WriteLine($"      Done! Processed {currentRow:N0} ICCP measurement definitions");

        processParams.ClearMeasurementCache();

        // Remove DIGI points that no longer exist in CSV tag map
        Console.WriteLine("\n      Checking for unreferenced DIGI measurements...");
        // The final DIGI count is handed over as the number of points this device now has of that
        // type.
        MeasurementOperations.RemoveUnreferencedMeasurements(processParams.MeasurementTable, indexes["digitalIndex"], deviceRecord.ID, processParams.SignalTypeIDs["DIGI"], "DIGI");

        // Remove ALOG points that no longer exist in CSV tag map
        Console.WriteLine("\n      Checking for unreferenced ALOG measurements...");
        MeasurementOperations.RemoveUnreferencedMeasurements(processParams.MeasurementTable, indexes["analogIndex"], deviceRecord.ID, processParams.SignalTypeIDs["ALOG"], "ALOG");

        // With no mapped points, no datasets are built and the configuration is left untouched,
        // yet the device is still returned as processed.
        if (discoveredPoints.Count > 0)
        {
            Console.WriteLine("      Packing points into needed datasets, smallest first...");

            // Points are ordered by estimated encoded size and filled into datasets in turn;
            // maximum dataset size is bounded by settings.MaxMmsMsgSize.
            List<PackedDataset> datasetDefinitions = DatasetPacker.PackPointsIntoDatasets(processParams, discoveredPoints);

            Console.WriteLine($"      Done! Created {datasetDefinitions.Count:N0} datasets for {discoveredPoints.Count:N0} points.");

            foreach (PackedDataset def in datasetDefinitions)
            {
                // The percentage is taken against the full MaxMmsMsgSize, while packing fills only
                // up to that size minus GuardBytes, so a full dataset shows below 100%.
                Console.WriteLine($"           {def.Name}: {def.Points.Count:N0} points, " + $"estimated size: {def.EstimatedBytes:N0} bytes " +
                    $"({(double)def.EstimatedBytes / processParams.Settings.MaxMmsMsgSize:P1} of max)");
            }

            Console.WriteLine("      Updating ICCP configuration file...");

            ICCPConfigUpdater.UpdateICCPConfig(processParams, discoveredPoints, datasetDefinitions);

            Console.WriteLine("      Done! Updated ICCP configuration file.");
        }

        // The tag count includes tag map rows that were skipped for an unknown data type.
        return (deviceAcronym, currentRow);
    }

    // Reads a tag map CSV file and converts each data row into a TagMapRow
    // using the column names configured in Settings.
    private static List<TagMapRow> ReadTagMapCSV(ProcessParameters processParams, string tagMapPath)
    {
        List<TagMapRow> tagMapRows = [];
        Settings settings = processParams.Settings;

        // A missing tag map file gives zero rows. The device is still processed, and its counters
        // stay at zero for the unreferenced-measurement checks.
        if (!File.Exists(tagMapPath))
            return tagMapRows;

        using StreamReader streamReader = new(tagMapPath);
        string? header = streamReader.ReadLine();

        if (header == null)
            return tagMapRows;

        string[] headers = Common.ParseCSVLine(header);

        while (streamReader.ReadLine() is { } line)
        {
            // Unlike the device CSV, only the configured comment character is skipped here, not
            // ';'.
            if (line.StartsWith(settings.CommentChar))
                continue;

            string[] data = Common.ParseCSVLine(line);
            Dictionary<string, string> columnValues = [];

            for (int i = 0; i < headers.Length && i < data.Length; i++)
                columnValues[headers[i].Trim()] = data[i].Trim();

            // Extract values using configured column names
            string tagName = !string.IsNullOrEmpty(settings.ColTagName) && columnValues.TryGetValue(settings.ColTagName, out string? tagValue)
                ? tagValue?.Trim().Trim('\'') ?? ""
                : "";

            string outputName = !string.IsNullOrEmpty(settings.ColOutputName) && columnValues.TryGetValue(settings.ColOutputName, out string? outputValue)
                ? outputValue?.Trim() ?? ""
                : "";

            string csvDataType = !string.IsNullOrEmpty(settings.ColDataType) && columnValues.TryGetValue(settings.ColDataType, out string? dataValue)
                ? dataValue?.Trim() ?? ""
                : "";

            string signalID = !string.IsNullOrEmpty(settings.ColSignalID) && columnValues.TryGetValue(settings.ColSignalID, out string? signalValue)
                ? signalValue?.Trim() ?? ""
                : "";

            // When no scope column is configured or present, the scope defaults to "VMD".
            string scope = !string.IsNullOrEmpty(settings.ColScope) && columnValues.TryGetValue(settings.ColScope, out string? scopeValue)
                ? Settings.ExtractScope(scopeValue ?? "")
                : "VMD";

            // Rows without a tag name are dropped. Surrounding single quotes were stripped from
            // the tag earlier, so 'ABC' becomes ABC.
            if (string.IsNullOrEmpty(tagName))
                continue;

            tagMapRows.Add(new TagMapRow
            {
                TagName = tagName,
                OutputName = outputName,
                CsvDataType = csvDataType,
                SignalID = signalID,
                Scope = scope
            });
        }

        return tagMapRows;
    }

    // Processes one tag map row - maps it to ICCP data type, adds or updates its measurement
    // record, and returns a tuple of (tagName, mappedDataType).
    private static (string tag, string dataType) ProcessTagMapCSVRow(ProcessParameters processParams, TagMapRow tagMapRow, Device deviceRecord, Dictionary<string, int> indexes)
    {
        string rawTagName = tagMapRow.TagName;
        // The cleaned name is used only in the generated default point tag; the raw name feeds the
        // description and the ICCP point name.
        string tagName = Common.GetCleanIdentifier(rawTagName);

        // Map CSV data type to ICCP data type
        string rawDataType = tagMapRow.CsvDataType;

        // An empty data type is skipped silently, while a non-empty unknown type is logged. In
        // both cases neither counter advances.
        if (!processParams.DataTypeMap.TryGetValue(rawDataType, out string? rawMappedType))
        {
            if (!string.IsNullOrEmpty(rawDataType))
                Console.WriteLine($"     ERROR: undefined CSV data type \"{rawDataType}\" encountered for device - row skipped");

            return ("", "");
        }

        const string Longest = "ALOG";
        // Example: a configured "Status" is cut to "Stat", which maps to DIGI. Values shorter than
        // four characters are kept whole and then fail the lookup.
        string mappedType = rawMappedType.Length >= Longest.Length ? rawMappedType[..Longest.Length] : rawMappedType;

        // Nothing in this file catches this exception, so a bad DataTypeMap entry stops the
        // processing run.
        if (!s_mapTypes.TryGetValue(mappedType, out string? iccpType))
            throw new Exception($"Invalid ICCP data type \"{rawMappedType}\" defined for \"{rawDataType}\" in DataTypeMap setting");

        // Compute ICCP type and point index
        if (iccpType == "DIGI")
        {
            // The counter is incremented before it is read, so the first point of each type gets
            // index 1.
            indexes["digitalIndex"]++;
        }
        else
        {
            indexes["analogIndex"]++;
        }

        int index = iccpType == "DIGI" ? indexes["digitalIndex"] : indexes["analogIndex"];
        string tagPrefix = iccpType == "DIGI" ? "DV" : "AV";

        // Construct point names using normalized CSV field values
        string pointTag;

        // A non-empty output name, once cleaned, replaces the generated point tag.
        if (!string.IsNullOrEmpty(tagMapRow.OutputName))
        {
            pointTag = Common.GetCleanIdentifier(tagMapRow.OutputName);
        }
        else
        {
            // Example: company acronym "CO", device "SUB_A", tag "BRK 1" and the third DIGI point
            // give "CO_SUB_A-BRK_1:DIGI3".
            pointTag = $"{processParams.CompanyAcronym}_{deviceRecord.Acronym}-{tagName}:{iccpType}{index}";
        }

        // Example: the third DIGI point on device "SUB_A" gets "SUB_A-DV3".
        string signalReference = $"{deviceRecord.Acronym}-{tagPrefix}{index}";
        string scope = tagMapRow.Scope;

        // Indexing [0] cannot fail here, because an empty mapped type would already have failed
        // the s_mapTypes lookup and thrown.
        string description = $"{deviceRecord.Name} {char.ToUpper(rawMappedType[0])}{rawMappedType[1..]} {rawTagName} in {scope} scope -- {iccpType} {index}";
        string signalID = tagMapRow.SignalID;

        if (!string.IsNullOrEmpty(signalID))
            description += $", ID: {signalID}";

        // Build the ICCP point tag for the measurement
        string scopeSegment = scope == "VMD" ? "" : scope + "/";
        // The tripled braces emit literal braces. Example: VMD scope, tag "BRK 1" and type "Stat"
        // give "ICCP{BRK 1:Stat}", while scope "X" gives "ICCP{X/BRK 1:Stat}".
        string iccpPointName = $"ICCP{{{scopeSegment}{rawTagName}:{rawMappedType}}}";

        // Add to measurement table
        MeasurementOperations.GetMeasurementRecord(processParams.MeasurementTable, deviceRecord.ID, deviceRecord.HistorianID, processParams.SignalTypeIDs[iccpType], pointTag, iccpPointName, signalReference, 1.0D, description, signalID, processParams.MeasurementCache);

        // The raw tag and the raw mapped type are returned, and these are the values that dataset
        // packing and the configuration update use.
        return (rawTagName, rawMappedType);
    }
}

// Strongly-typed representation of device CSV row data
public class DeviceCSVRow
{
    /// <summary>
    /// Every property defaults to an empty string, so absent CSV columns never produce null.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public string TagMapFileName { get; set; } = string.Empty;
}
