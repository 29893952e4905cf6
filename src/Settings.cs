using System;
using System.Collections.Generic;

namespace MessagePlatform.DbconnectionServices
{
    /// <summary>
    /// 消息平台数据库连接配置（Message.config）
    /// </summary>
    public class Settings
    {
        public List<ItemSettings> Items { get; } = new List<ItemSettings>();

        public event Action Save;
    }

    /// <summary>
    /// 站点数据库连接
    /// </summary>
    public class ItemSettings
    {
        public string ProjectName { get; set; }
        public string DataBaseName { get; set; }
        public string ConnectionString { get; set; }
        public string SiteCode { get; set; }
    }
}

namespace Message.ThirdParty.ThirdPartSettings
{
    /// <summary>
    /// 阿里云短信设置
    /// </summary>
    public class SettingAliyun
    {
        public string SignName { get; set; }
        public string Appkey { get; set; }
        public string AppSecret { get; set; }
    }

    /// <summary>
    /// 微信设置
    /// </summary>
    public class SettingWechat
    {
        public string AppID { get; set; }
    }

    /// <summary>
    /// 平台设置：CloudPlatform 不为0时为云平台，mainStationConn 为总域数据库连接
    /// </summary>
    public class SettingPlatForm
    {
        public string CloudPlatform { get; set; }
        public string companyNames { get; set; }
        public string companyType { get; set; }
        public string mainStationConn { get; set; }
    }

    /// <summary>
    /// 界面service端口
    /// </summary>
    public class SettingInterface
    {
        public string Port { get; set; }
    }

    /// <summary>
    /// 埃莫(MQTT)设置
    /// </summary>
    public class SettingEmq
    {
        public string Port { get; set; }
        public string IP { get; set; }
    }
}
