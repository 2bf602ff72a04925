/*
 * The per-install parameters of a driver: a JSON file named after the driver beside its
 * assembly (name + ".json"), read once. A key such as "API:Url" names the nested value
 * {"API": {"Url": ...}}; a missing file or key gives the caller's fallback.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    public class FillIns
    {
        private readonly JObject values_ = null;                //the file's content, null when absent

        public FillIns(Assembly assembly, string name)
        {
            string file = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? string.Empty, name + ".json");
            if (File.Exists(file)) { values_ = JObject.Parse(File.ReadAllText(file)); }
        }

        public string getParameter(string key, string fallback)
        {
            JToken value = values_;
            foreach (string part in key.Split(':')) { value = (value as JObject)?[part]; }
            return (value == null || value.Type == JTokenType.Null) ? fallback : value.ToString();
        }
    }
}
