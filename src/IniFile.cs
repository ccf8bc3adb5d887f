/*
 * Looks up single values in an INI-style text file whose path is fixed when the object is built.
 * Each lookup rereads the whole file and tracks the latest [section] header, then returns the
 * first line in the named section whose key matches, ignoring case.
 */
using System;
using System.IO;
namespace SolteRex
{
    public class IniFile
    {
        private string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        //Returns the value of Key in [Section], or "" where either is absent.
        public string IniReadValue(string Section, string Key)
        {
            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                // A line with no '=' or with '=' first gives eq <= 0 and is skipped; key lines
                // before any header have current null, so they never match a non-null Section.
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(current, Section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, eq).Trim(), Key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return "";
        }
    }
}
