using System;
using System.IO;
using BusinessObjects;
using ExportFileGeneratorSvc;
using Microsoft.Data.SqlClient;
using SqlServerStandIn;
using Warp10.Framework.BaseObjects.DataAccess;
using Xunit;

namespace ExportFileGenerator.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in once for the tests that need a database, on a free port with
    /// a fresh data folder; each test class takes a database of its own, made from the schema.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private const string LOGIN = "efg";
        private const string PASSWORD = "Efg-Test-Password-1";
        private readonly TdsServer m_server;

        public SqlServerFixture()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ExportFileGenerator.slnx")))
            {
                root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("Repository root not found.");
            }
            string certs = Path.Combine(root, "stubs", "SqlServer", "certs");
            if (!File.Exists(Path.Combine(certs, "localhost.crt")))
            {
                throw new InvalidOperationException("Run stubs/SqlServer/cert.sh first: it makes and trusts the certificate for localhost.");
            }
            WorkFolder = Directory.CreateTempSubdirectory("efg-tests-").FullName;
            // The service's event-log messages go to the Windows host stand-in's files in this run's folder.
            Environment.SetEnvironmentVariable("WINDOWS_STUB_ROOT", Path.Combine(WorkFolder, "windows"));
            m_server = TdsServer.Start(new TdsServerOptions
            {
                Port = 0,
                DataDirectory = Path.Combine(WorkFolder, "data"),
                Login = LOGIN,
                Password = PASSWORD,
                SchemaScriptPath = Path.Combine(root, "DataAccess", "sql", "tbl_RPT_Exports.sql"),
                CertificatePath = Path.Combine(certs, "localhost.crt"),
                KeyPath = Path.Combine(certs, "localhost.key"),
            });
        }

        /// <summary>A folder of the test run's own, removed at the end.</summary>
        public string WorkFolder { get; }

        /// <summary>Points the service at a database, as Program does after loading its settings.</summary>
        public void UseDatabase(string p_database)
        {
            GlobalInfo.Config = new BrilavioSettings { SqlServer = $"localhost,{m_server.Port}", DatabaseName = p_database, SqlUser = LOGIN, SqlPassword = PASSWORD, TestPath = WorkFolder };
            Warp10.Framework.Global.DefaultConnectionOptions = new BaseConnectionOptions { ConnectionString = GlobalInfo.ConnectionString };
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            m_server.Dispose();
            Directory.Delete(WorkFolder, true);
        }
    }

    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
