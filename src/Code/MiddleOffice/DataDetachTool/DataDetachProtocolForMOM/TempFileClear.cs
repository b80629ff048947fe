/*
 * Deletes one file given at construction, on a thread the caller starts. A missing file is skipped
 * and delete errors are swallowed.
 */
using System;
using System.IO;

namespace DataDetachProtocolForMOM
{
	/// <summary>
	/// TempFileClear 的摘要说明。
	/// </summary>
	public class TempFileClear
	{
        string _filePath = "";
		public TempFileClear(string tempFilePath)
		{
			_filePath = tempFilePath;
		}
		public void DestroyTempFile()
		{
			try
			{
				if (File.Exists(_filePath))
				{
					File.Delete(_filePath);
				}
			}
			catch (System.Exception es)
			{
				es=null;   
			}
		}
	}
}
