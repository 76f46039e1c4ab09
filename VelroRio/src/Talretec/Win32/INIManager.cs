/*
 * Looks up one INI value by scanning the file's lines in order: a bracketed header switches
 * whether the following lines are in the wanted section, and the first matching key there wins.
 * GetInt parses that text.
 */
using System;
using System.IO;
using System.Text;

namespace Talretec.Win32
{
    /// <summary>
    /// Reads values of an INI file; section and key are objects whose ToString() is the name.
    /// </summary>
    public static class INIManager
    {
        public static string GetString(object section, object key, string defaultValue, string path)
        {
            if (!File.Exists(path))
            {
                return defaultValue;
            }

            string sectionName = section.ToString();
            string keyName = key.ToString();
            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(path, Encoding.Default))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Headers are trimmed and compared ignoring case, so [ main ] selects Main;
                    // any other header ends the section.
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), sectionName, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                int equal = line.IndexOf('=');
                // The test 0 < equal skips lines without '=' and lines with an empty key.
                if (inSection && 0 < equal && string.Equals(line.Substring(0, equal).Trim(), keyName, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equal + 1).Trim();
                }
            }
            return defaultValue;
        }

        public static int GetInt(object section, object key, int defaultValue, string path)
        {
            int value;
            // A missing key yields empty text, which fails to parse, so defaultValue comes back.
            if (int.TryParse(GetString(section, key, string.Empty, path), out value))
            {
                return value;
            }
            return defaultValue;
        }
    }
}
