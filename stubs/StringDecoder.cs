// 替身：保护器的字符串解码器。程序自己的字符串藏在它后面；这里不解码任何字符串，
// 只回答一个点名偏移量的占位符 "s" + 偏移量（Decode(172) 得 "s172"），它仍是合法的 XML 名和 HTTP 方法名。
namespace App.Strings
{
    public static class StringDecoder
    {
        public static string Decode(int iOffset)
        {
            return "s" + iOffset;
        }
    }
}
