/*
 * Sends log messages to background FileLoggerTask workers, which batch them and write them to
 * files. A general worker, keyed by Guid.Empty, is created and started in the constructor. Other
 * workers are created the first time each sender id logs, and are kept in Tasks. The shown methods
 * that read or change Tasks do so under a lock on that list. FlushAsync writes out each worker's
 * queued entries, and Dispose stops each worker before doing the same.
 */
using JALRINIX.BackgroundService;
using JALRINIX.Workflow;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
	public class FileLogger : ILogWriter, IDisposable
	{
		#region -- 成員 --

		private bool disposedValue;

		private IOptionsMonitor<FileLoggerConfigs> Configs { get; set; }

		private List<FileLoggerTask> Tasks { get; set; }

		#endregion
		public FileLogger(IOptionsMonitor<FileLoggerConfigs> options)
		{
			this.Configs = options;
			this.Tasks = new List<FileLoggerTask>();
            // The empty Guid is the key that the sender-less overload looks up, so a sender whose
            // Id is Guid.Empty also writes through this worker.
            var generalTask = new FileLoggerTask(Configs) { SenderId = Guid.Empty, Description = "General", Options = new Dictionary<string, object>() { { "state", TaskState.Processing } } };
            generalTask.StartAsync(null, default);
            this.Tasks.Add(generalTask);
		}

		/// <summary>
		/// The level is neither checked against the configured Levels nor stored on the entry, and
		/// no Sender is set, so the line is written without a level tag.
		/// </summary>
		public async Task LoggingAsync(string message, LogLevel level = LogLevel.Information)
		{
			await Task.Yield();
			FileLoggerTask generalTask;
			lock (this.Tasks)
			{
				generalTask = this.Tasks.Where(t => t.SenderId == Guid.Empty).FirstOrDefault();
			}
			if (generalTask != null)
			{
				generalTask.AddLog(new Log() { Message = message, LogTime = DateTime.Now });
			}

		}

		public async Task LoggingAsync(ILogSender sender, string message, LogLevel level, LogContextual contextual = LogContextual.Default, string channel = null)
		{
			await Task.Yield();
			// Levels is read through the options monitor on every call, so configuration changes
			// take effect at once; levels not listed are dropped silently.
			if (Configs.CurrentValue.Levels.Contains(level))
			{
				FileLoggerTask task;
				lock (this.Tasks)
				{
					task = this.Tasks.Where(t => t.SenderId == sender.Id).FirstOrDefault();
					// Lookup and creation share one lock, so two concurrent first messages from
					// the same sender still yield a single worker.
					if (task == null)
					{
						task = new FileLoggerTask(this.Configs) { Description = sender.Description, Options = new Dictionary<string, object>() { { "state", TaskState.Processing } }, SenderId = sender.Id };
						task.StartAsync(null, default);
						this.Tasks.Add(task);
					}
				}
				task.AddLog(new Log() { Message = message, LogTime = DateTime.Now, Level = level, Sender = sender, Channel = channel });
			}
		}
		public Task FlushAsync()
		{
			lock (this.Tasks)
			{
				foreach (var task in this.Tasks)
				{
					task.Flush();
				}
			}
			return Task.CompletedTask;
		}
		#region -- 生命週期結束相關 --

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// 停止各 TASK 的迴圈，再寫出尚未寫出的 log
					lock (this.Tasks)
					{
						foreach (var task in this.Tasks)
						{
							((IExecutableTask)task).StopAsync(default).Wait();
							// This flush writes whatever the stopped loop left in the queue.
							task.Flush();
						}
					}
				}
				disposedValue = true;
			}
		}

		// '非受控資源' 的完成項只有在 'Dispose(bool disposing)' 具有會釋出非受控資源的程式碼時，才覆寫完成項
		~FileLogger()
		{
			// 請勿變更此程式碼。請將清除程式碼放入 'Dispose(bool disposing)' 方法
			Dispose(disposing: false);
		}

		public void Dispose()
		{
			// 請勿變更此程式碼。請將清除程式碼放入 'Dispose(bool disposing)' 方法
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
