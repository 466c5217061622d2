namespace TorlevikIni
{
    using System;
    using System.IO;

    /// <summary>
    /// Reads a plain INI file: [SECTION] lines and KEY=value lines, names compared without case.
    /// </summary>
    public class IniFile
    {
        private string path;

        public IniFile(string iniPath)
        {
            path = iniPath;
        }

        /// <summary>
        /// The value of the key in the section, "" when the file, the section or the key is missing.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(path))
            {
                return "";
            }
            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = line.Substring(1, line.Length - 2).Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int equal = line.IndexOf('=');
                if (inSection && equal > 0 && line.Substring(0, equal).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equal + 1).Trim();
                }
            }
            return "";
        }
    }
}
