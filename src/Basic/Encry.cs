/*
 * Hashes the UTF-8 bytes of text with MD5 and returns the 16-byte digest as 32 uppercase hex
 * characters, with the dashes from BitConverter.ToString removed.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalvaDor.Basic
{
    public static class Encry
    {
        public static string MD5(string text)
        {
            //创建md5对象
            byte[] valueByte = Encoding.UTF8.GetBytes(text);
            using MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            return System.BitConverter.ToString(md5.ComputeHash(valueByte)).Replace("-", string.Empty);
        }
    }
}
