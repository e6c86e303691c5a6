/*
 * Drives SDBManeger in-process against the RTedge stub. Each test writes a configuration naming a
 * new service T<n> with its own mailbox, two tags, a dataset and a collector, points RTEDGE_CONFIG
 * at it and starts the manager as Program does. The tests post collector data or service messages
 * through the shared mailboxes and poll the service tags until the expected state appears. They
 * also read the data files directly to compare header, format entry and records byte for byte.
 * Dispose closes every started manager's file before the temporary directory is removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CalraNia;
using RTedge;
using Xunit;

// RTEDGE_CONFIG is process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EgSDAT.Tests
{
    public class SDBManegerTests : IDisposable
    {
        private const int RecordSize = 18;      // length(2) format(4) double(8) int(4)
        /// <summary>
        /// The tag store and mailboxes are process-wide, so every Start takes a new number and
        /// therefore fresh tag and mailbox names; otherwise state would carry over between tests.
        /// </summary>
        private static int s_inService = 0;

        /// <summary>
        /// A separate API instance, but it reads and writes the same process-wide tags and
        /// mailboxes as the service.
        /// </summary>
        private readonly edge_API m_EgApi = new edge_API();
        private readonly string m_srDir = Path.Combine(Path.GetTempPath(), "EgSDAT.Tests." + Guid.NewGuid().ToString("N"));
        private string m_srName;
        private string m_srStore;
        private string m_srTag1 = "V1";
        private static readonly Encoding ShiftJis = Encoding.GetEncoding("Shift_JIS");
        /// <summary>
        /// The dataset's tags: T&lt;n&gt;.V1 (double; its name after the dot can be set) and T&lt;n&gt;.V2 (int).
        /// </summary>
        private string[] DatasetTags { get { return new[] { m_srName + "." + m_srTag1, m_srName + ".V2" }; } }
        /// <summary>
        /// The format entry of the dataset: Size(2) Number(4) TagCount(1), then for each tag length, name (Shift_JIS), Type, Size.
        /// </summary>
        private int FormatSize { get { return 7 + DatasetTags.Sum(srTag => 1 + ShiftJis.GetByteCount(srTag) + 2); } }

        private readonly List<SDBManeger> m_lsStarted = new List<SDBManeger>();

        /// <summary>
        /// Closes the open file: data files are memory-mapped under their names, which are to the second.
        /// </summary>
        public void Dispose()
        {
            // Runs for every manager that Start created, including those whose InitEdge and
            // OpenFile the test called itself or never called.
            m_lsStarted.ForEach(clSDBManeger => clSDBManeger.CloseFile(SDBManeger.CloseFileFactor.ExitContainer));
            Directory.Delete(m_srDir, true);
        }

        //////////////////////////////////////////////////////////////////////
        // helpers

        /// <summary>
        /// Configures a new service T&lt;n&gt; for the stand-in and starts it as Program does, up to OpenFile.
        /// The collector's period is an hour unless given: the tests post its data themselves.
        /// </summary>
        private SDBManeger Start(string srSettings, string srStore = null, int inPeriod = 3600000, bool boOpen = true)
        {
            // m_srName is overwritten on each call, so Tag, Send and Collect always address the
            // most recently started service.
            m_srName = "T" + Interlocked.Increment(ref s_inService);
            // Passing an existing store lets a later Start reopen files written by an earlier
            // service.
            m_srStore = srStore ?? Path.Combine(m_srDir, m_srName);
            string srConfig = Path.Combine(m_srDir, m_srName + ".conf");
            Directory.CreateDirectory(m_srDir);
            // The test's own settings come before the service lines. For T1 the generated lines
            // are "tag T1.V1 double 1.5", "tag T1.V2 int 7", "dataset T1.DS T1.V1 T1.V2" and
            // "collector T1.CLCT T1.DS 3600000".
            File.WriteAllText(srConfig, (srSettings + "\n"
                + "service {N} {N}.MBOX\n"
                + "tag {N}." + m_srTag1 + " double 1.5\n"
                + "tag {N}.V2 int 7\n"
                + "dataset {N}.DS {N}." + m_srTag1 + " {N}.V2\n"
                + "collector {N}.CLCT {N}.DS " + inPeriod + "\n").Replace("{STORE}", m_srStore).Replace("{N}", m_srName));
            // EgInit reads this variable during InitEdge, so it must be set first.
            Environment.SetEnvironmentVariable("RTEDGE_CONFIG", srConfig);

            SDBManeger clSDBManeger = new SDBManeger("EgSDAT");
            GC.SuppressFinalize(clSDBManeger);                      // ~SDBManeger ends the process
            SynchronizationContext.SetSynchronizationContext(null); // as in Program: xunit's would wait for ThreadCollector (async void) to end
            m_lsStarted.Add(clSDBManeger);
            // With boOpen false the test calls InitEdge itself and checks its result.
            if (boOpen)
            {
                Assert.Equal(0, clSDBManeger.InitEdge());
                clSDBManeger.CreateList();
                clSDBManeger.OpenFile();
            }
            return clSDBManeger;
        }
        private const string IoTags = "tag SERVICE.{N}.Status byte 0\ntag SERVICE.{N}.Run bool false\ntag SERVICE.{N}.Error bool false\ntag SERVICE.{N}.Live uint 0\n";
        private const string Settings = IoTags + "tag SERVICE.{N}.StorePath string x {STORE}\ntag SERVICE.{N}.FragmentSize long 1024\ntag SERVICE.{N}.CapacitySize long 2048\n";

        private object Tag(string srTag)
        {
            object obValue = null;
            // Names beginning with a dot are expanded for the current service: ".Live" becomes
            // "SERVICE.T3.Live". The assert also fails when the tag does not exist.
            Assert.Equal(0, m_EgApi.EgTagRead(srTag.StartsWith(".") ? "SERVICE." + m_srName + srTag : srTag, ref obValue));
            return obValue;
        }
        private static void WaitFor(Func<bool> fnDone)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!fnDone())
            {
                // Polls every 20 ms and fails after 15 s.
                Assert.True(stopwatch.ElapsedMilliseconds < 15000, "timed out");
                Thread.Sleep(20);
            }
        }
        /// <summary>
        /// Posts collector data as the framework's collector does.
        /// </summary>
        private void Collect(double doV1, int inV2)
        {
            // The payload is V1 as a double (8 bytes) followed by V2 as an int (4 bytes), 12 bytes
            // in all. That matches the dataset offsets 0 and 8 and the sender a started collector
            // uses.
            m_EgApi.EgMailboxSend(m_srName + ".CLCT", m_srName + ".CLCT", 0, BitConverter.GetBytes(doV1).Concat(BitConverter.GetBytes(inV2)).ToArray());
        }
        /// <summary>
        /// Posts collector data and waits until the service stored it.
        /// </summary>
        private void Post(double doV1, int inV2, uint dwAddPointer)
        {
            Collect(doV1, inV2);
            // The tag holds a boxed uint, so it is unboxed as uint before comparing.
            WaitFor(() => dwAddPointer == (uint)Tag(".AddPointer"));
        }
        private void Send(int inMessNo, byte[] byData)
        {
            // Goes to the service mailbox, whose dispatch thread hands it to the service's message
            // handler.
            m_EgApi.EgMailboxSend(m_srName + ".MBOX", "test", inMessNo, byData);
        }
        private byte[] DataFile(string srFileName)
        {
            // FileShare.ReadWrite lets the read open a file the service still holds open.
            using (FileStream stream = new FileStream(Path.Combine(m_srStore, srFileName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] byData = new byte[stream.Length];
                stream.Read(byData, 0, byData.Length);
                return byData;
            }
        }
        private string[] DataFiles()
        {
            // Fourteen-digit names sort by their numeric value, so index 0 is the lowest name.
            return Directory.GetFiles(m_srStore, "*.SDT").Select(Path.GetFileName).OrderBy(s => s).ToArray();
        }
        private static byte[] Record(int inFormat, double doV1, int inV2)
        {
            return BitConverter.GetBytes((ushort)RecordSize).Concat(BitConverter.GetBytes(inFormat))
                .Concat(BitConverter.GetBytes(doV1)).Concat(BitConverter.GetBytes(inV2)).ToArray();
        }
        private byte[] FormatEntry(int inNumber)
        {
            // Builds the expected entry: size, number, tag count 2, then each tag's prefixed name
            // and its type and size, (DBL, 8) for V1 and (UDW, 4) for V2.
            List<byte> lsData = new List<byte>(BitConverter.GetBytes((ushort)FormatSize));
            lsData.AddRange(BitConverter.GetBytes(inNumber));
            lsData.Add(2);
            foreach (string srTag in DatasetTags)
            {
                lsData.Add((byte)ShiftJis.GetByteCount(srTag));
                lsData.AddRange(ShiftJis.GetBytes(srTag));
                lsData.AddRange(srTag == DatasetTags[0] ? new byte[] { (byte)edge_API.TAG_TYPE_DBL, 8 } : new byte[] { (byte)edge_API.TAG_TYPE_UDW, 4 });
            }
            return lsData.ToArray();
        }
        private static byte[] Slice(byte[] byData, int inOffset, int inLength)
        {
            return byData.Skip(inOffset).Take(inLength).ToArray();
        }

        //////////////////////////////////////////////////////////////////////
        // 1. start-up

        [Fact]
        public void InitEdge_raises_the_sizes_and_enables_the_service()
        {
            // FragmentSize 100 and CapacitySize 1500 are below what InitEdge accepts; the asserts
            // below expect 1024 and 2048.
            Assert.Equal(0, Start(IoTags + "tag SERVICE.{N}.StorePath string x {STORE}\ntag SERVICE.{N}.FragmentSize long 100\ntag SERVICE.{N}.CapacitySize long 1500", boOpen: false).InitEdge());

            Assert.Equal(edge_FW.ENABLE, Tag(".Status"));
            Assert.Equal(1024L, Tag(".FragmentSize"));
            Assert.Equal(2048L, Tag(".CapacitySize"));
            Assert.Equal(true, Tag(".AutoRun"));
            Assert.True(Directory.Exists(m_srStore));
            // Only existence is checked: Tag fails unless InitEdge created each of these tags.
            foreach (string srTag in new[] { ".LastErr", ".FileFreeSize", ".FormatNumber", ".AddPointer", ".FileCount", ".CapacityFreeSize", ".MeasureCount", ".TotalRecTime" })
            {
                Tag(srTag);
            }
        }

        [Fact]
        public void InitEdge_creates_absent_settings_with_their_defaults()
        {
            SDBManeger clSDBManeger = Start(IoTags + "tag SERVICE.{N}.AutoRun bool false", boOpen: false);
            Assert.Equal(0, clSDBManeger.InitEdge());

            Assert.False(clSDBManeger.fnGetAutoRun());
            Assert.Equal(SDBCONST.FRAGMENT_SIZE, Tag(".FragmentSize"));
            Assert.Equal(SDBCONST.CAPACITY_SIZE, Tag(".CapacitySize"));
            Assert.Equal(Directory.GetCurrentDirectory(), clSDBManeger.StorePath);
        }

        [Fact]
        public void InitEdge_without_an_IO_tag_answers_minus_2()
        {
            // Only the Live I/O tag is left out.
            SDBManeger clSDBManeger = Start(Settings.Replace("tag SERVICE.{N}.Live uint 0\n", ""), boOpen: false);

            Assert.Equal(-2, clSDBManeger.InitEdge());
            Assert.Equal(-2, clSDBManeger.fnGetLastErr());
        }

        //////////////////////////////////////////////////////////////////////
        // 2. opening the store

        [Fact]
        public void OpenFile_creates_a_file_with_its_header_and_reads_it_back_when_reopened()
        {
            SDBManeger clSDBManeger = Start(Settings);

            string srFile = Assert.Single(DataFiles());
            Assert.Matches(@"^\d{14}\.SDT$", srFile);
            byte[] byFile = DataFile(srFile);
            // The new file is FragmentSize bytes long. Its free space is 1024 - 32 = 992, and
            // capacity free is 2048 - 1024 = 1024.
            Assert.Equal(1024, byFile.Length);
            Assert.Equal("SDAT", Encoding.ASCII.GetString(byFile, 0, 4));
            Assert.Equal(SDBCONST.FILEHEADER_SIZE, byFile[FileHeader.PosHeadSize]);
            Assert.Equal(0, BitConverter.ToInt32(byFile, FileHeader.PosFormatNumber));
            Assert.Equal(32u, BitConverter.ToUInt32(byFile, FileHeader.PosAddPointer));
            Assert.Equal(1, Tag(".FileCount"));
            Assert.Equal(0, Tag(".FormatNumber"));
            Assert.Equal(1024L - 32, Tag(".FileFreeSize"));
            Assert.Equal(2048L - 1024, Tag(".CapacityFreeSize"));

            // Header, format entry, then one record. With 5-byte tag names: 32 + 23 + 18 = 73.
            uint dwAddPointer = (uint)(32 + FormatSize + RecordSize);
            Post(1.5, 7, dwAddPointer);
            clSDBManeger.CloseFile(SDBManeger.CloseFileFactor.ExitContainer);
            // The new service has other tag names, so FormatNumber and AddPointer can only have
            // come from the reopened file's header.
            Start(Settings, m_srStore);

            Assert.Equal(srFile, Assert.Single(DataFiles()));
            Assert.Equal(1, Tag(".FileCount"));
            Assert.Equal(1, Tag(".FormatNumber"));
            Assert.Equal(dwAddPointer, Tag(".AddPointer"));
        }

        //////////////////////////////////////////////////////////////////////
        // 3. run control (stop: see ProgramTests)

        [Fact]
        public void Start_request_runs_the_collectors_and_103_pauses_them()
        {
            // A 50 ms period makes the collector post on its own once the start request runs the
            // collectors.
            Start(Settings, inPeriod: 50);

            Send(edge_FW.EG_START_REQ, new byte[0]);
            WaitFor(() => 32 + FormatSize + 2 * RecordSize <= (uint)Tag(".AddPointer"));
            Assert.Equal(true, Tag(".Run"));

            // Message 103 clears the Run tag. The following check shows that no further records
            // are stored.
            Send(103, new byte[0]);
            WaitFor(() => false == (bool)Tag(".Run"));
            Thread.Sleep(500);      // posts already under way
            object obAddPointer = Tag(".AddPointer");
            Thread.Sleep(500);
            Assert.Equal(obAddPointer, Tag(".AddPointer"));
        }

        //////////////////////////////////////////////////////////////////////
        // 4. record-format registration

        [Theory]
        [InlineData("V1")]
        [InlineData("温度")]     // the name's bytes in Shift_JIS, not its characters, are counted
        public void First_post_registers_the_format_once_per_file(string srTag1)
        {
            m_srTag1 = srTag1;
            Start(Settings);

            Post(1.5, 7, (uint)(32 + FormatSize + RecordSize));

            // The first post registers the dataset's format; result 1 and format number 0 are left
            // in these tags.
            Assert.Equal(1, Tag(m_srName + ".SDAT.Result0"));
            Assert.Equal(0, Tag(m_srName + ".SDAT.Format0"));
            Assert.Equal(1, Tag(".FormatNumber"));
            byte[] byFile = DataFile(DataFiles()[0]);
            Assert.Equal(1, BitConverter.ToInt32(byFile, FileHeader.PosFormatNumber));
            // The format entry starts right after the 32-byte header, and the record follows it.
            Assert.Equal(FormatEntry(0), Slice(byFile, 32, FormatSize));
            Assert.Equal(Record(0, 1.5, 7), Slice(byFile, 32 + FormatSize, RecordSize));

            // the same dataset again: answered with its number, nothing written
            string srResult = m_srName + ".Result", srFormat = m_srName + ".Format";
            m_EgApi.EgTagCreateEx(srResult, edge_API.TAG_TYPE_UDW, "", "");
            m_EgApi.EgTagCreateEx(srFormat, edge_API.TAG_TYPE_UDW, "", "");
            // Preset to -1, so a written 0 shows that the request was answered.
            m_EgApi.EgTagWrite(srFormat, -1);
            // Body: name count 4, then the length-prefixed Shift_JIS names of the result tag, the
            // format tag and the two dataset tags.
            List<byte> lsMsg = new List<byte> { 4 };
            foreach (string srTag in new[] { srResult, srFormat }.Concat(DatasetTags))
            {
                lsMsg.Add((byte)ShiftJis.GetByteCount(srTag));
                lsMsg.AddRange(ShiftJis.GetBytes(srTag));
            }
            // Prefix: message number (4 bytes) and a length covering the body plus these 2 length
            // bytes. For T3: 1 + 10 + 10 + 6 + 6 = 33 body bytes, so length 35 and 39 bytes in
            // all.
            lsMsg.InsertRange(0, BitConverter.GetBytes(CalraNiaMessNo.EG_INSTANCE_RECORD_FORMAT).Concat(BitConverter.GetBytes((ushort)(lsMsg.Count + 2))));
            Send(CalraNiaMessNo.EG_INSTANCE_RECORD_FORMAT, lsMsg.ToArray());

            WaitFor(() => 1 == (int)Tag(srResult));
            Assert.Equal(0, Tag(srFormat));
            Assert.Equal(1, Tag(".FormatNumber"));
            // AddPointer is unchanged, so nothing was written.
            Assert.Equal((uint)(32 + FormatSize + RecordSize), Tag(".AddPointer"));
        }

        //////////////////////////////////////////////////////////////////////
        // 5. storing records

        [Fact]
        public void Posts_append_records_and_short_ones_are_skipped()
        {
            Start(Settings);
            uint dwAddPointer = (uint)(32 + FormatSize + RecordSize);
            Post(1.5, 7, dwAddPointer);
            uint dwLive = (uint)Tag(".Live");

            byte[] byRecord = Record(0, -2.25, 9);
            // Posts to the service mailbox carry 4 leading bytes before the record. The first is
            // cut to 9 bytes, the second has its length field zeroed, and only the third, 22
            // bytes, is stored.
            Send(CalraNiaMessNo.EG_COLLECTOR_POST, new byte[4].Concat(byRecord).Take(9).ToArray());               // under 10 bytes
            Send(CalraNiaMessNo.EG_COLLECTOR_POST, new byte[4].Concat(new byte[2]).Concat(byRecord.Skip(2)).ToArray());   // length 0
            Send(CalraNiaMessNo.EG_COLLECTOR_POST, new byte[4].Concat(byRecord).ToArray());
            WaitFor(() => dwAddPointer + RecordSize == (uint)Tag(".AddPointer"));

            // Live counts all three posts, the skipped ones included.
            Assert.Equal(dwLive + 3, Tag(".Live"));
            Assert.Equal(byRecord, Slice(DataFile(DataFiles()[0]), (int)dwAddPointer, RecordSize));
            Assert.Equal(1024L - dwAddPointer, Tag(".FileFreeSize"));    // as checked before the record
        }

        [Fact]
        public void MeasureCount_times_that_many_records_into_TotalRecTime()
        {
            Start(Settings);
            uint dwAddPointer = (uint)(32 + FormatSize + RecordSize);
            Post(1.5, 7, dwAddPointer);

            // MeasureCount 2 times the next records; after three posts it reads 0 and TotalRecTime
            // has grown.
            m_EgApi.EgTagWrite("SERVICE." + m_srName + ".MeasureCount", 2);
            for (int inCount = 1; inCount <= 3; inCount++)
            {
                Post(1.5, inCount, dwAddPointer + (uint)(inCount * RecordSize));
            }

            Assert.Equal(0, Tag(".MeasureCount"));
            Assert.True(0.0 < (double)Tag(".TotalRecTime"));
        }

        //////////////////////////////////////////////////////////////////////
        // 6. file change and capacity

        [Fact]
        public void A_full_file_changes_to_a_new_one_and_the_oldest_goes_when_capacity_is_reached()
        {
            Start(Settings);
            string srFirst = DataFiles()[0];
            uint dwAddPointer = (uint)(32 + FormatSize);
            for (int inFile = 0; inFile < 2; inFile++)
            {
                // fill the file up to 15 free bytes; a second later the next record doesn't fit
                while (dwAddPointer + RecordSize <= 1024)
                {
                    // With FormatSize 23 the pointer starts at 55, and 53 records take it to 1009,
                    // leaving 15 bytes. V2 carries the pointer, so every record differs.
                    dwAddPointer += RecordSize;
                    Collect(1.5, (int)dwAddPointer);
                }
                WaitFor(() => dwAddPointer == (uint)Tag(".AddPointer"));
                // Waits over a second so that the next file's name, which is to the second,
                // differs.
                Thread.Sleep(1100);
                // The record that does not fit goes into a new file, after that file's own header
                // and format entry.
                dwAddPointer = (uint)(32 + FormatSize + RecordSize);
                // On the second pass a third file would pass 2048 bytes of capacity, so the oldest
                // file is removed.
                Post(2.5, inFile, dwAddPointer);
            }

            string[] srFiles = DataFiles();
            Assert.Equal(2, srFiles.Length);
            Assert.DoesNotContain(srFirst, srFiles);
            Assert.Equal(2, Tag(".FileCount"));
            byte[] byFile = DataFile(srFiles[1]);
            // The new file registers the format again as number 0. The last record carries V2 = 1
            // from the second pass.
            Assert.Equal(1, BitConverter.ToInt32(byFile, FileHeader.PosFormatNumber));
            Assert.Equal(FormatEntry(0), Slice(byFile, 32, FormatSize));
            Assert.Equal(Record(0, 2.5, 1), Slice(byFile, 32 + FormatSize, RecordSize));
        }

        [Fact]
        public void Closing_at_stop_deletes_the_oldest_files_only_while_over_capacity()
        {
            m_srStore = Path.Combine(m_srDir, "old");
            Directory.CreateDirectory(m_srStore);
            for (int inFile = 0; inFile < 3; inFile++)
            {
                // Three header-only 1024-byte files, with ascending names and write times one
                // minute apart.
                byte[] byFile = new byte[1024];
                Encoding.ASCII.GetBytes("SDAT").CopyTo(byFile, 0);
                byFile[FileHeader.PosHeadSize] = 32;
                BitConverter.GetBytes(32u).CopyTo(byFile, FileHeader.PosAddPointer);
                string srPath = Path.Combine(m_srStore, "2026010100000" + inFile + ".SDT");
                File.WriteAllBytes(srPath, byFile);
                File.SetLastWriteTime(srPath, new DateTime(2026, 1, 1).AddMinutes(inFile));
            }
            SDBManeger clSDBManeger = Start(Settings, m_srStore);
            // 2048 - 3 × 1024 = -1024: the store is already over capacity.
            Assert.Equal(-1024L, Tag(".CapacityFreeSize"));

            clSDBManeger.CloseFile(SDBManeger.CloseFileFactor.ExitContainer);

            // Only the oldest file goes, leaving 2 × 1024 bytes, exactly the capacity, so free
            // space is 0.
            Assert.Equal(new[] { "20260101000001.SDT", "20260101000002.SDT" }, DataFiles());
            Assert.Equal(2, Tag(".FileCount"));
            Assert.Equal(0L, Tag(".CapacityFreeSize"));
        }
    }
}
