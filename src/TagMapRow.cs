/*
 * One row of the tag mapping; Scope defaults to "VMD" when not set.
 */
namespace ICCPConfigLoader;

public class TagMapRow
{
    public string TagName { get; set; } = string.Empty;
    public string OutputName { get; set; } = string.Empty;
    public string CsvDataType { get; set; } = string.Empty;
    public string SignalID { get; set; } = string.Empty;
    public string Scope { get; set; } = "VMD";
}
