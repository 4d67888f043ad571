using Gemstone.Data.Model;
using Gemstone.Expressions.Model;

namespace ICCPConfigLoader;

/// <summary>
/// A record of the host's Device table. A new device takes AccessID, FramesPerSecond and
/// MeasurementReportingInterval from the settings registered under the "Settings" symbol.
/// </summary>
public class Device
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public Guid NodeID { get; set; }

    public string Acronym { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public int? HistorianID { get; set; }

    public int? ProtocolID { get; set; }

    public string ConnectionString { get; set; } = string.Empty;

    [DefaultValueExpression("Settings.DefaultAccessID")]
    public int AccessID { get; set; }

    public bool IsConcentrator { get; set; }

    [DefaultValueExpression("Settings.DefaultFramesPerSecond")]
    public int FramesPerSecond { get; set; }

    [DefaultValueExpression("Settings.DefaultMeasurementReportingInterval")]
    public int MeasurementReportingInterval { get; set; }

    public bool Enabled { get; set; }
}
