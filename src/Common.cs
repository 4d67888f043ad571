/*
 * Two text helpers for reading CSV input. GetCleanIdentifier turns a raw name into an uppercase
 * identifier. ParseCSVLine splits one CSV line into fields, honoring double quotes and
 * doubled-quote escapes.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ICCPConfigLoader;

public static class Common
{
    public static string GetCleanIdentifier(string value)
    {
        // Source tag names may contain spaces, lowercase, and punctuation outside the ICCP identifier
        // alphabet. Normalize to uppercase with underscores, then strip any remaining invalid characters.
        return Regex.Replace(value.Replace(" ", "_").ToUpperInvariant(), @"[^A-Z0-9\-!_\.@#\$]+", "");
    }

    public static string[] ParseCSVLine(string line)
    {
        List<string> fields = [];
        bool inQuotes = false;
        // Set once any part of the current field was quoted, so the whole field, including any
        // spaces outside the quotes, is kept untrimmed.
        bool wasQuoted = false;
        StringBuilder current = new();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote yields one literal quote: "a""b" becomes a"b.
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else
            {
                if (c == '"')
                {
                    inQuotes = true;
                    wasQuoted = true;
                }
                else if (c == ',')
                {
                    fields.Add(wasQuoted ? current.ToString() : current.ToString().Trim());
                    current.Clear();
                    wasQuoted = false;
                }
                else
                {
                    current.Append(c);
                }
            }
        }

        // The last field is always added, so an empty line gives one empty field and "a," gives
        // two fields.
        fields.Add(wasQuoted ? current.ToString() : current.ToString().Trim());

        return [.. fields];
    }
}
