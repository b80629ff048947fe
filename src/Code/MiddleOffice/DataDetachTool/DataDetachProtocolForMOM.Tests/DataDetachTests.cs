/*
 * Connects a DataSender to a DataReceiveServices in the same process and checks end to end what
 * the application handler receives and which files remain afterwards. Each test instance gets its
 * own temp root containing a mom folder, with the receiver rooted at mom/recv and using ".mom".
 * Handler copies its arguments into fields that the assertions read later. Send runs SendData on a
 * background thread with a time limit. Expected paths are joined with "\\" the same way the
 * receiver's paths are, so the strings compare equal.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using DataDetachProtocolForMOM;
using UFSoft.AIF.MOM.Common;
using UFSoft.AIF.MOM.Common.Error;
using Xunit;

namespace DataDetachProtocolForMOM.Tests
{
    /// <summary>
    /// 按宿主的方式连接 DataSender 与 DataReceiveServices
    /// </summary>
    public class DataDetachTests : IDisposable
    {
        /// <summary>
        /// A unique root under the temp folder per test instance, so tests running at the same time
        /// never share files.
        /// </summary>
        string root;
        string folder;
        LogService log;
        DataReceiveServices receiver;

        string gotPath;
        byte[] gotContent;
        bool gotFromFile;
        /// <summary>
        /// Starts at -1, so an in-memory delivery that reports size 0 can be told apart from no
        /// call at all.
        /// </summary>
        long gotSize = -1;
        byte[] gotFileBytes;

        public DataDetachTests()
        {
            root = Path.Combine(Path.GetTempPath(), "ddp-" + Guid.NewGuid().ToString("N"));
            // Only mom is created; recv is left for the receiver to create (see
            // GetMsgFilePathCreatesTheFolderAndFallsBackToMom).
            Directory.CreateDirectory(Path.Combine(root, "mom"));
            // 路径以 "\" 拼接: 在 Linux 上 recv\box\temp\ 是 mom 目录下的一个文件名
            folder = Path.Combine(root, "mom", "recv");
            log = new LogService(Path.Combine(root, "log.txt"));
            receiver = new DataReceiveServices(folder, ".mom", log);
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a file still held open does not fail teardown;
            // other exceptions still propagate.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Matches the msgProc signature. When the message arrives as a file, its bytes are read
        /// during the callback, so later assertions do not depend on that file still existing.
        /// </summary>
        string Handler(string msgId, string taskID, string host, string filePath, byte[] msgContent, bool fromFile, long fileSize)
        {
            gotPath = filePath;
            gotContent = msgContent;
            gotFromFile = fromFile;
            gotSize = fileSize;
            if (fromFile)
                gotFileBytes = File.ReadAllBytes(filePath);
            // The answer carries msgId, taskID and host back, which lets the tests check that all
            // three reach the handler unchanged and return to the sender as sRetData.
            return "OK " + msgId + "/" + taskID + "/" + host;
        }

        static bool Send(DataSender sender)
        {
            bool result = false;
            // SendData runs on its own thread so that a hang turns into a failed assertion after
            // 60 s rather than a stuck test run. IsBackground stops a hung thread from keeping the
            // process alive.
            Thread t = new Thread(() => result = sender.SendData());
            t.IsBackground = true;
            t.Start();
            Assert.True(t.Join(TimeSpan.FromSeconds(60)), "SendData did not return within 60 s");
            return result;
        }

        static bool GoneSoon(string path)
        {
            // Polls at most 500 times, 10 ms apart (about 5 s), so cleanup is allowed to finish a
            // little after SendData returns.
            for (int i = 0; i < 500 && File.Exists(path); i++)
                Thread.Sleep(10);
            return !File.Exists(path);
        }

        string SizeRecord(string taskId)
        {
            // The received-size record sits next to the recv folder, in mom, e.g.
            // mom\taskA_size.tmp.
            return Path.Combine(root, "mom") + "\\" + taskId + "_size.tmp";
        }

        [Fact]
        public void FileIsSentInSegmentsAndHandedToTheApplication()
        {
            // One million seeded random bytes give the same content on every run, so the
            // byte-for-byte comparison is exact.
            byte[] data = new byte[1000000];
            new Random(1).NextBytes(data);
            string source = Path.Combine(root, "source.bin");
            File.WriteAllBytes(source, data);
            receiver.msgProc += Handler;

            DataSender sender = new DataSender(receiver, "m1", "taskA", "hostA", source, true, log);
            sender.MailBox = "box";

            Assert.True(Send(sender));
            Assert.Equal("OK m1/taskA/hostA", sender.sRetData);
            Assert.True(sender.bSucceed);
            // The message ends up at folder\mailbox\taskId plus the receiver's extension.
            Assert.Equal(folder + "\\box\\taskA.mom", gotPath);
            Assert.True(gotFromFile);
            Assert.Equal(1000000, gotSize);
            Assert.Equal(data, gotFileBytes);
            Assert.True(GoneSoon(SizeRecord("taskA")), "size record left behind");
            Assert.True(GoneSoon(source), "isTemp source file left behind");

            // 收件人含上级目录: 不得在消息目录之外建立、写入或移动文件
            File.WriteAllBytes(source, data);
            // The source is written again because the previous send deleted it; false keeps it
            // this time.
            sender = new DataSender(receiver, "m1", "taskX", "hostA", source, false, log);
            sender.MailBox = "../../escape";
            // Cleared so that the null check below catches any handler call made by this second
            // send.
            gotPath = null;
            Assert.False(Send(sender));
            Assert.Null(gotPath);
            // Searches the whole root recursively for any entry whose name contains "escape".
            Assert.Empty(Directory.GetFileSystemEntries(root, "*escape*", SearchOption.AllDirectories));
        }

        [Fact]
        public void ShortTextIsSentInOneCallAsUnicodeBytes()
        {
            string text = "短消息 short message";
            receiver.msgProc += Handler;

            // This overload sends a text instead of a file; the prefix and extension name the temp
            // file that a long text would use.
            DataSender sender = new DataSender(receiver, "m2", "taskB", "hostB", ref text, Path.Combine(root, "out-"), ".txt", log);
            sender.MailBox = "box";

            Assert.True(Send(sender));
            Assert.Equal("OK m2/taskB/hostB", sender.sRetData);
            Assert.Equal(Encoding.Unicode.GetBytes(text), gotContent);
            Assert.False(gotFromFile);
            // In-memory content is reported with fileSize 0 and fromFile false; the bytes are the
            // UTF-16 encoding of the text.
            Assert.Equal(0, gotSize);
            Assert.Equal(folder + "\\box\\taskB.mom", gotPath);
        }

        [Fact]
        public void LongTextIsSentThroughATempFileThatIsDeleted()
        {
            StringBuilder sb = new StringBuilder();
            // Appending the running length makes each line different, and the loop stops once the
            // text is longer than 700000 characters.
            while (sb.Length <= 700000)
                sb.Append("长消息 long message ").Append(sb.Length).Append('\n');
            string text = sb.ToString();
            string prefix = Path.Combine(root, "out-");
            receiver.msgProc += Handler;

            DataSender sender = new DataSender(receiver, "m3", "taskL", "hostL", ref text, prefix, ".txt", log);
            sender.MailBox = "box";

            Assert.True(Send(sender));
            Assert.Equal("OK m3/taskL/hostL", sender.sRetData);
            Assert.True(gotFromFile);
            // Text that goes through a file arrives UTF-8 encoded, unlike the UTF-16 bytes of a
            // short text.
            Assert.Equal(text, Encoding.UTF8.GetString(gotFileBytes));
            // The temp file is named prefix + taskId + extension, here root/out-taskL.txt.
            Assert.True(GoneSoon(prefix + "taskL.txt"), "temp message file left behind");
        }

        [Fact]
        public void ClearTempMsgFileDeletesTheTasksFiles()
        {
            // 只收到一半: 临时文件与接收大小记录留下
            Assert.Equal(MOMErrorConst.MOM_BLOB_TRUE, receiver.SendSegment("m4", "taskC", "hostC", "", 20, new byte[10], 0, null, false));
            string temp = folder + "\\temp\\taskC.mom";
            string message = receiver.GetMsgFilePath("taskC");
            // A finished message is planted as well, to show that ClearTempMsgFile removes it too.
            File.WriteAllText(message, "old message");
            Assert.True(File.Exists(temp));
            Assert.True(File.Exists(SizeRecord("taskC")));

            Assert.True(receiver.ClearTempMsgFile("taskC"));
            Assert.False(File.Exists(temp));
            Assert.False(File.Exists(SizeRecord("taskC")));
            Assert.False(File.Exists(message));

            // 任务ID含目录分隔符: 不得删除或写入消息目录之外的文件
            string outside = Path.Combine(root, "mom", "victim.mom");
            File.WriteAllText(outside, "not the receiver's");
            // A task ID containing "../../" is refused with MOM_BLOB_FALSE.
            Assert.Equal(MOMErrorConst.MOM_BLOB_FALSE, receiver.SendSegment("m4", "../../victim", "hostC", "", 20, new byte[10], 0, null, false));
            // The return value is ignored; the only thing checked is that the file outside keeps
            // its content.
            receiver.ClearTempMsgFile("../../victim");
            Assert.Equal("not the receiver's", File.ReadAllText(outside));
        }

        [Fact]
        public void GetMsgFilePathCreatesTheFolderAndFallsBackToMom()
        {
            string other = Path.Combine(root, "other");
            // A null extension is expected to fall back to ".mom", and the folder does not exist
            // beforehand.
            DataReceiveServices noExtension = new DataReceiveServices(other, null, log);

            Assert.Equal(other + "\\name.mom", noExtension.GetMsgFilePath("name"));
            Assert.True(Directory.Exists(other + "\\"));
        }

        [Fact]
        public void ReceiverReadsDirectoryAndExtensionFromAppSettings()
        {
            string config = Path.Combine(root, "host.config");
            File.WriteAllText(config, "<?xml version=\"1.0\"?><configuration><appSettings>"
                + "<add key=\"Directory\" value=\"" + folder + "\"/><add key=\"Extension\" value=\".msg\"/>"
                + "</appSettings></configuration>");
            // appSettings are read from the configuration file of the running AppDomain, so a
            // second domain with its own ConfigurationFile is needed to supply Directory and
            // Extension.
            AppDomainSetup setup = new AppDomainSetup();
            // The new domain loads the test and library assemblies from the folder of the test
            // assembly.
            setup.ApplicationBase = Path.GetDirectoryName(typeof(DataDetachTests).Assembly.Location);
            setup.ConfigurationFile = config;
            AppDomain host = AppDomain.CreateDomain("configured host", null, setup);
            try
            {
                // The static callback runs in the other domain and cannot see instance fields, so
                // values cross over as domain data: strings going in and coming out.
                host.SetData("log", Path.Combine(root, "log.txt"));
                host.DoCallBack(FindMessageInConfiguredFolder);
                Assert.Equal(folder + "\\x.msg", host.GetData("path"));
            }
            finally
            {
                // Unloaded in finally so that a failed assertion does not leave the domain loaded.
                AppDomain.Unload(host);
            }
        }

        static void FindMessageInConfiguredFolder()
        {
            LogService hostLog = new LogService((string)AppDomain.CurrentDomain.GetData("log"));
            AppDomain.CurrentDomain.SetData("path", new DataReceiveServices(null, null, hostLog).GetMsgFilePath("x"));
        }

        [Fact]
        public void EmptyTextFails()
        {
            // Empty text must fail at once: the answer is MOM_BLOB_FALSE and the handler is never
            // called.
            string text = "";
            receiver.msgProc += Handler;

            DataSender sender = new DataSender(receiver, "m5", "taskE", "hostE", ref text, Path.Combine(root, "out-"), ".txt", log);

            Assert.False(Send(sender));
            Assert.Equal(MOMErrorConst.MOM_BLOB_FALSE, sender.sRetData);
            Assert.Null(gotPath);
        }

        [Fact]
        public void ReceiverWithoutFolderAnswersBlobFalseAndLogsWhy()
        {
            string text = "no folder";
            // With a null directory, this relies on the test host's own config having no Directory
            // setting.
            DataReceiveServices noFolder = new DataReceiveServices(null, ".mom", log);
            noFolder.msgProc += Handler;

            DataSender sender = new DataSender(noFolder, "m6", "taskF", "hostF", ref text, Path.Combine(root, "out-"), ".txt", log);

            Assert.False(Send(sender));
            Assert.Equal(MOMErrorConst.MOM_BLOB_FALSE, sender.sRetData);
            Assert.Contains("目标路径找不到!", File.ReadAllText(Path.Combine(root, "log.txt")));
        }

        /// <summary>
        /// Sends a zero-filled file of the given length as taskG to mailbox "box" and returns the
        /// receiver's answer; SendData's result comes back through the out parameter.
        /// </summary>
        string SendFile(int length, out bool result)
        {
            string source = Path.Combine(root, "source.bin");
            File.WriteAllBytes(source, new byte[length]);
            DataSender sender = new DataSender(receiver, "m7", "taskG", "hostG", source, false, log);
            sender.MailBox = "box";
            result = Send(sender);
            return sender.sRetData;
        }

        [Fact]
        public void SegmentedSendWithoutHandlerFails()
        {
            bool result;

            // With no msgProc subscriber, the receiver answers MOM_BLOB_FALSE.
            Assert.Equal(MOMErrorConst.MOM_BLOB_FALSE, SendFile(1000, out result));
            Assert.False(result);
        }

        [Fact]
        public void HandlerThatThrowsAnswersCallAppFalse()
        {
            // An anonymous delegate without a parameter list fits msgProc's signature; the
            // exception it throws is expected to become MOM_CALLAPP_FALSE.
            receiver.msgProc += delegate { throw new InvalidOperationException("application failed"); };
            bool result;

            Assert.Equal(MOMErrorConst.MOM_CALLAPP_FALSE, SendFile(1000, out result));
        }
    }
}
