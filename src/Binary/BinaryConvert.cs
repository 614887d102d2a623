/*
 * Converts between raw bytes and two kinds of values: structs, which are copied through a
 * temporary unmanaged buffer sized by Marshal.SizeOf, and strings, which are encoded with a chosen
 * Encoding that falls back to UTF-8 when null. Short strings carry a one-byte length prefix in
 * front of the encoded bytes, so they can hold at most 255 bytes. The overloads that write into a
 * caller's buffer return the number of bytes written, so the caller can advance its offset.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace JalvaDor.Binary
{
    public static class BinaryConvert
    {
        static BinaryConvert() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
        /// <summary>
        /// 结构体转换成字节数组
        /// </summary>
        /// <param name="structObj"></param>
        /// <param name="bytes"></param>
        /// <param name="index"></param>
        public static void StructToBytes(object structObj, byte[] bytes, int index = 0)
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(structObj.GetType());
            //分配结构体大小的空间
            System.IntPtr structPtr = Marshal.AllocHGlobal(size);
            try
            {
                //将结构体拷到分配好的内存空间
                Marshal.StructureToPtr(structObj, structPtr, false);
                //从内存空间拷到byte数组
                Marshal.Copy(structPtr, bytes, index, size);
            }
            finally
            {
                //释放内存空间
                Marshal.FreeHGlobal(structPtr);
            }
        }

        /// <summary>
        /// Sizes the array to the marshaled size of the object's runtime type. The overload above
        /// then writes exactly that many bytes starting at index 0.
        /// </summary>
        public static byte[] StructToBytes(object structObj)
        {
            byte[] bts = new byte[Marshal.SizeOf(structObj.GetType())];
            StructToBytes(structObj, bts);
            return bts;
        }

        /// <summary>
        /// 字节数组转换结构体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static T BytesToStruct<T>(byte[] bytes, int idx = 0) where T : struct
        {
            //得到结构体的类型
            System.Type t = typeof(T);
            //得到结构体的大小
            int size = Marshal.SizeOf(t);
            //分配结构体大小的内存空间
            System.IntPtr structPtr = Marshal.AllocHGlobal(size);
            object obj;
            try
            {
                //将byte数组拷到分配好的内存空间
                Marshal.Copy(bytes, idx, structPtr, size);
                //将内存空间转换为目标结构体
                obj = Marshal.PtrToStructure(structPtr, t);
            }
            finally
            {
                //释放内存空间
                Marshal.FreeHGlobal(structPtr);
            }
            //返回结构体
            return (T)obj;
        }


        /// <summary>
        /// A count of zero or less is replaced by bytes.Length. index picks the first byte to
        /// decode.
        /// </summary>
        public static string BytesToString(byte[] bytes, int index = 0, int count = 0, Encoding charset = null)
        {
            if (charset == null)
                charset = Encoding.UTF8;
            if (count <= 0)
                count = bytes.Length;
            return charset.GetString(bytes, index, count);
        }

        public static byte[] StringToBytes(string chars, Encoding charset = null)
        {
            if (charset == null)
                charset = Encoding.UTF8;
            return charset.GetBytes(chars);
        }

        /// <summary>
        /// Encodes into a temporary array, then block-copies it into bts at index. bts needs that
        /// many free bytes, and the return value is the count copied.
        /// </summary>
        public static int StringToBytes(string chars, byte[] bts, int index, Encoding charset = null)
        {
            if (charset == null)
                charset = Encoding.UTF8;
            byte[] btss = StringToBytes(chars, charset);
            System.Buffer.BlockCopy(btss, 0, bts, index, btss.Length);
            return btss.Length;
        }

        /// <summary>
        /// Reads the length from bts[0] and decodes that many bytes starting at bts[1]. For
        /// example, a prefix of 2 decodes bts[1] and bts[2]. A zero prefix returns an empty string
        /// without decoding.
        /// </summary>
        public static string BytesToShortString(byte[] bts, Encoding charset = null)
        {
            if (bts[0] == 0)
                return string.Empty;
            return BytesToString(bts, 1, bts[0], charset);
        }

        /// <summary>
        /// Builds the prefix plus payload: "ab" in UTF-8 becomes three bytes, 2 followed by the two
        /// letters. The checked cast throws OverflowException once the encoded text is longer than
        /// 255 bytes.
        /// </summary>
        public static byte[] ShortStringToBytes(string str, Encoding charset = null)
        {
            if (charset == null)
                charset = Encoding.UTF8;
            byte[] bts = StringToBytes(str, charset);
            int len = bts.Length;
            byte[] rbyte = new byte[len + 1];
            rbyte[0] = checked((byte)len);
            System.Buffer.BlockCopy(bts, 0, rbyte, 1, len);
            return rbyte;
        }

        /// <summary>
        /// Writes the same layout into bts at index and returns len + 1 so the prefix byte is
        /// counted. For example, "ab" returns 3.
        /// </summary>
        public static int ShortStringToBytes(string str, byte[] bts, int index = 0, Encoding charset = null)
        {
            if (charset == null)
                charset = Encoding.UTF8;
            byte[] nbytes = StringToBytes(str, charset);
            int len = nbytes.Length;
            bts[index] = checked((byte)len);
            System.Buffer.BlockCopy(nbytes, 0, bts, index + 1, len);
            return len + 1;
        }

        /// <summary>
        /// Looks up the GB2312 encoding on every access.
        /// </summary>
        public static Encoding GB2312 { get { return Encoding.GetEncoding("GB2312"); } }
    }
}
