using System.IO;
using System.Net;
using System.Text;
using OBMETRO.SmartCard.Utils.API;

namespace OBMETRO.SmartCard.Utils
{
    public static class HttpUtils
    {
        /// <summary>
        /// Posts the JSON body to the service's operation and returns the answer's body.
        /// </summary>
        public static string GetResponse(ServiceConnection serviceConnection, string url, string postData)
        {
            var request = WebRequest.Create(serviceConnection.Url + "/" + url);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(postData);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }

    public static class ByteUtils
    {
        /// <summary>
        /// The bytes of a string of hex pairs with no separators, such as "3B8F".
        /// </summary>
        public static byte[] GetByteArrayFromHexPairs(string hexPairs)
        {
            var result = new byte[hexPairs.Length / 2];
            for (int i = 0; i < result.Length; ++i)
            {
                result[i] = System.Convert.ToByte(hexPairs.Substring(i * 2, 2), 16);
            }
            return result;
        }
    }
}
