using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Message.Tool.工具类
{
    /// <summary>
    /// 配置文件的JSON节点（基于Newtonsoft.Json）；读取不存在的键时就地创建空节点
    /// </summary>
    public class JsonObject : IEnumerable<JsonObject>
    {
        private JToken token;

        public JsonObject() : this(new JObject())
        {
        }

        internal JsonObject(JToken token)
        {
            this.token = token;
        }

        /// <summary>
        /// 解析JSON文本
        /// </summary>
        public static JsonObject Parse(string content)
        {
            return new JsonObject(JToken.Parse(content));
        }

        public JsonObject this[string key]
        {
            get
            {
                var obj = As<JObject>();
                if (obj[key] == null) obj[key] = JValue.CreateNull();
                return new JsonProperty(obj[key]);
            }
            set { As<JObject>()[key] = value == null ? JValue.CreateNull() : value.token; }
        }

        public bool HasProperty(string key)
        {
            return token is JObject obj && obj.ContainsKey(key);
        }

        public bool IsArray => token is JArray;

        /// <summary>
        /// 追加到数组，空节点变为数组
        /// </summary>
        public void Add(JsonObject node)
        {
            As<JArray>().Add(node.token);
        }

        /// <summary>
        /// 空节点变为T并替换到父节点中
        /// </summary>
        private T As<T>() where T : JContainer, new()
        {
            if (token.Type == JTokenType.Null)
            {
                var container = new T();
                if (token.Parent != null) token.Replace(container);
                token = container;
            }
            return (T)token;
        }

        public IEnumerator<JsonObject> GetEnumerator()
        {
            return ((JArray)token).Select(item => (JsonObject)new JsonProperty(item)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static implicit operator JsonObject(string value)
        {
            return new JsonProperty(new JValue(value));
        }

        public static explicit operator string(JsonObject node)
        {
            return (string)(node.token as JValue);
        }

        public override string ToString()
        {
            return token.ToString(Formatting.Indented);
        }
    }

    /// <summary>
    /// 对象的属性或数组的元素
    /// </summary>
    public class JsonProperty : JsonObject
    {
        public JsonProperty()
        {
        }

        internal JsonProperty(JToken token) : base(token)
        {
        }
    }
}
