/*
 * Appends lines stamped with the time to a file named for the current day under the application
 * base directory, flushing after each line. The day in the name is fixed when the instance is
 * created.
 */
using System;
using System.IO;
namespace EventServer
{
	public class Log
	{
		private StreamWriter sw ;
		private string fileName = AppDomain.CurrentDomain.SetupInformation.ApplicationBase +
			@"PlugIns\SoftPhone\Log\EventServer" + DateTime.Now.ToString("yyMMdd")+ ".log";
		public Log()
		{
			if (File.Exists(fileName))
				sw = new StreamWriter(fileName,true);//如果文件存在则追加
			else
				sw = File.CreateText(fileName);//不存在则新建
		}
		public void WriteLog(string msg)
		{
			sw.WriteLine(DateTime.Now.ToString("yy-MM-dd HH:mm:ss") + "; " + msg);
			sw.Flush();
		}

		public void StopLog()
		{
			sw.Close();
		}
	}
}
