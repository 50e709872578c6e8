using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UpdateLib;

namespace MelletraRequest
{
    // What travels to and from the Melletra server: JSON text, gzip-compressed, in base64 ("enc" strings).
    // The "data" field is signed with HMAC-SHA256 keyed with the api key, in base64.
    public class MelletraProtocol
    {
        public string getSignature(string data)
        {
            return sign(ULSettings.getApiKey(), data);
        }

        protected static string sign(string key, string data)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? "")))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }

        public byte[] DecBase64(string data)
        {
            return Convert.FromBase64String(data);
        }

        public string EncBase64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public byte[] ZipStr(string text)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    zip.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }

        public string UnZipStr(byte[] zipped)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(zipped), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(zip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public byte[] StringToByteArray(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        public JObject fromEncStringToJsonObj(string enc)
        {
            return JObject.Parse(UnZipStr(DecBase64(enc)));
        }

        public string toEncString(JToken json)
        {
            return EncBase64(ZipStr(json.ToString(Formatting.None)));
        }
    }
}
