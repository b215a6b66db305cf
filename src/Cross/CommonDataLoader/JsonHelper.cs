using System.IO;
using Newtonsoft.Json;

namespace MIRIVO.Cross.CommonDataLoader
{
    public static class JsonHelper
    {
        /// <summary>
        /// Deserializes the embedded resource of the given manifest name.
        /// </summary>
        public static T JsonLoader<T>(string resourceName)
        {
            using (var stream = typeof(JsonHelper).Assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }
    }
}
