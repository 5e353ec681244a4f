using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.WIC.WindowsMaster.Common
{
    public class FileService
    {
        /// <summary>
        /// Throws a plain Exception rather than FileNotFoundException, so callers must catch
        /// Exception.
        /// </summary>
        public void CheckFileExits(string filename)
        {
            if (!File.Exists(filename))
            {
                throw new Exception(filename + " doesn't exsit!");
            }
        }

        /// <summary>
        /// Read Json file asynchronously.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filename"></param>
        /// <returns></returns>
        public async Task<T> AsyncReadJson<T>(string filename)
        {
            // Empty or "null" file content deserializes to the default of T.
            return JsonConvert.DeserializeObject<T>(await AsyncReadText(filename));
        }

        /// <summary>
        /// Read Json file asynchronously.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public async Task<JObject> AyncReadJson(string filename)
        {
            return JsonConvert.DeserializeObject<JObject>(await AsyncReadText(filename));
        }

        /// <summary>
        /// Read text file asynchronously.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public async Task<string> AsyncReadText(string filename)
        {
            // Checks first so a missing file gives this method's message; the file can still
            // vanish before the open.
            CheckFileExits(filename);

            using StreamReader sr = File.OpenText(filename);
            return await sr.ReadToEndAsync();
        }
    }
}
