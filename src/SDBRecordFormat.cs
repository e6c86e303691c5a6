/*
 * Holds record formats: a format number and an array of tags, each with a length-prefixed
 * Shift_JIS name, a type code and a value size. It also computes the byte length of the format
 * entry that is written to a file. A format must be sized with Init before AddTags fills its slots
 * by index. Configure records whether the current file already holds this format.
 */
using System;
using System.Text;

namespace CalraNia
{
    /// <summary>
    /// レコードフォーマット
    /// </summary>
    public class SDBRecordFormat
    {
        private SDBTagFormat[] m_Tags = new SDBTagFormat[0];
        public SDBTagFormat[] Tags { get { return m_Tags; } }
        public byte TagCount { get { return (byte)m_Tags.Length; } }

        /// <summary>
        /// フォーマット番号
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// 現在のファイルへ書込み済み
        /// </summary>
        public bool Configure { get; set; }

        /// <summary>
        /// ファイルへ書き込むサイズ: Size(2) Number(4) TagCount(1) + タグ毎に 名称(長さ+名称) Type(1) Size(1)
        /// </summary>
        public ushort Size
        {
            get
            {
                // Fixed part: 2 + 4 + 1 = 7 bytes. Each tag adds its prefixed name plus 2. For
                // tags "T1.V1" and "T1.V2" (5 bytes each) that is 7 + 8 + 8 = 23.
                int inSize = sizeof(ushort) + sizeof(int) + sizeof(byte);
                foreach (SDBTagFormat Tag in m_Tags)
                {
                    inSize += Tag.Name.GetLength() + sizeof(byte) + sizeof(byte);
                }
                // A total above 65535 wraps in this cast.
                return (ushort)inSize;
            }
        }

        public void Init(byte inTagCount)
        {
            // Replaces the array, so any tags added earlier are dropped. Every slot stays null
            // until AddTags fills it, and Size throws on a null slot.
            m_Tags = new SDBTagFormat[inTagCount];
        }
        public void AddTags(ushort woIndex, string srName, byte byType, byte bySize)
        {
            // woIndex must be below the count given to Init, or the array access throws
            // IndexOutOfRangeException.
            m_Tags[woIndex] = new SDBTagFormat(srName, byType, bySize);
        }
    }

    /// <summary>
    /// レコードフォーマットのタグ
    /// </summary>
    public class SDBTagFormat
    {
        public SDBTagName Name { get; private set; }
        public byte Type { get; private set; }
        public byte Size { get; private set; }

        public SDBTagFormat(string srName, byte byType, byte bySize)
        {
            Name = new SDBTagName(srName);
            Type = byType;
            Size = bySize;
        }
        public string GetName()
        {
            // Decodes only the first Size bytes, the same bytes that GetBytes writes after the
            // length byte.
            return Encoding.GetEncoding("Shift_JIS").GetString(Name.Val, 0, Name.Size);
        }
    }

    /// <summary>
    /// タグ名称(Shift_JIS、長さ1Byte付き)
    /// </summary>
    public class SDBTagName
    {
        public byte[] Val { get; private set; }
        public byte Size { get; private set; }

        public SDBTagName(string srName)
        {
            Val = Encoding.GetEncoding("Shift_JIS").GetBytes(srName);
            // Size counts bytes, not characters: "温度" is 2 characters but 4 bytes in Shift_JIS. A
            // name longer than 255 bytes wraps in the byte cast.
            Size = (byte)Val.Length;
        }
        public byte[] GetBytes()
        {
            byte[] byData = new byte[GetLength()];
            // The layout is the length byte followed by the name bytes, so "V1" becomes 3 bytes,
            // which matches GetLength.
            byData[0] = Size;
            Array.Copy(Val, 0, byData, 1, Size);
            return byData;
        }
        public ushort GetLength()
        {
            return (ushort)(1 + Size);
        }
    }
}
