/*
 * Runs a one-shot console demo: it builds a receiver, prints whatever the receiver hands to its
 * message handler, then sends the named file through a DataSender and exits with 0 only when
 * SendData reports success.
 */
using System;
using DataDetachProtocolForMOM;
using UFSoft.AIF.MOM.Common;

namespace DataDetachExample
{
    /// <summary>
    /// 示例宿主: 创建接收端、订阅消息处理、通过 DataSender 分段发送一个文件
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Only the file argument is required; the mailbox is optional and becomes an empty
            // string when it is missing.
            if (args.Length < 1)
            {
                Console.WriteLine("usage: DataDetachExample <file> <mailbox>");
                return 1;
            }
            LogService log = new LogService("DataDetachExample.log");
            // 无目录、扩展名: 接收端从 App.config 的 appSettings 读取 Directory、Extension
            DataReceiveServices receiver = new DataReceiveServices(null, null, log);
            receiver.msgProc += delegate(string msgId, string taskID, string host, string filePath, byte[] msgContent, bool fromFile, long fileSize)
            {
                Console.WriteLine("received: msgId={0} taskId={1} host={2} path={3} fromFile={4} size={5}", msgId, taskID, host, filePath, fromFile, fileSize);
                return "received " + fileSize + " bytes";
            };

            // The "N" format gives 32 hex digits with no hyphens, used both as the task ID and
            // inside the message ID.
            string taskId = Guid.NewGuid().ToString("N");
            // Passing false keeps the source file; the tests show that true makes the sender
            // delete it after sending.
            DataSender sender = new DataSender(receiver, "msg-" + taskId, taskId, Environment.MachineName, args[0], false, log);
            sender.MailBox = args.Length > 1 ? args[1] : "";
            bool ok = sender.SendData();
            Console.WriteLine("SendData: {0}, answer: {1}", ok, sender.sRetData);
            return ok ? 0 : 1;
        }
    }
}
