/*
 * Runs a background loop that drains a queue of log entries every five seconds and appends them to
 * text files. Entries are grouped by sender and then by channel, and each group goes to its own
 * file under a month and day folder. The default channel's file is renamed once it grows past the
 * configured size. Flush runs the same drain on demand, and a lock on the queue keeps it from
 * overlapping the loop.
 */
using JALRINIX.Workflow;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
	public class FileLoggerTask : ExecutableTask
	{
		public Guid SenderId { get; set; }

		private string LogDir { get; set; }

		private IOptionsMonitor<FileLoggerConfigs> Configs { get; set; }

		private Task _executingTask;

		protected CancellationTokenSource _cts { get => base._cts; set => base._cts = value; }

		public CancellationToken _ct => _cts?.Token ?? default(CancellationToken);

		private ConcurrentQueue<Log> Queue = new ConcurrentQueue<Log>();

		public FileLoggerTask(IOptionsMonitor<FileLoggerConfigs> configs)
		{
			this.Configs = configs;
			this.LogDir = Path.Combine(Directory.GetCurrentDirectory(), this.Configs.CurrentValue.LogsDir,"General").ToStandardPath();
		}

		public void AddLog(Log log)
		{
			try
			{
				Queue.Enqueue(log);
			}
			catch (Exception)
			{

			}
		}


		/// <summary>
		/// Drains everything queued at the moment of the call into a list, and returns null rather
		/// than an empty list when nothing is queued.
		/// </summary>
		public List<Log> GetLogs()
		{
			try
			{
				if (Queue.Count > 0)
				{
					List<Log> logs = new List<Log>();
					while (Queue.Count > 0)
					{
						//寫出後刪除
						if (Queue.TryDequeue(out var result))
						{
							logs.Add(result);
						}
					}
					return logs;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("[FileLoggerTask] Failed to get logs " + ex.Message);
			}
			
			return null;
		}
		public Task StartAsync(CancellationToken cancellationToken = default)
		{
			// Linking to the caller's token means cancelling either that token or _cts ends the
			// loop.
			_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

			// Store the task we're executing
			_executingTask = this.ExecuteAsync();

			// If the task is completed then return it, this will bubble cancellation and failure to the caller
			if (_executingTask.IsCompleted)
			{
				return _executingTask;
			}

			// Otherwise it's running
			return Task.CompletedTask;
		}

		public virtual async Task StopAsync(CancellationToken cancellationToken)
		{
			// 沒有 TASK 可停止就先離開
			if (_executingTask == null) return;

			// 發出取消訊號
			_cts.Cancel();

			if (!_executingTask.IsCompleted)
			{
				// Waits at most 20 seconds for the loop to end. The delay ends early if the
				// caller's token is cancelled, and the next line then throws.
				await Task.WhenAny(_executingTask, Task.Delay(20000, cancellationToken));
			}

			
				cancellationToken.ThrowIfCancellationRequested();
			
		}




		protected override async Task ExecuteAsync()
		{
			// 表示取消權杖未受到 cancel 要求
			while (!_ct.IsCancellationRequested)
			{
				lock (Queue) ProcessingQueue();
				// Cancelling during the delay makes it throw, so the loop usually ends as a
				// cancelled task rather than through the while check.
				await Task.Delay(TimeSpan.FromSeconds(5), _ct);
			}
        }

		/// <summary>
		/// 依照Sender 寫入不同log目錄下通道的檔案中
		/// </summary>
		private void ProcessingQueue()
		{
			var logs = this.GetLogs();
			if (logs != null && logs.Count > 0)
			{
				try
				{
					var groups = logs.GroupBy(l => l.Sender);
					foreach (var senderGroup in groups)
					{
						var sender = senderGroup.Key;//寄送者
						var channelGroups = senderGroup.ToList().GroupBy(l => l.Channel);
						foreach (var channelGroup in channelGroups)
						{
							var channelLogs = channelGroup.ToList();

							//一個Sender有多個通道須分開寫檔

							var dir = Path.Combine(Directory.GetCurrentDirectory(), this.Configs.CurrentValue.LogsDir, sender?.Description?? sender?.GetType().Name ?? this.Description ?? "").ToStandardPath();

							// A null or empty channel writes to log.txt; a channel named "audit"
							// would write to audit.txt.
							var fileName = (string.IsNullOrEmpty(channelGroup.Key)) ? "log.txt" : channelGroup.Key + ".txt";

							var now = DateTime.Now;
							// The slash in the pattern produces a month folder with a day folder
							// inside it.
							var folderName = now.ToString("yyyy_MM/yyyy_MM_dd", System.Globalization.CultureInfo.InvariantCulture);
							var filePath = Path.Combine(dir, folderName, fileName).ToStandardPath();

							//建立目錄
							var folder = Path.Combine(dir, folderName).ToStandardPath();

							if (!new DirectoryInfo(folder).Exists)
								new DirectoryInfo(folder).Create();

							using (StreamWriter sw = System.IO.File.AppendText(filePath))
							{
								foreach (var log in channelLogs)
								{
									// Entries with no sender get no level tag, which matches the
									// sender-less overload that never sets Level.
									var message = (sender != null) ? log.LogTime.ToString("yyyy-MM-dd HH:mm:ss: ") + "[" + log.Level.DisplayValue() + "] " + log.Message : log.LogTime.ToString("yyyy-MM-dd HH:mm:ss: ") + log.Message;
									sw.WriteLine(message);
								}
							}

							//分割日誌 ( 檔案大小超過限制 )
							if (string.IsNullOrEmpty(channelGroup.Key))
							{
								FileInfo logInfo = new FileInfo(filePath);
								if (logInfo.Length > this.Configs.CurrentValue.MaxSize)
								{
									var newName = now.ToString("yyyy-MM-dd HHmmss") + ".txt";
									var destination = Path.Combine(dir, folderName, newName).ToStandardPath();
									logInfo.MoveTo(destination);
								}

							}


						}

					}
				}
				catch (Exception ex)
				{

					// Entries of this batch not yet written are not requeued, because the finally
					// clears the list and drops them.
					Console.WriteLine("[Error][FileLogger]" + this.Id.ToString() + ex.Message);
				}
				finally
				{
					try
					{
						logs.Clear();
					}
					catch
					{

					}
				}
			}

		}




		public void Flush()
		{
			lock (Queue) ProcessingQueue();
		}
	}
}
