/*
 * Describes one upload thread's slice of segments: its first segment, its count, the overall total
 * and its result.
 */
namespace DataDetachProtocolForMOM
{
	/// <summary>
	/// BlockInfo 的摘要说明。
	/// </summary>
	public class BlockInfo
	{
        public long totalSegments;//分段块总数
        public long numberOfSegments; // 发送段数
        public long segmentStartId;//分段块起始位置
        public int returnCode; // A return code

		public BlockInfo()
		{
		}
	}
}
