/*
 * Stores records from an edge framework collector in a rolling set of fixed-size files under a
 * store directory, writing each file through a memory-mapped view. InitEdge registers MsgHandler,
 * prepares the status and setting tags and starts ThreadCollector. ThreadCollector reads a
 * collector mailbox, asks for a record format once, and then posts each decoded data set to the
 * service's own mailbox. MsgHandler answers those posts by writing formats and records into the
 * newest file. When an append would not fit, ChangeFile closes that file, deletes the oldest files
 * over CapacitySize and opens a new one. CreateList and OpenFile must run before the first write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RTedge;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO.MemoryMappedFiles;

namespace CalraNia
{
    public class SDBManeger
    {
        /// <summary>
        /// I/Oチェルダ
        /// </summary>
        private CalraNiaIndName m_clIndName;
        /// <summary>
        /// The I/O name object holds the names of the Status, Error, Run and Live tags. This value
        /// object caches their values: fnReadIndVal reads them, and MsgHandler, InitEdge and
        /// ExitEdge write them back whenever they change one.
        /// </summary>
        private CalraNiaIndVal m_clIndVal;

        /// <summary>
        /// タグチェルダ
        /// </summary>
        private CalraNiaTagName m_clTagName;
        /// <summary>
        /// Service tag names and their cached values. They cover the settings (AutoRun,
        /// FragmentSize, CapacitySize, StorePath), the published file state (free sizes, pointer,
        /// format number, file count, last error) and the MeasureCount and TotalRecTime pair used
        /// to time record writes.
        /// </summary>
        private CalraNiaTagVal m_clTagVal;

        /// <summary>
        /// FileListクラスのリスト
        /// </summary>
        private List<SDBItem> m_SDBList;

        /// <summary>
        /// RecordHeaderクラスのリスト
        /// </summary>
        private List<SDBRecordFormat> m_Record;

        /// <summary>
        /// 格納パス
        /// </summary>
        private string m_srStorePath;
        /// <summary>
        /// Setting the path also creates the directory when it does not exist, so files can be
        /// enumerated and created in it as soon as fnReadTagVal_StorePath assigns it.
        /// </summary>
        public string StorePath { 
            get { return m_srStorePath; }
            set { 
                m_srStorePath = value;
                if (!Directory.Exists(m_srStorePath))
                {
                    Directory.CreateDirectory(m_srStorePath);
                }
            }
        }

        /// <summary>
        /// 最大ファイルサイズ
        /// </summary>
        private long m_loFragmentSize;
        /// <summary>
        /// Byte size of each data file. It is also the capacity handed to
        /// MemoryMappedFile.CreateFromFile, so each mapped file is extended to this size, and
        /// GetFileFreeSize measures the room left against it.
        /// </summary>
        public long FragmentSize
        {
            get { return m_loFragmentSize; }
            set { m_loFragmentSize = value; }
        }

        /// <summary>
        /// 全ファイルサイズ
        /// </summary>
        private long m_loCapacitySize;
        /// <summary>
        /// Limit for the summed size of all listed files. DeleteFile removes the oldest files while
        /// GetCapacityFreeSize reports that this limit is reached or passed, depending on the close
        /// reason.
        /// </summary>
        public long CapacitySize
        {
            get { return m_loCapacitySize; }
            set { m_loCapacitySize = value; }
        }

        /// <summary>
        /// マルチプロセス共有メモリー
        /// </summary>  
        private MemoryMappedFile m_SDBMmf = null;

        /// <summary>
        /// マルチプロセス共有メモリーアクセスストリーム
        /// </summary>  
        private MemoryMappedViewStream m_SDBView = null;

        /// <summary>
        /// Edgeクラス
        /// </summary>  
        private RTedge.edge_API m_EgApi = null;

        /// <summary>
        /// スレッドタスクキャンセルトークン
        /// </summary>  
        private CancellationTokenSource m_thCollectorTS = null;

        /// <summary>
        /// スレッド名称
        /// </summary>  
        private string m_srMyName = "";
        /// <summary>
        /// Name used in logs and in the reply tag names until InitEdge replaces it with the
        /// non-empty name reported by the framework.
        /// </summary>
        private string ServiceRealName = "EgSDAT";

        /// <summary>
        /// データベース番号
        /// </summary>  
        private uint m_dwCreateCount = 0;

        /// <summary>
        /// コレクタリスト
        /// </summary>  
        private List<string> m_lsTagName;
        /// <summary>
        /// These lists run parallel to m_lsTagName. For each dataset tag, index i holds its byte
        /// offset in a received collector message and its data size. dbCreateFormat rebuilds all
        /// three lists on every call.
        /// </summary>
        private List<ushort> m_lsTagOffs;
        private List<ushort> m_lsTagSize;

        /// <summary>
        /// データベースリスト
        /// </summary>  
        private int m_inTagFormatVal = 0;
        /// <summary>
        /// Sum of the dataset tag sizes collected by dbCreateFormat, that is, the number of data
        /// bytes dbInsertBinary places after the format number in each record.
        /// </summary>
        private ushort m_woTagDataSize = 0;

        /// <summary>
        /// Only builds the lists, the framework API object and the tag name and value objects. No
        /// tag is read or created until InitEdge runs.
        /// </summary>
        public SDBManeger(string srMyName)
        {
            m_srMyName = srMyName;
            m_SDBList = new List<SDBItem>();
            m_Record = new List<SDBRecordFormat>();
            m_EgApi = new edge_API();

            m_clIndName = new CalraNiaIndName(srMyName);
            m_clIndVal = new CalraNiaIndVal();
            m_clTagName = new CalraNiaTagName(srMyName);
            m_clTagVal = new CalraNiaTagVal();
        }
        /// <summary>
        /// The finalizer releases the mapping and then runs ExitEdge, which ends the process.
        /// </summary>
        ~SDBManeger()
        {
            DisposeMmf();
            ExitEdge();
        }

        /// <summary>
        /// SDBファイル情報取得
        /// </summary>
        /// <param name="srFilePath"></param>
        private SDBItem GetSDBItem(string srFilePath)
        {
            // Captures the name, length and last write time at this moment. The item's header is
            // left as constructed and is filled only when OpenFile reads it from the file.
            FileInfo FileInfo = new FileInfo(srFilePath);
            SDBItem NewSDBItem = new SDBItem();
            NewSDBItem.FileName = FileInfo.Name;
            NewSDBItem.FileSize = FileInfo.Length;
            NewSDBItem.UpdateTime = FileInfo.LastWriteTime;
            return NewSDBItem;
        }

        /// <summary>
        /// Returns the error code cached by InitEdge. It keeps its initial value unless an init
        /// step failed.
        /// </summary>
        public int fnGetLastErr()
        {
            return m_clTagVal.m_inLastErr;
        }
        /// <summary>
        /// Returns the AutoRun value cached by fnReadTagVal_AutoRun, which is true when the tag had
        /// to be created.
        /// </summary>
        public bool fnGetAutoRun()
        {
            return m_clTagVal.m_boAutoRun;
        }

        /// <summary>
        /// MsgHandler
        /// </summary>
        /// <param name="e"></param>
        private int MsgHandler(string senderName, int messNo, byte[] paramArray)
        {
            // Called by the framework for messages to the service mailbox, including the format
            // requests and record posts this class sends to itself from the collector thread.
            // Every call first bumps the Live counter, so that tag shows the handler is still
            // being driven. Each branch ends by returning the framework's OK code.
            int inRtn;
            byte byLength;
            bool boConfigure;

            ushort woLength;
            bool boSend;

            object obValue = new object();
            Stopwatch stopwatch = new Stopwatch();

            //-- サービスのライブビット(100Byte)
            m_clIndVal.m_dwLive++;
            m_EgApi.EgTagWrite(m_clIndName.Live, m_clIndVal.m_dwLive);

            switch (messNo)
            {
                case edge_FW.EG_START_REQ:
                    {
                        // Start acts only on a stopped service: Run is set and published before
                        // the collector is asked to start, and a repeated start request is
                        // ignored.
                        if (false == m_clIndVal.m_boRun)
                        {
                            m_clIndVal.m_boRun = true;
                            m_EgApi.EgTagWrite(m_clIndName.Run, m_clIndVal.m_boRun);

                            //-- 通信スレッドの起動
                            StartCollector();
                        }
                        break;
                    }
                case edge_FW.EG_STOP_REQ:
                    {
                        if (true == m_clIndVal.m_boRun)
                        {
                            m_clIndVal.m_boRun = false;
                            m_EgApi.EgTagWrite(m_clIndName.Run, m_clIndVal.m_boRun);

                            //-- 通信スレッドの停止
                            StopCollector();
                        }
                        // A stop request always ends in ExitEdge, whether or not the service was
                        // running. ExitEdge closes the current file and terminates the process.
                        ExitEdge();
                        break;
                    }
                // Message 103 performs the same running-to-stopped transition as the stop request
                // but leaves the process alive.
                case 103:
                    {
                        if (true == m_clIndVal.m_boRun)
                        {
                            m_clIndVal.m_boRun = false;
                            m_EgApi.EgTagWrite(m_clIndName.Run, m_clIndVal.m_boRun);

                            //-- 通信スレッドの停止
                            StopCollector();
                        }
                        break;
                    }
                // Message 104 changes nothing beyond the Live counter updated above.
                case 104:
                    {
                        break;
                    }
                case CalraNiaMessNo.EG_INSTANCE_RECORD_FORMAT:
                    {
                        int inNumber = 0;
                        object obType = new object();
                        object obSize = new object();
                        // Parses the request built by dbCreateFormat: a name-count byte, then
                        // length-prefixed Shift_JIS strings for the result tag, the format tag and
                        // each dataset tag, read from the framework's data start offset onward.
                        ushort woOffset = edge_FW.MSG_DATA_START;
                        SDBRecordFormat NewRecordFormat = new SDBRecordFormat();
                        // dbCreateFormat writes the count as two plus the number of dataset tags,
                        // so subtracting 2 leaves the tag count that sizes the new format.
                        NewRecordFormat.Init((byte) (paramArray[woOffset] - 2));
                        // A new format takes the format number currently stored in the newest
                        // file's header, and AddRecordFormat then raises the header value by one.
                        // For example, a header value of 3 gives this format the number 3 and
                        // leaves 4 for the next one.
                        NewRecordFormat.Number = m_SDBList[m_SDBList.Count - 1].FileHeader.FormatNumber;
                        woOffset += 1;

                        byLength = paramArray[woOffset];
                        woOffset += 1;
                        string TagResult = Encoding.GetEncoding("Shift_JIS").GetString(paramArray, woOffset, byLength);
                        woOffset += byLength;
                        byLength = paramArray[woOffset];
                        woOffset += 1;
                        string TagFormat = Encoding.GetEncoding("Shift_JIS").GetString(paramArray, woOffset, byLength);
                        woOffset += byLength;

                        // For each tag name, the type and size are looked up from the framework
                        // tag properties. The casts expect both properties to come back as ushort
                        // values.
                        for (int tagcount = 0; tagcount < NewRecordFormat.TagCount; tagcount++)
                        {
                            byLength = paramArray[woOffset];
                            woOffset += 1;
                            string TagName = Encoding.GetEncoding("Shift_JIS").GetString(paramArray, woOffset, byLength);
                            GetTagProperty(TagName, edge_API.TAG_PROP_TYPE, ref obType);
                            GetTagProperty(TagName, edge_API.TAG_PROP_SIZE, ref obSize);
                            NewRecordFormat.AddTags((ushort)tagcount, TagName, (byte)(ushort)obType, (byte)(ushort)obSize);
                            woOffset += byLength;
                        }

                        boConfigure = false;
                        // Looks for a known format with the same tag count and the same tag names
                        // in the same order; types and sizes are not compared. On a match the
                        // existing number is reused and the reply result is 1.
                        foreach (SDBRecordFormat RecFmt in m_Record)
                        {
                            if (RecFmt.TagCount != NewRecordFormat.TagCount) continue;

                            bool boFind = true;
                            for (int tagcount = 0; tagcount < RecFmt.Tags.Length; tagcount++)
                            {
                                if (RecFmt.Tags[tagcount].GetName() != NewRecordFormat.Tags[tagcount].GetName())
                                {
                                    boFind = false;
                                    break;
                                }
                            }
                            if (boFind)
                            {
                                boConfigure = RecFmt.Configure;
                                NewRecordFormat.Number = RecFmt.Number;
                                inNumber = 1;
                                break;
                            }
                        }
                        //ファイルへ書き込んでない場合はフォーマット情報を追加する
                        if (false == boConfigure)
                        {
                            // A format not yet written to the current file is written now by
                            // AddRecordFormat, which marks it Configure and appends it to
                            // m_Record. AddRecordFormat returns 0 as written, so the result
                            // becomes 1.
                            inRtn = AddRecordFormat(NewRecordFormat);
                            if (0 == inRtn)
                            {
                                inNumber = 1;
                            }
                            else
                            {
                                inNumber = inRtn;
                            }
                        }
                        // A non-zero result tag ends the polling loop in dbCreateFormat, which
                        // then reads the format tag. The number written to the format tag is the
                        // one the collector stamps into each later record.
                        m_EgApi.EgTagWrite(TagResult, inNumber);
                        m_EgApi.EgTagWrite(TagFormat, NewRecordFormat.Number);
                        break;
                    }
                case CalraNiaMessNo.EG_COLLECTOR_POST:
                    {
                        // The casts expect MeasureCount as an int and TotalRecTime as a double.
                        // While MeasureCount is above zero, each post is timed, its elapsed
                        // milliseconds are added to TotalRecTime, and the count drops by one.
                        // Setting the count to 5 therefore measures the next five posts.
                        m_EgApi.EgTagRead(m_clTagName.MeasureCount, ref obValue);
                        m_clTagVal.m_inMeasureCount = (int)obValue;
                        m_EgApi.EgTagRead(m_clTagName.TotalRecTime, ref obValue);
                        m_clTagVal.m_doTotalRecTime = (double)obValue;
                        if(0<m_clTagVal.m_inMeasureCount)
                        {
                            stopwatch.Start();
                        }

                        woLength = 0;
                        boSend = true;
                        // The post is written only if it has at least 10 bytes, a non-zero length
                        // at offset 4, and enough bytes after offset 4 to hold that length. A
                        // rejected post is still timed and counted when measuring is on.
                        if (paramArray.Length < 10)
                        {
                            boSend = false;
                        }
                        if (boSend)
                        {
                            woLength = BitConverter.ToUInt16(paramArray, 4);
                            if (0 == woLength)
                            {
                                boSend = false;
                            }
                        }
                        if (boSend)
                        {
                            if (paramArray.Length - 4 < woLength)
                            {
                                boSend = false;
                            }
                        }
                        if (boSend)
                        {
                            // The record passed to AddRecord starts at offset 4 with its own
                            // 2-byte length, followed by the 4-byte format number AddRecord reads.
                            // With 8 data bytes the length is 14, and 14 bytes are stored.
                            AddRecord(paramArray, 4, woLength);
                        }
                        if (0 < m_clTagVal.m_inMeasureCount)
                        {
                            stopwatch.Stop();

                            //-- 累積時間（ms）
                            m_clTagVal.m_doTotalRecTime += stopwatch.Elapsed.TotalMilliseconds;
                            m_EgApi.EgTagWrite(m_clTagName.TotalRecTime, m_clTagVal.m_doTotalRecTime);

                            m_clTagVal.m_inMeasureCount--;
                            m_EgApi.EgTagWrite(m_clTagName.MeasureCount, m_clTagVal.m_inMeasureCount);
                        }
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            return edge_FW.EG_RET_OK;
        }  // MsgHandler

        /// <summary>
        /// Create MMF
        /// </summary>
        /// <param name="srFilePath">Filepath</param>
        /// <returns>result</returns>
        private int CreateMmf(string srFilePath)
        {
            // The mapping is named after the file and sized to FragmentSize, so a new file is
            // created at the full fragment size and a shorter existing file is grown to it. Only
            // one mapping is held at a time, in m_SDBMmf.
            m_SDBMmf = MemoryMappedFile.CreateFromFile(srFilePath, FileMode.OpenOrCreate, Path.GetFileName(srFilePath), FragmentSize);
            if (m_SDBMmf == null)
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: MemoryMappedFile.CreateFromFile");
                return -1;
            }
            // The view stream covers the whole mapping. Its Position serves as the write and read
            // cursor for every header and record writer.
            m_SDBView = m_SDBMmf.CreateViewStream();
            if (m_SDBView == null)
            {
                DisposeMmf();
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: MemoryMappedFile.CreateViewStream");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Dispose MMF
        /// </summary>
        /// <returns>result</returns>
        private int DisposeMmf()
        {
            // Can be called repeatedly: each handle is disposed once and then cleared, so the
            // finalizer, CloseFile and a failed CreateMmf can all call it. Returns 0 as written.
            if (m_SDBMmf != null)
            {
                m_SDBMmf.Dispose();
                m_SDBMmf = null;
            }
            if (m_SDBView != null)
            {
                m_SDBView.Dispose();
                m_SDBView = null;
            }
            return 0;
        }

        /// <summary>
        /// EgFW起動処理
        /// </summary>
        /// <returns></returns>
        //************************************************
        public int InitEdge()
        {
            // Steps run in a fixed order and stop at the first failure, storing its code in the
            // cached last error. The order is: framework init with MsgHandler as the message
            // callback, renaming the tags after the real service name, reading the I/O tags,
            // creating the service tags, then reading the settings. Only after all of these
            // succeed is the collector started and Status set to enabled.
            int inRet;

            //-- EGFW初期化
            edge_API.EDGECONFIG stEgConfig = m_EgApi.EDGE_CONFIG_DEFAULT;
            stEgConfig.mInstMessFunc = MsgHandler;  //サービスが常時かつ個別に受け取るメッセージを受信する関数の登録
            inRet = m_EgApi.EgInit(stEgConfig);
            if (0 != inRet)
            {
                m_clTagVal.m_inLastErr = inRet;
                return inRet;
            }
            // The framework's service name replaces the default only when it is non-empty. The tag
            // names are then rebuilt from it, so every later tag access depends on EgInit having
            // run first.
            if(null != m_EgApi.EGFW.ServiceRealName && 0 < m_EgApi.EGFW.ServiceRealName.Length) ServiceRealName = m_EgApi.EGFW.ServiceRealName;

            //-- サービスの処理名に応じたタグ名称の再作成処理
            m_clIndName.ReSetCalraNiaIndName(ServiceRealName);
            m_clTagName.ReSetCalraNiaTagName(ServiceRealName);

            //--------------------------------
            // サービスローカルI/Oタグの参照・作成処理
            //--------------------------------
            inRet = fnReadIndVal();
            if (0 != inRet)
            {
                m_clTagVal.m_inLastErr = inRet;
                return inRet;
            }

            //--------------------------------
            // サービスローカルタグの作成処理
            //--------------------------------
            inRet = fnCreateTagVal();
            if (0 != inRet)
            {
                m_clTagVal.m_inLastErr = inRet;
                return inRet;
            }

            //--------------------------------
            // サービスタグ参照
            //--------------------------------
            inRet = fnReadTagVal();
            // fnReadTagVal returns 0 as written, because each setting falls back to a default
            // instead of failing.
            if (0 != inRet)
            {
                m_clTagVal.m_inLastErr = inRet;
                return inRet;
            }

            //--------------------------------
            // 通信スレッド
            //--------------------------------
            m_thCollectorTS = new CancellationTokenSource();
            CancellationToken cancelToken = m_thCollectorTS.Token;
            // ThreadCollector is async void and is not awaited. It returns at its first await, and
            // the receive loop keeps running on a pool thread until ExitEdge cancels
            // m_thCollectorTS.
            ThreadCollector(cancelToken);

            //--------------------------------
            // 周期更新処理
            //--------------------------------
            m_clIndVal.m_byStatus = edge_FW.ENABLE;
            m_EgApi.EgTagWrite(m_clIndName.Status, m_clIndVal.m_byStatus);

            return edge_FW.EG_RET_OK;
        }
        /// <summary>
        /// I/Oタグの参照・作成処理
        /// </summary>
        /// <returns></returns>
        private int fnReadIndVal()
        {
            // Reads the Status, Error, Run and Live tags into the cached values, in that order,
            // and returns -2 at the first tag that cannot be read. The casts expect byte, bool,
            // bool and uint values. The result is 0 when all four reads succeed.
            int inRet = 0;
            object obValue = new object();
            string srTagName = "";

            srTagName = "TagRead " + m_clIndName.Status;
            inRet = m_EgApi.EgTagRead(m_clIndName.Status, ref obValue);
            if (0 == inRet)
            {
                m_clIndVal.m_byStatus = (byte)obValue;
            }
            else
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                return -2;
            }

            srTagName = "TagRead " + m_clIndName.Error;
            inRet = m_EgApi.EgTagRead(m_clIndName.Error, ref obValue);
            if (0 == inRet)
            {
                m_clIndVal.m_boError = (bool) obValue;
            }
            else
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                return -2;
            }

            srTagName = "TagRead " + m_clIndName.Run;
            inRet = m_EgApi.EgTagRead(m_clIndName.Run, ref obValue);
            if (0 == inRet)
            {
                m_clIndVal.m_boRun = (bool)obValue;
            }
            else
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                return -2;
            }

            srTagName = "TagRead " + m_clIndName.Live;
            inRet = m_EgApi.EgTagRead(m_clIndName.Live, ref obValue);
            if (0 == inRet)
            {
                m_clIndVal.m_dwLive = (uint)obValue;
            }
            else
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                return -2;
            }
            return inRet;
        }
        /// <summary>
        /// サービスローカルタグの作成処理
        /// </summary>
        /// <returns></returns>
        private int fnCreateTagVal()
        {
            // Creates the eight service tags this class publishes to, returning -3 at the first
            // creation failure. Only LastErr gets an initial value here; OpenFile, the size
            // getters and MsgHandler write the others later. An exception is logged as a warning,
            // and the method returns whatever code the last call left in inRet.
            int inRet = 0;
            object obValue = new object();
            string srTagName = "";
            try
            {
                srTagName = "TagCreate " + m_clTagName.LastErr;
                inRet = m_EgApi.EgTagCreateEx(m_clTagName.LastErr, edge_API.TAG_TYPE_UDW, "", "");
                if (0 != inRet)
                {
                    edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                    return -3;
                }
                inRet = m_EgApi.EgTagWrite(m_clTagName.LastErr, m_clTagVal.m_inLastErr);

                srTagName = "TagCreate " + m_clTagName.FileFreeSize;
                inRet = m_EgApi.EgTagCreateEx(m_clTagName.FileFreeSize, edge_API.TAG_TYPE_SDW, "", "");
                if (0 != inRet)
                {
                    edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                    return -3;
                }

                srTagName = "TagCreate " + m_clTagName.FormatNumber;
                inRet = m_EgApi.EgTagCreateEx(m_clTagName.FormatNumber, edge_API.TAG_TYPE_UDW, "", "");
                if (0 != inRet)
                {
                    edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                    return -3;
                }

                srTagName = "TagCreate " + m_clTagName.AddPointer;
                inRet = m_EgApi.EgTagCreateEx(m_clTagName.AddPointer, edge_API.TAG_TYPE_DWD, "", "");
                if (0 != inRet)
                {
                    edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                    return -3;
                }

                srTagName = "TagCreate " + m_clTagName.FileCount;
                inRet = m_EgApi.EgTagCreateEx(m_clTagName.FileCount, edge_API.TAG_TYPE_UDW, "", "");
                if (0 != inRet)
                {
                    edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                    return -3;
                }

                srTagName = "TagCreate " + m_clTagName.CapacityFreeSize;
                inRet = m_EgApi.EgTagCreateEx(m_clTagName.CapacityFreeSize, edge_API.TAG_TYPE_SDW, "", "");
                if (0 != inRet)
                {
                    edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                    return -3;
                }

                //--  計測
                srTagName = "TagCreate " + m_clTagName.MeasureCount;
                inRet = m_EgApi.EgTagCreateEx(m_clTagName.MeasureCount, edge_API.TAG_TYPE_UDW, "", "");
                if (0 != inRet)
                {
                    edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                    return -3;
                }

                srTagName = "TagCreate " + m_clTagName.TotalRecTime;
                inRet = m_EgApi.EgTagCreateEx(m_clTagName.TotalRecTime, edge_API.TAG_TYPE_DBL, "", "");
                if (0 != inRet)
                {
                    edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                    return -3;
                }
            }
            catch (Exception e)
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_WRN, "Failed: " + srTagName + " 0x" + e.HResult.ToString("X8"));
            }
            return inRet;
        }
        /// <summary>
        /// タグ値参照
        /// </summary>
        /// <returns></returns>
        private int fnReadTagVal()
        {
            // The settings are read in this order because CapacitySize's lower bound is derived
            // from the already clamped FragmentSize. Each reader falls back to a default on
            // failure, so this method returns 0.
            int inRet = 0;

            //-- AutoRun
            fnReadTagVal_AutoRun();
            //-- 最大ファイルサイズ
            fnReadTagVal_FragmentSize();
            //-- 全ファイルサイズ
            fnReadTagVal_CapacitySize();
            //-- 格納パス
            fnReadTagVal_StorePath();

            return inRet;
        }

        /// <summary>
        /// On a read failure the tag is created as a boolean, set to true and written back, so a
        /// service without the tag starts with AutoRun on.
        /// </summary>
        private int fnReadTagVal_AutoRun()
        {
            int inRet = 0;
            object obValue = new object();
            string srTagName = "";

            //-- AutoRun
            srTagName = "TagRead " + m_clTagName.AutoRun;
            inRet = m_EgApi.EgTagRead(m_clTagName.AutoRun, ref obValue);
            if (0 == inRet)
            {
                m_clTagVal.m_boAutoRun = (bool)obValue;
            }
            else
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_WRN, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                m_EgApi.EgTagCreateEx(m_clTagName.AutoRun, edge_API.TAG_TYPE_BLN, "", "EgSDAT AutoRun");
                m_clTagVal.m_boAutoRun = true;
                m_EgApi.EgTagWrite(m_clTagName.AutoRun, m_clTagVal.m_boAutoRun);
            }

            return inRet;
        }

        /// <summary>
        /// A missing tag is created with SDBCONST.FRAGMENT_SIZE. Any value below
        /// SDBCONST.MIN_FRAGMENT_SIZE is raised to that minimum, logged and written back to the
        /// tag. The cast expects the tag value as a long.
        /// </summary>
        private int fnReadTagVal_FragmentSize()
        {
            int inRet = 0;
            object obValue = new object();
            string srTagName = "";

            //-- FragmentSize
            srTagName = "TagRead " + m_clTagName.FragmentSize;
            inRet = m_EgApi.EgTagRead(m_clTagName.FragmentSize, ref obValue);
            if (0 == inRet)
            {
                FragmentSize = (long)obValue;
            }
            else
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_WRN, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                m_EgApi.EgTagCreateEx(m_clTagName.FragmentSize, edge_API.TAG_TYPE_SDW, "", "EgSDAT FragmentSize");
                FragmentSize = SDBCONST.FRAGMENT_SIZE;
                m_EgApi.EgTagWrite(m_clTagName.FragmentSize, FragmentSize);
            }

            long loMin = SDBCONST.MIN_FRAGMENT_SIZE;
            if(loMin > FragmentSize)
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_WRN, "Change value: " + m_clTagName.FragmentSize + " " + FragmentSize + " -> " + loMin);

                FragmentSize = loMin;
                m_EgApi.EgTagWrite(m_clTagName.FragmentSize, FragmentSize);
            }

            return inRet;
        }

        /// <summary>
        /// A missing tag is created with SDBCONST.CAPACITY_SIZE. The lower bound is FragmentSize
        /// times SDBCONST.MIN_CAPACITY_RATE: if FragmentSize is 1000 and the rate is 4, any
        /// capacity under 4000 becomes 4000 and is written back.
        /// </summary>
        private int fnReadTagVal_CapacitySize()
        {
            int inRet = 0;
            object obValue = new object();
            string srTagName = "";

            //-- CapacitySize
            srTagName = "TagRead " + m_clTagName.CapacitySize;
            inRet = m_EgApi.EgTagRead(m_clTagName.CapacitySize, ref obValue);
            if (0 == inRet)
            {
                CapacitySize = (long)obValue;
            }
            else
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_WRN, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                m_EgApi.EgTagCreateEx(m_clTagName.CapacitySize, edge_API.TAG_TYPE_SDW, "", "EgSDAT CapacitySize");
                CapacitySize = SDBCONST.CAPACITY_SIZE;
                m_EgApi.EgTagWrite(m_clTagName.CapacitySize, CapacitySize);
            }

            long loMin = FragmentSize * SDBCONST.MIN_CAPACITY_RATE;
            if(loMin > CapacitySize)
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_WRN, "Change value: " + m_clTagName.CapacitySize + " " + CapacitySize + " -> " + loMin);

                CapacitySize = loMin;
                m_EgApi.EgTagWrite(m_clTagName.CapacitySize, CapacitySize);
            }

            return inRet;
        }

        /// <summary>
        /// The tag's value is read only to check that the tag exists; the path itself comes from
        /// the tag's address property. Either failure falls back to the current directory, and the
        /// StorePath setter creates the directory if needed. The return is the last read code,
        /// which fnReadTagVal does not check.
        /// </summary>
        private int fnReadTagVal_StorePath()
        {
            int inRet = 0;
            object obValue = new object();
            string srTagName = "";

            //-- StorePath
            srTagName = "TagRead " + m_clTagName.StorePath;
            inRet = m_EgApi.EgTagRead(m_clTagName.StorePath, ref obValue);
            if (0 == inRet)
            {
                srTagName = "TagGetProperty.Address " + m_clTagName.StorePath;
                inRet = m_EgApi.EgTagGetProperty(m_clTagName.StorePath, edge_API.TAG_PROP_ADDR, ref obValue);
                if (0 == inRet)
                {
                    StorePath = (string)obValue;
                }
                else
                {
                    edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_WRN, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                    StorePath = Directory.GetCurrentDirectory();
                }
            }
            else
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_WRN, "Failed: " + srTagName + " 0x" + inRet.ToString("X8"));
                StorePath = Directory.GetCurrentDirectory();
            }
            edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_DBG, "StorePath: " + StorePath);

            return inRet;
        }
        /// <summary>
        /// Edge通信終了処理
        /// </summary>
        /// <returns></returns>
        public int ExitEdge()
        {
            // Cancels the collector token, sets Status to disabled, closes the newest file under
            // the ExitContainer rule, finalizes the framework and ends the process with exit code
            // 0. Code after a call to this method therefore does not run. It is reached from the
            // stop request and from the finalizer.
            if (null != m_thCollectorTS)
            {
                m_thCollectorTS.Cancel();
                m_thCollectorTS = null;
            }
            m_clIndVal.m_byStatus = edge_FW.DISABLE;
            m_EgApi.EgTagWrite(m_clIndName.Status, m_clIndVal.m_byStatus);

            CloseFile(CloseFileFactor.ExitContainer);
            m_EgApi.EgFinalize();            
            GC.SuppressFinalize(this);  //-- 終了時のファイナライザで再実行しない
            Environment.Exit(0);    //-- exeで強制終了
            return edge_FW.EG_RET_OK;
        }
        /// <summary>
        /// タグプロパティ値取得
        /// </summary>
        /// <param name="srPropName">プロパティ名</param>
        /// <param name="obVal">プロパティ値</param>
        /// <returns>EG_RET_OK:OK、EG_RET_NG:NG</returns>
        public int GetTagProperty(string srTagName, string srPropName, ref object obVal)
        {
            // Thin pass-through to the framework. The object placed in obVal has the type of the
            // requested property.
            return m_EgApi.EgTagGetProperty(srTagName, srPropName, ref obVal);
        }
        //************************************************
        public int CreateList()
        {
            // Rebuilds the file list from disk and clears the known formats along with it. Files
            // matching the extension are ordered by last write time, oldest first, so index 0 is
            // the first one DeleteFile removes and the last entry is the file OpenFile() resumes.
            // The headers of listed files are not read here. Returns 0 as written.
            m_SDBList.Clear();
            m_Record.Clear();
            string srSearch = "*" + SDBItem.Ext;
            IEnumerable<string> srFiles = Directory.EnumerateFiles(StorePath, srSearch).OrderBy(filename => File.GetLastWriteTime(filename));
            foreach (string Filepath in srFiles)
            {
                m_SDBList.Add(GetSDBItem(Filepath));
            }
            return 0;
        }
        /// <summary>
        /// Subtracts the sum of the listed file sizes from CapacitySize and publishes the result,
        /// which can be negative. Since a mapped file is grown to FragmentSize, a capacity of 50000
        /// with four 10000-byte files gives 10000.
        /// </summary>
        public long GetCapacityFreeSize()
        {
            long loUseSize = 0;
            foreach (SDBItem FileList in m_SDBList)
            {
                loUseSize += FileList.FileSize;
            }
            long loFreeSize = CapacitySize - loUseSize;
            m_EgApi.EgTagWrite(m_clTagName.CapacityFreeSize, loFreeSize);
            return loFreeSize;
        }
        /// <summary>
        /// Space left in the newest file: FragmentSize minus its header's AddPointer, for example
        /// 65536 - 65000 = 536. The list must not be empty. The result is published to the
        /// FileFreeSize tag.
        /// </summary>
        public long GetFileFreeSize()
        {
            long loFreeSize = FragmentSize - (long)m_SDBList[m_SDBList.Count - 1].FileHeader.AddPointer;
            m_EgApi.EgTagWrite(m_clTagName.FileFreeSize, loFreeSize);
            return loFreeSize;
        }
        /// <summary>
        /// Resumes the newest listed file, or names a new one when the list is empty.
        /// </summary>
        public string GetUseFileName()
        {
            string retval;
            if (m_SDBList.Count > 0)
            {
                retval = m_SDBList[m_SDBList.Count - 1].FileName;
            }
            else
            {
                retval = GetNextFileName();
            }
            return retval;
        }
        /// <summary>
        /// Names use local time to the second plus the extension, so alphabetical order matches
        /// creation order. The wait checks again every 10 ms.
        /// </summary>
        public string GetNextFileName()
        {
            //-- 名前は秒までなので、既存ファイルと重なる間は次の秒を待つ
            while (m_SDBList.Exists(clSDBItem => clSDBItem.FileName == DateTime.Now.ToString("yyyyMMddHHmmss") + SDBItem.Ext))
            {
                Thread.Sleep(10);
            }
            return DateTime.Now.ToString("yyyyMMddHHmmss") + SDBItem.Ext;
        }
        /// <summary>
        /// Raises the newest file's format number by one, for example from 3 to 4, through the
        /// overload below.
        /// </summary>
        private void AddHeaderFormatNumber()
        {
            AddHeaderFormatNumber(m_SDBList[m_SDBList.Count - 1].m_stFileHeader.FormatNumber + 1);
        }
        /// <summary>
        /// Sets the number in memory, publishes it and writes the field into the mapped header at
        /// FileHeader.PosFormatNumber. The write length is the marshalled size of the value.
        /// </summary>
        private void AddHeaderFormatNumber(int inFormatNumber)
        {
            m_SDBList[m_SDBList.Count - 1].m_stFileHeader.FormatNumber = inFormatNumber;
            m_EgApi.EgTagWrite(m_clTagName.FormatNumber, m_SDBList[m_SDBList.Count - 1].m_stFileHeader.FormatNumber);
            m_SDBView.Position = FileHeader.PosFormatNumber;
            m_SDBView.WriteAsync(BitConverter.GetBytes(m_SDBList[m_SDBList.Count - 1].m_stFileHeader.FormatNumber), 0, Marshal.SizeOf(m_SDBList[m_SDBList.Count - 1].m_stFileHeader.FormatNumber));
        }
        /// <summary>
        /// Grows the header's HeadSize field both in memory and in the mapped header. Unlike the
        /// other header writers, it publishes no tag.
        /// </summary>
        private void AddHeaderSize(byte bySize)
        {
            m_SDBList[m_SDBList.Count - 1].m_stFileHeader.HeadSize += bySize;
            m_SDBView.Position = FileHeader.PosHeadSize;
            m_SDBView.WriteAsync(BitConverter.GetBytes(m_SDBList[m_SDBList.Count - 1].m_stFileHeader.HeadSize), 0, Marshal.SizeOf(m_SDBList[m_SDBList.Count - 1].m_stFileHeader.HeadSize));
        }
        /// <summary>
        /// Every append writes its bytes at AddPointer and then calls this method, so AddPointer
        /// stays at the next free byte of the newest file. The new value is published and written
        /// into the header at FileHeader.PosAddPointer, so reopening the file resumes at the same
        /// place.
        /// </summary>
        private void AddHeaderPointer(uint dwAddPointer)
        {
            m_SDBList[m_SDBList.Count - 1].m_stFileHeader.AddPointer += dwAddPointer;
            m_EgApi.EgTagWrite(m_clTagName.AddPointer, m_SDBList[m_SDBList.Count - 1].m_stFileHeader.AddPointer);
            m_SDBView.Position = FileHeader.PosAddPointer;
            m_SDBView.WriteAsync(BitConverter.GetBytes(m_SDBList[m_SDBList.Count - 1].m_stFileHeader.AddPointer), 0, Marshal.SizeOf(m_SDBList[m_SDBList.Count - 1].m_stFileHeader.AddPointer));
        }
        /// <summary>
        /// Resets the newest file's header with Init, marshals it to bytes and writes them at
        /// offset 0. It then moves AddPointer past the header by HeadSize, so the first format or
        /// record lands right after it. Needs an open view.
        /// </summary>
        public int WriteHeader()
        {
            m_SDBList[m_SDBList.Count - 1].m_stFileHeader.Init();
            byte[] aryByte = new byte[FileHeader.Size];
            IntPtr ptr = Marshal.AllocHGlobal(FileHeader.Size);
            Marshal.StructureToPtr(m_SDBList[m_SDBList.Count - 1].m_stFileHeader, ptr, false);
            Marshal.Copy(ptr, aryByte, 0, FileHeader.Size);
            m_SDBView.Position = 0;
            m_SDBView.WriteAsync(aryByte, 0, FileHeader.Size);
            Marshal.FreeHGlobal(ptr);
            AddHeaderPointer(m_SDBList[m_SDBList.Count - 1].m_stFileHeader.HeadSize);
            return 0;
        }
        /// <summary>
        /// Returns a default-constructed header, rather than throwing, for an index outside the
        /// list.
        /// </summary>
        public FileHeader ReadHeader(int inFileNumber)
        {
            if (inFileNumber < 0 || m_SDBList.Count <= inFileNumber)
            {
                return new FileHeader();
            }
            else
            {
                return m_SDBList[inFileNumber].FileHeader;
            }
        }
        /// <summary>
        /// ファイルの後方にサイズ分の空きがない場合ファイルを切り替え
        /// </summary>
        /// <param name="loSize">サイズ(Byte)</param>
        private void ChangeFile(long loSize)
        {
            // サイズ分の空きがない場合次のファイルに切り替える
            if (loSize > GetFileFreeSize())
            {
                // フォーマット番号保存
                int inFormatNumber = m_SDBList[m_SDBList.Count - 1].m_stFileHeader.FormatNumber;

                // 現在のファイルをクローズ
                CloseFile(m_SDBList.Count - 1, CloseFileFactor.ChangeFile);

                // 新しいファイルをオープン
                OpenFile(Path.Combine(StorePath, GetNextFileName()));
                // ChangeFile rolls over only when the requested size exceeds the free space; a
                // size equal to the free space still fits. The format number is carried over from
                // the closed file so numbering continues across files. CloseFile has already
                // cleared every Configure flag, so each known format is written again into the new
                // file before its next record.
                AddHeaderFormatNumber(inFormatNumber);
            }
        }
        /// <summary>
        /// Memoryにレコードフォーマットを追加
        /// </summary>
        /// <param name="clRecordFormat">レコードフォーマット</param>
        /// <param name="boAdd">追加なし(第3引数格納)</param>
        /// <returns>結果</returns>
        public int AddRecordFormat(SDBRecordFormat clRecordFormat, bool boAdd = true)
        {
            // ChangeFile runs first so the whole format fits in one file. The layout is Size,
            // Number and TagCount, then for each tag its name bytes, Type and Size. Each field's
            // byte count comes from Marshal.SizeOf of its value, and each write is followed by an
            // AddPointer advance. With boAdd the format is marked written, appended to m_Record,
            // and the header's format number goes up by one. Without it, as in AddRecord's rewrite
            // into a new file, only the bytes are written. Returns 0 as written.
            string Debug = "";
            ChangeFile(clRecordFormat.Size);

            Debug = "AddRecordFormat: ";
            Debug += "Size=" + clRecordFormat.Size + " ";
            Debug += "Number=" + clRecordFormat.Number + " ";
            Debug += "TagCount=" + clRecordFormat.TagCount + " ";
            edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_DBG, Debug);

            m_SDBView.Position = m_SDBList[m_SDBList.Count - 1].FileHeader.AddPointer;
            m_SDBView.WriteAsync(BitConverter.GetBytes(clRecordFormat.Size), 0, Marshal.SizeOf(clRecordFormat.Size));
            AddHeaderPointer((byte)Marshal.SizeOf(clRecordFormat.Size));
            m_SDBView.Position = m_SDBList[m_SDBList.Count - 1].FileHeader.AddPointer;
            m_SDBView.WriteAsync(BitConverter.GetBytes(clRecordFormat.Number), 0, Marshal.SizeOf(clRecordFormat.Number));
            AddHeaderPointer((byte)Marshal.SizeOf(clRecordFormat.Number));
            m_SDBView.Position = m_SDBList[m_SDBList.Count - 1].FileHeader.AddPointer;
            m_SDBView.WriteAsync(BitConverter.GetBytes(clRecordFormat.TagCount), 0, Marshal.SizeOf(clRecordFormat.TagCount));
            AddHeaderPointer((byte)Marshal.SizeOf(clRecordFormat.TagCount));

            for (int inRecordCount = 0; inRecordCount < clRecordFormat.TagCount; inRecordCount++)
            {
                Debug = "Tag[" + inRecordCount + "]: ";
                Debug += "Name=" + Encoding.GetEncoding("Shift_JIS").GetString(clRecordFormat.Tags[inRecordCount].Name.Val, 0, clRecordFormat.Tags[inRecordCount].Name.Size) + " ";
                Debug += "Type=" + clRecordFormat.Tags[inRecordCount].Type + " ";
                Debug += "Size=" + clRecordFormat.Tags[inRecordCount].Size + " ";
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_DBG, Debug);
                m_SDBView.Position = m_SDBList[m_SDBList.Count - 1].FileHeader.AddPointer;
                m_SDBView.WriteAsync(clRecordFormat.Tags[inRecordCount].Name.GetBytes(), 0, clRecordFormat.Tags[inRecordCount].Name.GetLength());
                AddHeaderPointer(clRecordFormat.Tags[inRecordCount].Name.GetLength());
                m_SDBView.Position = m_SDBList[m_SDBList.Count - 1].FileHeader.AddPointer;
                m_SDBView.WriteAsync(BitConverter.GetBytes(clRecordFormat.Tags[inRecordCount].Type), 0, Marshal.SizeOf(clRecordFormat.Tags[inRecordCount].Type));
                AddHeaderPointer((byte)Marshal.SizeOf(clRecordFormat.Tags[inRecordCount].Type));
                m_SDBView.Position = m_SDBList[m_SDBList.Count - 1].FileHeader.AddPointer;
                m_SDBView.WriteAsync(BitConverter.GetBytes(clRecordFormat.Tags[inRecordCount].Size), 0, Marshal.SizeOf(clRecordFormat.Tags[inRecordCount].Size));
                AddHeaderPointer((byte)Marshal.SizeOf(clRecordFormat.Tags[inRecordCount].Size));
            }

            if (true == boAdd)
            {
                clRecordFormat.Configure = true;
                m_Record.Add(clRecordFormat);
                AddHeaderFormatNumber();
            }
            return 0;
        }
        public int AddRecord(byte[] byRecordBinary, int inRecordOffset, int inRecordLength)
        {
            // The format number sits right after the record's 2-byte length. The space check adds
            // the sizes of unwritten formats with that number, so a 14-byte record whose 40-byte
            // format is not yet in the file needs 54 free bytes, and both land in the same file.
            int inFormat = BitConverter.ToInt32(byRecordBinary, inRecordOffset + 2);
            //-- 先に書く未設定のレコードフォーマット分も空きを見る
            ChangeFile(inRecordLength + m_Record.Where(clRecFmt => false == clRecFmt.Configure && inFormat == clRecFmt.Number)
                                                .Sum(clRecFmt => clRecFmt.Size));
            // Writes each matching known format that the current file does not yet contain, then
            // marks it written so later records with the same number skip it.
            int inRecordCount = 0;
            while (inRecordCount < m_Record.Count)
            {
                if(inFormat == m_Record[inRecordCount].Number)
                {
                    if (false == m_Record[inRecordCount].Configure)
                    {
                        AddRecordFormat(m_Record[inRecordCount], false);
                        m_Record[inRecordCount].Configure = true;
                    }
                }
                inRecordCount++;
            }

            // The record is copied as received, length and format number included, and AddPointer
            // advances by its length cast to ushort.
            m_SDBView.Position = m_SDBList[m_SDBList.Count - 1].FileHeader.AddPointer;
            m_SDBView.WriteAsync(byRecordBinary, inRecordOffset, inRecordLength);
            AddHeaderPointer((ushort)inRecordLength);
            return 0;
        }

        /// <summary>
        /// ファイルオープン
        /// </summary>
        public int OpenFile()
        {
            // Opens the newest listed file, or a newly named one when the list is empty.
            return OpenFile(Path.Combine(StorePath, GetUseFileName()));
        }
        /// <summary>
        /// ファイルオープン
        /// </summary>
        public int OpenFile(string srFilePath)
        {
            // Maps the file and returns its list index, or CreateMmf's error code. A name not yet
            // listed is appended and gets a fresh header. In both cases the header is then read
            // back from offset 0 of the mapping, so an existing file resumes at its stored
            // AddPointer and format number. The free sizes, pointer, format number and file count
            // are published afterwards.
            int inRtn = 0;

            inRtn = CreateMmf(srFilePath);
            if (0 != inRtn)
            {
                return inRtn;
            }

            edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_DBG, "OpenFile: " + Path.GetFileName(srFilePath));

            //-- ファイル情報の取得とリストへ追加
            SDBItem NewSDBItem = GetSDBItem(srFilePath);
            bool boFind = false;
            for(int inFileCount = 0; inFileCount < m_SDBList.Count; inFileCount++)
            {
                if(m_SDBList[inFileCount].FileName == NewSDBItem.FileName)
                {
                    boFind = true;
                    inRtn = inFileCount;
                    break;
                }
            }
            if(false == boFind)
            { 
                m_SDBList.Add(NewSDBItem);
                WriteHeader();
                inRtn = m_SDBList.Count - 1;
            }

            //-- ファイル先頭からヘッダ情報の取得
            byte[] aryByte = new byte[FileHeader.Size];
            IntPtr ptr = Marshal.AllocHGlobal(FileHeader.Size);
            // StructureToPtr only prepares unmanaged memory with the header's layout. The bytes
            // read from the file overwrite it, and PtrToStructure turns them back into the stored
            // header.
            Marshal.StructureToPtr(m_SDBList[inRtn].m_stFileHeader, ptr, false);
            m_SDBView.Position = 0;
            m_SDBView.Read(aryByte, 0, FileHeader.Size);
            Marshal.Copy(aryByte, 0, ptr, FileHeader.Size);
            m_SDBList[inRtn].m_stFileHeader = (FileHeader)Marshal.PtrToStructure(ptr, m_SDBList[inRtn].m_stFileHeader.GetType());
            Marshal.FreeHGlobal(ptr);

            GetCapacityFreeSize();
            GetFileFreeSize();

            m_EgApi.EgTagWrite(m_clTagName.AddPointer, m_SDBList[inRtn].m_stFileHeader.AddPointer);
            m_EgApi.EgTagWrite(m_clTagName.FormatNumber, m_SDBList[inRtn].m_stFileHeader.FormatNumber);
            m_EgApi.EgTagWrite(m_clTagName.FileCount, m_SDBList.Count);

            return inRtn;
        }
        /// <summary>
        /// ファイルクローズ
        /// </summary>
        public int CloseFile(CloseFileFactor enFactor)
        {
            // Closes the newest file if there is one; returns 0 either way.
            int inRtn = 0;
            if (m_SDBList.Count > 0)
            {
                CloseFile(m_SDBList.Count - 1, enFactor);
            }
            return inRtn;
        }
        /// <summary>
        /// ファイルクローズ
        /// </summary>
        public int CloseFile(int inFileNumber, CloseFileFactor enFactor)
        {
            // Returns -1 for an index outside the list. Since only one mapping exists, disposing
            // it closes whichever file is open, whatever the index. Every format's Configure flag
            // is cleared so the next file receives its formats again, and DeleteFile then trims
            // old files under the given rule.
            if (inFileNumber < 0 || m_SDBList.Count <= inFileNumber)
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_ERR, "CloseFile: out of range. FileNumber=" + inFileNumber + " ListCount=" + m_SDBList.Count);
                return -1;
            }
            edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_DBG, "CloseFile: " + m_SDBList[inFileNumber].FileName);

            DisposeMmf();
            for(int inCount = 0; inCount < m_Record.Count; inCount++)
            {
                m_Record[inCount].Configure = false;
            }
            DeleteFile(enFactor);
            return 0;
        }
        /// <summary>
        /// ファイル削除判断および実施
        /// </summary>
        public int DeleteFile(CloseFileFactor enFactor)
        {
            // Deletes the oldest listed file from disk and from the list until the capacity rule
            // is met, recomputing the free size from the shrinking list on every pass. On a file
            // change the loop stops only when free space is above zero; on exit, zero free space
            // is accepted. For example, a capacity of 30000 with three 10000-byte files gives 0: a
            // file change deletes the oldest file, and an exit deletes nothing.
            long loFreeSize = 0;
            while (true)
            {
                loFreeSize = GetCapacityFreeSize();
                bool boDeleteData = false;
                switch (enFactor)
                {
                    // 取得時
                    case CloseFileFactor.ChangeFile:
                        if (0 < loFreeSize)
                        {
                            boDeleteData = false;
                        }
                        else
                        {
                            boDeleteData = true;
                        }
                        break;
                    // 機能終了時
                    case CloseFileFactor.ExitContainer:
                        if (0 <= loFreeSize)
                        {
                            boDeleteData = false;
                        }
                        else
                        {
                            boDeleteData = true;
                        }
                        break;
                }
                if (false == boDeleteData)
                {
                    break;
                }

                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_DBG, "DeleteFile: " + m_SDBList[0].FileName);
                File.Delete(Path.Combine(StorePath, m_SDBList[0].FileName));
                m_SDBList.RemoveAt(0);

                m_EgApi.EgTagWrite(m_clTagName.FileCount, m_SDBList.Count);
            }
            return 0;
        }


        /// <summary>
        /// コレクタスレッド
        /// </summary>  
        private async void ThreadCollector(CancellationToken cancelToken)
        {
            // Runs the receive loop on a pool thread and reads only the first collector reference;
            // with none, it logs a warning and ends. The first message received triggers
            // dbCreateFormat, and every message is then posted through dbInsertBinary. A receive
            // error sleeps 100 ms and leaves the inner loop, and only the outer loop checks for
            // cancellation. After an exception the restarted call begins with a count of zero, so
            // a new format request is sent.
            int inRet = 0;
            string srDesc = "";
            try
            {
                await Task.Run(() =>
                {
                    if (0 == m_EgApi.EGFW.clctRefList.Count)
                    {
                        edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_WRN, "Warning: Collector is none. ");
                        return;
                    }

                    //-- レコード
                    uint dwCount = 0;

                    while (true)
                    {
                        srDesc = "Check Token IsCancellationRequested";
                        if (cancelToken.IsCancellationRequested)
                        {
                            return;
                        }

                        srDesc = "Task Start";
                        while (true)
                        {
                            byte[] byData_Receive = new Byte[edge_FW.MAX_MSG_DATA_SIZE];
                            string szFrom = "";
                            int inMsgNo = 0;
                            // Each pass receives into a fresh buffer of the framework's maximum
                            // message size from the first collector's mailbox.
                            inRet = m_EgApi.EgMailboxReceive(m_EgApi.EGFW.clctRefList[0].Name, ref szFrom, ref inMsgNo, ref byData_Receive, 0);
                            if (0 == inRet)
                            {
                                srDesc = "Receive Message";
                                //-- データベースのフォーマット登録
                                if (0 == dwCount)
                                {
                                    srDesc = "Create Format";
                                    inRet = dbCreateFormat(m_EgApi.EGFW.clctRefList[0].DatasetName);
                                    if (0 != inRet)
                                    {
                                        edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_WRN, "dbCreateFormat " + inRet);
                                        // When the format request fails, the inner loop is left
                                        // without posting or counting the message, so the next
                                        // received message asks for a format again.
                                        break;
                                    }
                                }

                                srDesc = "Insert Binary";
                                // The insert result is not checked. The count still rises, so the
                                // format is requested only once per run of this loop.
                                inRet = dbInsertBinary(byData_Receive);

                                dwCount++;
                            }
                            else
                            {
                                srDesc = "Receive error 0x" + inRet.ToString("X8");
                                Thread.Sleep(100);
                                break;
                            }
                        }
                    }
                });

            }
            catch (Exception e)
            {
                edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_WRN, "Failed: " + srDesc + " 0x" + e.HResult.ToString("X8"));
                //-- 停止指示でなければ受信を続ける
                if (false == cancelToken.IsCancellationRequested) ThreadCollector(cancelToken);
            }
        }

        /// <summary>
        /// レコードフォーマット登録
        /// </summary>  
        private int dbCreateFormat(string srDatasetName)
        {
            // Creates two reply tags whose names carry an incrementing suffix, so each call gets
            // new ones, and collects the dataset's tag names, their offsets in the collector
            // message and their sizes. It then sends a format request to the service's own mailbox
            // and polls the result tag until MsgHandler sets it. It returns -1 to -5 for the step
            // that failed, the result value if that is neither 0 nor 1, or 0 after storing the
            // granted format number. It relies on MsgHandler answering on another thread while
            // this one waits.
            int inRtn = 0;

            string szTag_Result = "";
            string szTag_Format = "";

            szTag_Result = ServiceRealName + ".SDAT.Result" + m_dwCreateCount;
            inRtn = m_EgApi.EgTagCreateEx(szTag_Result, edge_API.TAG_TYPE_UDW, "", "Response result");
            if (0 != inRtn)
            {
                return -1;
            }
            szTag_Format = ServiceRealName + ".SDAT.Format" + m_dwCreateCount;
            inRtn = m_EgApi.EgTagCreateEx(szTag_Format, edge_API.TAG_TYPE_UDW, "", "Response format number");
            if (0 != inRtn)
            {
                return -2;
            }

            m_dwCreateCount++;

            //-- タグ名称(Shift_JIS)
            SDBTagName clTag_Result = new SDBTagName(szTag_Result);
            SDBTagName clTag_Format = new SDBTagName(szTag_Format);

            //-- KikanBase
            ushort woDataSize = 0;
            // The data size counts the 2-byte length, the count byte, and for each name a length
            // byte plus its Shift_JIS bytes. For example, reply names of 20 bytes each and dataset
            // tags of 10 and 12 bytes give 2+1+21+21+11+13 = 69, which makes a 73-byte message
            // once the 4-byte message number is added.
            woDataSize += 2; // Length
            woDataSize ++; // Number(NumTags)
            //-- sz_TagResult, sz_TagFormat
            woDataSize ++; // Length Byte
            woDataSize += clTag_Result.Size;
            woDataSize ++; // Length Byte
            woDataSize += clTag_Format.Size;

            //-- Dataset
            edge_API.TDSLINK stDsLink = new edge_API.TDSLINK();

            m_lsTagName = new List<string>();
            m_lsTagOffs = new List<ushort>();
            m_lsTagSize = new List<ushort>();
            m_woTagDataSize = 0;
            inRtn = m_EgApi.EgDatasetGetFirst(srDatasetName, ref stDsLink);
            // If the first lookup fails or returns an empty name, the dataset has no tags and the
            // method returns -3. Later in the list, the first failure or empty name ends it
            // normally.
            if (0 == inRtn && 0 < stDsLink.pTagName.Length)
            {
                m_lsTagName.Add(stDsLink.pTagName);
                m_lsTagOffs.Add(stDsLink.offset);
                woDataSize++; // Length Byte
                woDataSize += new SDBTagName(stDsLink.pTagName).Size;
                //-- Size
                object obSize = new object();
                m_EgApi.EgTagGetProperty(stDsLink.pTagName, edge_API.TAG_PROP_SIZE, ref obSize);
                // The size property is cast to ushort. The running sum in m_woTagDataSize sets the
                // record size that dbInsertBinary uses.
                m_lsTagSize.Add((ushort)obSize);
                m_woTagDataSize += (ushort)obSize;

                while (true)
                {
                    inRtn = m_EgApi.EgDatasetGetNext(srDatasetName, ref stDsLink);
                    if (0 != inRtn || 0 == stDsLink.pTagName.Length)
                    {
                        inRtn = 0;
                        break;
                    }

                    m_lsTagName.Add(stDsLink.pTagName);
                    m_lsTagOffs.Add(stDsLink.offset);
                    woDataSize++; // Length Byte
                    woDataSize += new SDBTagName(stDsLink.pTagName).Size;
                    //-- Size
                    obSize = new object();
                    m_EgApi.EgTagGetProperty(stDsLink.pTagName, edge_API.TAG_PROP_SIZE, ref obSize);
                    m_lsTagSize.Add((ushort)obSize);
                    m_woTagDataSize += (ushort)obSize;
                }
            }
            else
            {
                return -3;
            }

            //-- KikanEvent Message
            ushort woMsgSize = (ushort)(4 + woDataSize);
            byte[] bySendBuf = new byte[woMsgSize];
            ushort woOffset = 0;
            uint dwMsgNo = CalraNiaMessNo.EG_INSTANCE_RECORD_FORMAT;

            // Message layout: a 4-byte message number, a 2-byte data size, a count byte equal to
            // two plus the tag count, then each name as a length byte followed by its bytes, in
            // the order MsgHandler parses them.
            Array.Copy(BitConverter.GetBytes(dwMsgNo), 0, bySendBuf, woOffset, 4);
            woOffset += 4;
            Array.Copy(BitConverter.GetBytes(woDataSize), 0, bySendBuf, woOffset, 2);
            woOffset += 2;

            bySendBuf[woOffset] = (byte)(2 + m_lsTagName.Count);
            woOffset++;
            bySendBuf[woOffset] = clTag_Result.Size;
            woOffset++;
            Array.Copy(clTag_Result.Val, 0, bySendBuf, woOffset, clTag_Result.Size);
            woOffset += clTag_Result.Size;
            bySendBuf[woOffset] = clTag_Format.Size;
            woOffset++;
            Array.Copy(clTag_Format.Val, 0, bySendBuf, woOffset, clTag_Format.Size);
            woOffset += clTag_Format.Size;
            for (int inCount = 0; inCount < m_lsTagName.Count; inCount++)
            {
                SDBTagName clTagName = new SDBTagName(m_lsTagName[inCount]);
                bySendBuf[woOffset] = clTagName.Size;
                woOffset++;
                Array.Copy(clTagName.Val, 0, bySendBuf, woOffset, clTagName.Size);
                woOffset += clTagName.Size;
            }

            // Sender and receiver are both the service's own mailbox, so MsgHandler handles the
            // request. A failed send returns -4.
            inRtn = m_EgApi.EgMailboxSend(m_EgApi.EGFW.ServiceMboxName, m_EgApi.EGFW.ServiceMboxName, CalraNiaMessNo.EG_INSTANCE_RECORD_FORMAT, bySendBuf);
            if (0 != inRtn)
            {
                return -4;
            }

            int inTagResultVal = 0;
            // The result tag is read up to 100 times with 100 ms sleeps between reads, about 10
            // seconds in all, before -5 is returned. Any non-zero value ends the wait.
            int inWaitTime = 100; //== 最大10秒調整する。
            while (true)
            {
                object obValue = new object();
                m_EgApi.EgTagRead(szTag_Result, ref obValue);
                inTagResultVal = (int)obValue;

                if (0 != inTagResultVal) break;

                inWaitTime--;
                if (0 >= inWaitTime)
                {
                    return -5; 
                }

                Thread.Sleep(100);
            }

            // Only result 1 counts as success. The format number is then read and kept for every
            // record this loop posts.
            if (1 == inTagResultVal)
            {
                object obValue = new object();
                m_EgApi.EgTagRead(szTag_Format, ref obValue);
                m_inTagFormatVal = (int)obValue;
            }
            else
            {
                inRtn = inTagResultVal;
            }
            return inRtn;
        }
        /// <summary>
        /// Insert
        /// </summary>  
        private int dbInsertBinary(byte[] byData)
        {
            // Builds one record message from a raw collector message: a 4-byte message number, a
            // 2-byte data size equal to the message size minus 4, the 4-byte granted format
            // number, then each dataset tag's bytes in dataset order. Tags of 4 and 8 bytes, for
            // example, give a 22-byte message with a data size of 18. The message goes to the
            // service's own mailbox, where MsgHandler passes it to AddRecord, and the send result
            // is returned.
            int inRtn = 0;
            //-- KikanEvent Message
            ushort woMsgSize = (ushort)(10 + m_woTagDataSize);
            byte[] bySendBuf = new byte[woMsgSize];
            ushort woOffset = 0;

            uint dwMsgNo = CalraNiaMessNo.EG_COLLECTOR_POST;
            Array.Copy(BitConverter.GetBytes(dwMsgNo), 0, bySendBuf, woOffset, 4);
            woOffset += 4;
            ushort woDataSize = (ushort)(woMsgSize - 4);
            Array.Copy(BitConverter.GetBytes(woDataSize), 0, bySendBuf, woOffset, 2);
            woOffset += 2;

            Array.Copy(BitConverter.GetBytes(m_inTagFormatVal), 0, bySendBuf, woOffset, 4);
            woOffset += 4;

            // Scratch buffer for one decoded tag. Each decode reads the tag at its dataset offset
            // and size, and only that many bytes are copied into the message. The per-tag decode
            // result is overwritten by the send result.
            byte[] aryByte = new Byte[128];
            uint dwTypeProp = 0;
            for (int inCount = 0; inCount < m_lsTagOffs.Count; inCount++)
            {
                //--データセットに登録したタグのデータを格納
                //-- ここで[0]エラーが発生した場合は、EgDatasetAppend/EgDatasetRemove だった可能性あり。
                inRtn = m_EgApi.EgDecode(ref aryByte,
                                    byData,
                                    m_EgApi.EgMakeAddress(m_lsTagOffs[inCount], (short)m_lsTagSize[inCount]),
                                    ref dwTypeProp);
                Array.Copy(aryByte, 0, bySendBuf, woOffset, m_lsTagSize[inCount]);
                woOffset += m_lsTagSize[inCount];
            }
            inRtn = m_EgApi.EgMailboxSend(m_EgApi.EGFW.ServiceMboxName, m_EgApi.EGFW.ServiceMboxName, CalraNiaMessNo.EG_COLLECTOR_POST, bySendBuf);

            return inRtn;
        }
        /// <summary>
        /// コレクタ稼働開始処理
        /// </summary>
        private void StartCollector()
        {
            // Posts the collector start request, with no parameters, to the service's own mailbox.
            fnSendMyMbox(CalraNiaMessNo.EG_COLLECTOR_START_REQ);
        }
        /// <summary>
        /// コレクタ稼働停止指示
        /// </summary>
        private void StopCollector()
        {
            // Posts the collector stop request, with no parameters, to the service's own mailbox.
            fnSendMyMbox(CalraNiaMessNo.EG_COLLECTOR_STOP_REQ);
        }
        /// <summary>
        /// 自メールボックス送信
        /// </summary>
        public int fnSendMyMbox(int inMsgNo)
        {
            // Sends a parameterless message with the given number from and to the service's own
            // mailbox, logs the number and returns the send result.
            int inRet = 0;
            inRet =
                m_EgApi.EgMailboxSend(m_EgApi.EGFW.ServiceMboxName,
                                    m_EgApi.EGFW.ServiceMboxName,
                                    inMsgNo,
                                    new string[] { });

            edge_FW._C_EgFW_PrintLog(ServiceRealName, edge_FW.EG_LOG_DBG, "EgMailboxSend "+ inMsgNo);
            return inRet;
        }
        /// <summary>
        /// ファイルクローズ理由
        /// </summary>
        public enum CloseFileFactor : int
        {
            /// <summary>
            /// ファイル切り替え時
            /// </summary>
            ChangeFile = 0,
            /// <summary>
            /// EG停止時
            /// </summary>
            ExitContainer,
        }

        /// <summary>
        /// Format data for building
        /// </summary>
        public struct RecFmt
        {
            // Format data
            public Byte[] m_byData;
        }
    }
}
