/*
 * Turns an XML string into an object of a type chosen at run time with XmlSerializer; it returns 0
 * on success, or 1 with the exception's message.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace FlexAliyun.Utils
{
    public static class SerializeUtils
    {
        /// <summary>
        /// 把 XML 反序列化为指定类型的对象
        /// </summary>
        /// <returns>0：成功；1：失败，errMsg 为原因</returns>
        public static int Deserialize(string xml, Type type, ref object obj, ref string errMsg)
        {
            try
            {
                using (StringReader reader = new StringReader(xml))
                {
                    obj = new XmlSerializer(type).Deserialize(reader);
                }
                return 0;
            }
            catch (Exception ex)
            {
                // On failure obj keeps whatever the caller passed in, because the assignment above
                // never completes.
                errMsg = ex.Message;
                return 1;
            }
        }
    }
}
