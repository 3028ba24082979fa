/*
 * Parameters a package can fill in beside the driver: a flat JSON object of string values in the
 * file name + ".json" in the folder of the given assembly. A missing or unreadable file means no
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    public class FillIns
    {
        public Action<string> onConsole = null;

        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

        public FillIns(Assembly assembly, string name)
        {
            onConsole?.Invoke("FillIns " + name);

            try
            {
                var file = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? string.Empty, name + ".json");
                if (!File.Exists(file))
                {
                    onConsole?.Invoke("FillIns - no file " + file);
                    return;
                }
                var read = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
                if (read != null)
                    parameters = read;
            }
            catch (Exception ex)
            {
                onConsole?.Invoke("FillIns - unreadable file: " + ex.Message);
            }
        }

        public string getParameter(string key, string fallback)
        {
            onConsole?.Invoke("FillIns.getParameter " + key);

            string value;
            if (key != null && parameters.TryGetValue(key, out value) && value != null)
                return value;
            return fallback;
        }
    }
}
