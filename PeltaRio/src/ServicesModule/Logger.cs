/*
 * Records log entries and exceptions through an injected repository and writes them out as a
 * plain-text diagnostics report. Entries pass a level filter before being stored, while exceptions
 * are always stored. The report is built by reading file status counts, all exceptions and
 * Info-level log entries from the repository, in that order, under a header that uses the user
 * settings. Init must be called before WriteLogFile, since the header reads from the settings.
 */
namespace PeltaRio.ServicesModule
{
	using PeltaRio.Core.Models;
	using PeltaRio.Core.Services;
	using PeltaRio.Core.Storage;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading.Tasks;

	public class Logger : ILogger
	{

		private IRepository _repo;
		private ISettings _settings;
		/// <summary>
		/// Threshold used by AddEntryAsync to drop entries; it starts at Debug until SetLogLevel
		/// replaces it.
		/// </summary>
		private LogEntry.LogLevel _level = LogEntry.LogLevel.Debug;

		public Logger(IRepository repository)
		{
			this._repo = repository;
		}

		public void Init(ISettings settings)
		{
			// Until this runs, _settings is null and WriteLogFile throws when it builds its
			// header.
			this._settings = settings;
		}

		/// <summary>
		/// Wrapper for callers that can't await: they get no task back, so they can't tell when or
		/// whether the entry was stored.
		/// </summary>
		public async void AddException(string area, Exception ex, string details = "")
		{
			await this.AddExceptionAsync(area, ex, details);
		}

		public async Task AddExceptionAsync(string area, Exception ex, string details = "")
		{
			// The stamp is local time; the report converts it to UTC only when printing it.
			var exceptionEntry = new ExceptionEntry
			{
				Area = area,
				DateStamp = DateTime.Now,
				Message = ex.Message,
				StackTrace = ex.StackTrace,
				Details = details
			};
			// Exceptions skip the level filter, so every call reaches the repository.
			await this._repo.AddExceptionAsync(exceptionEntry);
		}

		public async Task AddEntryAsync(LogEntry.LogLevel level, string message, string details = "")
		{
			// Entries more detailed than the level set are left out; warnings and statistics keep
			// levels of their own.
			if (level > this._level && level <= LogEntry.LogLevel.Diagnostics)
				return;
			// An entry that passes the filter is stamped with local time, like exceptions, and
			// stored as given.
			var entry = new LogEntry
			{
				Message = message,
				Level = level,
				Details = details,
				DateStamp = DateTime.Now
			};
			await this._repo.AddLogEntryAsync(entry);
		}

		/// <summary>
		/// Affects only later AddEntryAsync calls; entries already stored are kept.
		/// </summary>
		public void SetLogLevel(LogEntry.LogLevel level)
		{
			this._level = level;
		}

		public async Task ClearExceptionsAsync()
		{
			await this._repo.ClearExceptionsAsync();
		}

		public async Task ClearLogAsync()
		{
			await this._repo.ClearLogAsync();
		}

		public async Task<List<ExceptionEntry>> GetExceptionsAsync()
		{
			return await this._repo.GetExceptionsAsync();
		}

		/// <summary>
		/// The level is handed to the repository unchanged, with Info as the default.
		/// </summary>
		public async Task<List<LogEntry>> GetLogEntriesAsync(LogEntry.LogLevel level = LogEntry.LogLevel.Info)
		{
			return await this._repo.GetLogEntriesAsync(level);
		}
		
		public async Task WriteLogFile(string fullPath, string appVersion)
		{
			// The old report is deleted first, so each call starts a new file.
			if (File.Exists(fullPath)) File.Delete(fullPath);
			using (var writer = File.CreateText(fullPath))
			{
				await
					writer.WriteLineAsync(string.Format("Dranorel Windows Uploadr Diagnostics Log", _settings.UserNSID,
						_settings.UserName));
				await
					writer.WriteLineAsync(
						"======================================================================================");
				await
					writer.WriteLineAsync(string.Format("Dranorel User Id  : {0}/{1}", _settings.UserNSID, _settings.UserName));
				await writer.WriteLineAsync(string.Format("App Version     : {0}", appVersion));
				await writer.WriteLineAsync(string.Format("Log File Created: {0} UTC", DateTime.Now.ToUniversalTime()));
				await writer.WriteLineAsync();
				await writer.WriteLineAsync();
				
				await writer.WriteLineAsync(string.Format("File Count Summary", DateTime.Now.ToUniversalTime()));
				await
					writer.WriteLineAsync(
						"======================================================================================");

				// Each status count becomes one tab-separated line, in the order the repository
				// returns them.
				var fcs = await _repo.GetFileStatusCountsAsync();

				foreach (var fc in fcs)
				{
					await writer.WriteLineAsync(string.Format("{0}:\t\t{1}", fc.FileStatus, fc.FileCount));
				}
				await writer.WriteLineAsync();
				await writer.WriteLineAsync();

				var exceptions = await _repo.GetExceptionsAsync();
				await
					writer.WriteLineAsync(string.Format("Exceptions - Count {0}", exceptions.Count));
				await
					writer.WriteLineAsync(
						"======================================================================================");
				foreach (var ex in exceptions)
				{
					await
						writer.WriteLineAsync(
							string.Format("{0} {1} UTC", ex.Area, ex.DateStamp.ToUniversalTime()));
					await writer.WriteLineAsync(ex.Message);
					if (!string.IsNullOrEmpty(ex.Details))
					{
						await writer.WriteLineAsync(string.Format("Details: {0}", ex.Details));
					}
					await writer.WriteLineAsync(string.Format("Stack  : {0}", ex.StackTrace));
					await
						writer.WriteLineAsync(
							"----------------------------------------------------------------------------------------------------");
					await writer.WriteLineAsync();
				}
				await writer.WriteLineAsync("END EXCEPTIONS");
				await
					writer.WriteLineAsync(
						"======================================================================================");
				await writer.WriteLineAsync();
				await writer.WriteLineAsync();

				// Only Info is requested here, matching the default of GetLogEntriesAsync,
				// whatever the logger's own threshold is.
				var log = await _repo.GetLogEntriesAsync(LogEntry.LogLevel.Info);
				await writer.WriteLineAsync(string.Format("Log Entries - Count {0}", log.Count));
				await
					writer.WriteLineAsync(
						"======================================================================================");
				foreach (var le in log)
				{
					await
						writer.WriteLineAsync(
							string.Format("{0} {1} UTC", le.Level, le.DateStamp.ToUniversalTime()));
					await writer.WriteLineAsync(le.Message);
					// Unlike exceptions, details here print bare, with no label.
					if (!string.IsNullOrEmpty(le.Details))
					{
						await writer.WriteLineAsync(le.Details);
					}
					await
						writer.WriteLineAsync(
							"----------------------------------------------------------------------------------------------------");
					await writer.WriteLineAsync();
				}

				writer.Close();
			}
		}
	}
}
