using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace RDB.Tests
{
    //把编译好的 RDB 当作子进程运行，就像用户在命令行里一样
    public class RdbTests : IDisposable
    {
        private static readonly string Rdb = Path.Combine ( AppContext.BaseDirectory , "RDB.dll" );

        private readonly string dir = Directory.CreateTempSubdirectory ( "rdb" ).FullName;

        public void Dispose ()
        {
            Directory.Delete ( dir , true );
        }

        private string Run ( params string[] args )
        {
            ProcessStartInfo info = new ProcessStartInfo ( "dotnet" ) { WorkingDirectory = dir , RedirectStandardOutput = true , RedirectStandardInput = true };
            info.ArgumentList.Add ( Rdb );
            foreach ( string arg in args )
                info.ArgumentList.Add ( arg );

            using Process process = Process.Start ( info );
            string output = process.StandardOutput.ReadToEnd ();
            process.WaitForExit ();
            Assert.Equal ( 0 , process.ExitCode );
            return output;
        }

        private string MakeFolder ( string name , params string[] files )
        {
            foreach ( string file in files )
            {
                string path = Path.Combine ( dir , name , file );
                Directory.CreateDirectory ( Path.GetDirectoryName ( path ) );
                File.WriteAllText ( path , file );
            }
            return Path.Combine ( dir , name );
        }

        [Fact]
        public void PackWritesHeaderAndCreatesMissingFolder ()
        {
            MakeFolder ( "d" , "a.txt" , "sub/b.txt" );

            Run ( "d" );
            byte[] bytes = File.ReadAllBytes ( Path.Combine ( dir , "d.rdb" ) );
            Assert.Equal ( "531E98204F8542F0" , Encoding.ASCII.GetString ( bytes , 0 , 16 ) );
            Assert.Equal ( 2 , BitConverter.ToInt32 ( bytes , 16 ) );

            Run ( "d" , "new/dir/name.rdb" );
            Assert.Equal ( bytes , File.ReadAllBytes ( Path.Combine ( dir , "new/dir/name.rdb" ) ) );

            //源目录以分隔符结尾时，包文件仍写在源目录旁边
            File.Delete ( Path.Combine ( dir , "d.rdb" ) );
            Run ( "d" + Path.DirectorySeparatorChar );
            Assert.Equal ( bytes , File.ReadAllBytes ( Path.Combine ( dir , "d.rdb" ) ) );
        }

        [Fact]
        public void UnpackRestoresEveryFileByteForByte ()
        {
            string src = MakeFolder ( "d" , "sub/a.txt" , "中文名.txt" );
            File.WriteAllBytes ( Path.Combine ( src , "empty" ) , new byte[0] );
            byte[] binary = new byte[70000];
            new Random ( 1 ).NextBytes ( binary );
            File.WriteAllBytes ( Path.Combine ( src , "sub/b.bin" ) , binary );

            Run ( "d" );
            Run ( "d.rdb" , "out" );

            string[] files = Directory.GetFiles ( src , "*" , SearchOption.AllDirectories );
            Assert.Equal ( 4 , files.Length );
            foreach ( string file in files )
                Assert.Equal ( File.ReadAllBytes ( file ) , File.ReadAllBytes ( Path.Combine ( dir , "out" , Path.GetRelativePath ( src , file ) ) ) );
            Assert.Equal ( 4 , Directory.GetFiles ( Path.Combine ( dir , "out" ) , "*" , SearchOption.AllDirectories ).Length );
        }

        [Fact]
        public void UnknownPathShowsHelpAndWaitsForKey ()
        {
            //ReadKey 需要终端，所以用 script 在伪终端里运行
            ProcessStartInfo info = new ProcessStartInfo ( "script" ) { WorkingDirectory = dir , RedirectStandardOutput = true , RedirectStandardInput = true };
            info.ArgumentList.Add ( "-qec" );
            info.ArgumentList.Add ( "dotnet '" + Rdb + "' nowhere" );
            info.ArgumentList.Add ( "/dev/null" );

            using Process process = Process.Start ( info );
            string output = "";
            while ( !output.Contains ( "按任意键退出" ) )
                output += process.StandardOutput.ReadLine () ?? throw new Exception ( output );
            Assert.Contains ( "命令语法" , output );
            Assert.False ( process.WaitForExit ( 1000 ) );

            process.StandardInput.Write ( "x" );
            process.StandardInput.Flush ();
            Assert.True ( process.WaitForExit ( 30000 ) );
            Assert.Equal ( 0 , process.ExitCode );
        }

        [Fact]
        public void UnpackChoosesTargetFolder ()
        {
            MakeFolder ( "pkg" , "a.txt" );
            Run ( "pkg" , "p/pkg.rdb" );

            //不指定目标：解包到包文件所在目录下以主文件名命名的文件夹
            Run ( "p/pkg.rdb" );
            Assert.True ( File.Exists ( Path.Combine ( dir , "p/pkg/a.txt" ) ) );

            //目标文件夹非空：解包到以包名命名的子文件夹
            MakeFolder ( "full" , "keep.txt" );
            Run ( "p/pkg.rdb" , "full" );
            Assert.True ( File.Exists ( Path.Combine ( dir , "full/pkg/a.txt" ) ) );
        }

        [Fact]
        public void UnpackRejectsFileWithoutHeader ()
        {
            File.WriteAllText ( Path.Combine ( dir , "bad.rdb" ) , "not a package at all" );

            Assert.Contains ( "无法识别的文件类型" , Run ( "bad.rdb" , "out" ) );
            Assert.Single ( Directory.GetFiles ( dir , "*" , SearchOption.AllDirectories ) );
        }

        [Fact]
        public void UnpackSkipsEntryOutsideTarget ()
        {
            MakeFolder ( "d" , "up_x.txt" , "ok.txt" );
            Run ( "d" );
            string pkg = Path.Combine ( dir , "d.rdb" );
            byte[] bytes = File.ReadAllBytes ( pkg );
            Encoding.Unicode.GetBytes ( "../x.txt" ).CopyTo ( bytes , bytes.AsSpan ().IndexOf ( Encoding.Unicode.GetBytes ( "up_x.txt" ) ) );
            File.WriteAllBytes ( pkg , bytes );

            Assert.Contains ( "文件路径不在解包目录内，已跳过：../x.txt" , Run ( "d.rdb" , "out" ) );
            Assert.False ( File.Exists ( Path.Combine ( dir , "x.txt" ) ) );
            Assert.Equal ( "ok.txt" , File.ReadAllText ( Path.Combine ( dir , "out/ok.txt" ) ) );
        }
    }
}
