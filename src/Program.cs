/*
 * Starts the storage service: it builds the manager for the name "EgSDAT" and initializes it
 * against the edge framework. If that fails, it logs the error and ends with the manager's error
 * code. Otherwise it creates the file list, opens the data file and, when auto-run is set, queues
 * a start request to its own mailbox. The main thread then waits for ever, so the process can only
 * end from a stop request.
 */
using System;
using System.Threading;
using RTedge;

namespace CalraNia
{
    public static class Program
    {
        /// <summary>
        /// サービス起動
        /// </summary>
        public static int Main(string[] args)
        {
            SDBManeger clSDBManeger = new SDBManeger("EgSDAT");
            if (0 != clSDBManeger.InitEdge())
            {
                edge_FW._C_EgFW_PrintLog("EgSDAT", edge_FW.EG_LOG_ERR, "Failed: InitEdge " + clSDBManeger.fnGetLastErr());
                GC.SuppressFinalize(clSDBManeger);  //-- 未起動: ~SDBManeger の ExitEdge(終了コード0)を実行しない
                return clSDBManeger.fnGetLastErr();
            }

            //-- データファイルのオープン
            clSDBManeger.CreateList();
            clSDBManeger.OpenFile();

            if (clSDBManeger.fnGetAutoRun())
            {
                clSDBManeger.fnSendMyMbox(edge_FW.EG_START_REQ);
            }

            //-- EG_STOP_REQ で ExitEdge が終了する
            Thread.Sleep(Timeout.Infinite);
            // Keeps the manager reachable for the whole wait, so its finalizer cannot run while
            // the main thread sleeps.
            GC.KeepAlive(clSDBManeger);
            return 0;
        }
    }
}
