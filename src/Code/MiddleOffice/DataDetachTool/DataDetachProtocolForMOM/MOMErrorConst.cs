namespace UFSoft.AIF.MOM.Common.Error
{
    /// <summary>
    /// MOM错误常量
    /// </summary>
    public class MOMErrorConst
    {
        /// <summary>
        /// 分段接收成功,消息尚未接收完整
        /// </summary>
        public const string MOM_BLOB_TRUE = "MOM_BLOB_TRUE";

        /// <summary>
        /// 分段或消息接收失败
        /// </summary>
        public const string MOM_BLOB_FALSE = "MOM_BLOB_FALSE";

        /// <summary>
        /// 调用应用系统消息处理(msgProc)失败
        /// </summary>
        public const string MOM_CALLAPP_FALSE = "MOM_CALLAPP_FALSE";
    }
}
