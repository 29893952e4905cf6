using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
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

        /// <summary>
        /// errMsg of a POST route's answer, a JSON text sent as a string.
        /// </summary>
        public static string ErrMsg(string path, object body)
        {
            return (string)JObject.Parse(JsonConvert.DeserializeObject<string>(Text(Post(path, body))))["errMsg"];
        }

        public static readonly string WebRoot = Environment.GetEnvironmentVariable("WEBROOT");
        public static readonly string SqlServer = Environment.GetEnvironmentVariable("SQL_SERVER") ?? "127.0.0.1,1433";

        public static string ConnectionString(string dataBase)
        {
            return new SqlConnectionStringBuilder { DataSource = SqlServer, InitialCatalog = dataBase, UserID = "sa", Password = "pw" }.ConnectionString;
        }

        /// <summary>
        /// A new database made as on a real server: CREATE DATABASE, schema.sql, then the tests' data.sql.
        /// </summary>
        public static string CreateDatabase()
        {
            string name = "site" + Guid.NewGuid().ToString("N");
            Execute("master", "CREATE DATABASE " + name);
            Execute(name, File.ReadAllText(Path.Combine(WebRoot, "schema.sql")));
            Execute(name, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.sql")));
            return name;
        }

        public static void Execute(string dataBase, string sql)
        {
            using (var conn = new SqlConnection(ConnectionString(dataBase)))
            using (var cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static DataTable Query(string dataBase, string sql)
        {
            var dt = new DataTable();
            new SqlDataAdapter(sql, ConnectionString(dataBase)).Fill(dt);
            return dt;
        }

        /// <summary>
        /// ConnetMsgPlatform's body for a site on the stand-in.
        /// </summary>
        public static object Site(string siteCode, string dataBase)
        {
            return new { siteCode, serverIP = SqlServer, userName = "sa", passWord = "pw", dataBase };
        }
    }
}
