namespace Alvorio.ICPSDK
{
    /// <summary>
    /// 请求参数；Value 为字符串，或二进制数据的 byte[]
    /// </summary>
    public class APIParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// Value 为 byte[] 时为 true
        /// </summary>
        public bool IsBinaryData
        {
            get { return Value is byte[]; }
        }
    }
}
