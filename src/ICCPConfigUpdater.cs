/*
 * Rebuilds the ICCP client configuration XML from a template, using the association names, point
 * list and packed data sets passed in. The AR name lists are checked first, then any existing
 * output file is copied to a .bak file, and the template is loaded. Limit values and association
 * ARs are set, and the data value, data set and transfer set sections are cleared and regenerated.
 * The result is saved over the configured path. Every template element is looked up through
 * GetElement, so a missing element throws before anything is saved.
 */
using System.Linq;
using System.Xml.Linq;

namespace ICCPConfigLoader;

public static class ICCPConfigUpdater
{
    public static void UpdateICCPConfig(ProcessParameters processParams, List<(string PointTag, string DataType)> points, List<PackedDataset> dataSets)
    {
        List<string> localArNames = processParams.LocalArNames;
        List<string> remoteArNames = processParams.RemoteArNames;

        // Validation runs before the backup, so a bad parameter set leaves both the current file
        // and its existing .bak untouched.
        if (localArNames.Count == 0 || remoteArNames.Count == 0)
            throw new InvalidOperationException("LocalArNames and RemoteArNames must each contain at least one name.");

        string configPath = processParams.Settings.SiscoICCPConfigPath;

        if (File.Exists(configPath))
        {
            Console.WriteLine("      Backing up existing ICCP config file...");
            // The overwrite flag means each run replaces the previous backup, so only one older
            // generation is kept.
            File.Copy(configPath, configPath + ".bak", true);
        }

        // The template is the base, not the current config file, so nothing in the current file
        // carries over into the new one.
        XDocument doc = XDocument.Load(processParams.Settings.ICCPConfigTemplatePath);
        XElement root = doc.Root ?? throw new InvalidOperationException("Template XML has no root element.");

        // Top-level MMS limits
        GetElement(root, "MaxDsTs").Value = processParams.Settings.MaxDatasets.ToString();
        // MaxDsTs and MaxDataSets both take the same MaxDatasets setting.
        GetElement(root, "MaxDataSets").Value = processParams.Settings.MaxDatasets.ToString();
        GetElement(root, "MaxMmsMsgSize").Value = processParams.Settings.MaxMmsMsgSize.ToString();

        // RemoteControlCenters / RemoteControlCenter (single instance)
        XElement rccs = GetElement(root, "RemoteControlCenters");
        // Count is forced to 1, but only the first RemoteControlCenter child is edited below,
        // because GetElement returns the first match.
        rccs.SetAttributeValue("Count", "1");

        XElement rcc = GetElement(rccs, "RemoteControlCenter");

        // Associations → single instance
        XElement associations = GetElement(rcc, "Associations");
        associations.SetAttributeValue("Count", "1");

        // Association: update MaxMmsMsgSize and Local/Remote ARs
        XElement assoc = GetElement(associations, "Association");
        GetElement(assoc, "MaxMmsMsgSize").Value = processParams.Settings.MaxMmsMsgSize.ToString();

        // Old ARs are removed before the insert position is computed, so the index counts only the
        // remaining children.
        RemoveChildrenByTag(assoc, "LocalAr");
        RemoveChildrenByTag(assoc, "RemoteAr");

        // Example: children [Name, LocalAr, RemoteAr, MaxMmsMsgSize] become [Name, MaxMmsMsgSize]
        // and nameIdx is 1. With two local names, they land at 1 and 2 and the remote names start
        // at 3. Without a Name element the index is 0 and the ARs go first.
        int nameIdx = GetIndexAfterTag(assoc, "Name");
        InsertElementsAt(assoc, "LocalAr", localArNames, nameIdx);
        InsertElementsAt(assoc, "RemoteAr", remoteArNames, nameIdx + localArNames.Count);

        // ClientObjects
        XElement clientObjects = GetElement(rcc, "ClientObjects");

        GetElement(clientObjects, "NumIccDv").Value = points.Count.ToString();
        // NumIccDs and NumDsTs both equal the data set count, because one transfer set is written
        // per data set below.
        GetElement(clientObjects, "NumIccDs").Value = dataSets.Count.ToString();
        GetElement(clientObjects, "NumDsTs").Value = dataSets.Count.ToString();

        // ClientDataValues
        XElement cdvs = GetElement(clientObjects, "ClientDataValues");
        // RemoveNodes clears the child nodes but not the attributes, so the Count attribute is
        // overwritten rather than recreated.
        cdvs.RemoveNodes();
        cdvs.SetAttributeValue("Count", points.Count.ToString());
        // The second tuple item is written verbatim as the DataType, and every value is marked
        // read-only.
        foreach ((string pointTag, string iccpTypeName) in points)
        {
            XElement cdv = new XElement("Cdv");
            XElement objName = new XElement("ObjName", pointTag);
            objName.SetAttributeValue("Scope", "ICC");
            cdv.Add(objName);
            cdv.Add(new XElement("DataType", iccpTypeName));
            cdv.Add(new XElement("ReadOnly", "Y"));
            cdvs.Add(cdv);
        }

        // ClientDataSets
        XElement sets = GetElement(clientObjects, "ClientDataSets");
        sets.RemoveNodes();
        sets.SetAttributeValue("Count", dataSets.Count.ToString());
        foreach (PackedDataset ds in dataSets)
        {
            XElement cds = new XElement("Cds");
            XElement name = new XElement("Name", ds.Name);
            name.SetAttributeValue("Scope", "ICC");
            cds.Add(name);

            cds.Add(new XElement("Transfer_Set_Name", "Y"));
            cds.Add(new XElement("Transfer_Set_Time_Stamp", "Y"));
            cds.Add(new XElement("DSConditions_Detected", "Y"));
            cds.Add(new XElement("Event_Code_Detected", "N"));
            cds.Add(new XElement("DefinedInServer", "N"));

            XElement cdsVars = new XElement("CdsVars");
            cdsVars.SetAttributeValue("Count", ds.Points.Count.ToString());
            // Each point is referenced by name as a Dv variable, so CdsVars Count matches
            // ds.Points.Count.
            foreach (string point in ds.Points)
            {
                XElement cdsVar = new XElement("CdsVar");
                cdsVar.SetAttributeValue("Scope", "ICC");
                cdsVar.SetAttributeValue("Type", "Dv");
                cdsVar.SetAttributeValue("Name", point);
                cdsVars.Add(cdsVar);
            }
            cds.Add(cdsVars);

            sets.Add(cds);
        }

        // ClientDataSetTransferSets
        XElement transferSets = GetElement(clientObjects, "ClientDataSetTransferSets");
        transferSets.RemoveNodes();
        transferSets.SetAttributeValue("Count", dataSets.Count.ToString());
        // Transfer sets follow the data set order and are linked by DsName, with fixed timing and
        // condition values.
        foreach (PackedDataset ds in dataSets)
        {
            XElement cdsts = new XElement("Cdsts");
            cdsts.Add(new XElement("DsName", ds.Name));
            cdsts.Add(new XElement("AssocName", "SiscoICCPAssociation"));
            cdsts.Add(new XElement("Interval", "10"));
            cdsts.Add(new XElement("Rbe", "Y"));
            cdsts.Add(new XElement("AllChangesReported", "N"));
            cdsts.Add(new XElement("BufferTime", "2"));
            cdsts.Add(new XElement("Integrity", "30"));
            cdsts.Add(new XElement("StartTime", "0"));
            cdsts.Add(new XElement("Critical", "N"));
            cdsts.Add(new XElement("BlockData", "N"));
            cdsts.Add(new XElement("Tle", "60"));
            cdsts.Add(new XElement("DsCondInterval", "N"));
            cdsts.Add(new XElement("DsCondIntegrity", "Y"));
            cdsts.Add(new XElement("DsCondChange", "Y"));
            cdsts.Add(new XElement("DsCondOperator", "N"));
            cdsts.Add(new XElement("DsCondExternal", "N"));
            transferSets.Add(cdsts);
        }

        // The file is written only here, so any earlier exception leaves the existing config file
        // unchanged.
        doc.Save(configPath);
    }

