using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PeltaRio.Core.Events;
using PeltaRio.Core.Models;

namespace PeltaRio.Core.Services
{
    /// <summary>
    /// Interface for uploading photos to Dranorel
    /// </summary>
    public interface IDranorelUploadService
    {
        /// <summary>
        /// Fired during a photo upload.
        /// </summary>
        event EventHandler<UploadProgressEventArgs> UploadProgess;

        /// <summary>
        /// Fired when a specific photo upload begins.
        /// </summary>
        event EventHandler<UploadProgressEventArgs> FileBegin;

        /// <summary>
        /// Fired when a photo upload completes.
        /// </summary>
        event EventHandler<UploadProgressEventArgs> FileCompleted;

        /// <summary>
        /// Fired when a photo upload fails.
        /// </summary>
        event EventHandler<UploadProgressEventArgs> FileFailed;

        /// <summary>
        /// Fired when the users quota has been eached.  Usually around 200 uploads within an hour.
        /// </summary>
        event EventHandler AccountFull;

        /// <summary>
        /// Fired when the uploader needs to backoff and wait a specific period of time until we can upload again.
        /// </summary>
        event EventHandler<int> CapacityBackoffForSeconds;

        /// <summary>
        /// Processes all awaiting tickets for upload.
        /// </summary>
        /// <returns></returns>
        Task<int?> ProcessTicketsAsync();

        /// <summary>
        /// Initiates an upload ticket to start the uploading of a file.
        /// </summary>
        /// <param name="file">File</param>
        /// <returns>A Dranorel upload ticket</returns>
        Task<List<DranorelUploadTicket>> UploadAsync(UploadrFile file);
    }
}
