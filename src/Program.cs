/*
 * Packs a directory tree into one archive file and unpacks it again, with Main choosing the
 * direction by whether the first argument is an existing file or directory. The archive holds a
 * 16-byte ASCII marker, a 4-byte entry count, an 8-byte index offset and an 8-byte index size.
 * Then comes one index entry per file (zero-terminated UTF-16 name, 8-byte data offset, 8-byte
 * length), then all file bytes back to back in index order. Pack and Unpack agree on this layout
 * only through the matching order of their write and read helper calls, so a change on one side
 * must be mirrored on the other.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace RDB
{
    class Program : ConsoleHelper
    {
        /// <summary>
        /// The file test runs first, so a path naming an existing file always unpacks. A second
        /// argument, if given, is the output path; anything else shows help.
        /// </summary>
        private static void Main ( string[] args )
        {
            System.Console.Title = "RDB命令行打包/压缩工具 by 示例作者" ;
            ShowVersion ();

            if ( args.Length > 0 )
            {
                if ( File.Exists ( args[0] ) )
                {
                    //解包文件
                    Unpack ( args[0] , args.Length > 1 ? args[1] : null );
                }
                else if ( Directory.Exists ( args[0] ) )
                {
                    //打包文件
                    Pack ( args[0] , args.Length > 1 ? args[1] : null );
                }
                else
                {
                    ShowHelp ();
                }
            }
            else
            {
                ShowHelp ();
            }
        }

        /// <summary>
        /// Waits for a key before returning, so the console stays open after the message.
        /// </summary>
        private static void ShowHelp ()
        {
            System.Console.WriteLine ();
            System.Console.WriteLine ( "没有指定命令行参数或指定了无效的命令行参数。" );
            System.Console.WriteLine ();
            System.Console.WriteLine ( "命令语法：" );
            System.Console.WriteLine ( "打包：\t\t\tRDB 源目录 <包文件名>" );
            System.Console.WriteLine ( "解包：\t\t\tRDB 文件名 <目标文件夹>" );
            System.Console.WriteLine ();
            System.Console.WriteLine ( "打包时，如果忽略<包文件名>参数，将会打包到源目录所在目录，以原目录名加\".rdb\"后缀进行保存；" );
            System.Console.WriteLine ( "解包时，如果忽略<目标文件夹>，那么将会解包到文件所在目录下以包文件名的主文件名（去掉扩展名）创建的子文件夹中。如果指定了<目标文件夹>参数，那么，如果此文件夹并不存在或是空文件夹，将会直接解包到此文件夹中；如果指定的文件夹已存在且不为空，那么将会解包到在此文件夹下创建以包文件名的主文件名创建的子文件夹中。" );
            System.Console.WriteLine ();
            System.Console.WriteLine ( "按任意键退出...." );
            System.Console.ReadKey ();
        }

        private static void ShowVersion ()
        {
            System.Console.WriteLine ( "===========  RDB命令行打包/压缩工具 by 示例作者  ===========" );
            System.Console.WriteLine ( "官方网站:\thttp://www.tools.example/" );
            System.Console.WriteLine ( "E-mail:\tauthor@mail.example" );
            System.Console.WriteLine ( "QQ群:\t\t10000001 (高级群)、10000002 (超级群、已满)" );
            System.Console.WriteLine ( "".PadLeft ( System.Console.WindowWidth , '-' ) );
        }

        private static void Unpack ( string file , string target )
        {
            // With no target, the output goes to a folder beside the archive named after its stem.
            // For example, D:\a\pack.rdb unpacks into D:\a\pack.
            if ( string.IsNullOrEmpty ( target ) )
            {
                //直接解包到以包文件名的主文件名创建的子文件夹中
                target = Path.Combine ( Path.GetDirectoryName ( file ) , Path.GetFileNameWithoutExtension ( file ) );
                Directory.CreateDirectory ( target );
            }
            else
            {
                // A missing or empty target is used directly; an existing non-empty one gets a
                // subfolder named after the archive stem, so existing contents are not mixed in.
                if ( Directory.Exists ( target ) && Directory.GetFileSystemEntries ( target ).Length > 0 ) //目标文件夹非空，创建子文件夹来存放
                    target = Path.Combine ( target , Path.GetFileNameWithoutExtension ( file ) );

                Directory.CreateDirectory ( target );
            }

            System.Console.WriteLine ( "准备进行解包\n源文件：{0}\n解包到：{1}" , file , target );
            System.Console.WriteLine ();

            FileStream stream;
            try
            {
                //尝试打开文件
                stream = new FileStream ( file , FileMode.Open , FileAccess.Read , FileShare.Read );
            }
            catch ( Exception ex )
            {
                WL ( ConsoleColor.Red , "错误：无法打开文件，错误信息：" + ex.Message );
                return;
            }

            // The finally closes the stream on every path past this point, including the early
            // return on an unknown marker.
            try
            {
                string head = ReadString ( stream , 16 );
                // ReadString returns null on a short read, so a file under 16 bytes also fails
                // this comparison.
                if ( head != "531E98204F8542F0" )
                {
                    WL ( ConsoleColor.Red , "错误：无法识别的文件类型！" );
                    return;
                }

                // Read order must match Pack's writes: int count, then long index offset, then
                // long index size. Short reads yield 0.
                int itemCount = ReadInt32 ( stream );
                long itemInfoOffset = ReadInt64 ( stream );
                long dataOffset = ReadInt64 ( stream );

                // The third header field is the index size, not an absolute position, so adding
                // the index start gives the data start. For example, 36 + 28 = 64 for a single
                // "a.txt" entry.
                long realDataOffset = dataOffset + itemInfoOffset;

                WL ( ConsoleColor.Yellow , string.Format ( "文件数：{0:N0}, 索引区数据偏移：0x{1:X8}, 文件区数据偏移：0x{2:X8}" , itemCount , itemInfoOffset , realDataOffset ) );


                WL ( ConsoleColor.Green , "正在读取索引..." );
                List<ItemHeader> items = new List<ItemHeader> ( itemCount );

                // The index starts at the stored offset rather than the current position, so the
                // header is located only through this field.
                stream.Seek ( itemInfoOffset , SeekOrigin.Begin );
                for ( int i = 0 ; i < itemCount ; i++ )
                {
                    // C# evaluates arguments left to right, so the name, offset and length are
                    // read in the same order Pack wrote them.
                    items.Add ( new ItemHeader ( ReadString ( stream ) , ReadInt64 ( stream ) , ReadInt64 ( stream ) ) );
                    WL ( ConsoleColor.Green , string.Format ( "[{0:G8}/{1:G8}] {2}" , i + 1 , itemCount , items[items.Count - 1].FileName ) );
                }
                WL ();

                WL ( ConsoleColor.Green , "正在展开文件..." );

                // The trailing separator makes the prefix check below exact. Without it, base
                // "out" would also accept paths under a sibling "out2".
                string baseDir = Path.GetFullPath ( target );
                if ( !baseDir.EndsWith ( Path.DirectorySeparatorChar.ToString () ) )
                    baseDir += Path.DirectorySeparatorChar;

                // File data is read sequentially from where the index ended, in index order; the
                // stored DataOffset values are not consulted here.
                for ( int i = 0 ; i < items.Count ; i++ )
                {
                    ItemHeader s = items[i];

                    WL ( ConsoleColor.Green , string.Format ( "[{0:G8}/{1:G8}] {2} ({3:N0} 字节)" , i + 1 , itemCount , s.FileName , s.FileLength ) );
                    byte[] buffer = new byte[s.FileLength];
                    // The bytes are read before the path check, so a skipped entry still consumes
                    // its data and the next entry stays aligned.
                    stream.Read ( buffer , 0 , buffer.Length );

                    // Resolving the full path turns names like "..\x" into their real location.
                    // Any result outside baseDir, compared ignoring case, is skipped.
                    string fileName = Path.GetFullPath ( Path.Combine ( target , s.FileName ) );
                    if ( !fileName.StartsWith ( baseDir , StringComparison.OrdinalIgnoreCase ) )
                    {
                        WL ( ConsoleColor.Red , "错误：文件路径不在解包目录内，已跳过：" + s.FileName );
                        continue;
                    }
                    // Entry names may contain subfolders, so the parent directories are created
                    // first.
                    Directory.CreateDirectory ( Path.GetDirectoryName ( fileName ) );

                    File.WriteAllBytes ( fileName , buffer );
                }
            }
            finally
            {
                stream.Close ();
            }

            WL ();
            WL ( ConsoleColor.Yellow , "解包完成" );
        }

        private static void Pack ( string src , string target )
        {
            if ( string.IsNullOrEmpty ( target ) )
            {
                // The default output sits beside the source folder. For example, "D:\data\"
                // becomes "D:\data.rdb" once the trailing separator is trimmed.
                target = Path.TrimEndingDirectorySeparator ( src ) + ".rdb";
            }

            string targetDir = Path.GetDirectoryName ( target );
            // GetDirectoryName gives an empty string for a bare file name, meaning the current
            // directory, which needs no creation.
            if ( !string.IsNullOrEmpty ( targetDir ) )
                Directory.CreateDirectory ( targetDir );

            System.Console.WriteLine ( "准备进行打包\n源目录：{0}\n打包到：{1}" , src , target );
            System.Console.WriteLine ();

            WL ( ConsoleColor.Yellow , "正在创建文件索引...." );
            // Files from every subfolder are included; the order returned here becomes the order
            // of both the index and the data area.
            string[] names = Directory.GetFiles ( src , "*.*" , SearchOption.AllDirectories );

            List<ItemHeader> items = new List<ItemHeader> ( names.Length );
            long length = 0;

            for ( int i = 0 ; i < names.Length ; i++ )
            {
                FileInfo fi = new FileInfo ( names[i] );
                // The entry name is the path with the source prefix and its edge separators
                // removed. For example, src "D:\data" and "D:\data\sub\a.txt" give "sub\a.txt".
                ItemHeader s = new ItemHeader ( names[i].Remove ( 0 , src.Length ).Trim ( Path.DirectorySeparatorChar ) , length , fi.Length );
                s.SrcPath = names[i];

                WL ( ConsoleColor.Green , string.Format ( "[{0:G8}/{1:G8}] {2}" , i + 1 , names.Length , s.FileName ) );
                items.Add ( s );
                // Offsets are running totals relative to the data area's start. For example, files
                // of 10 and 5 bytes get offsets 0 and 10.
                length += s.FileLength;
            }
            WL ();

            WL ( ConsoleColor.Yellow , "正在计算数据偏移....." );

            long headerSize = 0;
            // Fixed header size: 16 marker bytes + 4 count + 8 index offset + 8 index size = 36,
            // so the index starts at byte 36.
            long itemOffset = 16 + 4 + 8 + 8;

            // The sum of entry sizes is the index's byte length, which is stored as the third
            // header field.
            items.ForEach ( s => headerSize += s.Size );

            WL ( ConsoleColor.Yellow , string.Format ( "文件数：{0:N0}, 索引区数据偏移：0x{1:X8}, 文件区数据偏移：0x{2:X8}" , names.Length , itemOffset , itemOffset + headerSize ) );
            WL ();

            WL ( ConsoleColor.Yellow , "正在创建文件...." );
            FileStream stream;
            try
            {
                //尝试打开文件
                stream = new FileStream ( target , FileMode.Create , FileAccess.Write , FileShare.None );
            }
            catch ( Exception ex )
            {
                WL ( ConsoleColor.Red , "错误：无法创建文件，错误信息：" + ex.Message );
                return;
            }

            try
            {
                WriteAsciiString ( stream , "531E98204F8542F0" );
                // items.Count is an int, so the int overload writes 4 bytes, matching ReadInt32 in
                // Unpack.
                Write ( stream , items.Count );

                Write ( stream , itemOffset );
                Write ( stream , headerSize );

                WL ( ConsoleColor.Yellow , "正在写入文件索引...." );
                for ( int i = 0 ; i < items.Count ; i++ )
                {
                    ItemHeader s = items[i];

                    // Each entry's field order must match the ItemHeader constructor call in
                    // Unpack: name, then offset, then length.
                    WriteZeroTerminatedUnicodeString ( stream , s.FileName );
                    Write ( stream , s.DataOffset );
                    Write ( stream , s.FileLength );

                    WL ( ConsoleColor.Green , string.Format ( "[{0:G8}/{1:G8}] {2}" , i + 1 , items.Count , s.FileName ) );
                }
                WL ();

                WL ( ConsoleColor.Yellow , "正在写入文件数据...." );
                // Data goes out in index order with no padding, which is what lets Unpack read
                // each file sequentially straight after the index.
                for ( int i = 0 ; i < items.Count ; i++ )
                {
                    ItemHeader s = items[i];
                    byte[] buffer = File.ReadAllBytes ( s.SrcPath );
                    stream.Write ( buffer , 0 , buffer.Length );

                    WL ( ConsoleColor.Green , string.Format ( "[{0:G8}/{1:G8}] {2} ({3:N0} 字节)" , i + 1 , items.Count , s.FileName , s.FileLength ) );
                }
                WL ();
            }
            finally
            {
                stream.Close ();
            }

            WL ( ConsoleColor.Yellow , "打包完成" );
        }

        /// <summary>
        /// Returns null instead of a partial string when the stream ends before length bytes.
        /// </summary>
        private static string ReadString ( Stream stream , int length )
        {
            byte[] buffer = new byte[length];
            if ( stream.Read ( buffer , 0 , buffer.Length ) != buffer.Length )
                return null;

            return Encoding.ASCII.GetString ( buffer );
        }

        /// <summary>
        /// Reads 2-byte UTF-16 units until a 00 00 unit or the end of the stream. The terminator is
        /// consumed but not included in the result.
        /// </summary>
        private static string ReadString ( Stream stream )
        {
            List<byte> bytes = new List<byte> ( 256 );
            byte[] buffer = new byte[2];

            while ( stream.Read ( buffer , 0 , buffer.Length ) == buffer.Length && ! ( buffer[0] == 0 && buffer[1] == 0 ) )
            {
                bytes.AddRange ( buffer );
            }

            return Encoding.Unicode.GetString ( bytes.ToArray () );
        }

        /// <summary>
        /// Returns 0 on a short read; byte order is the machine's, the same as the
        /// BitConverter-based Write.
        /// </summary>
        private static int ReadInt32 ( Stream stream )
        {
            byte[] buffer = new byte[4];
            if ( stream.Read ( buffer , 0 , buffer.Length ) != buffer.Length )
                return 0;

            return BitConverter.ToInt32 ( buffer , 0 );
        }

        /// <summary>
        /// Returns 0 on a short read; byte order is the machine's, the same as the
        /// BitConverter-based Write.
        /// </summary>
        private static long ReadInt64 ( Stream stream )
        {
            byte[] buffer = new byte[8];
            if ( stream.Read ( buffer , 0 , buffer.Length ) != buffer.Length )
                return 0;

            return BitConverter.ToInt64 ( buffer , 0 );
        }

        private static void WriteAsciiString ( Stream stream , string text )
        {
            byte[] bytes = Encoding.ASCII.GetBytes ( text );
            stream.Write ( bytes , 0 , bytes.Length );
        }

        /// <summary>
        /// The two zero bytes form the terminator that ReadString(Stream) stops on, and are counted
        /// by ItemHeader.Size.
        /// </summary>
        private static void WriteZeroTerminatedUnicodeString ( Stream stream , string text )
        {
            byte[] bytes = Encoding.Unicode.GetBytes ( text );
            stream.Write ( bytes , 0 , bytes.Length );
            stream.WriteByte ( 0x00 );
            stream.WriteByte ( 0x00 );
        }

        /// <summary>
        /// Writes 8 bytes in machine byte order, read back by ReadInt64.
        /// </summary>
        private static void Write ( Stream stream , long value )
        {
            Write ( stream , BitConverter.GetBytes ( value ) );
        }

        /// <summary>
        /// Writes 4 bytes, read back by ReadInt32; the chosen overload decides the width, so an int
        /// argument never produces 8 bytes.
        /// </summary>
        private static void Write ( Stream stream , int value )
        {
            Write ( stream , BitConverter.GetBytes ( value ) );
        }

        private static void Write ( Stream stream , byte[] buffer )
        {
            stream.Write ( buffer , 0 , buffer.Length );
        }
    }
}
