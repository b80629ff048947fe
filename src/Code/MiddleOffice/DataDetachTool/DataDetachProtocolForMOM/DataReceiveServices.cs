/*
 * Receives a message either in one call or as offset-tagged segments, builds the segments into a
 * per-task temp file, and hands the finished message to the subscribed msgProc handler.
 * SendSegment writes each segment at its offset and adds its byte count to a sidecar size file
 * under a named mutex. When the running total equals the announced size, the temp file is moved
 * into the mailbox directory and the handler is called with its path. GetFilePath and GetPath
 * resolve and create the directories, reading the root and extension from app settings when the
 * constructor left them blank. ClearTempMsgFile removes a task's leftover files.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Security.Permissions;

using UFSoft.AIF.MOM.Common;
using UFSoft.AIF.MOM.Common.Error;
using System.Web.Services;
using System.Configuration;

namespace DataDetachProtocolForMOM
{
    /// <summary>
    /// 消息处理委托
    /// </summary>
    public delegate string MsgHandler(string msgId, string taskID, string host, string filePath, byte[] msgContent, bool fromFile, long fileSize);


    /// <summary>
    /// 接收文件分段数据
    /// </summary>
    public class DataReceiveServices : IDataReceive
    {
        #region member variables

        /// <summary>
        /// Root message directory. When null or blank, GetPath replaces it on first use with the
        /// "Directory" app setting and keeps that value.
        /// </summary>
        string tempFilePathPrefix;
        /// <summary>
        /// Extension of every message file and part of the mutex name. GetFilePath fills it from
        /// the "Extension" setting, or ".mom", when it is blank.
        /// </summary>
        string tempFileExtension;

        LogService m_log;

        #endregion

        #region member method

        /// <summary>
        /// 处理文件分段数据接收事件
        /// </summary>
        public event MsgHandler msgProc;

        /// <summary>
        /// 构造函数，赋值Log、文件路径
        /// </summary>
        /// <param name="msgFileDir">消息文件目录</param>
        /// <param name="msgFileExtension">消息文件扩展名</param>
        /// <param name="log">Log服务</param>
        public DataReceiveServices( string msgFileDir,string msgFileExtension,LogService log )
        {
            m_log = log;
            tempFilePathPrefix = msgFileDir;
            tempFileExtension = msgFileExtension;
        }

        /// <summary>
        /// 清除任务的临时消息文件和接收大小记录文件
        /// </summary>
        [WebMethod]
        public bool ClearTempMsgFile(string taskID)
        {
            try
            {
                // The empty mailbox resolves to the root directory, so only a task's files
                // directly under the root and its temp subfolder are removed. Resolving the path
                // also creates those directories if they are missing.
                string p = GetFilePath( "", taskID ,true);
                if (p != null && p != "")
                {
                    if (File.Exists(p))
                        File.Delete(p);
                    // Same name as the size record that SendSegment keeps beside the temp data
                    // file.
                    string fSize = System.IO.Path.GetDirectoryName(p) + "\\" + taskID + "_size.tmp";
                    if (File.Exists(fSize))
                        File.Delete(fSize);
                }

                // Also removes a completed message file left in the root directory.
                string p2 = GetFilePath("", taskID, false);
                if (p2 != null && p2 !="")
                {
                    if (File.Exists(p2))
                        File.Delete(p2);
                }
                
                // True whether or not any file existed; only an exception gives false.
                return true;
            }
            catch (System.Exception e)
            {
                m_log.WriteDebug(e.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// 根据消息文件名，获取消息文件全路径
        /// </summary>
        /// <param name="sFileName">消息文件名</param>
        /// <returns>消息文件全路径</returns>
        public string GetMsgFilePath(string sFileName)
        {
            // A null mailbox in non-temp mode gives the root directory, e.g. "C:\msg\" + name +
            // ".mom".
            return GetFilePath(null, sFileName,false);
        }
        /// <summary>
        /// 接收文件数据
        /// </summary>
        /// <param name="msgID">消息ID</param>
        /// <param name="taskID">任务ID</param>
        /// <param name="host">本系统主机别名</param>
        /// <param name="MailboxTo">收件人</param>
        /// <param name="DocumentSize">接收文件大小</param>
        /// <param name="SegmentData">文件数据</param>
        /// <param name="SegmentOffset">文件偏移量</param>
        /// <param name="Signature"></param>
        /// <param name="oneBlock">是否只有一个分块</param>
        /// <returns></returns>
        [WebMethod] 
        public string SendSegment(string msgID, string taskID, string host, string MailboxTo, long DocumentSize, byte[] SegmentData, long SegmentOffset, byte[] Signature,bool oneBlock)
        {
            //如果消息只有一个分块,直接生成消息文件

            if (oneBlock)
            {
                // Single-call path: the whole message is in SegmentData and goes straight to the
                // handler with fromFile false and size 0, and nothing is written here. An empty
                // payload or no subscriber yields MOM_BLOB_FALSE.
                if (msgProc != null && SegmentData.Length > 0)
                {

                    // Null when the task ID holds a path separator, no root directory is
                    // configured, or the mailbox resolves outside the root.
                    string filePath = GetFilePath(MailboxTo, taskID, false);
                    if (filePath == null)
                    {
                        m_log.WriteDebug("目标路径找不到!");
                        return MOMErrorConst.MOM_BLOB_FALSE;
                    }
                    //如果不成功，returns false;
                    return msgProc(msgID, taskID, host, filePath, SegmentData, false, 0);
                }
                return MOMErrorConst.MOM_BLOB_FALSE;
            }


            // Segments accumulate under <root>\<mailbox>\temp\<taskID><ext>.
            string fp = GetFilePath(MailboxTo, taskID, true);
            if (fp == null)
            {
                m_log.WriteDebug("目标路径找不到!");
                return MOMErrorConst.MOM_BLOB_FALSE;
            }

            try
            {
                long nLength = 0;
                // Sidecar file holding the running count of received bytes as a single Int64 at
                // position 0, kept in the same temp directory.
                string fSize = System.IO.Path.GetDirectoryName(fp) + "\\" + taskID + "_size.tmp";
                //多个分块时，进行分块接收，发送过来的文件分块
               

                Mutex mu = new Mutex(false, taskID + tempFileExtension);
                //接收文件的临时块
                if (SegmentData.Length > 0)
                {
                    // Each segment is written at its own offset with shared read/write access, so
                    // concurrent calls for one task can fill different ranges of the same file
                    // without the mutex.
                    FileStream fTemp = new FileStream(fp, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    BinaryWriter wr = new BinaryWriter(fTemp);
                    fTemp.Position = SegmentOffset; 
                    wr.Write(SegmentData);
                    // 对二进制文件进行写入，记录文件块大小通过SegmentOffset记录块在文件中的起始位置
                    wr.Flush();
                    wr.Close();
                    fTemp.Close();
                    //记录文件中收到次数，利用标记文件的方法，记录文件中所收到的数据大小

                    FileStream fs = new FileStream(fSize, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    // The named mutex (task ID plus extension) serializes the read-add-write of
                    // the byte counter across concurrent calls. The size file is opened before
                    // waiting, which FileShare.ReadWrite permits.
                    mu.WaitOne();
                    if (fs.Length > 0)
                    {
                        BinaryReader rd2 = new BinaryReader(fs);
                        nLength = rd2.ReadInt64();
                    }
                    // The counter adds bytes, not segments: 262144 + 262144 + 75712 gives 600000.
                    // A segment delivered twice is counted twice.
                    nLength += SegmentData.Length;
                    wr = new BinaryWriter(fs);
                    // Rewinds so that the new total overwrites the old value instead of being
                    // appended.
                    fs.Position = 0;
                    wr.Write(nLength);
                    wr.Flush();
                    mu.ReleaseMutex();
                    wr.Close();
                    fs.Close();
                }
                else//实际中发现原来方式会造成netremoting的单连接失效.需要关闭重新打开才能重新发送.
                {
                    // An empty segment writes nothing and only reads the current total. It can
                    // therefore act as a progress query, or as the final trigger when all bytes
                    // have already arrived.
                    FileStream fs = new FileStream(fSize, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    mu.WaitOne();
                    if (fs.Length > 0)
                    {
                        BinaryReader rd2 = new BinaryReader(fs);
                        nLength = rd2.ReadInt64();
                        rd2.Close();
                    }
                    mu.ReleaseMutex();
                    fs.Close();
                }
                mu.Close();

                // Fewer bytes than DocumentSize means more segments are expected; e.g. 262144 of
                // 600000 returns MOM_BLOB_TRUE. A total above DocumentSize falls through to
                // MOM_BLOB_FALSE.
                if (nLength < DocumentSize)
                   return MOMErrorConst.MOM_BLOB_TRUE;


                //如果已经接收完所有块，则进行消息处理
                if (nLength == DocumentSize)
                {
                        //将临时文件移动到指定服务器目录，并通知应用系统有数据消息发送过来
                    string filePath = GetFilePath(MailboxTo, taskID, false);
                    // Only the call whose addition makes the total exactly DocumentSize gets here,
                    // so the move and the handler call run once per task.
                    try
                    {
                        // File.Move throws if the destination already exists; that ends in
                        // MOM_BLOB_FALSE and keeps the temp file.
                        System.IO.File.Move(fp, filePath);
                        string sMsgProcResult = MOMErrorConst.MOM_BLOB_FALSE;
                        try
                        {
                            if (msgProc != null)
                            {
                                // The handler gets the final path, no content bytes, fromFile true
                                // and the byte count. Its return value becomes the sender's
                                // result.
                                sMsgProcResult = msgProc(msgID, taskID, host, filePath, null, true, nLength);
                            }
                        }
                        catch (System.Exception e)
                        {
                            m_log.WriteDebug(e.StackTrace+e.Message);
                            // A throwing handler gives MOM_CALLAPP_FALSE and leaves the size file
                            // in place.
                            return MOMErrorConst.MOM_CALLAPP_FALSE;
                        }
                        //消息处理完成后，销毁接收大小记录文件
                        try
                        {
                            // The size file is deleted on a separate thread, so the result returns
                            // without waiting; a failure to start that thread is ignored.
                            TempFileClear tempClearObj = new TempFileClear(fSize);
                            Thread thdDel = new Thread(new ThreadStart(tempClearObj.DestroyTempFile));
                            thdDel.Start();
                        }
                        catch
                        { ;}
                        return sMsgProcResult;
                    }
                    catch (System.Exception e)
                    {
                        m_log.WriteDebug(e.StackTrace);
                        return MOMErrorConst.MOM_BLOB_FALSE;
                    }
                }
                // Reached when the total exceeds DocumentSize.
                return MOMErrorConst.MOM_BLOB_FALSE;
            }
            catch (System.Exception ex)
            {
                m_log.WriteDebug(ex.StackTrace);
                return MOMErrorConst.MOM_BLOB_FALSE;
            }
        }
        /// <summary>
        ///根据收件人Mailbox和MsgID，文件名的全路径
        /// </summary>
        /// <param name="MailboxTo">收件人</param>
        /// <param name="MsgID">消息ID</param>
        /// <returns>消息文件全路径</returns>
        private string GetFilePath(string MailboxTo, string MsgID,bool tempDir)
        {
            //消息ID只能是文件名,不得含目录分隔符
            if (MsgID != null && MsgID.IndexOfAny(new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }) >= 0)
                return null;
            // By this point MsgID contains no directory separator, so it cannot name a file
            // outside the resolved directory.
            string sPath = GetPath(MailboxTo,tempDir);
            if (sPath == null)
                return null;
            // The extension is resolved once and cached in the field. The second check covers a
            // setting that is present but blank.
            if (tempFileExtension == null || tempFileExtension.Trim().Length == 0)
            {
                if (System.Configuration.ConfigurationSettings.AppSettings["Extension"] != null)
                    tempFileExtension = System.Configuration.ConfigurationSettings.AppSettings["Extension"];
                else
                    tempFileExtension = ".mom";
            }
            if(tempFileExtension==null ||
                tempFileExtension.Trim().Length==0 )
                tempFileExtension=".mom";
            // No separator is inserted because GetPath always returns a path ending in a
            // backslash, e.g. "C:\msg\A\temp\" + "T1" + ".mom".
            return sPath + MsgID + tempFileExtension;
        }

        /// <summary>
        /// 判断目录是否存在，如不存在，则初始化目录
        /// </summary>
        /// <param name="MailboxTo"></param>
        /// <returns></returns>
        private string GetPath(string MailboxTo,bool tempDir)
        {
            // Takes the root from the "Directory" setting when the constructor got none. Without
            // that setting, every path lookup returns null.
            if (tempFilePathPrefix == null || tempFilePathPrefix.Trim().Length == 0)
            {
                if (ConfigurationSettings.AppSettings["Directory"] != null)
                {
                    tempFilePathPrefix = ConfigurationSettings.AppSettings["Directory"];
                }
                else
                {
                    //无配置目录信息
                    return null;
                }
            }

            if (tempFilePathPrefix == null || tempFilePathPrefix.Trim().Length == 0)
            {
                //无配置目录信息
                return null;
            }


            string sPath = tempFilePathPrefix;
            // The trailing backslash keeps the root prefix check below from matching a sibling
            // such as "C:\msg2\".
            if (!sPath.EndsWith("\\"))
            {
                sPath += "\\";
            }

            string sRootPath = sPath;
            if (MailboxTo != null && MailboxTo.Trim() != string.Empty)
            {
                // A blank mailbox keeps the root as the target directory.
                sPath = sPath + MailboxTo + "\\";
            }
            if (tempDir)
                sPath += "temp\\";

            // The full-path comparison rejects mailboxes such as "..\other" that resolve outside
            // the root. Invalid path characters throw, which also gives null.
            try
            {
                //收件人目录不得超出消息目录
                if (!System.IO.Path.GetFullPath(sPath).StartsWith(System.IO.Path.GetFullPath(sRootPath), StringComparison.Ordinal))
                    return null;
                // Creates the directory on demand, including any missing parents.
                if (!System.IO.Directory.Exists(sPath))
                    System.IO.Directory.CreateDirectory(sPath);
                return sPath;
            }
            catch (System.Exception e)
            {
                m_log.WriteDebug(e.StackTrace);
                return null;
            }
        }
        #endregion
        #region IDataReceive Members


        /// <summary>
        /// No session is established: Login returns null and Logout ignores its argument.
        /// </summary>
        public string Login()
        {
            return null;
        }

        public void Logout(string sSessionID)
        {
        }

        #endregion

     
    }

}
