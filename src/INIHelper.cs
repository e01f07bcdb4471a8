/*
 * Reads and writes single values in an ini-style text file by loading all of its lines and
 * locating the key with one shared scan. Read returns the value from the matched line. Write
 * replaces that line, inserts inside the existing section, or appends a new section, then rewrites
 * the whole file.
 */
using System.Collections.Generic;
using System.IO;

namespace QQLanderApplication
{
    /// <summary>
    /// The settings file as ini text: "[section]" headers and "key=value" lines.
    /// </summary>
    class INIHelper
    {
        /// <summary>
        /// The file is reread on every Read and Write, so no content is kept between calls.
        /// </summary>
        private string m_path;

        public INIHelper(string path)
        {
            m_path = path;
        }

        public bool ExistINIFile()
        {
            return File.Exists(m_path);
        }

        /// <summary>
        /// Returns "" when the file, the section or the key is missing.
        /// </summary>
        public string Read(string section, string key)
        {
            if (!ExistINIFile())
            {
                return "";
            }
            List<string> lines = new List<string>(File.ReadAllLines(m_path));
            int section_end;
            int index = FindKey(lines, section, key, out section_end);
            if (index < 0)
            {
                return "";
            }
            // The value is everything after the first '=', trimmed, so the line " name = a=b "
            // gives "a=b".
            return lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void Write(string section, string key, string value)
        {
            List<string> lines = new List<string>();
            if (ExistINIFile())
            {
                lines.AddRange(File.ReadAllLines(m_path));
            }
            int section_end;
            int index = FindKey(lines, section, key, out section_end);
            string line = key + "=" + value;
            if (index >= 0)
            {
                lines[index] = line;
            }
            else if (section_end >= 0)
            {
                // Inserting at section_end puts the new key after the section's last non-blank
                // line, ahead of any trailing blank lines.
                lines.Insert(section_end, line);
            }
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(line);
            }
            File.WriteAllLines(m_path, lines.ToArray());
        }

        /// <summary>
        /// Gives the index of the key's line in the section, or -1; section_end is the index after
        /// the section's last line, or -1 when there is no such section.
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key, out int section_end)
        {
            bool in_section = false;
            section_end = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string text = lines[i].Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    // The header match is exact and case-sensitive. A repeated header turns the
                    // search on again, and section_end then follows the last copy.
                    in_section = text == "[" + section + "]";
                    if (in_section)
                    {
                        section_end = i + 1;
                    }
                }
                else if (in_section && text.Length > 0)
                {
                    int equal = text.IndexOf('=');
                    // Requiring equal > 0 skips lines that start with '='. The first matching key
                    // in the section wins.
                    if (equal > 0 && text.Substring(0, equal).Trim() == key)
                    {
                        return i;
                    }
                    // Any non-blank line, even one without '=', extends the section; blank lines
                    // do not.
                    section_end = i + 1;
                }
            }
            return -1;
        }
    }
}
