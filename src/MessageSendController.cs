/*
 * Exposes two POST endpoints that work against per-site SQL Server databases listed in a persisted
 * settings file. ConnetMsgPlatform is the registration step. It tests the submitted database
 * credentials and, in cloud mode, checks the site against a main database. It then appends a site
 * entry and saves the settings. SendMessage only works for a siteCode registered this way. It
 * resolves the connection string, checks the request against the scheme's configuration row, and
 * inserts a row into Notification_Info_Real. Both endpoints answer with a JSON string holding
 * statusCode ("0" success, "-1" failure) and errMsg.
 */
using Message.ThirdParty;
using MessagePlatform.DbconnectionServices;
using MessagePlatform.数据库访问服务;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace MessageSendApiServices
{
    /// <summary>
    /// Both actions are served under this prefix, for example POST api/Message/SendMessage. Each
    /// reloads the settings on every call instead of caching them.
    /// </summary>
    [RoutePrefix("api/Message")]
    public class MessageSendController : ApiController
    {
        [HttpPost]
        [Route("SendMessage")]
        //消息推送
        public string SendMessage([FromBody] dynamic modelObject)
        {
            // A missing body returns null rather than the JSON error shape that every other
            // failure uses.
            if (modelObject == null)
                return null;
            // Any exception below is caught and returned as its full text, for example from
            // int.Parse on a non-numeric infoLevel or template ID. Callers then get that text
            // instead of JSON.
            try
            {
                JObject jo = new JObject();
                MessageSettingApi messageSetting = MessageSettingApi.Load();
                MessageControllerOper op = new MessageControllerOper();
                List<ItemSettings> items = messageSetting.MessageCon.Items;
                //获取siteCode对应连接字符串
                string siteCode = modelObject.siteCode.ToString();
                // Find takes the first entry whose SiteCode matches. The null-conditional operator
                // turns an unknown siteCode into null, which the next check rejects.
                string tmpConnectionString = items.Find(x => x.SiteCode == siteCode)?.ConnectionString;
                if (string.IsNullOrEmpty(tmpConnectionString))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "siteCode未找到对应数据库链接，请检查");
                    return JsonConvert.SerializeObject(jo);
                }

                string tmpSchemeName = modelObject.SchemeName.ToString();
                string tmpToUsers = modelObject.tousers.ToString();
                string tmpInfoLevelText = modelObject.infoLevel.ToString();
                string tmpInfoContent = modelObject.infoContent.ToString();
                if (string.IsNullOrEmpty(tmpSchemeName))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "推送方案名称不能为空");
                    return JsonConvert.SerializeObject(jo);
                }
                // The scheme's configuration row is read before recipients are checked, because an
                // empty tousers falls back to this row's 推送组 value. ISNULL turns a NULL group into
                // an empty string.
                string strSql = "select ISNULL(推送组,'') as 推送组,ID ,推送方式 ,短信模板ID,公众号模板ID  from  Notification_消息配置表 where 消息类型='{0}' ";
                strSql = string.Format(strSql, EscapeSql(tmpSchemeName));
                DataTable tmpDt = op.ExecQueryDataTable(strSql, tmpConnectionString);


                // With no explicit recipients, the users of the role group named in 推送组 are used.
                // For example, a group whose roles hold users 7 and 9 gives tousers "7,9". If the
                // scheme row is also missing, the reported error concerns empty recipients, not
                // the missing scheme.
                if (string.IsNullOrEmpty(tmpToUsers))
                {
                    if (tmpDt.Rows.Count > 0)
                    {
                        string tmpGroup = tmpDt.Rows[0]["推送组"].ToString();

                        strSql = @"select 用户ID from FLOW_USER_ROLE 
                                    inner join (
                                    select 机构ID from FLOW_GROUPS where 名称='{0}' ) a on FLOW_USER_ROLE.机构ID=a.机构ID";

                        strSql = string.Format(strSql, EscapeSql(tmpGroup));
                        DataTable dt = op.ExecQueryDataTable(strSql, tmpConnectionString);
                        if (dt.Rows.Count > 0)
                        {
                            List<string> tmpUsers = new List<string>();
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                DataRow dr = dt.Rows[i];
                                tmpUsers.Add(dr["用户ID"].ToString());
                            }
                            tmpToUsers = string.Join(",", tmpUsers);
                        }
                        else
                        {
                            jo.Add("statusCode", "-1");
                            jo.Add("errMsg", "对应角色查不到用户");
                            return JsonConvert.SerializeObject(jo);
                        }


                    }
                    else
                    {

                        jo.Add("statusCode", "-1");
                        jo.Add("errMsg", "消息接收人不能为空");
                        return JsonConvert.SerializeObject(jo);
                    }
                }
                // int.Parse throws on non-numeric text, which goes to the catch. Only the values
                // 1, 2 and 3 pass the check that follows.
                int tmpInfoLevel = int.Parse(tmpInfoLevelText);
                if (tmpInfoLevel != 1 && tmpInfoLevel != 2 && tmpInfoLevel != 3)
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "消息等级只能为(1、2、3)");
                    return JsonConvert.SerializeObject(jo);
                }



                // This check only matters when tousers was supplied, because the fallback path
                // above has already returned on an empty table.
                if (tmpDt.Rows.Count < 1)
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "推送方案未找到对应配置，请检查");
                    return JsonConvert.SerializeObject(jo);
                }
                string tmpMsgWay = tmpDt.Rows[0]["推送方式"].ToString();
                if (string.IsNullOrEmpty(tmpMsgWay))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "推送方式不能为空");
                    return JsonConvert.SerializeObject(jo);
                }
                // Contains is used so that a value combining several ways passes, as long as at
                // least one of the three names appears.
                if (!tmpMsgWay.Contains("平台弹框") && !tmpMsgWay.Contains("短信推送") && !tmpMsgWay.Contains("公众号推送"))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "推送方式内容错误(平台弹框/短信推送/公众号推送)");
                    return JsonConvert.SerializeObject(jo);
                }
                // A way that includes SMS needs a non-null, non-zero SMS template ID. The
                // public-account check below follows the same rule. A non-numeric ID throws and
                // reaches the catch.
                if (tmpMsgWay.Contains("短信推送") && (tmpDt.Rows[0]["短信模板ID"] == DBNull.Value || int.Parse(tmpDt.Rows[0]["短信模板ID"].ToString()) == 0))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "推送方式包含短信推送，短信模板ID不能为0或者为NULL");
                    return JsonConvert.SerializeObject(jo);
                }
                if (tmpMsgWay.Contains("公众号推送") && (tmpDt.Rows[0]["公众号模板ID"] == DBNull.Value || int.Parse(tmpDt.Rows[0]["公众号模板ID"].ToString()) == 0))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "推送方式包含公众号推送，公众号模板ID不能为0或者为NULL");
                    return JsonConvert.SerializeObject(jo);
                }
                //消息解析规则版本
                string tmpMsgRuleVersion = "";
                // This queries the SQL Server system catalog for a SiteCode column on 配置_系统信息表. If
                // that column exists, the rule version is fixed at "1.0" and the table's own
                // version entry is not read.
                strSql = @"SELECT* FROM syscolumns INNER JOIN sysobjects ON sysobjects.id = syscolumns.id WHERE syscolumns.name = 'SiteCode' AND sysobjects.name = '配置_系统信息表' ";
                DataTable tmpVersionDt = op.ExecQueryDataTable(strSql, tmpConnectionString);
                if (tmpVersionDt.Rows.Count > 0)
                {
                    tmpMsgRuleVersion = "1.0";
                }
                else
                {
                    // Without that column, the version comes from the 消息解析规则版本 entry, falling back
                    // to "1.0" when the entry is absent.
                    strSql = "select 配置项值 from  配置_系统信息表 where 配置项名称='消息解析规则版本'";
                    tmpVersionDt = op.ExecQueryDataTable(strSql, tmpConnectionString);
                    if (tmpVersionDt.Rows.Count > 0)
                    {
                        tmpMsgRuleVersion = tmpVersionDt.Rows[0]["配置项值"].ToString();
                    }
                    else
                    {
                        tmpMsgRuleVersion = "1.0";
                    }
                }



                // The scheme's ID, the rule version and the push way together let
                // ValidateInfoContent match infoContent against the scheme's template. A false
                // result stops the request before anything is written.
                int tmpId = int.Parse(tmpDt.Rows[0]["ID"].ToString());
                if (!op.ValidateInfoContent(tmpInfoContent, tmpId, tmpMsgRuleVersion, tmpConnectionString, tmpMsgWay))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "消息内容与模板不匹配");
                    return JsonConvert.SerializeObject(jo);
                }

                // The VALUES list is positional, so its seven items must follow the column order
                // of Notification_Info_Real. The level is left unquoted as a number, while the ID
                // is quoted.
                string tmpSql = "INSERT INTO  Notification_Info_Real Values ('{0}','{1}','{2}','{3}',{4},'{5}','{6}')";
                // The timestamp is the server's local time in "yyyy-MM-dd HH:mm:ss" form. Text
                // values pass through EscapeSql before formatting.
                tmpSql = string.Format(tmpSql, EscapeSql(tmpSchemeName), EscapeSql(tmpInfoContent), EscapeSql(tmpToUsers), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), tmpInfoLevel, EscapeSql(tmpMsgWay), tmpId.ToString());

                op.ExecQueryNoneData(tmpSql, tmpConnectionString);

                jo.Add("statusCode", "0");
                jo.Add("errMsg", "添加成功");
                return JsonConvert.SerializeObject(jo);
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// Registers a new site database. Only a successful connection test, plus the cloud-mode
        /// company check when that mode is on, leads to the settings being saved.
        /// </summary>
        [HttpPost]
        [Route("ConnetMsgPlatform")]
        public string ConnetMsgPlatform([FromBody] dynamic modelObject)
        {
            // As in SendMessage, an exception returns its text instead of JSON. This includes
            // int.Parse failing on the CloudPlatform setting.
            try
            {
                JObject jo = new JObject();
                string tmpSiteCode = modelObject.siteCode.ToString();
                string tmpServerIP = modelObject.serverIP.ToString();
                string tmpUserName = modelObject.userName.ToString();
                string tmpPassWord = modelObject.passWord.ToString();
                string tmpDataBase = modelObject.dataBase.ToString();

                if (string.IsNullOrEmpty(tmpSiteCode))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "siteCode不能为空");
                    return JsonConvert.SerializeObject(jo);
                }

                // Both settings objects are loaded fresh. Appending to items below changes
                // messageSetting, and its Save call persists the new entry.
                MessageSettingApi messageSetting = MessageSettingApi.Load();
                MessageThirdPartSettingApi thirdpart = MessageThirdPartSettingApi.Load();
                List<ItemSettings> items = messageSetting.MessageCon.Items;
                //检查站点号是否存在
                foreach (var item in items)
                {
                    // An already registered siteCode returns status "0" straight away. The
                    // submitted connection details are then neither tested nor stored, so an
                    // existing entry cannot be replaced through this call.
                    if (item.SiteCode == tmpSiteCode)
                    {
                        jo.Add("statusCode", "0");
                        jo.Add("errMsg", "数据库连接已存在。");
                        return JsonConvert.SerializeObject(jo);
                    }
                }
                if (string.IsNullOrEmpty(tmpServerIP))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "serverIP不能为空");
                    return JsonConvert.SerializeObject(jo);
                }
                if (string.IsNullOrEmpty(tmpUserName))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "userName不能为空");
                    return JsonConvert.SerializeObject(jo);
                }

                if (string.IsNullOrEmpty(tmpPassWord))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "passWord不能为空");
                    return JsonConvert.SerializeObject(jo);
                }
                if (string.IsNullOrEmpty(tmpDataBase))
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "dataBase不能为空");
                    return JsonConvert.SerializeObject(jo);
                }


                // The builder assembles the connection string from the separate fields rather than
                // concatenating text.
                SqlConnectionStringBuilder tmpConnBuilder = new SqlConnectionStringBuilder();
                tmpConnBuilder.DataSource = tmpServerIP;
                tmpConnBuilder.InitialCatalog = tmpDataBase;
                tmpConnBuilder.UserID = tmpUserName;
                tmpConnBuilder.Password = tmpPassWord;
                string tmpConn = tmpConnBuilder.ConnectionString;

                //连接对象
                DbService dbserv = new DbService();
                dbserv.ConnectionString = tmpConn;
                // These pool and timeout values apply only to this test object and are not stored
                // in the saved entry.
                dbserv.MinPoolSize = 8;
                dbserv.MaxPoolSize = 512;
                dbserv.ConnectionTimeout = 120;
                string tmpStrError;
                if (dbserv.TestConnection(out tmpStrError))
                {
                    //是否是云平台
                    string tmpCloudPlatform = thirdpart.PlatFormSetting.CloudPlatform;
                    string tmpmainStationConn = thirdpart.PlatFormSetting.mainStationConn;
                    string strSql = "SELECT 企业名称 , 企业类型  FROM CIV_门户_企业信息表 where 企业代码='{0}' ";
                    // Any nonzero CloudPlatform value turns on cloud mode. The same DbService
                    // instance is then pointed at the main database, which replaces the site
                    // connection it had just tested.
                    if (int.Parse(tmpCloudPlatform) != 0)
                    {
                        //查询总域数据库中的站点
                        dbserv.ConnectionString = tmpmainStationConn;
                        dbserv.MinPoolSize = 8;
                        dbserv.MaxPoolSize = 512;
                        dbserv.ConnectionTimeout = 120;
                        string tmpmainError;
                        if (dbserv.TestConnection(out tmpmainError))
                        {
                            // The site must exist as a 企业代码 in the main database's company table.
                            // Otherwise registration is refused even though the site database
                            // connected.
                            DataTable dt = dbserv.QueryDataByCommandText(string.Format(strSql, EscapeSql(tmpSiteCode)));
                            if (dt.Rows.Count < 1)
                            {
                                jo.Add("statusCode", "-1");
                                jo.Add("errMsg", "云模式下，未找到企业信息,请输入正确的站点号。");
                                return JsonConvert.SerializeObject(jo);
                            }

                        }
                        else
                        {
                            jo.Add("statusCode", "-1");
                            jo.Add("errMsg", "云模式下，总域数据库连接失败");
                            return JsonConvert.SerializeObject(jo);
                        }
                    }
                    // ProjectName and SiteCode both take the site code. DataBaseName joins server
                    // and database, for example "srv" and "Msg" give "srv/Msg".
                    ItemSettings item = new ItemSettings();
                    item.ProjectName = tmpSiteCode;
                    item.DataBaseName = tmpServerIP + "/" + tmpDataBase;
                    item.ConnectionString = tmpConn;
                    item.SiteCode = tmpSiteCode;
                    items.Add(item);

                    // Once saved, this entry is what SendMessage's Find locates by siteCode.
                    messageSetting.Save();


                }
                else
                {
                    jo.Add("statusCode", "-1");
                    jo.Add("errMsg", "数据库连接失败");
                    return JsonConvert.SerializeObject(jo);
                }

                jo.Add("statusCode", "0");
                jo.Add("errMsg", "添加成功");
                return JsonConvert.SerializeObject(jo);
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal. For example,
        /// O'Brien becomes O''Brien. Null stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

    }
}
