// Stand-in replacement of the outside library com.quadaro.commons: only the members that
// HeaderSecurityProxy calls. Logging hands on to the log4net package.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using log4net;

namespace com.quadaro.commons
{
    /// <summary>
    /// AES with a key derived from this machine's id. Encrypt gives base64 of the IV followed by
    /// the cipher text; Decrypt throws on anything that is not such output.
    /// </summary>
    public static class EncryptionHelper
    {
        public static string Encrypt(string data)
        {
            using (Aes aes = createAes())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(data);
                return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        public static string Decrypt(string data)
        {
            byte[] bytes = Convert.FromBase64String(data);
            using (Aes aes = createAes())
            {
                aes.IV = bytes.Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 16, bytes.Length - 16));
            }
        }

        private static Aes createAes()
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(getCurrentMachineUUID()));
            return aes;
        }

        public static string getCurrentMachineUUID()
        {
            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        }

        public static string getCurrentUserName()
        {
            return Environment.UserName;
        }
    }

    public static class ReflectionHelper
    {
        public static string SerializeObject(object obj)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Replaces obj with the object read from data, of obj's own type.
        /// </summary>
        public static void DeserializeObject(ref object obj, string data)
        {
            using (StringReader reader = new StringReader(data))
                obj = new XmlSerializer(obj.GetType()).Deserialize(reader);
        }
    }

    public static class Log4NetHelper
    {
        public static readonly ILog LogInstance = LogManager.GetLogger(typeof(Log4NetHelper));
    }

    public static class PathHelper
    {
        /// <summary>
        /// Client-side files live in the running program's base directory.
        /// </summary>
        public static string LocateClientPath(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }
    }
}
