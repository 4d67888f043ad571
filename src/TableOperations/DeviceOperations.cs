/*
 * Finds a device by acronym and makes sure its stored node, historian, protocol, name and
 * connection string match the given values. A matching record is returned untouched; otherwise a
 * new record is added or the existing one is updated. Any exception is written to the console and
 * null is returned, so callers must handle a missing device.
 */
using Gemstone.Data.Model;

namespace ICCPConfigLoader.TableOperations;

public static class DeviceOperations
{
    public static Device? GetDeviceRecord(TableOperations<Device> deviceOps, Guid nodeID, int? historianID, int? protocolID, string deviceAcronym, string deviceName, string connectionString, bool enabled)
    {
        try
        {
            Device? device = deviceOps.QueryRecordWhere("Acronym = {0}", deviceAcronym);

            if (device is not null)
            {
                // Enabled and IsConcentrator are not compared, so a change to only those fields
                // returns the record without saving.
                if (device.NodeID == nodeID && device.HistorianID == historianID && device.ProtocolID == protocolID && device.Name == deviceName && device.ConnectionString == connectionString)
                    return device;
            }
            else
            {
                // Create new device record
                device = deviceOps.NewRecord();
            }

            device.NodeID = nodeID;
            device.Acronym = deviceAcronym;
            device.Name = deviceName;
            device.HistorianID = historianID;
            device.ProtocolID = protocolID;
            device.ConnectionString = connectionString;
            device.IsConcentrator = false;

            // Only update enabled state of new devices
            if (device.ID == 0)
            {
                device.Enabled = enabled;

                // Add new device
                deviceOps.AddNewRecord(device);
                // Read back by acronym so the returned record carries the ID the database
                // assigned.
                device = deviceOps.QueryRecordWhere("Acronym = {0}", deviceAcronym);
            }
            else
            {
                // Update existing device record
                deviceOps.UpdateRecord(device);
            }

            return device;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error occurred while reading or creating Device record for \"{deviceName}\": {ex.Message}");
            return null;
        }
    }
}
