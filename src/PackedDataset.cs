/*
 * A named group of point tags that becomes one client data set.
 */
namespace ICCPConfigLoader;

public class PackedDataset
{
    public string Name { get; set; } = string.Empty;
    public List<string> Points { get; set; } = new List<string>();
    public int EstimatedBytes { get; set; }
}
