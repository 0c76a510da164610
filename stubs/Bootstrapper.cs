// 替身：保护器的启动过程，真正的启动为隐藏字符串做准备；这里没有它的事可做。
namespace App.Bootstrap
{
    public static class Bootstrapper
    {
        public static void Initialize()
        {
        }
    }
}
