namespace DataDetachProtocolForMOM
{
    /// <summary>
    /// 分段数据接收接口(消息接收端)
    /// </summary>
    public interface IDataReceive
    {
        /// <summary>
        /// 接收文件分段数据
        /// </summary>
        string SendSegment(string msgID, string taskID, string host, string MailboxTo, long DocumentSize, byte[] SegmentData, long SegmentOffset, byte[] Signature, bool oneBlock);

        /// <summary>
        /// 登录
        /// </summary>
        string Login();

        /// <summary>
        /// 注销
        /// </summary>
        void Logout(string sSessionID);
    }
}
