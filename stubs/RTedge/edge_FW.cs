// Stand-in for the RTedge edge framework (not the framework itself): the framework's constants,
// the configuration a service sees after EgInit, and its log output.
using System;
using System.Collections.Generic;

namespace RTedge
{
    public class edge_FW
    {
        public const int  EG_START_REQ           = 101;
        public const int  EG_STOP_REQ            = 102;
        public const int  EG_COLLECTOR_START_REQ = 201;
        public const int  EG_COLLECTOR_STOP_REQ  = 202;
        public const int  EG_RET_OK              = 0;
        public const byte ENABLE                 = 1;
        public const byte DISABLE                = 0;
        public const int  EG_LOG_ERR             = 1;
        public const int  EG_LOG_WRN             = 2;
        public const int  EG_LOG_DBG             = 3;
        public const int  MAX_MSG_DATA_SIZE      = 65536;
        /// <summary>
        /// A message's data as the handler sees it: 4-byte number, 2-byte length, then the data.
        /// </summary>
        public const int  MSG_DATA_START         = 6;

        public string ServiceRealName = "";
        public string ServiceMboxName = "";
        public List<ClctRef> clctRefList = new List<ClctRef>();

        public class ClctRef
        {
            public string Name;          // the collector's mailbox
            public string DatasetName;
            public int    Period;        // ms
        }

        public static void _C_EgFW_PrintLog(string srName, int inLevel, string srText)
        {
            string srLevel = (EG_LOG_ERR == inLevel) ? "ERR" : (EG_LOG_WRN == inLevel) ? "WRN" : "DBG";
            Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + srName + "] " + srLevel + " " + srText);
        }
    }
}
