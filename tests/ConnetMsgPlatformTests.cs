using System;
using System.IO;
using Xunit;

namespace MessageSendApiServices.Tests
{
    public class ConnetMsgPlatformTests
    {
        private const string Path = "api/Message/ConnetMsgPlatform";

        [Fact]
        public void RegistersTheSiteInMessageConfigOnce()
        {
            string db = Service.CreateDatabase(), siteCode = "S" + db;
            Assert.Equal("添加成功", Service.ErrMsg(Path, Service.Site(siteCode, db)));
            string config = File.ReadAllText(System.IO.Path.Combine(Service.WebRoot, "Message.config"));
            Assert.Contains("\"SiteCode\": \"" + siteCode + "\"", config);
            Assert.Contains("\"Name\": \"" + Service.SqlServer + "/" + db + "\"", config);
            Assert.Equal("数据库连接已存在。", Service.ErrMsg(Path, Service.Site(siteCode, "other")));
        }

        [Fact]
        public void RefusesAnEmptyFieldAndADatabaseThatCannotBeOpened()
        {
            Assert.Equal("dataBase不能为空", Service.ErrMsg(Path, Service.Site("S_EMPTY", "")));
            Assert.Equal("数据库连接失败", Service.ErrMsg(Path, Service.Site("S_MISSING", "nosuchdb")));
        }

        [Fact]
        public void CloudModeNeedsTheSiteCodeInTheMainStation()
        {
            string main = Service.CreateDatabase(), site = Service.CreateDatabase();
            string file = System.IO.Path.Combine(Service.WebRoot, "ThirdPart.config");
            string saved = File.ReadAllText(file);
            File.WriteAllText(file, "{\"PlatForm\": {\"CloudPlatform\": \"1\", \"mainStationConn\": \""
                + Service.ConnectionString(main).Replace("\\", "\\\\") + "\"}}");
            try
            {
                Assert.Equal("云模式下，未找到企业信息,请输入正确的站点号。", Service.ErrMsg(Path, Service.Site("S_NOT_MAIN", site)));
                Assert.Equal("添加成功", Service.ErrMsg(Path, Service.Site("S_MAIN", site)));
            }
            finally
            {
                File.WriteAllText(file, saved);
            }
        }
    }
}
