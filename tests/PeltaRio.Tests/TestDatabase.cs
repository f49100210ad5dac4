using System;
using System.IO;
using PeltaRio.MiscModule;
using PeltaRio.StorageModule;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeltaRio.Tests
{
    /// <summary>
    /// One database for the test run, under a temporary local application data folder, as the
    /// repository shares one connection per process.
    /// </summary>
    public static class TestDatabase
    {
        private static readonly object Gate = new object();
        private static Repository _repository;

        public static string Root { get; private set; }

        public static Repository Repository
        {
            get
            {
                lock (Gate)
                {
                    if (_repository == null)
                    {
                        Root = Path.Combine(Path.GetTempPath(), "peltario-tests-" + Guid.NewGuid().ToString("N"));
                        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
                        Repository.CreateConnection();
                        _repository = new Repository(new Encryption("tests"));
                        _repository.CreateDatabaseStorageAsync().Wait();
                    }
                    return _repository;
                }
            }
        }

        /// <summary>
        /// A new empty folder under the test root.
        /// </summary>
        public static string NewFolder(string name)
        {
            var repository = Repository;
            var path = Path.Combine(Root, Guid.NewGuid().ToString("N").Substring(0, 8), name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
