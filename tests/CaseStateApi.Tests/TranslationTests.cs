/*
 * Tests the status translator against a SQLite file that a Python script serves on a loopback
 * port, reached through the connection string the fixture puts in the process environment. The
 * Environment collection shares one fixture, so its tests run one at a time on the same file. Each
 * test inserts rows under its own source system so that earlier rows cannot collide with them. Two
 * subclasses call the translator's constructor directly, and one of them replaces the database
 * read with generated rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Quadavan.CaseStateApi.Exceptions;
using Quadavan.CaseStateApi.Model;
using Quadavan.CaseStateApi.RuleEngine;
using Quadavan.CaseStateApi.Utils;
using Xunit;

namespace Quadavan.CaseStateApi.Tests
{
    /// <summary>
    /// Builds a SQLite file from src/Sql/MappingTranslation.sql and serves it through
    /// stubs/sqlserver.py, the SQL Server stand-in, on a free loopback port.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        private readonly string file = Path.GetTempFileName();
        private readonly Process server;

        public SqlServerStandIn()
        {
            var root = AppContext.BaseDirectory;
            // Walks up from the test output folder until it finds the folder that holds
            // CaseStateApi.slnx; if no folder holds it, GetDirectoryName returns null at the root
            // and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "CaseStateApi.slnx")))
                root = Path.GetDirectoryName(root);
            Run(File.ReadAllText(Path.Combine(root, "src", "Sql", "MappingTranslation.sql")));

            // Binding to port 0 lets the system pick a free port, which is read and then released
            // so the script can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(root, "stubs", "sqlserver.py"), port.ToString(), file }, RedirectStandardOutput = true });
            // Reading one line of the script's output makes the constructor wait until the script
            // has written that line.
            server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("SQLDB_CONNECTION_STRING", $"Server=127.0.0.1,{port};User Id=sa;Password=x");
        }

        public void Run(string sql, params object[] values)
        {
            using var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            var command = connection.CreateCommand();
            // The file is attached as schema Config to a fresh in-memory connection, so statements
            // name Config.MappingTranslation and their writes land in the file the script serves.
            command.CommandText = "ATTACH DATABASE $file AS Config; " + sql;
            command.Parameters.AddWithValue("$file", file);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
            command.ExecuteNonQuery();
        }

        public void Dispose()
        {
            // Stops the script before deleting the file it has open.
            server.Kill();
            server.WaitForExit();
            File.Delete(file);
        }
    }

    /// <summary>
    /// Lets tests construct a translator with a chosen time to live instead of going through
    /// Instance.
    /// </summary>
    public class Translator : BusinessNameTranslator
    {
        public Translator(long timeToLive) : base(timeToLive)
        {
        }
    }

    [CollectionDefinition("Environment")]
    public class EnvironmentCollection : ICollectionFixture<SqlServerStandIn>
    {
    }

    [Collection("Environment")]
    public class TranslationTests
    {
        /// <summary>
        /// Values fill the columns by position: source system, case status, business translation.
        /// </summary>
        private const string Insert = "INSERT INTO Config.MappingTranslation VALUES ($0, $1, $2)";
        private readonly SqlServerStandIn database;

        public TranslationTests(SqlServerStandIn database)
        {
            this.database = database;
        }

        [Fact]
        public void InstanceMapsEachRowUnderItsKey()
        {
            // The padded status is expected under the trimmed key CRM:Open.
            database.Run(Insert, "CRM", " Open ", "In progress");
            database.Run(Insert, "ERP", "Closed", "Done");
            var map = BusinessNameTranslator.Instance(60).GetBusinessNameMap();
            Assert.Equal("In progress", map[CaseStateApiUtils.ComposeMapKey("CRM", "Open")]);
            Assert.Equal("Done", map["ERP:Closed"]);
        }

        [Fact]
        public void FirstRowWinsAndEmptyTranslationsAreDropped()
        {
            database.Run(Insert, "DUP", "S", "First");
            database.Run(Insert, "DUP", "S", "Second");
            database.Run(Insert, "EMPTY", "S", "");
            database.Run(Insert, "NULL", "S", null);
            var translator = new Translator(60);
            var map = translator.GetBusinessNameMap();
            Assert.Equal("First", map["DUP:S"]);
            Assert.False(map.ContainsKey("EMPTY:S"));
            Assert.False(map.ContainsKey("NULL:S"));
            GC.KeepAlive(translator); // its finalizer clears the map
        }

        [Fact]
        public void MapIsReloadedOnTheFirstReadAfterItsTimeToLive()
        {
            database.Run(Insert, "TTL", "S", "Old");
            // The map is loaded when the translator is built, before the update, so a read within
            // the time to live still returns Old.
            var translator = new Translator(1);
            database.Run("UPDATE Config.MappingTranslation SET Businesstranslation = 'New' WHERE Sourcesystem = 'TTL'");
            Assert.Equal("Old", translator.GetBusinessNameMap()["TTL:S"]);
            // Sleeping 1200 ms goes past a time to live of 1, which the test treats as seconds, so
            // the next read reloads and sees New.
            Thread.Sleep(1200);
            Assert.Equal("New", translator.GetBusinessNameMap()["TTL:S"]);
        }

        private class ThousandRows : BusinessNameTranslator
        {
            /// <summary>
            /// With a time to live of 0, the overridden GetDBData supplies 1000 generated rows
            /// keyed S:0 to S:999 in place of the database.
            /// </summary>
            public ThousandRows() : base(0)
            {
            }

            protected override IEnumerable<StatusTranslationRules> GetDBData() =>
                Enumerable.Range(0, 1000).Select(i => new StatusTranslationRules { Sourcesystem = "S", Casestatus = i.ToString(), Businesstranslation = "N" }).ToList();
        }

        [Fact]
        public void ReadsDuringAReloadSeeTheWholeMap()
        {
            var translator = new ThousandRows();
            // The barrier releases all four long-running threads together so their 500 reads each
            // overlap; a read that returned fewer than 1000 entries would be seeing a partly built
            // map.
            var start = new Barrier(4);
            Task.WaitAll(Enumerable.Range(0, 4).Select(_ => Task.Factory.StartNew(() =>
            {
                start.SignalAndWait();
                for (int i = 0; i < 500; i++)
                    Assert.Equal(1000, translator.GetBusinessNameMap().Count);
            }, TaskCreationOptions.LongRunning)).ToArray());
            GC.KeepAlive(translator);
        }

        [Fact]
        public void DatabaseErrorIsWrapped()
        {
            // Renaming the table makes the constructor's query fail on the server, and that
            // failure reaches the client as a SqlException.
            database.Run("ALTER TABLE Config.MappingTranslation RENAME TO Moved");
            try
            {
                var e = Assert.Throws<CaseStateApiException>(() => new Translator(60));
                Assert.Equal("Error in BusinessNameTranslator:", e.Message);
                Assert.IsType<SqlException>(e.InnerException);
            }
            finally
            {
                // Restores the name so that later tests on the shared file still find the table.
                database.Run("ALTER TABLE Config.Moved RENAME TO MappingTranslation");
            }
        }
    }
}
