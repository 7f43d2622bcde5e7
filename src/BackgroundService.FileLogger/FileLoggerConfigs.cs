namespace JALRINIX.BackgroundService
{
	/// <summary>
	/// Bound by WriteLogToFile from the "File" section of the logger configuration.
	/// </summary>
	public class FileLoggerConfigs : LogOptions
    {
		/// <summary>
		/// 紀錄檔路徑
		/// </summary>
		public string LogsDir { get; set; }

		/// <summary>
		/// 紀錄檔分割大小
		/// </summary>
		public int MaxSize { get; set; }
	}
}