    private static XElement GetElement(XElement parent, string name)
    {
        // Only a direct child with an un-namespaced name matches, and the first one wins.
        return parent.Element(name) ?? throw new InvalidOperationException($"Bad template: missing <{name}> under <{parent.Name}>.");
    }

    private static int GetIndexAfterTag(XElement parent, string childTag)
    {
        // Returns the position just after the first matching child, or 0 when there is none, so an
        // insert then goes at the front.
        List<XElement> nodes = parent.Elements().ToList();
        for (int i = 0; i < nodes.Count; i++)
            if (nodes[i].Name.LocalName == childTag)
                return i + 1;
        return 0;
    }

    private static void RemoveChildrenByTag(XElement parent, string childTag)
    {
        parent.Elements(childTag).Remove();
    }

    private static void InsertElementsAt(XElement parent, string tag, List<string> values, int startIndex)
    {
        // The element children are snapshotted, all child nodes are removed, and the elements are
        // re-added with the new ones spliced in. Comments or text directly under the parent are
        // not re-added.
        List<XElement> existing = parent.Elements().ToList();
        parent.RemoveNodes();
        // Clamping turns an index past the end into an append, for example startIndex 5 with 3
        // existing children becomes 3.
        int safeStart = Math.Min(startIndex, existing.Count);
        List<XElement> newElements = values.Select(value => new XElement(tag, value)).ToList();
        existing.InsertRange(safeStart, newElements);

        foreach (XElement node in existing)
            parent.Add(node);
    }
}
