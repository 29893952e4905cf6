using System;
using System.Data;
using System.Linq;
using Xunit;

namespace MessageSendApiServices.Tests
{
    public class SendMessageTests
    {
        private const string Path = "api/Message/SendMessage";

        /// <summary>
        /// A site registered through ConnetMsgPlatform on a new database; gives its siteCode.
        /// </summary>
        private static string Site(out string db, string sql = null)
        {
            db = Service.CreateDatabase();
            if (sql != null) Service.Execute(db, sql);
            Assert.Equal("添加成功", Service.ErrMsg("api/Message/ConnetMsgPlatform", Service.Site("S" + db, db)));
            return "S" + db;
        }

        private static string Send(string siteCode, string scheme, string tousers, string infoLevel, string infoContent)
        {
            return Service.ErrMsg(Path, new { siteCode, SchemeName = scheme, tousers, infoLevel, infoContent });
        }

        private static DataRow Queued(string db, string infoContent)
        {
            return Service.Query(db, "SELECT * FROM Notification_Info_Real").Rows.Cast<DataRow>()
                .Single(r => (string)r["消息内容"] == infoContent);
        }

        [Fact]
        public void QueuesAVersion10Message()
        {
            string siteCode = Site(out string db);
            Assert.Equal("添加成功", Send(siteCode, "工单通知", "u7,u8", "2", "张三\n10点\n11点"));
            var row = Queued(db, "张三\n10点\n11点");
            Assert.Equal(new object[] { "工单通知", "张三\n10点\n11点", "u7,u8", 2, "短信推送", 1 },
                new[] { row[0], row[1], row[2], row[4], row[5], row[6] });
            Assert.True(Math.Abs((DateTime.Now - DateTime.Parse((string)row[3])).TotalMinutes) < 5);
        }

        [Fact]
        public void ChecksTheContentAgainstTheTemplate()
        {
            string siteCode = Site(out _);
            Assert.Equal("消息内容与模板不匹配", Send(siteCode, "工单通知", "u1", "1", "张三\n10点"));
            Assert.Equal("添加成功", Send(siteCode, "固定短信", "u1", "1", "x"));

            string jsonSite = Site(out string db, "INSERT INTO 配置_系统信息表 VALUES ('消息解析规则版本', '2.0')");
            Assert.Equal("添加成功", Send(jsonSite, "工单通知", "u1", "1", "{\"name\":\"张三\",\"time\":\"10点\"}"));
            Assert.Equal("消息内容与模板不匹配", Send(jsonSite, "工单通知", "u1", "1", "{\"name\":\"张三\"}"));
            Queued(db, "{\"name\":\"张三\",\"time\":\"10点\"}");
        }

        [Fact]
        public void EmptyToUsersComeFromTheSchemesGroup()
        {
            string siteCode = Site(out string db);
            Assert.Equal("添加成功", Send(siteCode, "工单通知", "", "1", "李四\n9点\n10点"));
            Assert.Equal("u1,u2", Queued(db, "李四\n9点\n10点")["接收人"]);
            Assert.Equal("对应角色查不到用户", Send(siteCode, "空组通知", "", "1", "x"));
        }

        [Fact]
        public void RefusesBadInput()
        {
            string siteCode = Site(out _);
            Assert.Equal("消息等级只能为(1、2、3)", Send(siteCode, "工单通知", "u1", "4", "a\nb\nc"));
            Assert.Equal("推送方式内容错误(平台弹框/短信推送/公众号推送)", Send(siteCode, "邮件通知", "u1", "1", "a"));
            Assert.Equal("推送方式包含短信推送，短信模板ID不能为0或者为NULL", Send(siteCode, "无模板短信", "u1", "1", "a"));
            Assert.Equal("推送方式包含短信推送，短信模板ID不能为0或者为NULL", Send(siteCode, "空模板短信", "u1", "1", "a"));
            Assert.Equal("推送方案未找到对应配置，请检查", Send(siteCode, "没有的方案", "u1", "1", "a"));
            Assert.Equal("siteCode未找到对应数据库链接，请检查", Send("NO_SUCH_SITE", "工单通知", "u1", "1", "a"));
            Assert.Equal("推送方案名称不能为空", Send(siteCode, "", "u1", "1", "a"));
        }
    }
}
