/*
 * Splits a text file into consecutive pieces of at most charcnt characters. Each piece is written
 * as a new .txt file beside the source, named after it with a bracketed index. The loop stops once
 * the reader is exhausted, without leaving an empty trailing file.
 */
using System.IO;

/// <summary>
/// 功能性文件方法
/// </summary>
namespace JalvaDor.IO
{
    /// <summary>
    /// 生成一个单个超过总字节数不包含编码调整的文件
    /// 目前只能分割成文本格式文件(TXT)
    /// </summary>
    public class FileTool
    {
        /// <summary>
        /// 切割文件(切割后的名称为原文件名拼接"(%d).txt").大文件时建议每写入特定量后重新创建流(或每行都重新创建)内存溢出异常会越级从而抛出异常或者应用程序内存爆满
        /// </summary>
        /// <param name="charcnt">切分的原文件的字符数(目前只支持基础字符数切分)</param>
        /// <returns>切割成功返回true;不存在文件或字节量文件足以保存原文件则返回false</returns>
        public static bool SplitTxt(string filepath, long charcnt)
        {
            // Returns false without creating anything for a missing file, a non-positive charcnt
            // or an empty file. A charcnt at least as large as the file yields a single piece and
            // true.
            if (!File.Exists(filepath) || charcnt <= 0)
            {
                return false;
            }
            //获取原文件名,主要后续的链接使用
            string OriFileName = Path.GetFileNameWithoutExtension(filepath);
            //获取生成的子文件夹路径
            string OriFilePath = Path.GetDirectoryName(filepath);
            //文件信息
            var fileInfo=new FileInfo(filepath);
            if(fileInfo.Length==0)
            {
                return false;
            }
            //读取的流
            using StreamReader rdstrm = new StreamReader(filepath);
            int ind = 0;//生成文件的索引
            while (true)
            {
                string newFilePath = OriFileName;
                //查找下一个可用的文件名
                do
                {
                    // The index is appended again while the name is taken: if log(0).txt exists,
                    // the next candidate is log(0)(0).txt.
                    newFilePath += "(" + ind + ")";
                } while (File.Exists(Path.Combine(OriFilePath, newFilePath + ".txt")));
                newFilePath = Path.Combine(OriFilePath, newFilePath + ".txt");
                using FileStream m = new FileStream(newFilePath, FileMode.CreateNew);
                using StreamWriter ws = new StreamWriter(m);//文件中使用utf-8 编码
                bool isEnd = false;
                // Counts characters as returned by StreamReader, not bytes, so a piece's byte size
                // depends on the encoding written.
                for (long i = 0; i < charcnt; i++)
                {
                    int num = rdstrm.Read();
                    if (num < 0)//读到全部
                    {
                        isEnd = true;
                        break;
                    }
                    ws.Write((char)num);
                }
                //后面已无字符时不再生成空文件
                isEnd = isEnd || rdstrm.Peek() < 0;
                //关流
                ws.Dispose();
                m.Dispose();
                ind++;
                // Example: 10 characters with charcnt 5 fill two pieces. After the second, Peek
                // reports end of input, so no third, empty file is created.
                if (isEnd)
                {
                    break;
                }
            }

            //释放流
            rdstrm.Dispose();

            return true;
        }
    }
}
