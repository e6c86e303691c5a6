// Stand-in for the RTedge edge framework (not the framework itself). It does the framework's work
// in-process: one tag store and one set of mailboxes for the whole process, datasets and collectors
// read from the text file that RTEDGE_CONFIG names, a thread that hands the service mailbox's
// messages to the service's handler, and an operator console on standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RTedge
{
    public class edge_API
    {
        public const ushort TAG_TYPE_BLN = 1;    // bool
        public const ushort TAG_TYPE_BYT = 2;    // byte
        public const ushort TAG_TYPE_UDW = 5;    // int
        public const ushort TAG_TYPE_DWD = 6;    // uint
        public const ushort TAG_TYPE_SDW = 8;    // long
        public const ushort TAG_TYPE_DBL = 11;   // double
        public const ushort TAG_TYPE_STR = 12;   // string
        public const string TAG_PROP_TYPE = "Type";
        public const string TAG_PROP_SIZE = "Size";
        public const string TAG_PROP_ADDR = "Address";

        private static readonly ushort[] s_woTypes    = { TAG_TYPE_BLN, TAG_TYPE_BYT, TAG_TYPE_UDW, TAG_TYPE_DWD, TAG_TYPE_SDW, TAG_TYPE_DBL, TAG_TYPE_STR };
        private static readonly string[] s_srTypeName = { "bool", "byte", "int", "uint", "long", "double", "string" };
        private static readonly Type[]   s_tyValue    = { typeof(bool), typeof(byte), typeof(int), typeof(uint), typeof(long), typeof(double), typeof(string) };
        private static readonly ushort[] s_woSizes    = { 1, 1, 4, 4, 8, 8, 0 };

        public delegate int MessFunc(string senderName, int messNo, byte[] paramArray);
        public struct EDGECONFIG
        {
            public MessFunc mInstMessFunc;
        }
        public EDGECONFIG EDGE_CONFIG_DEFAULT { get { return new EDGECONFIG(); } }

        public struct TDSLINK
        {
            public string pTagName;
            public ushort offset;
        }

        public edge_FW EGFW = new edge_FW();

        private class Tag
        {
            public int    Index;     // into s_woTypes
            public object Value;
            public string Address;
        }
        private class Message
        {
            public string From;
            public int    MessNo;
            public byte[] Data;
        }

        //////////////////////////////////////////////////////////////////////
        // process-wide store
        private static readonly Dictionary<string, Tag> s_Tags = new Dictionary<string, Tag>();
        private static readonly Dictionary<string, BlockingCollection<Message>> s_Mboxes = new Dictionary<string, BlockingCollection<Message>>();
        private static readonly Dictionary<string, List<string>> s_Datasets = new Dictionary<string, List<string>>();
        private static string s_srConsoleMbox = null;

        private MessFunc m_fnMess;
        private volatile bool m_boStop = false;
        private CancellationTokenSource m_ctsCollector = null;

        //////////////////////////////////////////////////////////////////////
        // tags
        public int EgTagCreateEx(string srName, ushort woType, string srAddress, string srDescription)
        {
            int inIndex = Array.IndexOf(s_woTypes, woType);
            if (0 > inIndex) return 1;
            lock (s_Tags)
            {
                if (!s_Tags.ContainsKey(srName))
                {
                    object obZero = (typeof(string) == s_tyValue[inIndex]) ? "" : Activator.CreateInstance(s_tyValue[inIndex]);
                    s_Tags[srName] = new Tag { Index = inIndex, Value = obZero, Address = srAddress ?? "" };
                }
            }
            return 0;
        }
        public int EgTagWrite(string srName, object obValue)
        {
            lock (s_Tags)
            {
                Tag clTag;
                if (!s_Tags.TryGetValue(srName, out clTag)) return 1;
                try
                {
                    clTag.Value = Convert.ChangeType(obValue, s_tyValue[clTag.Index], CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return 2;
                }
            }
            return 0;
        }
        public int EgTagRead(string srName, ref object obValue)
        {
            lock (s_Tags)
            {
                Tag clTag;
                if (!s_Tags.TryGetValue(srName, out clTag)) return 1;
                obValue = clTag.Value;
            }
            return 0;
        }
        public int EgTagGetProperty(string srName, string srProp, ref object obValue)
        {
            lock (s_Tags)
            {
                Tag clTag;
                if (!s_Tags.TryGetValue(srName, out clTag)) return 1;
                switch (srProp)
                {
                    case TAG_PROP_TYPE: obValue = s_woTypes[clTag.Index]; break;
                    case TAG_PROP_SIZE: obValue = s_woSizes[clTag.Index]; break;
                    case TAG_PROP_ADDR: obValue = clTag.Address; break;
                    default: return 2;
                }
            }
            return 0;
        }

        //////////////////////////////////////////////////////////////////////
        // mailboxes
        private static BlockingCollection<Message> GetMbox(string srName)
        {
            lock (s_Mboxes)
            {
                BlockingCollection<Message> clMbox;
                if (!s_Mboxes.TryGetValue(srName, out clMbox))
                {
                    clMbox = new BlockingCollection<Message>();
                    s_Mboxes[srName] = clMbox;
                }
                return clMbox;
            }
        }
        public int EgMailboxSend(string srTo, string srFrom, int inMessNo, byte[] byData)
        {
            GetMbox(srTo).Add(new Message { From = srFrom, MessNo = inMessNo, Data = byData });
            return 0;
        }
        public int EgMailboxSend(string srTo, string srFrom, int inMessNo, string[] srData)
        {
            return EgMailboxSend(srTo, srFrom, inMessNo, Encoding.UTF8.GetBytes(string.Join("\0", srData)));
        }
        /// <summary>
        /// Answers 0 with the oldest message, 1 when none came within inTimeout ms (-1 waits for ever).
        /// </summary>
        public int EgMailboxReceive(string srMbox, ref string srFrom, ref int inMessNo, ref byte[] byData, int inTimeout)
        {
            Message clMsg;
            if (!GetMbox(srMbox).TryTake(out clMsg, inTimeout)) return 1;
            srFrom = clMsg.From;
            inMessNo = clMsg.MessNo;
            byData = clMsg.Data;
            return 0;
        }

        //////////////////////////////////////////////////////////////////////
        // datasets: a tag's offset is the sum of the sizes of the tags before it
        /// <summary>
        /// The tag after srPrevious (the first for null).
        /// </summary>
        private int DatasetLink(string srDataset, string srPrevious, ref TDSLINK stLink)
        {
            List<string> lsTags;
            lock (s_Datasets)
            {
                if (!s_Datasets.TryGetValue(srDataset, out lsTags)) return 1;
            }
            int inIndex = (null == srPrevious) ? 0 : lsTags.IndexOf(srPrevious) + 1;
            if (inIndex >= lsTags.Count)
            {
                stLink.pTagName = "";
                return 2;
            }
            ushort woOffset = 0;
            for (int inCount = 0; inCount < inIndex; inCount++)
            {
                object obSize = null;
                EgTagGetProperty(lsTags[inCount], TAG_PROP_SIZE, ref obSize);
                woOffset += (ushort)obSize;
            }
            stLink.pTagName = lsTags[inIndex];
            stLink.offset = woOffset;
            return 0;
        }
        public int EgDatasetGetFirst(string srDataset, ref TDSLINK stLink)
        {
            return DatasetLink(srDataset, null, ref stLink);
        }
        public int EgDatasetGetNext(string srDataset, ref TDSLINK stLink)
        {
            return DatasetLink(srDataset, stLink.pTagName, ref stLink);
        }
        public uint EgMakeAddress(ushort woOffset, short shSize)
        {
            return ((uint)woOffset << 16) | (ushort)shSize;
        }
        public int EgDecode(ref byte[] byDst, byte[] bySrc, uint dwAddress, ref uint dwTypeProp)
        {
            int inOffset = (int)(dwAddress >> 16);
            int inSize = (int)(dwAddress & 0xFFFF);
            if (inOffset + inSize > bySrc.Length || inSize > byDst.Length) return 1;
            Array.Copy(bySrc, inOffset, byDst, 0, inSize);
            return 0;
        }
        private byte[] PackDataset(string srDataset)
        {
            List<byte> lsData = new List<byte>();
            lock (s_Datasets)
            {
                foreach (string srTag in s_Datasets[srDataset])
                {
                    object obValue = null;
                    EgTagRead(srTag, ref obValue);
                    if (obValue is bool) lsData.AddRange(BitConverter.GetBytes((bool)obValue));
                    else if (obValue is byte) lsData.Add((byte)obValue);
                    else if (obValue is int) lsData.AddRange(BitConverter.GetBytes((int)obValue));
                    else if (obValue is uint) lsData.AddRange(BitConverter.GetBytes((uint)obValue));
                    else if (obValue is long) lsData.AddRange(BitConverter.GetBytes((long)obValue));
                    else if (obValue is double) lsData.AddRange(BitConverter.GetBytes((double)obValue));
                }
            }
            return lsData.ToArray();
        }

        //////////////////////////////////////////////////////////////////////
        // the host: configuration, message dispatch, collectors, operator console
        public int EgInit(EDGECONFIG stConfig)
        {
            string srPath = Environment.GetEnvironmentVariable("RTEDGE_CONFIG");
            try
            {
                LoadConfig(srPath);
            }
            catch (Exception e)
            {
                edge_FW._C_EgFW_PrintLog("RTedge", edge_FW.EG_LOG_ERR, "EgInit: configuration RTEDGE_CONFIG=" + srPath + ": " + e.Message);
                return -1;
            }
            m_fnMess = stConfig.mInstMessFunc;
            new Thread(Dispatch) { IsBackground = true }.Start();
            if (null == Interlocked.Exchange(ref s_srConsoleMbox, EGFW.ServiceMboxName))
            {
                new Thread(OperatorConsole) { IsBackground = true }.Start();
            }
            return 0;
        }
        public int EgFinalize()
        {
            m_boStop = true;
            StopCollectors();
            return 0;
        }
        private void LoadConfig(string srPath)
        {
            int inLine = 0;
            foreach (string srLine in File.ReadAllLines(srPath))
            {
                inLine++;
                string[] srWords = srLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (0 == srWords.Length || srWords[0].StartsWith("#")) continue;
                if ("service" == srWords[0] && 3 == srWords.Length)
                {
                    EGFW.ServiceRealName = srWords[1];
                    EGFW.ServiceMboxName = srWords[2];
                }
                else if ("tag" == srWords[0] && 4 <= srWords.Length && 0 <= Array.IndexOf(s_srTypeName, srWords[2]))
                {
                    EgTagCreateEx(srWords[1], s_woTypes[Array.IndexOf(s_srTypeName, srWords[2])], (4 < srWords.Length) ? srWords[4] : "", "");
                    if (0 != EgTagWrite(srWords[1], srWords[3])) throw new FormatException("line " + inLine + ": bad value " + srWords[3]);
                }
                else if ("dataset" == srWords[0] && 3 <= srWords.Length)
                {
                    lock (s_Datasets) s_Datasets[srWords[1]] = srWords.Skip(2).ToList();
                }
                else if ("collector" == srWords[0] && 4 == srWords.Length)
                {
                    EGFW.clctRefList.Add(new edge_FW.ClctRef { Name = srWords[1], DatasetName = srWords[2], Period = int.Parse(srWords[3]) });
                }
                else
                {
                    throw new FormatException("line " + inLine + ": " + srLine);
                }
            }
        }
        private void Dispatch()
        {
            while (!m_boStop)
            {
                string srFrom = "";
                int inMessNo = 0;
                byte[] byData = null;
                if (0 != EgMailboxReceive(EGFW.ServiceMboxName, ref srFrom, ref inMessNo, ref byData, 100)) continue;
                if (edge_FW.EG_COLLECTOR_START_REQ == inMessNo) StartCollectors();
                if (edge_FW.EG_COLLECTOR_STOP_REQ == inMessNo) StopCollectors();
                try
                {
                    m_fnMess(srFrom, inMessNo, byData);
                }
                catch (Exception e)
                {
                    edge_FW._C_EgFW_PrintLog("RTedge", edge_FW.EG_LOG_ERR, "message " + inMessNo + ": " + e);
                }
            }
        }
        private void StartCollectors()
        {
            if (null != m_ctsCollector) return;
            m_ctsCollector = new CancellationTokenSource();
            CancellationToken cancelToken = m_ctsCollector.Token;
            foreach (edge_FW.ClctRef clClct in EGFW.clctRefList)
            {
                new Thread(() =>
                {
                    while (!cancelToken.WaitHandle.WaitOne(clClct.Period))
                    {
                        EgMailboxSend(clClct.Name, clClct.Name, 0, PackDataset(clClct.DatasetName));
                    }
                }) { IsBackground = true }.Start();
            }
        }
        private void StopCollectors()
        {
            CancellationTokenSource ctsCollector = Interlocked.Exchange(ref m_ctsCollector, null);
            if (null != ctsCollector) ctsCollector.Cancel();
        }
        /// <summary>
        /// Operator console: send &lt;messNo&gt; | write &lt;tag&gt; &lt;value&gt; | read &lt;tag&gt;
        /// </summary>
        private void OperatorConsole()
        {
            string srLine;
            while (null != (srLine = System.Console.In.ReadLine()))
            {
                string[] srWords = srLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                int inMessNo;
                object obValue = null;
                if (0 == srWords.Length) continue;
                if ("send" == srWords[0] && 2 == srWords.Length && int.TryParse(srWords[1], out inMessNo))
                {
                    EgMailboxSend(s_srConsoleMbox, "console", inMessNo, new byte[0]);
                }
                else if ("write" == srWords[0] && 3 == srWords.Length)
                {
                    if (0 != EgTagWrite(srWords[1], srWords[2])) System.Console.WriteLine("write failed: " + srWords[1] + " " + srWords[2]);
                }
                else if ("read" == srWords[0] && 2 == srWords.Length)
                {
                    if (0 == EgTagRead(srWords[1], ref obValue)) System.Console.WriteLine(srWords[1] + " = " + Convert.ToString(obValue, CultureInfo.InvariantCulture));
                    else System.Console.WriteLine("unknown tag: " + srWords[1]);
                }
                else
                {
                    System.Console.WriteLine("bad command: " + srLine + " (send <messNo> | write <tag> <value> | read <tag>)");
                }
            }
        }
    }
}
