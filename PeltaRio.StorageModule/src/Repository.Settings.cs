/*
 * Reads, resets and partly deletes the repository's stored state in a SQLite database through an
 * async connection. GetSettings_Internalised builds a Settings object from individual stored keys:
 * it decrypts the user fields through _encryption and parses the flags, system state and pause
 * time. Any failure in that method is rethrown as an UploadrException with code SYS002.
 * ClearSettingsAsync blanks the caller's settings object, saves it through PutSettingsAsync and
 * then resets checksums_last_pulled. RemoveFolderAsync deletes folder and file rows for a path on
 * one drive.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PeltaRio.Core;
using PeltaRio.Core.Exceptions;
using PeltaRio.Core.Misc;
using PeltaRio.Core.Storage;
using PeltaRio.StorageModule;
using SQLite.Net;
using SQLite.Net.Async;

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
        /// <summary>
        /// Removes a folder from the database while ensuring its subfolders get removed too.
        /// </summary>
        /// <param name="path">Folder to remove</param>
        /// <param name="driveSerialNumber">Serial number of the folder's drive</param>
        /// <returns>Awaitable task</returns>
        public async Task RemoveFolderAsync(string path, string driveSerialNumber)
        {
            // One connection is fetched and reused for all three deletes.
            var conn = await GetConnection();

            // Exact match on the folder's own row, comparing both path and drive serial
            // case-insensitively.
            await conn.ExecuteAsync("delete from Folder where FullPath = ? collate nocase and DriveSerialNumber = ? collate nocase", new object[] { path, driveSerialNumber });
            // Removes the further Folder rows matched by the LIKE pattern that LikeablePath builds
            // from the path, limited to the same drive.
            await conn.ExecuteAsync("delete from Folder where FullPath like ? collate nocase and DriveSerialNumber = ? collate nocase", new object[] { path.LikeablePath(), driveSerialNumber });

            // Files are removed only through the LIKE pattern; no exact-path delete is run on
            // Files.
            await conn.ExecuteAsync("delete from Files where FullPath like ? collate nocase and DriveSerialNumber = ? collate nocase", new object[] { path.LikeablePath(), driveSerialNumber });
        }

        public async Task<ISettings> GetSettings_Internalised()
        {
            try
            {
                var returnObject = new Settings();

                // The consumer key and secret come from Common and are not read from the database.
                returnObject.ConsumerKey = Common.ConsumerKey;
                returnObject.ConsumerSecret = Common.ConsumerSecret;

                // A missing key yields an empty string, which is still passed to Decrypt.
                returnObject.FullName = _encryption.Decrypt(await GetSettingAsync("USER_FullName", string.Empty));
                returnObject.OAuthToken = _encryption.Decrypt(await GetSettingAsync("USER_OAuthToken", string.Empty));
                returnObject.OAuthTokenSecret = _encryption.Decrypt(await GetSettingAsync("USER_OAuthTokenSecret", string.Empty));
                returnObject.OAuthVerifier = _encryption.Decrypt(await GetSettingAsync("USER_OAuthVerifier", string.Empty));
                returnObject.UserName = _encryption.Decrypt(await GetSettingAsync("USER_UserName", string.Empty));
                returnObject.UserNSID = _encryption.Decrypt(await GetSettingAsync("USER_UserNSID", string.Empty));
                // Convert.ToBoolean throws FormatException on text other than true or false, and
                // the catch below wraps it.
                returnObject.IsDranorelUserPrepped = Convert.ToBoolean(await GetSettingAsync("USER_ACCOUNT_PREPPED", "false"));
                returnObject.DontRunAtStartup = Convert.ToBoolean(await GetSettingAsync("DONT_RUN_AT_STARTUP", "false"));
                // The cast does not check that the stored integer is a defined SystemStates value;
                // a missing key gives 0.
                returnObject.SystemState = (SystemStates)Convert.ToInt32(await GetSettingAsync("SYSTEM_STATE", "0"));

                long pausedUntil = 0;
                var pauseUntilTicks = await GetSettingAsync("PAUSED_UNTIL", "");
                // A missing or non-numeric PAUSED_UNTIL leaves pausedUntil at 0, which is read as
                // not paused (DateTime.MinValue); any other value, negative for a local time, is
                // turned back into a DateTime with FromBinary.
                Int64.TryParse(pauseUntilTicks, out pausedUntil);
                returnObject.PausedUntil = pausedUntil != 0 ? DateTime.FromBinary(pausedUntil) : DateTime.MinValue;

                return returnObject;

            }
            catch (Exception ex)
            {
                throw new UploadrException("SYS002", PeltaRio.Core.Resources.Error_ErrorMsg_SYS002, ex);
            }
        }

        /// <summary>
        /// Resets the settings database to thier defaults.
        /// </summary>
        /// <returns>Awaitable task.</returns>
        public async Task ClearSettingsAsync(ISettings settings)
        {
            // The caller's object is changed in place, so the caller sees the cleared values.
            settings.SystemState = SystemStates.Initialising;
            settings.OAuthToken = string.Empty;
            settings.OAuthTokenSecret = string.Empty;
            settings.OAuthVerifier = string.Empty;
            settings.FullName = string.Empty;
            settings.IsDranorelUserPrepped = false;
            settings.DontRunAtStartup = false;
            settings.PausedUntil = DateTime.MinValue;
            settings.UserNSID = string.Empty;
            settings.UserName = string.Empty;

            await PutSettingsAsync(settings);

            // DateTime.MinValue.Ticks is 0, so this stores "0".
            await PutSettingAsync("checksums_last_pulled", DateTime.MinValue.Ticks.ToString());
        }
    }
}
