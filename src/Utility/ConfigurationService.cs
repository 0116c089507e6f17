/*
 * Reads named configurations from NAME.cfg in the program's folder and serves their values by key.
 * The file is read again on each GetConfig call.
 */
using System.Collections.Generic;
using System.IO;
using SSA.CoreData;

namespace Utility
{
    public interface IConfigurationService
    {
        /// <summary>
        /// Returns the named configuration, read from NAME.cfg in the program's folder (one key=value a line)
        /// </summary>
        IConfig GetConfig(string name);
    }

    class ConfigurationService : IConfigurationService
    {
        public IConfig GetConfig(string name)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(Path.Combine(ServiceFactoryClass.Folder, name + ".cfg")))
            {
                int split = line.IndexOf('=');
                // Lines with no '=' or nothing before it are skipped. The split is at the first
                // '=', so "Port = 9000=x" gives key "Port" and value "9000=x", and a later line
                // with the same key wins.
                if (split > 0)
                {
                    values[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
            return new FileConfig(values);
        }
    }

    class FileConfig : IConfig
    {
        private Dictionary<string, string> _values;

        public FileConfig(Dictionary<string, string> values)
        {
            _values = values;
        }

        public string GetValue(string key)
        {
            // Throws KeyNotFoundException for a key that is not in the file.
            return _values[key];
        }
    }
}
