/*
 * Uploads one message to an IDataReceive endpoint, either as a single call when it fits one block
 * or as 262144-byte segments sent in parallel by up to four threads. The constructors fix the
 * source: an existing file, an in-memory UTF-16 stream for short strings, or a temp file written
 * from a longer string. SendData splits the segment range among threads running UploadData. Each
 * thread reads its slice of the file and calls SendSegment with the byte offset. The shared
 * segmentStates array lets SendData poll for full success or the first failure, and the receiver's
 * final reply ends up in sRetData and bSucceed.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using UFSoft.AIF.MOM.Common;
using UFSoft.AIF.MOM.Common.Error;
using System.Text;

namespace DataDetachProtocolForMOM
{
    /// <summary>
    /// 分段发送消息数据
    /// </summary>

    public class DataSender
    {
        #region member variables
        LogService m_log;
        /// <summary>
        /// When true, the file at filePath is deleted after a fully successful multi-segment
        /// upload.
        /// </summary>
        bool isTempFile = false;
        /// <summary>
        /// Total bytes to send. It is passed as DocumentSize on every call, so it must equal the
        /// bytes actually in the source.
        /// </summary>
        long FileSize = 0;
        private string filePath;
        /// <summary>
        /// Holds the whole payload only in single-block mode; UploadDataForOnce reads it once and
        /// closes it.
        /// </summary>
        private MemoryStream stmData;
        private bool oneBlock;
        private bool signDocument;
        private byte[] signedHash;
        private IDataReceive receObj;
        private string msgId = "";
        string taskId = "";
        string host = "";
        /// <summary>
        /// Upload calls set this false on a null or MOM_BLOB_FALSE reply and true on a final reply.
        /// Intermediate MOM_BLOB_TRUE replies leave it unchanged.
        /// </summary>
        public bool bSucceed = false;

        /// <summary>
        /// Used only by the string constructor to name its temp file. The prefix is concatenated as
        /// given, so it needs its own trailing separator.
        /// </summary>
        private string tempFilePathPrefix = "";
        private string tempFileExtension = ".mom";
        string certificateFile = "";
        /// <summary>
        /// One entry per started thread, describing its slice of segments; thread i finds its entry
        /// through its name.
        /// </summary>
        BlockInfo[] blocks;
        string MailboxTo = "";
        /// <summary>
        /// Shared count of accepted segments. Every upload thread raises it with Interlocked, and
        /// SendData's first-thread wait reads it.
        /// </summary>
        long segmentsSent;
        /// <summary>
        /// Number of BlockSize segments in the file, rounded up.
        /// </summary>
        long segmentsNums;
        int threadCount = 4;


        /// <summary>
        /// Segment size in bytes; a segment's offset is its number times this value.
        /// </summary>
        int BlockSize = 262144;
        /// <summary>
        /// Last final reply from the receiver, normally its handler's result once the message is
        /// complete.
        /// </summary>
        public string sRetData = "";
        public string MailBox
        {
            get
            {
                return MailboxTo;
            }
            set
            {
                // Null is ignored so MailboxTo stays a string. An empty value targets the
                // receiver's root directory.
                if (value != null)
                {
                    MailboxTo = value;
                }
            }
        }

        /// <summary>
        /// Per-segment progress: every segment starts as WAIT, and its upload thread sets SUCCESS
        /// or FAIL.
        /// </summary>
        public enum SegmentState { WAIT, SUCCESS, FAIL }
        SegmentState[] segmentStates;
        #endregion

        #region thread method

        /// <summary>
        /// Runs on a background thread after a successful send; delete failures are swallowed.
        /// </summary>
        void DestroyTempFile()
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (System.Exception es)
            {
            	es = null;   
            }
        }
        
        /// <summary>
        /// 临时文件上传
        /// </summary>
        void UploadThread()
        {
            // Thread names are the indices set in SendData, which map each thread to blocks[i].
            int i = int.Parse(Thread.CurrentThread.Name);
            bool bRes = UploadData(filePath, blocks[i].segmentStartId, blocks[i].numberOfSegments, blocks[i].totalSegments);
            // 0 marks success and -1 failure; SendData's startup wait watches this value for
            // thread 0.
            blocks[i].returnCode = (bRes ? 0 : -1);
        }

        /// <summary>
        /// 直接上传文件(使用MemoryStream)
        /// </summary>
        /// <param name="segId"></param>
        /// <param name="segCount"></param>
        /// <param name="totalSegments"></param>
        /// <returns></returns>
        private bool UploadDataForOnce(long segId, long segCount, long totalSegments)
        {

            try
            {
                // Reads the whole stream at once; FileSize bytes is the full UTF-16 payload.
                BinaryReader data = new BinaryReader(stmData);

                byte[] OneBlockData;
                long LocatePosition = 0;
                try
                {

                    OneBlockData = data.ReadBytes((int)FileSize);
                }
                catch (System.Exception e)
                {
                    m_log.WriteDebug(e.Message + e.StackTrace);
                    stmData.Close();
                    return false;
                }
                bool bRes = false;

                string sRet;
                try
                {
                    // Offset 0 and oneBlock true make the receiver pass the bytes straight to its
                    // handler.
                    sRet = receObj.SendSegment(msgId, taskId, host, MailboxTo, FileSize, OneBlockData, LocatePosition, signedHash, true);
                    // Any reply other than null or MOM_BLOB_FALSE is the receiver's final result.
                    if (sRet == null || sRet == MOMErrorConst.MOM_BLOB_FALSE)
                    {
                        sRetData = MOMErrorConst.MOM_BLOB_FALSE;
                        bSucceed = false;
                        data.Close();
                        bRes = false;
                    }
                    else
                    {
                        sRetData = sRet;
                        bSucceed = true;
                        bRes = true;
                    }


                }
                catch (System.Exception ss)
                {
                    m_log.WriteDebug("[Remoting]" + ss.Message + ss.StackTrace);
                    bRes = false;
                }
                // The stream is closed after the attempt, so a DataSender in this mode sends only
                // once.
                stmData.Close();
                return bRes;
            }
            catch (System.Exception e)
            {
                m_log.WriteDebug(e.Message + e.StackTrace);
                return false;
            }

        }
        /// <summary>
        /// 上传临时到文件(使用文件流)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="segId"></param>
        /// <param name="segCount"></param>
        /// <param name="totalSegments"></param>
        /// <returns></returns>
        private bool UploadData(string fileName, long segId, long segCount, long totalSegments)
        {
            FileStream fs;

            try
            {
                // Each thread opens its own read-only handle, so threads keep independent
                // positions in the same file.
                fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (System.Exception e)
            {
                segmentStates[segId] = SegmentState.FAIL;
                m_log.WriteDebug(e.StackTrace);
                return false;
            }
            BinaryReader data = new BinaryReader(fs);
            try
            {
                // Seeks to the thread's first segment; e.g. segment 3 starts at byte 786432.
                fs.Position = segId * BlockSize;
            }
            catch (System.Exception e)
            {
                segmentStates[segId] = SegmentState.FAIL;
                m_log.WriteDebug(e.StackTrace);
                fs.Close();
                return false;
            }

            bool isSuccess = true;

            while (segCount > 0)
            {
                byte[] blockData;
                // Offset of this segment, sent so the receiver writes it at the same position.
                long pos = fs.Position;

                try
                {
                    // The last segment may be shorter; e.g. a 600000-byte file ends with 75712
                    // bytes at offset 524288.
                    blockData = data.ReadBytes(BlockSize);
                }
                catch (EndOfStreamException)
                {
                    blockData = new byte[0];
                }
                catch (System.Exception e)
                {
                    segmentStates[segId] = SegmentState.FAIL;
                    m_log.WriteDebug(e.StackTrace);
                    isSuccess = false;
                    break;
                }
                string sRet;
                try
                {
                    sRet = receObj.SendSegment(msgId, taskId, host, MailboxTo, FileSize, blockData, pos, signedHash, false);


                    // Null or MOM_BLOB_FALSE fails this segment and stops this thread at once.
                    // Other threads continue until SendData sees the FAIL.
                    if (sRet == null || sRet == MOMErrorConst.MOM_BLOB_FALSE)
                    {
                        segmentStates[segId] = SegmentState.FAIL;
                        sRetData = MOMErrorConst.MOM_BLOB_FALSE;
                        bSucceed = false;
                        fs.Close();
                        return false;
                    }
                    // MOM_BLOB_TRUE means the receiver still expects more bytes. Any other reply
                    // is its final answer after the last byte arrived, and it is kept in sRetData.
                    if (sRet == MOMErrorConst.MOM_BLOB_TRUE)
                    {
                        segmentStates[segId] = SegmentState.SUCCESS;
                    }
                    else
                    {
                        sRetData = sRet;
                        bSucceed = true;
                        segmentStates[segId] = SegmentState.SUCCESS;
                    }

                }
                catch (System.Exception e)
                {
                    segmentStates[segId] = SegmentState.FAIL;
                    m_log.WriteDebug(e.StackTrace);
                    isSuccess = false;
                    break;
                }
                segId++;
                segCount--;
                // The thread whose increment reaches the overall total stops here, whatever its
                // own remaining count.
                if (Interlocked.Increment(ref segmentsSent) == totalSegments)
                    break;
            }
            fs.Close();
            return isSuccess;

        }

        #endregion

        #region member method

        /// <summary>
        /// 对分段消息构造函数(针对文件分段)
        /// </summary>
        public DataSender(IDataReceive receSrv, string msgId, string taskId, string host, string msgFilePath, bool isTemp, LogService log)
        {
            receObj = receSrv;
            m_log = log;
            this.msgId = msgId;
            this.taskId = taskId;
            this.host = host;
            filePath = msgFilePath;
            oneBlock = false;
            // The length is read once, so the file must exist now and keep that size until
            // SendData, because FileSize is announced to the receiver.
            FileStream fs = new FileStream(this.filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            FileSize = fs.Length;
            fs.Close();
            isTempFile = isTemp;
        }

        /// <summary>
        /// 对分段消息构造函数(直接传入消息的信息流)
        /// </summary>
        public DataSender(IDataReceive receSrv, string msgId, string taskId, string host, ref string msgData,string sTmpfilePathPrefix,string sTmpfileExtension, LogService log)
        {
            receObj = receSrv;
            tempFilePathPrefix = sTmpfilePathPrefix;
            tempFileExtension = sTmpfileExtension;
            m_log = log;
            this.msgId = msgId;
            this.taskId = taskId;
            this.host = host ;
            // Strings up to BlockSize characters go in one call. Encoding.Unicode stores two bytes
            // per character, so a 1000-character string gives a FileSize of 2000.
            if (BlockSize >= msgData.Length)
            {
                stmData = new MemoryStream( System.Text.Encoding.Unicode.GetBytes(msgData));
                FileSize = stmData.Length;
                oneBlock = true;
            }
            else
            {
                // Longer strings are written to a temp file named prefix + taskId + extension,
                // sent in segments, and deleted after success.
                this.filePath = tempFilePathPrefix+taskId+tempFileExtension;
                oneBlock = false;

                FileStream fs = new FileStream(this.filePath, FileMode.Create, FileAccess.Write);
                // A StreamWriter created without an encoding writes UTF-8.
                StreamWriter wtr = new StreamWriter(fs);
                wtr.Write(msgData);
                wtr.Flush();
                // Flushing first pushes the writer's buffer into fs, so Length counts every
                // written byte.
                FileSize = fs.Length;
                wtr.Close();
                fs.Close();
                isTempFile = true;
            }
        }

        /// <summary>
        /// 上传文件,如果数据不超过一个分块,使用stream.
        /// </summary>
        /// <returns></returns>
        public bool SendData()
        {
            if (oneBlock)//不超过一个分块,使用stream
            {
                blocks = new BlockInfo[1];
                blocks[0] = new BlockInfo();
                blocks[0].totalSegments = 1;
                blocks[0].segmentStartId = 0;
                blocks[0].numberOfSegments = 1;

                // Single block: one call carries the whole payload.
                return UploadDataForOnce(blocks[0].segmentStartId + 1, blocks[0].numberOfSegments, blocks[0].totalSegments);

            }
            //超过一个分块

            if (ServicePointManager.DefaultConnectionLimit < threadCount)
            {
                // Lets up to threadCount connections to one host run at once when the receiver is
                // reached through System.Net, instead of queuing behind a lower default.
                ServicePointManager.DefaultConnectionLimit = threadCount;
            }

            //分段总共数量
            segmentsNums = FileSize / BlockSize;

            // Rounds up: 600000 bytes is 2 full segments plus a remainder, so 3 segments.
            if (FileSize % BlockSize != 0)
                segmentsNums++;
            //初始化各段状态为 WAIT
            segmentStates = new SegmentState[segmentsNums];
            for (long i = 0; i < segmentsNums; ++i)
                segmentStates[i] = SegmentState.WAIT;

            bool hasError = false;

            //每个线程处理的分段块的总数量块
            blocks = new BlockInfo[threadCount];

            Thread[] thds = new Thread[threadCount];

            long nextblockid = 0; //分段块最大块号
            // Segments per thread, rounded up: 10 segments over 4 threads gives 3 each, so the
            // slices are 0-2, 3-5, 6-8 and 9.
            long nextSegCount = segmentsNums % threadCount != 0 ? (segmentsNums / threadCount) + 1 : segmentsNums / threadCount;
            long segmentsRemain = segmentsNums;
            try
            {
                // Stops when segments run out. With 3 segments and 1 per thread, only three
                // threads start and blocks[3] stays null.
                for (int i = 0; i < threadCount && segmentsRemain > 0; ++i)
                {
                    blocks[i] = new BlockInfo();
                    blocks[i].totalSegments = segmentsNums;            //分段块总数(所有线程的)
                    blocks[i].segmentStartId = nextblockid;    //分段块起始位置

                    if (segmentsRemain > nextSegCount)     
                        blocks[i].numberOfSegments = nextSegCount;//块数量
                    else
                        blocks[i].numberOfSegments = segmentsRemain;

                    thds[i] = new Thread(new ThreadStart(UploadThread));
                    thds[i].Name = i.ToString();
                    thds[i].Start();

                    //等待第一个块成功上传
                    if (i == 0)
                    {
                        // Holds back the other threads until one segment has been accepted or
                        // thread 0 has failed. returnCode starts at 0, so only a failure of thread
                        // 0 ends the wait with an error.
                        while (segmentsSent == 0 && blocks[i].returnCode == 0)
                        {
                            Thread.Sleep(10);
                        }

                        if (blocks[i].returnCode != 0)
                        {
                            hasError = true;
                            break;
                        }
                    }

                    // Advances by the full slice size. The last slice may be smaller, but the loop
                    // ends there because segmentsRemain drops to zero or below.
                    nextblockid += nextSegCount;
                    segmentsRemain -= nextSegCount;
                }
            }
            catch (System.Exception e)
            {
                m_log.WriteDebug(e.StackTrace);
                hasError = true;
            }

            if (hasError)
            {
                return false;
            }

            // Polls every 10 ms. Any FAIL returns false at once, and true comes only when every
            // segment is SUCCESS.
            while (true)
            {
                int successCount = 0;
                for (long i = 0; i < segmentsNums; ++i)
                {
                    if (segmentStates[i] == SegmentState.FAIL)
                        return false;
                    if (segmentStates[i] == SegmentState.SUCCESS)
                        successCount++;

                }

                if (successCount == segmentsNums)
                {
                    if (this.isTempFile)
                    {
                        // The temp file is deleted on a separate thread, so SendData returns
                        // without waiting for it.
                        Thread thdDel = new Thread(new ThreadStart(DestroyTempFile));
                        thdDel.Start();
                    }
                    return true;
                }

                Thread.Sleep(10);
            }
        }
        #endregion
    }
}
