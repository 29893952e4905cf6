/*
 * Reads ThirdPart.config and fills five settings objects: SMS, WeChat, MQTT, interface port and
 * platform. Each value is copied only when its key is present, so absent keys keep whatever the
 * settings objects start with. Load is the only member here that reads the file, and nothing here
 * writes it.
 */
using System.IO;
using System.Text;
using System.Web.Hosting;
using Message.ThirdParty;
using Message.ThirdParty.ThirdPartSettings;
using Message.Tool.工具类;

namespace MessageSendApiServices
{
    public class MessageThirdPartSettingApi
    {
        /// <summary>
        /// The properties are get-only, but the objects they hold are filled in by Load.
        /// </summary>
        public SettingAliyun AliYunMessage { get; } = new SettingAliyun();
        public SettingWechat WechartSetting { get; } = new SettingWechat();
        public SettingPlatForm PlatFormSetting { get; } = new SettingPlatForm();
        public SettingInterface interfaceMsgSeeting { get; } = new SettingInterface();
        public SettingEmq emqSeeting { get; } = new SettingEmq();


        /// <summary>
        /// 加载三方配置文件
        /// </summary>
        public static MessageThirdPartSettingApi Load()
        {
            var reVal = new MessageThirdPartSettingApi();
            var filePath = HostingEnvironment.MapPath("~/ThirdPart.config");
            string content;
            try
            {
                using (var reader = new StreamReader(filePath, Encoding.UTF8))
                {
                    content = reader.ReadToEnd();
                }
            }
            catch
            {
                return reVal;
            }


            var rootJsonObj = JsonObject.Parse(content);
            //阿里云短信设置
            var aliYunMsg = rootJsonObj["AliYunMessage"];
            if (aliYunMsg.HasProperty("SignName")) reVal.AliYunMessage.SignName = (string) aliYunMsg["SignName"];
            if (aliYunMsg.HasProperty("Appkey")) reVal.AliYunMessage.Appkey = (string) aliYunMsg["Appkey"];
            if (aliYunMsg.HasProperty("AppSecret")) reVal.AliYunMessage.AppSecret = (string) aliYunMsg["AppSecret"];

            //微信设置
            var wechart = rootJsonObj["Wechat"];
            if (wechart.HasProperty("AppID")) reVal.WechartSetting.AppID = (string) wechart["AppID"];

            //埃莫设置
            var emq = rootJsonObj["Mqtt"];
            // Port is kept as a string, as read from the JSON, with no numeric check.
            if (emq.HasProperty("Port")) reVal.emqSeeting.Port = (string) emq["Port"];
            if (emq.HasProperty("IP")) reVal.emqSeeting.IP= (string)emq["IP"];

            //界面service
            var interfacePort = rootJsonObj["InterfacePort"];
            if (interfacePort.HasProperty("Port")) reVal.interfaceMsgSeeting.Port = (string) interfacePort["Port"];

            // The four platform keys are read independently, so a file can set any subset of them.
            var platformSet = rootJsonObj["PlatForm"];
            if (platformSet.HasProperty("CloudPlatform")) reVal.PlatFormSetting.CloudPlatform = (string) platformSet["CloudPlatform"];
            if (platformSet.HasProperty("companyNames")) reVal.PlatFormSetting.companyNames = (string)platformSet["companyNames"];
            if (platformSet.HasProperty("companyType")) reVal.PlatFormSetting.companyType = (string)platformSet["companyType"];
            if (platformSet.HasProperty("mainStationConn")) reVal.PlatFormSetting.mainStationConn = (string)platformSet["mainStationConn"];
           
            return reVal;
        }
    }
}
