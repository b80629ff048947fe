/*
 * Appends timestamped debug lines to a single log file, with a per-instance lock keeping lines
 * from threads that share one instance from interleaving.
 */
using System;
using System.IO;

namespace UFSoft.AIF.MOM.Common
{
    /// <summary>
    /// Log服务,将调试信息追加写入Log文件
    /// </summary>
    public class LogService
    {
        string m_logFile;
        object m_lock = new object();

        /// <summary>
        /// 构造函数，赋值Log文件路径
        /// </summary>
        /// <param name="logFile">Log文件路径</param>
        public LogService(string logFile)
        {
            m_logFile = logFile;
        }

        /// <summary>
        /// 写入一行调试信息(时间和内容)
        /// </summary>
        public void WriteDebug(string message)
        {
            lock (m_lock)
            {
                // AppendAllText creates the file if needed and opens it anew on each call;
                // separate instances on the same path do not share this lock.
                File.AppendAllText(m_logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }
}
