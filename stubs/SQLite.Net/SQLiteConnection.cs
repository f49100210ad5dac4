// Stand-in for SQLite.Net-PCL, which is not served: only the members the storage module calls,
// handing on to sqlite-net-pcl (namespace SQLite). One connection is shared, guarded by one lock.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SQLite.Net.Interop;

namespace SQLite.Net
{
    /// <summary>
    /// Where the database lives and whether dates are stored as ticks; dates that are not stored
    /// as ticks are written as "yyyy-MM-dd HH:mm:ss" text.
    /// </summary>
    public class SQLiteConnectionString
    {
        public SQLiteConnectionString(string databasePath, bool storeDateTimeAsTicks)
        {
            DatabasePath = databasePath;
            StoreDateTimeAsTicks = storeDateTimeAsTicks;
        }

        public string DatabasePath { get; private set; }

        public bool StoreDateTimeAsTicks { get; private set; }

        internal global::SQLite.SQLiteConnectionString ToSQLiteNet()
        {
            return new global::SQLite.SQLiteConnectionString(DatabasePath,
                global::SQLite.SQLiteOpenFlags.ReadWrite | global::SQLite.SQLiteOpenFlags.Create | global::SQLite.SQLiteOpenFlags.FullMutex,
                StoreDateTimeAsTicks, null, null, null, null, "yyyy-MM-dd HH:mm:ss");
        }
    }

    public class SQLiteException : Exception
    {
        public SQLiteException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A connection: Execute, ExecuteScalar, Query, transactions and the Handle come from
    /// sqlite-net-pcl.
    /// </summary>
    public class SQLiteConnection : global::SQLite.SQLiteConnection
    {
        public SQLiteConnection(SQLiteConnectionString connectionString) : base(connectionString.ToSQLiteNet())
        {
        }
    }

    /// <summary>
    /// A connection with one lock; callers take it with Lock() around every use.
    /// </summary>
    public class SQLiteConnectionWithLock : SQLiteConnection
    {
        private readonly object _lockPoint = new object();

        public SQLiteConnectionWithLock(ISQLitePlatform platform, SQLiteConnectionString connectionString) : base(connectionString)
        {
            Platform = platform;
        }

        public ISQLitePlatform Platform { get; private set; }

        /// <summary>
        /// Held until the returned object is disposed; the same thread may take it again.
        /// </summary>
        public IDisposable Lock()
        {
            return new LockWrapper(_lockPoint);
        }

        private class LockWrapper : IDisposable
        {
            private readonly object _lockPoint;

            public LockWrapper(object lockPoint)
            {
                _lockPoint = lockPoint;
                Monitor.Enter(_lockPoint);
            }

            public void Dispose()
            {
                Monitor.Exit(_lockPoint);
            }
        }
    }
}

namespace SQLite.Net.Async
{
    /// <summary>
    /// Runs each call on the shared connection under its lock; the work is done before the task
    /// is returned.
    /// </summary>
    public class SQLiteAsyncConnection
    {
        private readonly Func<SQLiteConnectionWithLock> _getConnection;

        public SQLiteAsyncConnection(Func<SQLiteConnectionWithLock> getConnection)
        {
            _getConnection = getConnection;
        }

        private Task<T> Locked<T>(Func<SQLiteConnectionWithLock, T> work)
        {
            var connection = _getConnection();
            try
            {
                using (connection.Lock())
                {
                    return Task.FromResult(work(connection));
                }
            }
            catch (global::SQLite.SQLiteException ex)
            {
                return Task.FromException<T>(new SQLiteException(ex.Message, ex));
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        public Task<int> ExecuteAsync(string query, params object[] args)
        {
            return Locked(cn => cn.Execute(query, args));
        }

        public Task<T> ExecuteScalarAsync<T>(string query, params object[] args)
        {
            return Locked(cn => cn.ExecuteScalar<T>(query, args));
        }

        public Task<List<T>> QueryAsync<T>(string query, params object[] args) where T : new()
        {
            return Locked(cn => cn.Query<T>(query, args));
        }

        public Task<T> FindWithQueryAsync<T>(string query, params object[] args) where T : new()
        {
            return Locked(cn => cn.FindWithQuery<T>(query, args));
        }

        public Task RunInTransactionAsync(Action<SQLiteConnection> action)
        {
            return Locked(cn =>
            {
                cn.RunInTransaction(() => action(cn));
                return true;
            });
        }
    }
}

namespace SQLite.Net.Interop
{
    public interface ISQLitePlatform
    {
        SQLiteApi SQLiteApi { get; }
    }

    /// <summary>
    /// Statement-level calls for bulk inserts: prepare once, then bind, step and reset per row.
    /// </summary>
    public class SQLiteApi
    {
        public SQLitePCL.sqlite3_stmt Prepare2(SQLitePCL.sqlite3 db, string query)
        {
            return global::SQLite.SQLite3.Prepare2(db, query);
        }

        public int BindParameterIndex(SQLitePCL.sqlite3_stmt stmt, string name)
        {
            return global::SQLite.SQLite3.BindParameterIndex(stmt, name);
        }

        public int BindNull(SQLitePCL.sqlite3_stmt stmt, int index)
        {
            return global::SQLite.SQLite3.BindNull(stmt, index);
        }

        public int BindInt64(SQLitePCL.sqlite3_stmt stmt, int index, long value)
        {
            return global::SQLite.SQLite3.BindInt64(stmt, index, value);
        }

        public int BindText16(SQLitePCL.sqlite3_stmt stmt, int index, string value, int n, IntPtr free)
        {
            return global::SQLite.SQLite3.BindText(stmt, index, value, n, free);
        }

        public global::SQLite.SQLite3.Result Step(SQLitePCL.sqlite3_stmt stmt)
        {
            return global::SQLite.SQLite3.Step(stmt);
        }

        public global::SQLite.SQLite3.Result Reset(SQLitePCL.sqlite3_stmt stmt)
        {
            return global::SQLite.SQLite3.Reset(stmt);
        }

        public global::SQLite.SQLite3.Result Finalize(SQLitePCL.sqlite3_stmt stmt)
        {
            return global::SQLite.SQLite3.Finalize(stmt);
        }
    }
}

namespace SQLite.Net.Platform.Win32
{
    public class SQLitePlatformWin32 : ISQLitePlatform
    {
        public SQLitePlatformWin32()
        {
            SQLiteApi = new SQLiteApi();
        }

        public SQLiteApi SQLiteApi { get; private set; }
    }
}
