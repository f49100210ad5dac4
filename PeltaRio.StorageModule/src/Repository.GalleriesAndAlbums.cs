/*
 * Stores user settings as string key/value entries through PutSettingAsync, encrypting the account
 * fields, and reads, adds and clears gallery and album rows with SQL over the connection returned
 * by GetConnection. Each call awaits its own connection, so the methods share no state here.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PeltaRio.Core;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Interop;

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
        /// <summary>
        /// Each entry is awaited before the next, so the writes run one at a time in the order
        /// listed.
        /// </summary>
        public async Task PutSettingsAsync(ISettings settings)
        {
            await this.PutSettingAsync("USER_FullName", _encryption.Encrypt(settings.FullName));
            await
                this.PutSettingAsync("USER_OAuthToken",
                    _encryption.Encrypt(settings.OAuthToken));
            await
                this.PutSettingAsync("USER_OAuthTokenSecret",
                    _encryption.Encrypt(settings.OAuthTokenSecret));
            await this.PutSettingAsync("USER_OAuthVerifier", _encryption.Encrypt(settings.OAuthVerifier));
            await this.PutSettingAsync("USER_UserName", _encryption.Encrypt(settings.UserName));
            await this.PutSettingAsync("USER_UserNSID", _encryption.Encrypt(settings.UserNSID));
            await this.PutSettingAsync("USER_FullName", _encryption.Encrypt(settings.FullName));
            // These entries are stored unencrypted: the enum as its integer text, and the bools as
            // "True" or "False".
            await this.PutSettingAsync("SYSTEM_STATE", ((int) settings.SystemState).ToString());
            await this.PutSettingAsync("USER_ACCOUNT_PREPPED", settings.IsDranorelUserPrepped.ToString());
            await this.PutSettingAsync("DONT_RUN_AT_STARTUP", settings.DontRunAtStartup.ToString());
            // DateTime.MinValue means not paused and is saved as an empty string; any other time
            // is saved as its ToBinary long, which DateTime.FromBinary can turn back into the same
            // time and Kind.
            await this.PutSettingAsync("PAUSED_UNTIL", settings.PausedUntil == DateTime.MinValue ? "" : settings.PausedUntil.ToBinary().ToString());
        }

        public async Task<DranorelGallery> GetDranorelGalleryByTitle(string title)
        {
            var conn = await GetConnection();
            // "collate nocase" matches titles regardless of ASCII letter case; if several rows
            // match, only the first returned is used, and null comes back when none match.
            var result = await conn.QueryAsync<DranorelGallery>(
                "select * from DranorelGalleries where Title = ? collate nocase", title);
            return result.FirstOrDefault();
        }

        public async Task DeleteDranorelGalleriesAsync()
        {
            var conn = await GetConnection();
            await conn.ExecuteAsync("delete from DranorelGalleries");
        }

        public async Task AddDranorelGallaryAsync(DranorelGallery gallery)
        {
            // Only the id and title columns are given, so any other column takes its table
            // default.
            const string addChild = "insert into DranorelGalleries(DranorelGalleryId, Title) values(?, ?)";

            var conn = await GetConnection();
            await conn.ExecuteAsync(addChild, gallery.DranorelGalleryId, gallery.Title);
        }

        public async Task<DranorelAlbum> GetAlbumByTitle(string title)
        {
            var conn = await GetConnection();
            var result = await conn.QueryAsync<DranorelAlbum>(
                "select * from DranorelAlbums where Title = ? collate nocase", title);
            return result.FirstOrDefault();
        }

        public async Task<DranorelAlbum> GetAlbumById(string id)
        {
            var conn = await GetConnection();
            // ConfigureAwait(false) lets the rest of this method resume on any thread rather than
            // the caller's context.
            var result =
                await conn.QueryAsync<DranorelAlbum>("select * from DranorelAlbums where DranorelAlbumId = ?", id).ConfigureAwait(false);
            return result.FirstOrDefault();
        }

        public async Task DeleteDranorelAlbumsAsync()
        {
            var conn = await GetConnection();
            // Removes every album row; no filter is applied.
            await conn.ExecuteAsync("delete from DranorelAlbums");
        }
    }
}
