using System.IO;
using Newtonsoft.Json;

namespace BelteVik.Helper.Common
{
    /// <summary>
    /// Reads and writes a settings object as an indented JSON file.
    /// </summary>
    public static class JsonConfigReader
    {
        public static T ReadConfigFromFile<T>(string path)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public static void WriteToJsonFile<T>(T obj, string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonConvert.SerializeObject(obj, Formatting.Indented));
        }
    }
}
