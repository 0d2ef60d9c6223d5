/*
 * Describes one archive entry: its relative name, its byte length and its offset within the data
 * area. SrcPath is only filled while packing.
 */
using System;

namespace RDB
{
    public class ItemHeader
    {
        public string FileName { get; set; }

        public long FileLength { get; set; }

        public long DataOffset { get; set; }

        public String SrcPath { get; set; }

        public ItemHeader ( string fileName , long dataOffset , long fileLength )
        {
            this.FileName = fileName;
            this.FileLength = fileLength;
            this.DataOffset = dataOffset;
        }

        /// <summary>
        /// Bytes this entry takes in the index: 2 per UTF-16 name char, a 2-byte terminator, and 8
        /// each for offset and length. For example, "a.txt" gives 5*2+2+8+8 = 28.
        /// </summary>
        public int Size
        {
            get
            {
                //0x00 0x00 分隔符 + 8 位记录地址 + 8 位记录长度 + 记录长度
                return FileName.Length * 2 + 2 + 8 + 8;
            }
        }
    }
}
