using System;
using System.Data;
using System.Data.SqlClient;

namespace MessagePlatform.数据库访问服务
{
    /// <summary>
    /// SQL Server 数据库访问服务
    /// </summary>
    public class DbService
    {
        public string ConnectionString { get; set; }
        public int MinPoolSize { get; set; }
        public int MaxPoolSize { get; set; }
        public int ConnectionTimeout { get; set; }

        private SqlConnection CreateConnection()
        {
            var builder = new SqlConnectionStringBuilder(ConnectionString)
            {
                MinPoolSize = MinPoolSize,
                MaxPoolSize = MaxPoolSize,
                ConnectTimeout = ConnectionTimeout
            };
            return new SqlConnection(builder.ConnectionString);
        }

        /// <summary>
        /// 测试连接，失败时message为错误信息
        /// </summary>
        public bool TestConnection(out string message)
        {
            try
            {
                using (var conn = CreateConnection())
                {
                    conn.Open();
                }
                message = "";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 执行查询语句
        /// </summary>
        public DataTable QueryDataByCommandText(string sql)
        {
            var dt = new DataTable();
            using (var conn = CreateConnection())
            using (var adapter = new SqlDataAdapter(sql, conn))
            {
                adapter.Fill(dt);
            }
            return dt;
        }

        /// <summary>
        /// 执行不返回数据的语句
        /// </summary>
        public int ExecuteSqlNonQuery(string sql)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
