using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;

namespace PeltaRio.Core.Services
{
    /// <summary>
    /// Interface for handling the logging of information.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="area">Area</param>
        /// <param name="ex">Exception</param>
        /// <param name="details">Details</param>
        void AddException(string area, Exception ex, string details = "");

        /// <summary>
        /// Asyncronously logs an exception.
        /// </summary>
        /// <param name="area">Area</param>
        /// <param name="ex">Exception</param>
        /// <param name="details">Details</param>
        Task AddExceptionAsync(string area, Exception ex, string details = "");

        /// <summary>
        /// Asyncromously logs an entry.
        /// </summary>
        /// <param name="level">Log level</param>
        /// <param name="message">Message</param>
        /// <param name="details">Details, always appended to message.</param>
        /// <returns>A Task</returns>
        Task AddEntryAsync(LogEntry.LogLevel level, string message, string details = "");

        /// <summary>
        /// Sets the log level the logger should use.
        /// </summary>
        /// <param name="level"></param>
        void SetLogLevel(LogEntry.LogLevel level);

        /// <summary>
        /// Clears all exceptions.
        /// </summary>
        /// <returns></returns>
        Task ClearExceptionsAsync();

        /// <summary>
        /// Clears all log entries.
        /// </summary>
        /// <returns></returns>
        Task ClearLogAsync();

        /// <summary>
        /// Gets all exceptions.
        /// </summary>
        /// <returns>List of exceptions.</returns>
        Task<List<ExceptionEntry>> GetExceptionsAsync();

        /// <summary>
        /// Gets all log entries of a specific log level type, exceeding that log level.
        /// </summary>
        /// <param name="level">Log level</param>
        /// <returns>List of log entries.</returns>
        Task<List<LogEntry>> GetLogEntriesAsync(LogEntry.LogLevel level = LogEntry.LogLevel.Normal);

        /// <summary>
        /// Initiates the class.
        /// </summary>
        /// <param name="settings">Settings to use.</param>
        void Init(ISettings settings);

        /// <summary>
        /// Writes a log file with exceptions and the log itself for analyzing.
        /// </summary>
        /// <param name="fullPath">File to write to</param>
        /// <param name="version">Version number.</param>
        /// <returns></returns>
        Task WriteLogFile(string fullPath, string version);
    }
}
