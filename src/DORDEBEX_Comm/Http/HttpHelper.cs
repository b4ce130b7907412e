using System.Text;
using System.Text.Json;
using DORDEBEX_Common.Log;

namespace DORDEBEX_Comm.Http
{
    public static class HttpHelper
    {
        private static readonly HttpClient Client = new HttpClient();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// Posts the body as JSON and reads the reply as T; request and reply are logged under
        /// name. A server that does not answer throws.
        /// </summary>
        public static T Post<T>(string url, object body, string name)
        {
            string request = JsonSerializer.Serialize(body, JsonOptions);
            WriteLog.Write_Log("HttpHelper", name, "请求", $"{url} {request}");
            using HttpResponseMessage response = Client.PostAsync(url, new StringContent(request, Encoding.UTF8, "application/json")).Result;
            string reply = response.Content.ReadAsStringAsync().Result;
            WriteLog.Write_Log("HttpHelper", name, "响应", $"{(int)response.StatusCode} {reply}");
            return JsonSerializer.Deserialize<T>(reply, JsonOptions);
        }
    }
}
