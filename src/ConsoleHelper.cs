using System;

namespace RDB
{
    public class ConsoleHelper
    {
        //以指定颜色输出一行文字，然后恢复原来的颜色
        protected static void WL ( ConsoleColor color , string text )
        {
            ConsoleColor old = System.Console.ForegroundColor;
            System.Console.ForegroundColor = color;
            System.Console.WriteLine ( text );
            System.Console.ForegroundColor = old;
        }

        protected static void WL ()
        {
            System.Console.WriteLine ();
        }
    }
}
