// 替身（stand-in）：fastJSON 在此无法获得，只实现 SDK 调用的 JSON.Instance.ToObject，
// 交给框架自带的 JavaScriptSerializer 解析（JSON 对象得到 Dictionary<string, object>）。
using System.Web.Script.Serialization;

namespace fastJSON
{
    public class JSON
    {
        public static readonly JSON Instance = new JSON();

        public object ToObject(string json)
        {
            return new JavaScriptSerializer().DeserializeObject(json);
        }
    }
}
