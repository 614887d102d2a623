/*
 * Static helpers for game and server code. They validate input (user names, digits, lengths, SQL
 * keywords), trim strings to a byte budget, copy array slices, sort and binary-search int ranges,
 * and look up JSON keys case-insensitively. They also join key/value pairs, align text with
 * double-width characters, measure great-circle distance, and send blocking HTTP requests. The
 * methods share no state except one static Random used by Probability. The sort and search helpers
 * take inclusive [left, right] bounds, and FindIndex expects the ascending order that Sort and
 * QuickSort produce with Asc true.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace JalvaDor.Basic
{
    public static class BaseFun
    {
        static BaseFun() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
        /// <summary>
        /// Earth radius in metres, so GetDistance returns metres.
        /// </summary>
        public const double Earth_Radius = 6378137;
        /// <summary>
        /// Alternation of keywords that IsContainsSqlKey and ProcessSqlStr wrap in \b(...)\b with
        /// IgnoreCase. "\\*" matches a literal star, and "net +user" allows one or more spaces
        /// between the words.
        /// </summary>
        private static string SqlStr = "and|or|exec|execute|insert|select|delete|update|alter|create|drop|count|\\*|chr|char|asc|mid|substring|master|truncate|declare|xp_cmdshell|restore|backup|net +user|net +localgroup +administrators";

        private static readonly Random _random = new Random();
        public static Random random { get { return _random; } }

        /// <summary>
        /// 检查用户名合法性
        /// </summary>
        /// <param name="username">要检查的字符串</param>
        /// <param name="minlen">长度最小值</param>
        /// <param name="maxlen">长度最大值</param>
        /// <returns></returns>
        public static bool CheckUserName(string username, int minlen, int maxlen)
        {
            if (username == null)
                return false;
            //是否必须包含有字母数字下划线
            int len = username.Length;
            if (username.Length < minlen || username.Length > maxlen)
            {
                return false;
            }
            //检测数据库里面能存储的东西是不是这些东西！
            for (int i = 0; i < len; i++)
            {
                if (username[i] < 'a' || username[i] > 'z')
                {
                    if (username[i] < 'A' || username[i] > 'Z')
                    {
                        if (username[i] < '0' || username[i] > '9')
                        {
                            if (username[i] != '_')
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 是否包含关键字,有问题
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static bool ProcessSqlStr(string inputString)
        {
            if (string.IsNullOrEmpty(inputString))
                return true;
            try
            {
                if (inputString == null || inputString == string.Empty)
                {
                    return true;
                }
                else
                {
                    Regex reg = new Regex(@"\b(" + SqlStr + @")\b", RegexOptions.IgnoreCase);
                    if (reg.IsMatch(inputString))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 尝试判断一个字符
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool IsContainsSqlKey(string input)
        {
            if (string.IsNullOrEmpty(input))
                return false;

            Regex reg = new Regex(@"\b(" + SqlStr + @")\b", RegexOptions.IgnoreCase);
            return reg.IsMatch(input);
        }

        /// <summary>
        /// True only for a non-empty run of ASCII digits, so "-1", "1.5" and " 7" all return false.
        /// </summary>
        public static bool CheckStringIsNum(string input)
        {
            if (string.IsNullOrEmpty(input))
                return false;
            int len = input.Length;
            for (int i = 0; i < len; i++)
            {
                if (input[i] < '0' || input[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Both bounds are inclusive. isCharLenth counts UTF-16 chars; otherwise the string is
        /// measured in bytes of encod, which is only used in that case. For example, "中a" is 2
        /// chars but 4 bytes in UTF-8.
        /// </summary>
        public static bool CheckStringLength(string input, int minLength, int maxLength, bool isCharLenth, Encoding encod)
        {
            if (input == null) return false;
            int inputlen;
            if (isCharLenth)
                inputlen = input.Length;
            else
                inputlen = encod.GetBytes(input).Length;

            if (inputlen < minLength) return false;
            if (inputlen > maxLength) return false;

            return true;
        }

        /// <summary>
        /// Cuts s to the longest prefix of at most count chars whose encoded size fits in count
        /// bytes. Strings with fewer than count chars come back unchanged. For example, "中文ab" in
        /// UTF-8 with count 4 tries 4, 3 and 2 chars (8, 7 and 6 bytes) and settles on "中" (3
        /// bytes).
        /// </summary>
        public static string GetLengthString(string s, int count, Encoding encod)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            else
            {
                char[] charArr = s.ToCharArray();
                if (charArr.Length < count)
                    return s;
                for (int i = count - 1; i >= 0; --i)
                {
                    if (encod.GetByteCount(charArr, 0, i + 1) <= count)
                        return s.Substring(0, i + 1);
                }
                return s;
            }
        }

        /// <summary>
        /// Copies the segment's Count elements, starting at Offset, into a new array, so the result
        /// no longer shares storage with ast.Array.
        /// </summary>
        public static T[] GetNewArray<T>(this ArraySegment<T> ast)
        {
            T[] newarr = new T[ast.Count];
            Array.Copy(ast.Array, ast.Offset, newarr, 0, ast.Count);
            return newarr;
        }

        /// <summary>
        /// Same copy for a plain array. offset + count must stay within the array, or Array.Copy
        /// throws.
        /// </summary>
        public static T[] GetNewArray<T>(this T[] array, int offset, int count)
        {
            T[] newarr = new T[count];
            Array.Copy(array, offset, newarr, 0, count);
            return newarr;
        }
        //简单排序
        public static void Sort(this int[] array, int left, int right, bool Asc = true)
        {
            for (int i = left; i < right; i++)
            {
                int j = i;
                for (int k = i + 1; k <= right; k++)
                {
                    if (Asc)
                    {
                        if (array[j] > array[k])
                            j = k;
                    }
                    else
                    {
                        if (array[j] < array[k])
                            j = k;
                    }
                }

                if (j != i)
                {
                    int temp = array[i];
                    array[i] = array[j];
                    array[j] = temp;
                }
            }
        }
        //快排
        public static void QuickSort(this int[] array, int left, int right, bool Asc = true)
        {
            if (left >= right) return;

            int index = left + 1;

            for (int i = index; i <= right; i++)
            {
                if (Asc)
                {
                    if (array[left] > array[i])
                    {
                        if (i != index)
                        {
                            int temp = array[index];
                            array[index] = array[i];
                            array[i] = temp;
                        }

                        index++;
                    }
                }
                else
                {
                    if (array[left] < array[i])
                    {
                        if (i != index)
                        {
                            int temp = array[index];
                            array[index] = array[i];
                            array[i] = temp;
                        }

                        index++;
                    }
                }
            }

            // index now points at the last element that belongs before the pivot, so the swap puts
            // the pivot in its final place. Tracing [3,5,1,2]: 1 and 2 move to slots 1 and 2, the
            // pivot swaps into slot 2 giving [2,1,3,5], and then both sides are sorted.
            index--;
            if (index != left)
            {
                int temp = array[index];
                array[index] = array[left];
                array[left] = temp;
            }
            QuickSort(array, left, index - 1, Asc);
            QuickSort(array, index + 1, right, Asc);
        }


        /// <summary>
        /// Binary search over the inclusive range of an ascending array. right below 0 means the
        /// last index. A hit returns its position. A miss returns -insertionPoint - 1, so searching
        /// [1,3,5] for 4 ends with left = 2 and returns -3, and the caller recovers slot 2 as -(-3)
        /// - 1.
        /// </summary>
        public static int FindIndex(this int[] array, int value, int left = 0, int right = -1)
        {
            if (array.Length == 0)
            {
                return -1;
            }

            if (right < 0) right = array.Length - 1;
            while (left <= right)  // 两端碰头，就结束循环  
            {
                int middle = (left + right) / 2; // 求中间位置  
                if (array[middle] > value)  // value的值小，就可以肯定它在中点的左边  
                {
                    right = middle - 1;  // 这时确定右边界 right  
                }
                else if (array[middle] < value) // value的值大，就可以肯定它在中点的右边  
                {
                    left = middle + 1;  // 这时确定左边界 left  
                }
                else
                {
                    return middle;
                }
            }
            return -left - 1;
        }

        /// <summary>
        /// NextDouble lies in [0, 1), so value 0.25 is true about a quarter of the time, 0 or less
        /// is never true, and 1 or more is always true.
        /// </summary>
        public static bool Probability(double value)
        {
            return random.NextDouble() < value;
        }

        /// <summary>
        /// With isLow true, the lower-cased key is compared against each lower-cased property name,
        /// and the first match in property order is returned, or null if none matches. With isLow
        /// false, the indexer does an exact lookup.
        /// </summary>
        public static JToken Find(this JObject jobject, string key, bool isLow = true)
        {
            if (key == null)
                return null;
            if (isLow == false)
            {
                return jobject[key];
            }
            string low = key.ToLower();
            foreach (JProperty jp in jobject.Properties())
            {
                if (jp.Name.ToLower() == low)
                    return jp.Value;
            }
            return null;
        }

        /// <summary>
        /// Writes key=value for every property, each followed by the separator. The final Remove
        /// drops the last separator, so {a:1,b:2} gives "a=1&amp;b=2", and an empty object gives
        /// "".
        /// </summary>
        public static string Join(this JObject jobject, string separator = "&")
        {
            StringBuilder sb = new StringBuilder();
            foreach (var pair in jobject)
            {
                sb.Append(pair.Key);
                sb.Append("=");
                sb.Append(pair.Value);
                sb.Append(separator);
            }
            if (sb.Length > 0)
                sb.Remove(sb.Length - separator.Length, separator.Length);
            return sb.ToString();
        }

        /// <summary>
        /// Same layout for a non-generic dictionary. Keys and values are appended through their
        /// ToString.
        /// </summary>
        public static string Join(this IDictionary dic, string separator = "&")
        {
            StringBuilder sb = new StringBuilder();
            foreach (var k in dic.Keys)
            {
                sb.Append(k);
                sb.Append("=");
                sb.Append(dic[k]);
                sb.Append(separator);
            }
            if (sb.Length > 0)
                sb.Remove(sb.Length - separator.Length, separator.Length);
            return sb.ToString();
        }

        //偏移量
        public static int GetSeatLength(string key)
        {
            return Encoding.GetEncoding("GB2312").GetByteCount(key);
        }

        /// <summary>
        /// 字符对齐
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="wight"></param>
        /// <returns></returns>
        public static string Align(string key, object value, int wight)
        {
            int len = GetSeatLength(key);
            int o = key.Length;
            int pl = len - o;
            if (pl < Math.Abs(wight))
            {
                if (wight < 0)
                    wight += pl;
                else
                    wight -= pl;
            }
            return string.Format("{0," + wight + "}{1}", key, value);
        }

        /// <summary>
        /// Haversine formula on a sphere of Earth_Radius. Arguments are in degrees, with longitude
        /// before latitude. For example, two points one degree of latitude apart on the same
        /// meridian give 0.0174533 rad times 6378137, about 111319 m.
        /// </summary>
        public static double GetDistance(double lng1, double lat1, double lng2, double lat2)
        {
            double radLat1 = Rad(lat1);
            double radLng1 = Rad(lng1);
            double radLat2 = Rad(lat2);
            double radLng2 = Rad(lng2);
            double a = radLat1 - radLat2;
            double b = radLng1 - radLng2;
            double result = 2 * Math.Asin(Math.Sqrt(Math.Pow(Math.Sin(a / 2), 2) + Math.Cos(radLat1) * Math.Cos(radLat2) * Math.Pow(Math.Sin(b / 2), 2))) * Earth_Radius;
            return result;
        }

        /// <summary>
        /// Degrees to radians, so 180 gives π.
        /// </summary>
        public static double Rad(double d)
        {
            return d * Math.PI / 180.0;
        }

        /// <summary>
        /// 发送HTTP-POST请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="body"></param>
        /// <param name="result"></param>
        /// <param name="sty">0:"application/x-www-form-urlencoded", 1:"application/json", 2:"application/octet-stream"</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static HttpWebResponse HttpPost(string url, string body, ref string result, int sty = 1, int timeout = -1)
        {
            if (timeout == -1)
                timeout = 10000;
            HttpWebResponse response = null;
            Encoding encoding = Encoding.UTF8;
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.KeepAlive = false;
                httpWebRequest.Accept = "text/html, application/xhtml+xml, */*";
                switch (sty)
                {
                    case 0:
                        httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                        break;
                    case 1:
                        httpWebRequest.ContentType = "application/json";
                        break;
                    case 2:
                        httpWebRequest.ContentType = "application/octet-stream";
                        break;
                }

                // Clearing Proxy skips the default proxy lookup, and a new CookieContainer means
                // no cookies are carried over between calls.
                httpWebRequest.Proxy = null;
                httpWebRequest.CookieContainer = new CookieContainer();
                if (timeout != -1)
                    httpWebRequest.Timeout = timeout;
                httpWebRequest.ReadWriteTimeout = 15000;
                byte[] data = encoding.GetBytes(body);
                httpWebRequest.ContentLength = data.Length;
                using (Stream requestStream = httpWebRequest.GetRequestStream())
                    requestStream.Write(data, 0, data.Length);
                response = (HttpWebResponse)httpWebRequest.GetResponse();
                using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), encoding))
                {
                    result = streamReader.ReadToEnd();
                }
                httpWebRequest.Abort();
            }
            catch
            {
                return null;
            }
            return response;
        }

        /// <summary>
        /// 发送HTTP-GET请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="result"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static HttpWebResponse HttpGet(string url, ref string result, int timeout = -1)
        {
            if (timeout == -1)
                timeout = 10000;
            try
            {
                HttpWebResponse response = null;
                Encoding encoding = Encoding.UTF8;
                try
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.Proxy = null;
                    httpWebRequest.Method = "GET";
                    httpWebRequest.Accept = "text/html, application/xhtml+xml, */*";
                    httpWebRequest.ContentType = "application/json";
                    if (timeout > 0)
                        httpWebRequest.Timeout = timeout;
                    httpWebRequest.ReadWriteTimeout = 15000;
                    response = (HttpWebResponse)httpWebRequest.GetResponse();
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), encoding))
                    {
                        result = streamReader.ReadToEnd();
                    }
                    httpWebRequest.Abort();
                    return response;
                }
                catch
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True for a null table or one with no rows.
        /// </summary>
        public static bool DataTableIsNullOrEmpty(DataTable table)
        {
            return table == null || table.Rows == null || table.Rows.Count == 0;
        }

        /// <summary>
        /// Looks only at the table count, so a set holding empty tables is not treated as empty.
        /// </summary>
        public static bool DataSetIsNullOrEmpty(DataSet dataset)
        {
            return dataset == null || dataset.Tables == null || dataset.Tables.Count == 0;
        }

        /// <summary>
        /// list元素是否重复
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <returns></returns>
        public static bool ItemRepeat<T>(IList<T> list)
        {
            int rowCount = list.Count;
            IDictionary temp = new Dictionary<T, T>();
            for (int i = 0; i < rowCount; i++)
            {
                if (temp.Contains(list[i]))
                {
                    return true;
                }
                temp.Add(list[i], list[i]);
            }
            return false;
        }
        /// <summary>
        /// list元素是否重复
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="thesame">判定重复方法</param>
        /// <returns></returns>
        public static bool ItemRepeat<T>(IList<T> list, Func<T, T, bool> thesame)
        {
            int rowCount = list.Count;
            for (int i = 0; i < rowCount; i++)
            {
                for (int j = i + 1; j < rowCount; j++)
                {
                    if (thesame(list[i], list[j]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
