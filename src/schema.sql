-- 站点数据库的表（SQL Server）
CREATE TABLE Notification_消息配置表 (
    ID int NOT NULL PRIMARY KEY,
    消息类型 nvarchar(100) NOT NULL,
    推送组 nvarchar(100) NULL,
    推送方式 nvarchar(100) NULL,
    短信模板ID int NULL,
    公众号模板ID int NULL,
    公众号路径 nvarchar(200) NULL,
    小程序路由 nvarchar(200) NULL
);

CREATE TABLE Notification_消息模板表 (
    ID int NOT NULL PRIMARY KEY,
    模板编号 nvarchar(100) NULL,
    模板解析规则 nvarchar(1000) NULL,
    解析参数 nvarchar(1000) NULL
);

CREATE TABLE FLOW_GROUPS (
    机构ID int NOT NULL PRIMARY KEY,
    名称 nvarchar(100) NOT NULL
);

CREATE TABLE FLOW_USER_ROLE (
    用户ID nvarchar(100) NOT NULL,
    机构ID int NOT NULL
);

CREATE TABLE 配置_系统信息表 (
    配置项名称 nvarchar(100) NOT NULL,
    配置项值 nvarchar(1000) NULL
);

-- 待推送消息，列序同 SendMessage 的 INSERT
CREATE TABLE Notification_Info_Real (
    消息类型 nvarchar(100) NOT NULL,
    消息内容 nvarchar(4000) NULL,
    接收人 nvarchar(4000) NULL,
    创建时间 datetime NOT NULL,
    消息等级 int NOT NULL,
    推送方式 nvarchar(100) NULL,
    消息配置ID int NOT NULL
);

-- 总域数据库（云平台）的企业信息
CREATE TABLE CIV_门户_企业信息表 (
    企业代码 nvarchar(50) NOT NULL PRIMARY KEY,
    企业名称 nvarchar(200) NULL,
    企业类型 nvarchar(50) NULL
);
