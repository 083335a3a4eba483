using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// Read and write an INI file
    /// </summary>
    public class IniFileProcessor
    {
        // Constants for the file extension
        private const string INI_FILE_EXTENSION = ".ini";

        /// <summary>
        /// Private members
        /// </summary>
        private string fileNamePath;
        /// <summary>
        /// Section names keep the case they had in the file. Lookups by the Get methods and
        /// WritePrivateProfileString ignore case, but WritePrivateProfileSection uses the exact name.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> ini = new Dictionary<string, Dictionary<string, string>>();

        public IniFileProcessor(string fileNamePath)
        {
            // Check something has been supplied
            if (String.IsNullOrEmpty(fileNamePath))
            {
                throw new Exception("No file name passed.");
            }

            // The extension check ignores case, so ".INI" is accepted. Any other extension throws,
            // even if the file content is valid.
            if (INI_FILE_EXTENSION != Path.GetExtension(fileNamePath).ToLower())
            {
                throw new Exception(String.Format("{0} is not an INI file. It must have an '{1}' extension.", fileNamePath, INI_FILE_EXTENSION));
            }

            if (!File.Exists(fileNamePath))
            {
                throw new Exception(String.Format("File {0} doesn't exist.", fileNamePath));
            }

            // Load our INI contents into the collection
            ini = LoadIniFile(fileNamePath);
        }

        /// <summary>
        /// Retrieve @key token if available
        /// 
        /// Return NULL if no entries
        /// </summary>
        public string GetPrivateProfileString(string section, string key)
        {
            string retVal = null;

            string actualSection = null;
            string actualKey = null;

            // A linear scan that ignores case. The first matching section wins, which matters only
            // when two sections differ only by case.
            foreach (string s in this.ini.Keys)
            {
                // A null section or key throws NullReferenceException here instead of returning
                // null.
                if (section.ToLower() == s.ToLower())
                {
                    actualSection = s;
                    break;
                }
            }

            if (actualSection != null)
            {
                foreach (string k in this.ini[actualSection].Keys)
                {
                    if (key.ToLower() == k.ToLower())
                    {
                        actualKey = k;
                        break;
                    }
                }
            }

            if (actualKey != null)
            {
                retVal = this.ini[actualSection][actualKey];
            }

            return retVal;
        }

        /// <summary>
        /// Retrieve @key token if available and convert to an integer
        /// 
        /// Return NULL if no entries
        /// </summary>
        public int? GetPrivateProfileInt(string section, string key)
        {
            int? retVal = null;

            string val = GetPrivateProfileString(section, key);

            int i32Val;
            if (!String.IsNullOrEmpty(val))
            {
                // Unparseable text returns null, the same result as a missing key, so callers
                // cannot tell the two apart.
                if (Int32.TryParse(val, out i32Val))
                {
                    retVal = i32Val;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Retrieve @key token if available and convert to a short
        /// 
        /// Return NULL if no entries
        /// </summary>
        public short? GetPrivateProfileShort(string section, string key)
        {
            short? retVal = null;

            string val = GetPrivateProfileString(section, key);

            Int16 i16Val;
            if (!String.IsNullOrEmpty(val))
            {
                if (Int16.TryParse(val, out i16Val))
                {
                    retVal = i16Val;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Retrieve @key token if available and convert to a boolean
        /// 
        /// Return NULL if no entries
        /// </summary>
        public bool? GetPrivateProfileBool(string section, string key)
        {
            bool? retVal = null;

            string val = GetPrivateProfileString(section, key);

            if (!String.IsNullOrEmpty(val))
            {
                // Any value outside these eight words, such as "on", gives null, not false.
                switch (val.ToLower().Trim())
                {
                    case "true":
                    case "yes":
                    case "y":
                    case "1":
                        {
                            retVal = true;

                            break;
                        }

                    case "false":
                    case "no":
                    case "n":
                    case "0":
                        {
                            retVal = false;

                            break;
                        }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns a copy, so changing the result does not affect the stored settings. An unknown
        /// section gives null.
        /// </summary>
        public Dictionary<string, string> GetPrivateProfileSection(string section)
        {
            Dictionary<string, string> retVal = null;
            string actualSection = null;

            foreach (string s in this.ini.Keys)
            {
                if (section.ToLower() == s.ToLower())
                {
                    actualSection = s;
                    break;
                }
            }

            if (!String.IsNullOrEmpty(actualSection))
            {
                retVal = new Dictionary<string, string>(this.ini[actualSection]);
            }

            return retVal;
        }

        /// <summary>
        /// Set an ini value
        /// </summary>
        public void WritePrivateProfileString(string section, string key, string value)
        {
            // Section and key are found ignoring case, as the Get methods do; a new section is
            // added. Each write rewrites the whole file.
            string actualSection = section;
            foreach (string s in this.ini.Keys)
            {
                if (section.ToLower() == s.ToLower())
                {
                    actualSection = s;
                    break;
                }
            }

            if (!this.ini.ContainsKey(actualSection))
            {
                this.ini[actualSection] = new Dictionary<string, string>();
            }

            string actualKey = key;
            foreach (string k in this.ini[actualSection].Keys)
            {
                if (key.ToLower() == k.ToLower())
                {
                    actualKey = k;
                    break;
                }
            }

            this.ini[actualSection][actualKey] = value;

            SaveIniFileToDisk();
        }

        /// <summary>
        /// Set an ini section
        /// </summary>
        public void WritePrivateProfileSection(string section, Dictionary<string, string> data)
        {
            // The caller's dictionary is stored by reference, so later changes to it show up in
            // the next save.
            this.ini[section] = data;

            SaveIniFileToDisk();
        }

        /// <summary>
        /// Get a list of the section names
        /// </summary>
        public List<string> GetPrivateProfileSectionNames()
        {
            return new List<string>(ini.Keys);
        }

        #region Helper Methods

        /// <summary>
        /// This is the main INI parsing code. It produces a 
        /// dictionary of dictionaries. The main dictionary
        /// is indexed by the Section name, and that object
        /// is a collection of Key/Value pairs indexed by Key.
        /// 
        /// Basically, using the INI syntax
        /// 
        /// iniFile[Section][Key] == Value
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> LoadIniFile(string fileNamePath)
        {
            Dictionary<string, Dictionary<string, string>> iniFile = new Dictionary<string, Dictionary<string, string>>();

            // FileShare.ReadWrite lets the file be read while another process holds it open for
            // writing.
            using (FileStream fs = new FileStream(fileNamePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Code page 437 is used for reading, and SaveIniFileToDisk writes with it too.
                using (StreamReader reader = new StreamReader(fs, Encoding.GetEncoding(437)))
                {
                    string line;
                    string sectionName = null;
                    Dictionary<string, string> sectionValue = null;

                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (!String.IsNullOrEmpty(line))
                        {
                            // Identify when we are starting to deal with a new section and get set up to start recording the undelying key/value pairs
                            if ('[' == line[0])
                            {
                                // Trim removes every leading '[' and trailing ']'. A line such as
                                // "[a]x" gives "a]x". A repeated section name throws on Add.
                                sectionName = line.Trim(new char[] { '[', ']' });
                                sectionValue = new Dictionary<string, string>();
                                iniFile.Add(sectionName, sectionValue);
                            }
                            else
                            {
                                // We must have key/value pairs here, not '[' char at the beginning of the string
                                string[] keyValue = line.Split(new char[] { '=' }, 2);
                                // Lines without '=' are skipped silently. This includes ';'
                                // comments, which are therefore lost when the file is saved.
                                if (2 == keyValue.Length)
                                {
                                    string key = keyValue[0].Trim();
                                    string value = keyValue[1].Trim();

                                    if (sectionValue != null)
                                    {
                                        if (!sectionValue.ContainsKey(key))
                                        {
                                            sectionValue.Add(key, value);
                                        }
                                        else
                                        {
                                            throw new Exception(String.Format("Duplicate key '{0}' in the '{1}' section. Invalid INI file format.", key,
                                                (null == sectionName ? "???" : sectionName)));
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("A [section] must be specified before any Key/Value pairs.");
                                    }
                                }
                            }
                        }
                    }
                }
            }

            this.fileNamePath = fileNamePath;

            return iniFile;
        }

        /// <summary>
        /// Helper method to update the underlying INI file with the current configuration i.e. values added via the 
        /// WritePrivateProfileString and WritePrivateProfileSection methods
        /// </summary>
        private void SaveIniFileToDisk()
        {
            // Truncate empties the existing file before writing. Comments, blank lines and any
            // lines that were skipped are not kept.
            using (FileStream fs = new FileStream(fileNamePath, FileMode.Truncate, FileAccess.Write, FileShare.Read))
            {
                using (StreamWriter writer = new StreamWriter(fs, Encoding.GetEncoding(437)))
                {
                    foreach (string section in this.ini.Keys)
                    {
                        writer.WriteLine(String.Format("[{0}]", section));

                        foreach (string key in this.ini[section].Keys)
                        {
                            writer.WriteLine(String.Format("{0}={1}", key, this.ini[section][key]));
                        }
                    }
                }
            }
        }

        #endregion
    }
}
