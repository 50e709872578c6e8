namespace MelletraConfigReader
{
    using System.Collections.Generic;
    using System.IO;

    // Reads "key=value" lines; a "[section]" line starts a section, keys before any section are in section ""
    class IniFile
    {
        public IniFile(string path)
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Contains("=") && !line.StartsWith(";") && !line.StartsWith("#"))
                {
                    int separator = line.IndexOf('=');
                    // Section and key are joined with "\n", which no line can contain, so pairs
                    // never collide. The line splits at the first '=', so "a=b=c" gives key "a"
                    // and value "b=c". A repeated key keeps the last value.
                    m_Values[section + "\n" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1);
                }
            }
        }

        // The trimmed value of the key, null when the file doesn't hold it
        public string GetTrimedValue(string section, string key)
        {
            string value;
            return m_Values.TryGetValue(section + "\n" + key, out value) ? value.Trim() : null;
        }

        protected Dictionary<string, string> m_Values = new Dictionary<string, string>();
    }
}
