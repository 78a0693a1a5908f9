using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace BaldrPatcher.Helpers
{
    public static class RequestHelper
    {
        private static readonly HttpClient _client = new HttpClient();

        /// <summary>The answer's body as text; a failed answer throws.</summary>
        public static Task<string> Get(string url) => _client.GetStringAsync(url);

        /// <summary>Posts the files (and the fields, where given) as a multipart form; returns the answer's body.</summary>
        public static async Task<Stream> PostMultipartDownloadFile(string url, Dictionary<string, FormFile> files, Dictionary<string, string> fields)
        {
            using var content = new MultipartFormDataContent();
            foreach (var (key, file) in files)
                content.Add(new ByteArrayContent(await File.ReadAllBytesAsync(file.FilePath)), key, file.Name);
            foreach (var (key, value) in fields ?? new Dictionary<string, string>())
                content.Add(new StringContent(value), key);

            var response = await _client.PostAsync(url, content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync();
        }
    }
}
