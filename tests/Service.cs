using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MessageSendApiServices.Tests
{
    /// <summary>
    /// The running service, as test.sh starts it: SERVICE_URL, SQL_SERVER and WEBROOT.
    /// </summary>
    public static class Service
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("SERVICE_URL") ?? "http://127.0.0.1:8080/";
        public static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(Url) };

        public static HttpResponseMessage Post(string path, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return Client.PostAsync(path, content).Result;
        }

        public static string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }
    }
}
