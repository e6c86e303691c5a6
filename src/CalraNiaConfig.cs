/*
 * Builds the dotted tag names that a service publishes, in the form "SERVICE.<name>.<suffix>", and
 * holds the values that go with them. It also defines constants, error codes and message numbers
 * for a segmented data file store. The name classes compute every string from one program name,
 * once in the constructor and again on reset. The value classes are plain public fields with no
 * link to the names, so callers must pair each name with its value themselves. CalraNiaMessNo
 * turns the message enum and two framework constants into plain int message ids.
 */
namespace CalraNia
{
    // SERVICE.PROGNAME
    // SERVICE.PROGNAME.Status
    // SERVICE.PROGNAME.Run
    // SERVICE.PROGNAME.Error
    // SERVICE.PROGNAME.Live
    public class CalraNiaIndName
    {
        /// <summary>
        /// All four names share the "SERVICE." prefix and the program name, and only the suffix
        /// differs. For example, srMyName "ABC" gives "SERVICE.ABC.Status" and "SERVICE.ABC.Live".
        /// </summary>
        private string m_srStatus = "";  // int
        private string m_srRun    = "";  // boolean
        private string m_srError  = "";  // boolean
        private string m_srLive   = "";  // int (low speed mutil slow count)
        public string  Status { get { return m_srStatus; } }
        public string  Run    { get { return m_srRun;    } }
        public string  Error  { get { return m_srError;  } }
        public string  Live   { get { return m_srLive;   } }
        //////////////////////////////////////////////////////////////////////
        public CalraNiaIndName(string srMyName)
        {
            m_srStatus = "SERVICE." + srMyName + ".Status";
            m_srRun    = "SERVICE." + srMyName + ".Run"   ;
            m_srError  = "SERVICE." + srMyName + ".Error" ;
            m_srLive   = "SERVICE." + srMyName + ".Live"  ;
        }
        /// <summary>
        /// Rebuilds the names with the same format as the constructor, so a change to any suffix
        /// must be made in both places. A null srMyName concatenates as empty and gives
        /// "SERVICE..Status".
        /// </summary>
        public void ReSetCalraNiaIndName(string srMyName)
        {
            m_srStatus = "SERVICE." + srMyName + ".Status";
            m_srRun    = "SERVICE." + srMyName + ".Run"   ;
            m_srError  = "SERVICE." + srMyName + ".Error" ;
            m_srLive   = "SERVICE." + srMyName + ".Live"  ;
        }
    }
    //////////////////////////////////////////////////////////////////////
    public class CalraNiaIndVal
    {
        /// <summary>
        /// Holds the values published under the matching names in CalraNiaIndName; each field's type
        /// matches the tag type listed above that class.
        /// </summary>
        public byte   m_byStatus   = 0;
        /// <summary>
        /// Pairs with the Run name. It is set at run time; the constructor leaves it false.
        /// </summary>
        public bool   m_boRun      = false;
        public bool   m_boError    = false;
        /// <summary>
        /// This is a uint, so it never goes negative. An unchecked increment past 4294967295 wraps
        /// to 0.
        /// </summary>
        public uint   m_dwLive     = 0;
        public CalraNiaIndVal()
        {
            // NONE
        }
    }
    //////////////////////////////////////////////////////////////////////
    // 這些是要輸出到 Server Side 的 Tag
    // SERVICE.PROGNAME.LastErr           int
    // SERVICE.PROGNAME.AutoRun           boolean
    // SERVICE.PROGNAME.FragmentSize      int
    // SERVICE.PROGNAME.FileFreeSize      int
    // SERVICE.PROGNAME.FormatNumber      int
    // SERVICE.PROGNAME.AddPointer        int
    // SERVICE.PROGNAME.FileCount         int
    // SERVICE.PROGNAME.CapacitySize      int
    // SERVICE.PROGNAME.CapacityFreeSize  int
    // SERVICE.PROGNAME.StorePath         string
    public class CalraNiaTagName
    {
        /// <summary>
        /// Only this field has an initializer. The constructor assigns every other name, so no
        /// getter returns null after construction.
        /// </summary>
        private string m_srLastErr = "";
        public string LastErr           { get { return m_srLastErr;           } }
        private string m_srAutoRun;
        public string AutoRun           { get { return m_srAutoRun;           } }
        private string m_srFragmentSize;
        public string FragmentSize      { get { return m_srFragmentSize;      } }
        private string m_srFileFreeSize;
        public string FileFreeSize      { get { return m_srFileFreeSize;      } }
        private string m_srFormatNumber;
        public string FormatNumber      { get { return m_srFormatNumber;      } }
        private string m_srAddPointer;
        public string AddPointer        { get { return m_srAddPointer;        } }
        private string m_srFileCount;
        public string FileCount         { get { return m_srFileCount;         } }
        private string m_srCapacitySize;
        public string CapacitySize      { get { return m_srCapacitySize;      } }
        private string m_srCapacityFreeSize;
        public string CapacityFreeSize  { get { return m_srCapacityFreeSize;  } }
        private string m_srStorePath;
        public string StorePath         { get { return m_srStorePath;         } }
        /// <summary>
        /// MeasureCount and TotalRecTime are built like the others, although the tag list above the
        /// class does not name them.
        /// </summary>
        private string m_srMeasureCount;
        public string MeasureCount      { get { return m_srMeasureCount;      } }
        private string m_srTotalRecTime;
        public string TotalRecTime      { get { return m_srTotalRecTime;      } }
        //////////////////////////////////////////////////////////////////////
        public CalraNiaTagName(string srMyName)
        {
            m_srLastErr          = "SERVICE." + srMyName + ".LastErr"          ; 
            m_srAutoRun          = "SERVICE." + srMyName + ".AutoRun"          ; 
            m_srFragmentSize     = "SERVICE." + srMyName + ".FragmentSize"     ; 
            m_srFileFreeSize     = "SERVICE." + srMyName + ".FileFreeSize"     ; 
            m_srFormatNumber     = "SERVICE." + srMyName + ".FormatNumber"     ; 
            m_srAddPointer       = "SERVICE." + srMyName + ".AddPointer"       ; 
            m_srFileCount        = "SERVICE." + srMyName + ".FileCount"        ; 
            m_srCapacitySize     = "SERVICE." + srMyName + ".CapacitySize"     ; 
            m_srCapacityFreeSize = "SERVICE." + srMyName + ".CapacityFreeSize" ; 
            m_srStorePath        = "SERVICE." + srMyName + ".StorePath"        ; 
            m_srMeasureCount     = "SERVICE." + srMyName + ".MeasureCount"     ; 
            m_srTotalRecTime     = "SERVICE." + srMyName + ".TotalRecTime"     ; 
        }
        /// <summary>
        /// Recomputes all twelve names in the same order and format as the constructor. Readers
        /// that cached an old name string keep the old value.
        /// </summary>
        public void ReSetCalraNiaTagName(string srMyName)
        {
            m_srLastErr          = "SERVICE." + srMyName + ".LastErr"          ;
            m_srAutoRun          = "SERVICE." + srMyName + ".AutoRun"          ;
            m_srFragmentSize     = "SERVICE." + srMyName + ".FragmentSize"     ;
            m_srFileFreeSize     = "SERVICE." + srMyName + ".FileFreeSize"     ;
            m_srFormatNumber     = "SERVICE." + srMyName + ".FormatNumber"     ;
            m_srAddPointer       = "SERVICE." + srMyName + ".AddPointer"       ;
            m_srFileCount        = "SERVICE." + srMyName + ".FileCount"        ;
            m_srCapacitySize     = "SERVICE." + srMyName + ".CapacitySize"     ;
            m_srCapacityFreeSize = "SERVICE." + srMyName + ".CapacityFreeSize" ;
            m_srStorePath        = "SERVICE." + srMyName + ".StorePath"        ;
            m_srMeasureCount     = "SERVICE." + srMyName + ".MeasureCount"     ;
            m_srTotalRecTime     = "SERVICE." + srMyName + ".TotalRecTime"     ;
        }
    }
    //////////////////////////////////////////////////////////////////////
    public class CalraNiaTagVal
    {
        /// <summary>
        /// Only four of the published tags have a value field here. AutoRun starts true.
        /// MeasureCount and TotalRecTime take the default 0 because they have no initializer.
        /// </summary>
        public int     m_inLastErr          = 0;
        public bool    m_boAutoRun          = true;
        public int     m_inMeasureCount     ;
        public double  m_doTotalRecTime     ;
        ////////////////////////////////////////////////////////////////////// 
        public CalraNiaTagVal()
        {
            // NONE
        }
    }
    //////////////////////////////////////////////////////////////////////
    public static class SDBCONST
    {
        /// <summary>
        /// 1 &lt;&lt; 29 is evaluated as an int, giving 536870912, which fits. With the defaults,
        /// CAPACITY_SIZE / FRAGMENT_SIZE = 4294967296 / 536870912 = 8 fragments.
        /// </summary>
        public const long   FRAGMENT_SIZE        = (1 << 29);       /* 分段(fragment)預設大小 0.50GB */
        public const long   MIN_FRAGMENT_SIZE    = (1 << 10);       /* 分段(fragment)最小 1K Bytes */
        /// <summary>
        /// The 1L makes the shift a long. An int 1 &lt;&lt; 32 would give 1, because C# masks an
        /// int shift count to its low 5 bits.
        /// </summary>
        public const long   CAPACITY_SIZE        = (1L << 32);      /* 總容量(capacity)預設大小 為 4G Bytes */
        public const long   MIN_CAPACITY_RATE    = 2;             /* 單段佔總容量最小比例為 1/2 */
        public const string FILEHEADER_ID        = "SDAT";        /* 檔頭識別號 "SDAT" */
        /// <summary>
        /// Declared as a byte, so a header size above 255 would not compile here. The
        /// four-character FILEHEADER_ID sits inside these 32 bytes only if it is written as one
        /// byte per character.
        /// </summary>
        public const byte   FILEHEADER_SIZE      = 32;            /* 檔頭固定大小 */
        public const string FILE_EXT             = "SDT";         /* 資料檔副檔名 */
        public const string FILE_SUFFIX          = "SDAT";        /* 資料檔尾碼 */
    }
    //////////////////////////////////////////////////////////////////////
    public enum SDBErr
    {
        /// <summary>
        /// Zero and positive values mean success. ResultOk separates a query that found results
        /// from a plain Ok. Negative values are failures.
        /// </summary>
        Ok                = 0,   /* 正確 */
        ResultOk          = 1,   /* 查詢正確 有結果 */
        OpenFile          = -1,  /* 檔案開啟錯誤 */
        IndicatorNotConfig= -2,  /* Indicator 未存在 */
        TagCreate         = -3,  /* Tag 無法產生 */
    }
    //////////////////////////////////////////////////////////////////////
    public enum SDBMsgNo 
    {
        /// <summary>
        /// Message numbers start at 20000. CalraNiaMessNo casts them to int so they can be used
        /// beside the framework's int ids.
        /// </summary>
        CreateFormat      = 20000,   /* calraNia-KEY=20000 [$MELTATIX_PROGNAME] Create Valid Format result= reason= */ 
        InsertBinary      = 20001    /* calraNia-KEY=20001 Insert new Binary Name == ,Offset == ,Size == ,Date YYYYMMDD */
    }
    //////////////////////////////////////////////////////////////////////
    public static class CalraNiaMessNo
    {
        /// <summary>
        /// The explicit cast is needed because an enum value does not convert to int implicitly,
        /// even in a constant expression.
        /// </summary>
        public const int EG_INSTANCE_RECORD_FORMAT = (int)SDBMsgNo.CreateFormat;             /* 記錄格式登錄 */
        public const int EG_COLLECTOR_POST         = (int)SDBMsgNo.InsertBinary;             /* 收集資料寫入 */
        /// <summary>
        /// A const initializer must be a compile-time constant, so the framework values are copied
        /// in at build time. A later change in RTedge.edge_FW is seen here only after rebuilding
        /// this code.
        /// </summary>
        public const int EG_COLLECTOR_START_REQ    = RTedge.edge_FW.EG_COLLECTOR_START_REQ;  /* 收集器啟動要求 */
        public const int EG_COLLECTOR_STOP_REQ     = RTedge.edge_FW.EG_COLLECTOR_STOP_REQ;   /* 收集器停止要求 */
    }
}
