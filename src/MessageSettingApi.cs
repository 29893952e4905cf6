/*
 * Reads and writes the Message.config file as a list of database connection items under
 * "MessageConn"/"Items". Load builds an instance from the file, and Save serialises the same four
 * fields back. The constructor hooks Save to the Settings object's Save event, so raising that
 * event rewrites the file from the current Items.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Hosting;
using Message.Tool.工具类;
using MessagePlatform.DbconnectionServices;

namespace MessageSendApiServices
{
    /// <summary>
    /// The constructor is protected, so outside callers obtain an instance through Load or a
    /// subclass.
    /// </summary>
    public class MessageSettingApi
    {
        public Settings MessageCon { get; } = new Settings();

        protected MessageSettingApi()
        {
            // Without this subscription, changes made through MessageCon would never reach the
            // file.
            MessageCon.Save += Save;
        }

        /// <summary>
        /// 加载Message.config文件
        /// </summary>
        public static MessageSettingApi Load()
        {
            //空配置
            var reVal = new MessageSettingApi();
            var filePath = HostingEnvironment.MapPath("~/Message.config");
            string content;

            // A missing file yields an empty configuration; any other read failure throws, so a
            // later save cannot overwrite the real file.
            try
            {
                using (var reader = new StreamReader(filePath, Encoding.UTF8))
                {
                    content = reader.ReadToEnd();
                }
            }
            catch (FileNotFoundException)
            {
                //无文件
                return reVal;
            }

            var rootJsonObj = JsonObject.Parse(content);

            var messageConnJ = rootJsonObj["MessageConn"];
            // Only a "MessageConn" object with an "Items" array adds entries; otherwise the result
            // has no items.
            if (messageConnJ.HasProperty("Items"))
            {
                var itemListJson = messageConnJ["Items"];
                if (itemListJson.IsArray)
                {
                    foreach (JsonProperty itemAttr in itemListJson)
                    {
                        // The JSON key "Name" maps to DataBaseName, and Save writes it back under
                        // the same key.
                        var item = new ItemSettings()
                        {
                            ProjectName = (string)itemAttr["ProjectName"],
                            DataBaseName = (string) itemAttr["Name"],
                            ConnectionString = (string)itemAttr["ConnectionString"],
                            SiteCode = (string) itemAttr["SiteCode"]
                        };
                        // Items are appended in file order, so Save writes them back in that
                        // order.
                        reVal.MessageCon.Items.Add(item);
                    }
                }
            }
            return reVal;
        }

        /// <summary>
        /// 保存 Message.config文件
        /// </summary>
        public void Save()
        {
            // Locking on the instance keeps two Save calls on the same object from writing the
            // file at the same time.
            lock (this)
            {
                var jsonObj = new JsonObject();

                // All is used only to loop, and the lambda returns true so that every item is
                // visited, since All stops at the first false.
                MessageCon.Items.All(item =>
                {
                    var json = new JsonProperty();
                    json["ProjectName"] = item.ProjectName;
                    json["Name"] = item.DataBaseName;
                    json["ConnectionString"] = item.ConnectionString;
                    json["SiteCode"] = item.SiteCode;

                    jsonObj["MessageConn"]["Items"].Add(json);
                    return true;
                });

                var filePath = HostingEnvironment.MapPath("~/Message.config");
                var content = jsonObj.ToString();

                int count = 0;
                // Up to 10 attempts one second apart, for example while the file is held open
                // elsewhere; if all fail, the last error is raised.
                while (count++<10)
                {
                    try
                    {
                        // Passing false overwrites the file instead of appending to it.
                        using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
                        {
                            writer.Write(content);
                        }
                        break;
                    }
                    catch
                    {
                        // The counter is increased before each attempt, so it equals 10 on the
                        // tenth try and that failure is rethrown instead of sleeping.
                        if (count >= 10) throw;
                        Thread.Sleep(1000);
                    }


                }
            }
        }
    }


}
