/*
 * Describes data files: the packed, fixed-length header that opens every data file, with the
 * marshaled offsets of its fields, and the per-file name, size, update time and header copy.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CalraNia
{
    /// <summary>
    /// データファイル先頭の固定長ヘッダ(32Byte)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = SDBCONST.FILEHEADER_SIZE)]
    public struct FileHeader
    {
        public const int Size = SDBCONST.FILEHEADER_SIZE;
        /// <summary>
        /// With Pack = 1 the fields sit back to back: ID at 0–3, HeadSize at 4, FormatNumber at 5,
        /// AddPointer at 9. Tests read a file's bytes at these offsets to check the header written
        /// to disk.
        /// </summary>
        public static readonly int PosHeadSize     = (int)Marshal.OffsetOf(typeof(FileHeader), "HeadSize");
        public static readonly int PosFormatNumber = (int)Marshal.OffsetOf(typeof(FileHeader), "FormatNumber");
        public static readonly int PosAddPointer   = (int)Marshal.OffsetOf(typeof(FileHeader), "AddPointer");

        /// <summary>
        /// 識別号 "SDAT"
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] ID;
        public byte HeadSize;
        public int FormatNumber;
        public uint AddPointer;

        public void Init()
        {
            // Init fills a header for a new file: ID bytes, HeadSize set to the full header size,
            // and FormatNumber and AddPointer both zero.
            ID = Encoding.ASCII.GetBytes(SDBCONST.FILEHEADER_ID);
            HeadSize = SDBCONST.FILEHEADER_SIZE;
            FormatNumber = 0;
            AddPointer = 0;
        }
    }

    /// <summary>
    /// データファイル情報
    /// </summary>
    public class SDBItem
    {
        public const string Ext = "." + SDBCONST.FILE_EXT;

        public string FileName { get; set; }
        public long FileSize { get; set; }
        public DateTime UpdateTime { get; set; }

        /// <summary>
        /// ファイルヘッダ
        /// </summary>
        public FileHeader m_stFileHeader;
        /// <summary>
        /// Returns a copy of the struct, so assigning a field through this property does not
        /// compile. The copy still shares the ID array with m_stFileHeader, so in-place updates
        /// belong on the field.
        /// </summary>
        public FileHeader FileHeader { get { return m_stFileHeader; } }
    }
}
