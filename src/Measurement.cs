using Gemstone.Data.Model;
using Gemstone.Expressions.Model;

namespace ICCPConfigLoader;

/// <summary>
/// A record of the host's Measurement table. A new measurement gets a new SignalID.
/// </summary>
public class Measurement
{
    [PrimaryKey(true)]
    public int PointID { get; set; }

    [DefaultValueExpression("Guid.NewGuid()")]
    public Guid SignalID { get; set; }

    public int? HistorianID { get; set; }

    public int? DeviceID { get; set; }

    public string PointTag { get; set; } = string.Empty;

    public string? AlternateTag { get; set; }

    public int SignalTypeID { get; set; }

    public string? SignalReference { get; set; }

    public double Multiplier { get; set; }

    public string? Description { get; set; }

    public bool Internal { get; set; }

    public bool Subscribed { get; set; }

    public bool Enabled { get; set; }
}
