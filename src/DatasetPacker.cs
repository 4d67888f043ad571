namespace ICCPConfigLoader;

public static class DatasetPacker
{
    /// <summary>
    /// This constant is declared here and not used in the packing below.
    /// </summary>
    private const int Block2HdrMax = 96;

    // Per-point overhead added to the estimated encoded object name size.
    private const int ObjectNameOverhead = 50;

    // Bytes reserved from the maximum MMS message size when filling a dataset.
    private const int GuardBytes = 608;

    // Packs points into sequentially numbered datasets so that each dataset's estimated
    // encoded size stays within the configured maximum MMS message size less GuardBytes.
    // When sortTight is set, points are ordered by ascending estimated size first.
    public static List<PackedDataset> PackPointsIntoDatasets(ProcessParameters processParams, List<(string tagName, string dataType)> points, int startIndex = 1, int numberWidth = 2, string? domainName = null, bool sortTight = true)
    {
        // The same domain name is used for every point, so only tag length changes the estimates.
        // When the domain is null it is treated as empty.
        List<(string tagName, string dataType, int encSize)> measured = points.Select(p => (p.tagName, p.dataType, CalculateEstimatedPointSize(p.tagName, domainName))).ToList();

        if (sortTight)
            measured.Sort((a, b) => a.encSize.CompareTo(b.encSize));

        List<PackedDataset> datasets = [];
        int dsIndex = startIndex;

        // This limit is clamped to 0, so with a MaxMmsMsgSize at or below GuardBytes every point
        // throws below instead of producing empty datasets.
        int targetMax = Math.Max(0, processParams.Settings.MaxMmsMsgSize - GuardBytes);

        List<string> currentDataset = [];
        int used = 0;

        string DatasetName(int index)
        {
            // The number is padded to numberWidth but can grow past it. With width 2: 7 gives "07"
            // and 123 gives "123".
            int paddedWidth = Math.Max(numberWidth, index.ToString().Length);
            return processParams.Settings.DatasetPrefix + index.ToString().PadLeft(paddedWidth, '0');
        }

        void Flush()
        {
            datasets.Add(new PackedDataset { Name = DatasetName(dsIndex), Points = currentDataset, EstimatedBytes = used });
            currentDataset = [];
            used = 0;
            dsIndex++;
        }

        foreach ((string tagName, string dataType, int encSize) in measured)
        {
            // A point that cannot fit even in an empty dataset stops the whole pack, because no
            // dataset could ever hold it.
            if (encSize > targetMax)
                throw new InvalidOperationException($"Point '{tagName}' of type '{dataType}' at estimated {encSize:N0} bytes exceeds available MMS PDU size ({targetMax:N0} bytes) for dataset '{DatasetName(dsIndex)}'.");

            // This is a greedy first-fit in order, so a dataset is closed as soon as the next
            // point would overflow it, and points are never reordered to fill gaps.
            if (used + encSize > targetMax)
                Flush();

            currentDataset.Add(tagName);
            used += encSize;
        }

        if (currentDataset.Count > 0)
            Flush();

        return datasets;
    }

    private static int GetEncodedLength(int n)
    {
        // BER length encoding: 1 byte if < 128, else 1 + ceil(bits/8)
        return n >= 128 ? 1 + (BitLength(n) + 7) / 8 : 1;
    }

    private static int GetVisibleStringSize(string visibleString)
    {
        int asn1Bytes = System.Text.Encoding.ASCII.GetByteCount(visibleString);
        int encLen = GetEncodedLength(asn1Bytes);
        // 2 bytes of tag overhead + encoded length bytes + ASN.1 content
        return 2 + encLen + asn1Bytes;
    }

    private static int GetObjectNameSize(string? domain, string tag)
    {
        // The 4 bytes cover the fixed framing around the domain and item strings in the estimate.
        int fieldsSize = 4 + GetVisibleStringSize(domain ?? "") + GetVisibleStringSize(tag);
        int encLen = GetEncodedLength(fieldsSize);
        // 2 bytes of tag overhead + encoded length bytes + field content
        return 2 + encLen + fieldsSize;
    }

    private static int CalculateEstimatedPointSize(string tagName, string? domainName)
    {
        return GetObjectNameSize(domainName, tagName) + ObjectNameOverhead;
    }

    private static int BitLength(int n)
    {
        if (n == 0) return 0;
        int count = 0;
        for (uint x = (uint)n; x > 0; x >>= 1) count++;
        return count;
    }
}
