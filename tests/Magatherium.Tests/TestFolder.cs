using System;
using System.IO;
using MagatheriumTwo.Models;

namespace Magatherium.Tests
{
    /// <summary>Temporary folders for the tests, and the folder-property database pointed at one of them.</summary>
    internal static class TestFolder
    {
        static readonly object Lock = new object();
        static string _database;

        /// <summary>Call before the first FolderProperty is made, so that it uses the test database.</summary>
        public static void UseTestDatabase()
        {
            lock (Lock)
            {
                if (_database != null) return;
                _database = "Data Source='" + Path.Combine(Create(), "folderproperty.sqlite") + "'";
                FolderProperty.connection_string = _database;
            }
        }

        public static string Create()
        {
            var folder = Path.Combine(Path.GetTempPath(), "magatherium-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
