/*
 * Runs the service's export paths against the SQL Server fixture: each test saves records through
 * the repository into its own database, runs ExportHelper or the Worker, then reloads the record
 * and reads the written file. The shared "SqlServer" collection keeps these tests from running in
 * parallel with others using the fixture. Some tests change process-wide settings
 * (GlobalInfo.Random, GlobalInfo.Config.SqlServer, the default command timeout), so their order
 * and cleanup matter.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BusinessObjects;
using DataAccess;
using Microsoft.Data.SqlClient;
using ExportFileGeneratorSvc;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Warp10.Framework.BaseObjects.DataAccess;
using Xunit;

namespace ExportFileGenerator.Tests
{
    /// <summary>The service's export jobs through its own code, against the SQL Server stand-in.</summary>
    [Collection("SqlServer")]
    public class ExportTests
    {
        /// <summary>
        /// Row 1's name holds a comma and row 2's holds double quotes and a tab, so every quoting
        /// rule of the text formats is exercised by the same two rows.
        /// </summary>
        private const string SOURCE_SQL = "SELECT 1 AS id, 'a,b' AS name UNION ALL SELECT 2, 'say \"hi\"\tthere'";
        private readonly SqlServerFixture m_fixture;

        public ExportTests(SqlServerFixture p_fixture)
        {
            m_fixture = p_fixture;
        }

        /// <summary>Saves a record through the repository, as a user queues one.</summary>
        private RptExport Save(string p_database, string p_fileName, string p_fileFormat, string p_status = "N", string p_sourceSql = SOURCE_SQL)
        {
            // Each test passes its own database name, so records from one test are never picked up
            // by another.
            m_fixture.UseDatabase(p_database);
            RptExport export = new RptExport { createTime = DateTime.UtcNow, sourceSQL = p_sourceSql, fileName = Path.Combine(m_fixture.WorkFolder, p_fileName), fileFormat = p_fileFormat, status = p_status, XlsxUseMultipleWorksheetsIfNecessary = "Y" };
            IDataRepository repository = new RptExportsMsSqlRepository(Warp10.Framework.Global.DefaultConnectionOptions, new BaseDataAccessOptions());
            // The saved export's exportId is read afterwards by callers, so a failed save must
            // stop the test here.
            Assert.False(repository.SaveAsync(new[] { export }, false, CancellationToken.None, null).GetAwaiter().GetResult().IsError);
            return export;
        }

        private static RptExport Export(RptExport p_export, CancellationToken p_token = default)
        {
            ExportHelper.ExportData(p_export, p_token);
            RptExport stored = ExportHelper.GetRecord(p_export.exportId);
            // Every export, whatever its outcome, must end with LockedBy empty and UtcLocked
            // unset, or the record would stay locked.
            Assert.Equal(("", DateTime.MinValue), (stored.LockedBy, stored.UtcLocked));
            return stored;
        }

        [Fact]
        public void CsvAndTabFilesHoldTheHeaderAndQuotedFieldsAndTheRowTheirSize()
        {
            RptExport csv = Export(Save("Csv", "out.csv", "CSV"));
            // Header from column names; a field with a comma or quote is quoted and its quotes
            // doubled, e.g. say "hi" becomes "say ""hi""".
            Assert.Equal(new[] { "id,name", "1,\"a,b\"", "2,\"say \"\"hi\"\"\tthere\"" }, File.ReadAllLines(csv.fileName));
            // fileSize is the file's length in bytes, so the unit is "B".
            Assert.Equal(("X", "Export completed successfully. Total Rows 2", (int)new FileInfo(csv.fileName).Length, "B"), (csv.status, csv.statusEx, csv.fileSize, csv.fileSizeUnit));
            Assert.NotEqual(DateTime.MinValue, csv.statusTime);

            // The lowercase "tab" is accepted as a format.
            RptExport tab = Export(Save("Csv", "out.tab", "tab"));
            // With tab as separator "a,b" needs no quotes, while the field holding a tab is quoted
            // with its quotes doubled.
            Assert.Equal(new[] { "id\tname", "1\ta,b", "2\t\"say \"\"hi\"\"\tthere\"" }, File.ReadAllLines(tab.fileName));
            Assert.Equal(("X", (int)new FileInfo(tab.fileName).Length, "B"), (tab.status, tab.fileSize, tab.fileSizeUnit));
        }

        [Fact]
        public void XlsxAndXlsFilesReadBackWithNpoi()
        {
            RptExport xlsx = Export(Save("Excel", "out.xlsx", "XLSX"));
            Assert.Equal(("X", "Excel Export completed successfully. Exported 2 rows."), (xlsx.status, xlsx.statusEx));
            using (FileStream stream = File.OpenRead(xlsx.fileName))
            {
                AssertSheet(new XSSFWorkbook(stream));
            }

            RptExport xls = Export(Save("Excel", "out.xls", "XLS"));
            // Unlike CSV, the XLS size is reported with unit "K", and each Excel format has its
            // own status text.
            Assert.Equal(("X", "XLS Export completed successfully. Exported 2 rows.", "K"), (xls.status, xls.statusEx, xls.fileSizeUnit));
            using (FileStream stream = File.OpenRead(xls.fileName))
            {
                AssertSheet(new HSSFWorkbook(stream));
            }
        }

        /// <summary>
        /// Both workbook kinds are checked alike: one sheet named Export, a bold header row, the id
        /// read back as a number, and rows 0 to 2 (header plus two data rows).
        /// </summary>
        private static void AssertSheet(IWorkbook p_workbook)
        {
            ISheet sheet = p_workbook.GetSheet("Export");
            Assert.Equal(1, p_workbook.NumberOfSheets);
            Assert.Equal(("id", "name"), (sheet.GetRow(0).GetCell(0).StringCellValue, sheet.GetRow(0).GetCell(1).StringCellValue));
            Assert.True(sheet.GetRow(0).GetCell(0).CellStyle.GetFont(p_workbook).IsBold);
            Assert.Equal((2d, "say \"hi\"\tthere"), (sheet.GetRow(2).GetCell(0).NumericCellValue, sheet.GetRow(2).GetCell(1).StringCellValue));
            Assert.Equal(2, sheet.LastRowNum);
        }

        [Fact]
        public void WrongExtensionFailingSqlCancellationAndAnUnknownFormatEndInE()
        {
            // The extension is checked against the format, so a .csv name with XLSX fails with
            // that message.
            RptExport wrongExtension = Export(Save("Failures", "report.csv", "XLSX"));
            Assert.Equal(("E", "Export file name must end with .xlsx for XLSX format."), (wrongExtension.status, wrongExtension.statusEx));

            RptExport failingSql = Export(Save("Failures", "failing.csv", "CSV", p_sourceSql: "SELECT missing FROM no_such_table"));
            Assert.Equal("E", failingSql.status);
            Assert.StartsWith("Export failed: ", failingSql.statusEx);
            // A failed query leaves no size: 0 with an empty unit.
            Assert.Equal((0, ""), (failingSql.fileSize, failingSql.fileSizeUnit));

            // The token is already cancelled before the export begins.
            RptExport cancelled = Export(Save("Failures", "cancelled.xls", "XLS"), new CancellationToken(true));
            Assert.Equal(("E", "Export cancelled."), (cancelled.status, cancelled.statusEx));

            RptExport unknown = Export(Save("Failures", "report.pdf", "PDF"));
            Assert.Equal(("E", "Unsupported file format specified in export record (PDF)."), (unknown.status, unknown.statusEx));
        }

        [Fact]
        public async Task TheWorkerExportsAQueuedRecordAndLeavesItUnlocked()
        {
            // Status "?" marks the record for the worker to pick up in this test.
            RptExport queued = Save("Worker", "worker.csv", "CSV", "?");
            Worker worker = new Worker();
            await worker.StartAsync(CancellationToken.None);
            RptExport stored = ExportHelper.GetRecord(queued.exportId);
            // Polls up to 100 times at 200 ms, about 20 seconds, before giving up.
            for (int i = 0; i < 100 && stored.status != "X"; i++)
            {
                await Task.Delay(200);
                stored = ExportHelper.GetRecord(queued.exportId);
            }
            await worker.StopAsync(CancellationToken.None);

            Assert.Equal(("X", ""), (stored.status, stored.LockedBy));
            Assert.Equal("id,name", File.ReadLines(queued.fileName).First());
        }

        /// <summary>Polls without the 2 to 3 second pause, so that the worker starts its exports at once.</summary>
        private sealed class NoPause : Random
        {
            public override int Next(int p_minValue, int p_maxValue) => 0;
        }

        [Fact]
        public async Task StoppingTheWorkerWithFiveExportsRunningWaitsForThemAndClearsTheirLocks()
        {
            RptExport[] running = Enumerable.Range(0, 5).Select(i => Save("WorkerStop", $"running{i}.xls", "XLS", "?")).ToArray();
            // The exports' own connections reach a server that takes them and does not answer, so all
            // five keep running until it goes away.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The "host,port" form points only the exports' connections at the silent listener.
            GlobalInfo.Config.SqlServer = $"127.0.0.1,{((IPEndPoint)silent.LocalEndpoint).Port}";
            GlobalInfo.Random = new NoPause();
            Worker worker = new Worker();
            try
            {
                await worker.StartAsync(CancellationToken.None);
                // Waits, up to 100 × 50 ms, until all five records show status "A".
                for (int i = 0; i < 100 && running.Any(e => ExportHelper.GetRecord(e.exportId).status != "A"); i++)
                {
                    await Task.Delay(50);
                }
                Task stopping = worker.StopAsync(CancellationToken.None);
                // StopAsync must still be running after one second, because it waits for the five
                // exports.
                Assert.NotSame(stopping, await Task.WhenAny(stopping, Task.Delay(1000)));
                // Dropping the listener makes the hung exports fail, which lets the stop finish.
                silent.Stop();
                await stopping;
            }
            finally
            {
                // Restored in finally so later tests get the normal pause even if an assertion
                // fails.
                GlobalInfo.Random = new Random();
                silent.Stop();
            }

            // Each interrupted export ends in E with its lock cleared.
            Assert.All(running.Select(e => ExportHelper.GetRecord(e.exportId)), e => Assert.Equal(("E", ""), (e.status, e.LockedBy)));
        }

        [Fact]
        public async Task FindReportLocksAQueuedRecordAndPassesOverOneLockedByAnotherServer()
        {
            RptExport other = Save("FindReport", "other.csv", "CSV", "");
            using (RptExports dao = new RptExports(true))
            {
                // Locks the first record as another server directly in SQL, bypassing
                // ExportHelper.
                Assert.False((await dao.ExecuteSqlAsync($"UPDATE [tbl_RPT_Exports] SET [UtcLocked] = GETUTCDATE(), [LockedBy] = 'OTHER-SERVER' WHERE [exportId] = {other.exportId}")).IsError);
            }
            // The only record is locked elsewhere, so FindReport returns a new, empty record
            // instead.
            Assert.True(ExportHelper.FindReport().IsNew());

            RptExport queued = Save("FindReport", "queued.csv", "CSV", "");
            Assert.Equal(queued.exportId, ExportHelper.FindReport().exportId);
            RptExport locked = ExportHelper.GetRecord(queued.exportId);
            // FindReport locks what it returns under this server's name and time.
            Assert.Equal(GlobalInfo.ServerName, locked.LockedBy);
            Assert.NotEqual(DateTime.MinValue, locked.UtcLocked);

            // ClearAllLocks clears only this server's locks; the other server's stays.
            ExportHelper.ClearAllLocks();
            Assert.Equal("", ExportHelper.GetRecord(queued.exportId).LockedBy);
            Assert.Equal("OTHER-SERVER", ExportHelper.GetRecord(other.exportId).LockedBy);

            // While another connection's transaction holds the table, the lock's UPDATE times out:
            // the record is not handed out unlocked.
            Warp10.Framework.Global.DefaultConnectionOptions.CommandTimeout = 1;
            using (SqlConnection blocker = new SqlConnection(GlobalInfo.ConnectionString))
            {
                blocker.Open();
                using SqlTransaction transaction = blocker.BeginTransaction();
                Assert.True(ExportHelper.FindReport().IsNew());
            }
        }
    }
}
