/*
 * Reads, creates or updates measurement records keyed by signal reference, and prunes stale ones.
 * GetMeasurementRecord checks an optional caller-owned cache before querying the table. It returns
 * a matching record unchanged, or saves the new values, and returns the stored record. Any
 * exception is written to the console and null is returned. RemoveUnreferencedMeasurements uses
 * ParseSignalReferenceIndex to delete records of one device and signal type whose index is past
 * the last one still in use.
 */
using Gemstone.Data.Model;
using Gemstone.Numeric.EE;

namespace ICCPConfigLoader.TableOperations;

public static class MeasurementOperations
{
    public static Measurement? GetMeasurementRecord(TableOperations<Measurement> measurementOps, int deviceID,
        int? historianID, int signalTypeID, string pointTag, string alternateTag, string signalReference,
        double scale, string description, string signalID = "", Dictionary<string, Measurement>? cache = null)
    {
        try
        {
            Measurement? measurement = null;
            // On a cache miss, TryGetValue leaves measurement null, so the database query below
            // runs. With no cache, the query always runs.
            cache?.TryGetValue(signalReference, out measurement);
            measurement ??= measurementOps.QueryRecordWhere("SignalReference = {0}", signalReference);

            if (measurement is not null)
            {
                // The multiplier is compared with a 0.0001 tolerance, so a stored 1.00005 matches
                // a scale of 1.0. Internal, Subscribed and Enabled are not compared and are only
                // rewritten when another field differs.
                if (measurement.DeviceID == deviceID &&
                    measurement.HistorianID == historianID &&
                    measurement.SignalTypeID == signalTypeID &&
                    measurement.PointTag == pointTag &&
                    measurement.AlternateTag == alternateTag &&
                    Math.Abs(measurement.Multiplier - scale) < 0.0001D &&
                    measurement.Description == description)
                    return measurement;
            }
            else
            {
                // Create new measurement record
                measurement = measurementOps.NewRecord();

                // A caller-supplied signal ID applies only to new records. An empty or unparseable
                // string leaves the ID that NewRecord produced.
                if (!string.IsNullOrEmpty(signalID) && Guid.TryParse(signalID, out Guid signalGuid))
                    measurement.SignalID = signalGuid;
            }

            measurement.HistorianID = historianID;
            measurement.DeviceID = deviceID;
            measurement.PointTag = pointTag;
            measurement.AlternateTag = alternateTag;
            measurement.SignalReference = signalReference;
            measurement.SignalTypeID = signalTypeID;
            measurement.Multiplier = scale;
            measurement.Description = description;
            measurement.Internal = true;
            measurement.Subscribed = false;
            measurement.Enabled = true;

            // If PointID is 0, this is a new record, so ADD - otherwise it's an update, so UPDATE
            if (measurement.PointID == 0)
            {
                measurementOps.AddNewRecord(measurement);
                // Read back by signal reference so the returned and cached record carries its
                // assigned PointID.
                measurement = measurementOps.QueryRecordWhere("SignalReference = {0}", signalReference);
            }
            else
            {
                measurementOps.UpdateRecord(measurement);
            }

            // Only applies to GetMeasurementRecord with optional cache parameter
            if (cache is not null && measurement is not null)
                cache[signalReference] = measurement;

            return measurement;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error occurred while reading or creating Measurement record for \"{pointTag}: {description}\": {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Does nothing when lastIndex is 0 or less. With lastIndex 3, records whose references parse
    /// to indexes 1 through 5 lose 4 and 5, and a record with an empty reference parses to 0 and is
    /// kept.
    /// </summary>
    public static void RemoveUnreferencedMeasurements(TableOperations<Measurement> measurementOps, int lastIndex,
        int deviceID, int signalTypeID, string signalType)
    {
        if (lastIndex <= 0)
            return;

        IEnumerable<Measurement> measurements = measurementOps.QueryRecordsWhere(
                "DeviceID = {0} AND SignalTypeID = {1}", deviceID, signalTypeID)
            .Where(m => m is not null);

        int checkCount = 0;
        int removedCount = 0;
        DateTime lastProgressUpdate = DateTime.Now;

        foreach (Measurement measurement in measurements)
        {
            // Get index of measurement associated with existing record in database
            int index = ParseSignalReferenceIndex(measurement.SignalReference);

            if (index > lastIndex)
            {
                measurementOps.DeleteRecord(measurement);
                removedCount += 1;
            }

            checkCount += 1;

            // Progress is printed at most once every two seconds, so long scans show activity
            // without flooding the console.
            if ((DateTime.Now - lastProgressUpdate).TotalSeconds >= 2.0D)
            {
                Console.WriteLine($"        >> Checked {checkCount:N0} {signalType} measurements so far...");
                lastProgressUpdate = DateTime.Now;
            }
        }

        Console.WriteLine($"        Done! Checked {checkCount:N0} {signalType} measurements, {removedCount:N0} removed");
    }

    /// <summary>
    /// Null or empty references return 0, which the removal pass treats as never past lastIndex.
    /// Otherwise the Index parsed by SignalReference is returned.
    /// </summary>
    public static int ParseSignalReferenceIndex(string? signalReference)
    {
        if (string.IsNullOrEmpty(signalReference))
            return 0;

        // Get index of measurement associated with existing record in database
        SignalReference reference = new(signalReference);
        return reference.Index;
    }
}
