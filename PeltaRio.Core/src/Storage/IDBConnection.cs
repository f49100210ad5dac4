using System;
using System.Threading.Tasks;

namespace PeltaRio.Core.Storage
{
    /// <summary>
    /// Interface that handles the database plubming for insert, update, and get.
    /// </summary>
    public interface IDBConnection
    {
        /// <summary>
        /// Inserts the object as a new row of the table for T.
        /// </summary>
        Task InsertAsync<T>(T obj);

        Task UpdateAsync<T>(T obj);

        /// <summary>
        /// Looks up one row of T by its Guid key.
        /// </summary>
        Task<T> GetAsync<T>(Guid value);
    }
}
