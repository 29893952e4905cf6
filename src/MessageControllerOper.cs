/*
 * Checks that a message body carries every value that the message type's SMS and official account
 * templates need, and runs SQL against a given connection string. ValidateInfoContent loads the
 * template rules through ExecQueryDataTable and compares them with the body. For version "1.0" the
 * body is newline-separated lines and the rules point at line indexes; for other versions it is a
 * JSON object whose keys must cover the rule's names. Both SQL helpers build a new DbService with
 * the same pool settings and test the connection first. If the test fails, the query helper
 * returns an empty table, while ExecQueryNoneData throws.
 */
using MessagePlatform.数据库访问服务;
using Message.ThirdParty;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace MessageSendApiServices
{
    public class MessageControllerOper
    {
        /// <summary>
        /// 验证消息体是否是所需的参数格式
        /// </summary>
        /// <param name="infoContent"></param>
        /// <returns></returns>
        public bool ValidateInfoContent(string infoContent, int MessTypeId, string version, string connectStr, string infoDistribution)
        {
            bool isValid = true;
            if (version == "1.0")
            {
                // The body is split on "\n" only, so a body sent with "\r\n" keeps a trailing "\r"
                // on each line; only the number of lines is used below.
                string[] contentArr = infoContent.Split(new string[] { "\n" }, StringSplitOptions.None);

                string sql = @"select m.模板编号 as 公众号模板编号,m.模板解析规则 as 公众号模板解析规则, n.模板编号 as 短信模板编号,n.模板解析规则 as 短信模板解析规则, 公众号路径,小程序路由,消息类型 from Notification_消息配置表 p left join Notification_消息模板表 m on p.公众号模板ID=m.ID left join Notification_消息模板表 n on p.短信模板ID=n.ID where p.ID={0}";

                // An id with no configuration row, or a failed connection, gives an empty table,
                // and the Rows[0] reads below then throw instead of returning false.
                DataTable dt = ExecQueryDataTable(string.Format(sql, MessTypeId), connectStr);

                string GZHAnalysis = "";
                string SMAnalysis = "";
                // SMS and official account are both checked when both are chosen. Popup alone
                // skips validation entirely.
                if (infoDistribution.Contains("短信推送"))
                {
                    SMAnalysis = dt.Rows[0]["短信模板解析规则"].ToString();
                }
                if (infoDistribution.Contains("公众号推送"))
                {
                    GZHAnalysis = dt.Rows[0]["公众号模板解析规则"].ToString();

                }
                else if (infoDistribution.Contains("平台弹框") && !infoDistribution.Contains("短信推送"))
                {
                    // This is reached only when neither official account nor SMS push is chosen. A
                    // distribution naming none of the three channels skips this branch and leaves
                    // both rules empty. It then passes, since Split always returns at least one
                    // line.
                    return true;
                }
                // Line indexes named by both rules are pooled here, so the highest index across
                // the two channels decides the result.
                List<int> lIndexMark = new List<int>();
                if (!string.IsNullOrEmpty(SMAnalysis))
                {
                    // A rule is a list of comma-separated entries of the form name:source, where
                    // source may hold several parts split by '|'. Each part containing "data" must
                    // begin with it, and the digits after those four characters are the line
                    // index. For example, "first:data0|data2,remark:data1" adds 0, 2 and 1. An
                    // entry without ':' throws on temp[1].
                    string[] arrSM = SMAnalysis.Split(',');
                    for (int i = 0; i < arrSM.Length; i++)
                    {
                        string[] temp = arrSM[i].Split(':');
                        if (temp[1].Split('|').Length > 1)
                        {
                            for (int j = 0; j < temp[1].Split('|').Length; j++)
                            {
                                string temp2 = temp[1].Split('|')[j];
                                if (temp2.Contains("data"))
                                {
                                    lIndexMark.Add(int.Parse(temp2.Substring(4)));
                                }
                            }
                        }
                        else
                        {
                            if (temp[1].Contains("data"))
                            {
                                lIndexMark.Add(int.Parse(temp[1].Substring(4)));
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(GZHAnalysis))
                {
                    // The official account rule is parsed the same way as the SMS rule.
                    string[] arrGZH = GZHAnalysis.Split(',');
                    for (int i = 0; i < arrGZH.Length; i++)
                    {
                        string[] temp = arrGZH[i].Split(':');

                        if (temp[1].Split('|').Length > 1)
                        {
                            for (int j = 0; j < temp[1].Split('|').Length; j++)
                            {
                                string temp2 = temp[1].Split('|')[j];
                                if (temp2.Contains("data"))
                                {
                                    lIndexMark.Add(int.Parse(temp2.Substring(4)));
                                }
                            }
                        }
                        else
                        {
                            if (temp[1].Contains("data"))
                            {
                                lIndexMark.Add(int.Parse(temp[1].Substring(4)));
                            }
                        }
                    }
                }
                // A rule without any "dataN" token needs no particular line, so 0 is taken then.
                int maxValue = lIndexMark.DefaultIfEmpty(0).Max();
                // Indexes are zero-based: with a maximum of 2, a body of three lines passes and a
                // body of two lines fails.
                if (maxValue > contentArr.Length - 1)
                {
                    isValid = false;
                }
            }
            else
            {
                // Other versions expect a JSON object; a JSON array or plain value makes this cast
                // throw.
                var objJson = (Newtonsoft.Json.Linq.JObject)JsonConvert.DeserializeObject(infoContent);

                // This query reads a different template column, which holds key names split by '|'
                // rather than line rules.
                string sql = @"select m.解析参数 as 公众号模板解析规则, n.解析参数 as 短信模板解析规则 from Notification_消息配置表 p left join Notification_消息模板表 m on p.公众号模板ID=m.ID left join Notification_消息模板表 n on p.短信模板ID=n.ID where p.ID={0}";
                DataTable dt = ExecQueryDataTable(string.Format(sql, MessTypeId), connectStr);

                // A channel without a template reads as DBNull, whose text is empty. Splitting it
                // gives one empty name, so choosing that channel then requires an empty key in the
                // body.
                string[] arrGZH = dt.Rows[0]["公众号模板解析规则"].ToString().Split('|');
                string[] arrSM = dt.Rows[0]["短信模板解析规则"].ToString().Split('|');
                Newtonsoft.Json.Linq.JToken jtoken;
                if (infoDistribution.Contains("短信推送"))
                {
                    for (int j = 0; j < arrSM.Length; j++)
                    {
                        // Every missing key clears isValid, and the loop does not stop at the
                        // first miss. Unlike version "1.0", both channels can be checked for one
                        // message.
                        if(!objJson.TryGetValue(arrSM[j], out jtoken))
                        {
                            isValid = false;
                        }
                    }
                }
                if (infoDistribution.Contains("公众号推送"))
                {
                    for (int i = 0; i < arrGZH.Length; i++)
                    {
                        // Key lookup is an exact, case-sensitive match.
                        if (!objJson.TryGetValue(arrGZH[i], out jtoken))
                        {
                            isValid = false;
                        }
                    }
                }
            }
            return isValid;
        }

        /// <summary>
        /// 执行返回数据的SQL语句
        /// </summary>
        /// <param name="sql"></param>
        public DataTable ExecQueryDataTable(string sql, string connectStr)
        {
            // Each call builds its own DbService and configures it before testing the connection.
            DbService dbAccessService = new DbService();
            dbAccessService.ConnectionString = connectStr;
            dbAccessService.MinPoolSize = 8;
            dbAccessService.MaxPoolSize = 512;
            dbAccessService.ConnectionTimeout = 120;
            string message;
            bool testConnectSuccessful = dbAccessService.TestConnection(out message);
            if(testConnectSuccessful)
            {
                return dbAccessService.QueryDataByCommandText(sql);
            }
            else
            {
                // A failed test is not reported: the caller gets an empty table, and the test
                // message is dropped.
                return new DataTable();
            }
            
        }

        /// <summary>
        /// 执行不返回值的SQL语句
        /// </summary>
        /// <param name="sql"></param>
        public void ExecQueryNoneData(string sql, string connectStr)
        {
            // The service is configured the same way as in ExecQueryDataTable.
            DbService dbAccessService = new DbService();
            dbAccessService.ConnectionString = connectStr;
            dbAccessService.MinPoolSize = 8;
            dbAccessService.MaxPoolSize = 512;
            dbAccessService.ConnectionTimeout = 120;
            string message;
            bool testConnectSuccessful = dbAccessService.TestConnection(out message);
            if(testConnectSuccessful)
            {
                dbAccessService.ExecuteSqlNonQuery(sql);
            }
            else
            {
                // A failed connection test throws, so the caller does not report success.
                throw new Exception(message);
            }
        }

    }

}
