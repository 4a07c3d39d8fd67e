using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessObjects;
using DataAccess;
using ExportFileGeneratorSvc;
using Warp10.Framework.BaseObjects;
using Warp10.Framework.BaseObjects.Common;
using Warp10.Framework.BaseObjects.DataAccess;
using Xunit;

namespace ExportFileGenerator.Tests
{
    /// <summary>The repository's jobs, through IDataRepository as callers use it, against the stand-in.</summary>
    [Collection("SqlServer")]
    public class RepositoryTests
    {
        /// <summary>
        /// % and * share precedence and apply left to right: a process id of 123456 gives 23456 *
        /// 10 = 234560, and the first instance then takes 234561.
        /// </summary>
        private static int s_owner = Environment.ProcessId % 100000 * 10;
        /// <summary>
        /// Interlocked keeps the ids distinct even if instances are built on several threads.
        /// </summary>
        private readonly int m_owner = Interlocked.Increment(ref s_owner);
        private readonly RptExportsMsSqlRepository m_repository;

        public RepositoryTests(SqlServerFixture p_fixture)
        {
            p_fixture.UseDatabase("RepositoryTests");
            // Must follow UseDatabase, because GlobalInfo.ConnectionString is built from the
            // settings it has just set.
            m_repository = new RptExportsMsSqlRepository(new BaseConnectionOptions { ConnectionString = GlobalInfo.ConnectionString }, new BaseDataAccessOptions());
        }

        /// <summary>
        /// All calls go through the interface, so they follow the path callers take.
        /// </summary>
        private IDataRepository Repository => m_repository;

        /// <summary>
        /// Each new export carries this instance's owner and a real createTime, since an export
        /// with a createTime of DateTime.MinValue is refused.
        /// </summary>
        private RptExport NewExport(string p_fileName) =>
            new RptExport { ownerType = "USR", ownerId = m_owner, createTime = DateTime.UtcNow, sourceSQL = "SELECT 1 AS one", fileName = p_fileName, fileFormat = "CSV", status = "N" };

        private async Task<RptExport[]> SaveNewAsync(params string[] p_fileNames)
        {
            RptExport[] exports = p_fileNames.Select(NewExport).ToArray();
            // The save fills in each object's exportId and timestamp in place, and the helper
            // returns those same objects.
            BaseResult result = await Repository.SaveAsync(exports, false, CancellationToken.None, null);
            Assert.False(result.IsError, result.Message);
            return exports;
        }

        /// <summary>
        /// An id of 0 returns a collection of every row rather than a single export.
        /// </summary>
        private async Task<BaseResult> LoadAsync(int p_exportId) => await Repository.GetByIdAsync(p_exportId, CancellationToken.None, null);

        [Fact]
        public async Task SaveAddsUpdatesRefusesAStaleRecordAndDeletes()
        {
            // After the add the object has a positive id and a timestamp, and has no pending
            // changes.
            RptExport export = (await SaveNewAsync("save.csv"))[0];
            Assert.True(export.exportId > 0);
            Assert.NotEqual(DateTime.MinValue, export.UtcTimestamp);
            Assert.False(export.AnyModified);
            Assert.NotEqual(DateTime.MinValue, ((RptExport)(await LoadAsync(export.exportId)).Data).createTime);

            RptExport undated = NewExport("undated.csv");
            undated.createTime = DateTime.MinValue;
            BaseResult required = await Repository.SaveAsync(new[] { undated }, false, CancellationToken.None, null);
            // A missing createTime gives -7, and the export keeps an id of 0.
            Assert.Equal((-7, 0), (required.ResultCode, undated.exportId));

            // The clone keeps the timestamp from before the update; it is the stale copy saved
            // below.
            RptExport stale = (RptExport)export.Clone();
            DateTime added = export.UtcTimestamp;
            export.statusEx = "changed";
            BaseResult updated = await Repository.SaveAsync(new[] { export }, false, CancellationToken.None, null);
            Assert.False(updated.IsError, updated.Message);
            Assert.NotEqual(added, export.UtcTimestamp);

            stale.statusEx = "stale";
            BaseResult refused = await Repository.SaveAsync(new[] { stale }, false, CancellationToken.None, null);
            // The old timestamp no longer matches the row, so the save is refused with -998. The
            // copy stays unsaved and modified, and the stored row keeps "changed".
            Assert.Equal(-998, refused.ResultCode);
            Assert.Equal("stale", stale.statusEx);
            Assert.True(stale.Modified);
            Assert.Equal("changed", ((RptExport)(await LoadAsync(export.exportId)).Data).statusEx);

            // Saving a record marked for deletion removes its row and sets its state to Deleted.
            export.DeletedState = RptExport.DeletedStates.MarkedForDeletion;
            Assert.False((await Repository.SaveAsync(new[] { export }, false, CancellationToken.None, null)).IsError);
            Assert.Equal(RptExport.DeletedStates.Deleted, export.DeletedState);
            Assert.Equal(-6, (await LoadAsync(export.exportId)).ResultCode);
        }

        [Fact]
        public async Task LoadsByIdAllByQueryFindLookupAndCount()
        {
            RptExport[] saved = await SaveNewAsync("a.csv", "b.csv", "c.xlsx");
            saved[2].fileFormat = "XLSX";
            // The whole array is saved again, so the third row is updated to XLSX.
            await Repository.SaveAsync(saved, false, CancellationToken.None, null);

            RptExport byId = (RptExport)(await LoadAsync(saved[1].exportId)).Data;
            Assert.Equal(("b.csv", "SELECT 1 AS one", saved[1].UtcTimestamp), (byId.fileName, byId.sourceSQL, byId.UtcTimestamp));
            Assert.False(byId.AnyModified);
            // Other tests' rows share the table, so only a lower bound can be checked.
            Assert.True(((RptExportCollection)(await LoadAsync(0)).Data).Count >= 3);

            // The where clause uses the re alias for the exports table; the rows come back in
            // insert order.
            RptExportCollection queried = (RptExportCollection)(await Repository.QueryAsync($"re.[ownerId] = {m_owner} AND re.[fileFormat] = 'CSV'", CancellationToken.None, null)).Data;
            Assert.Equal(new[] { "a.csv", "b.csv" }, queried.Select(e => e.fileName));

            // Find and Lookup take their filters from the repository's search parameters, so
            // earlier values are cleared first.
            m_repository.Options.SearchParameters.Clear();
            m_repository.Options.SearchParameters.Set("ownerId", m_owner);
            m_repository.Options.SearchParameters.Set("fileFormat", "XLSX");
            RptExport found = Assert.Single((RptExportCollection)(await Repository.FindAsync(CancellationToken.None, null)).Data);
            Assert.Equal(("c.xlsx", "SELECT 1 AS one", RptExport.LoadedStates.SearchResult), (found.fileName, found.sourceSQL, found.LoadedState));

            RptExport lookup = Assert.Single((RptExportCollection)(await Repository.LookupAsync(CancellationToken.None, null)).Data);
            // A lookup row comes back without sourceSQL, and saving such a partly loaded object is
            // refused with -4.
            Assert.Equal(("c.xlsx", "", RptExport.LoadedStates.Lookup), (lookup.fileName, lookup.sourceSQL, lookup.LoadedState));
            lookup.statusEx = "partial";
            Assert.Equal(-4, (await Repository.SaveAsync(new[] { lookup }, false, CancellationToken.None, null)).ResultCode);

            Assert.Equal(3, (await Repository.GetCountAsync($"re.[ownerId] = {m_owner}", CancellationToken.None, null)).Data);
        }
    

        [Fact]
        public async Task IdentityInsertKeepsTheIdOnceAndPartialUpdateChecksTheExistingValue()
        {
            RptExport export = NewExport("identity.csv");
            // An explicit id taken from the owner, so each instance inserts an id of its own.
            export.exportId = 500000 + m_owner;
            Assert.Equal(0, (await Repository.IdentityInsertAsync(new[] { export }, CancellationToken.None, null)).ResultCode);
            Assert.NotEqual(DateTime.MinValue, export.UtcTimestamp);
            // Inserting the same id a second time gives -999.
            Assert.Equal(-999, (await Repository.IdentityInsertAsync(new[] { (RptExport)export.Clone() }, CancellationToken.None, null)).ResultCode);

            // The first record's expected value matches the row and is applied. The second expects
            // "other.csv", so it fails with -998 and leaves fileName alone. The third gives no
            // expected value and is applied unchecked.
            BasePartialUpdateRecordCollection updates = new BasePartialUpdateRecordCollection
            {
                new BasePartialUpdateRecord { ColumnName = "status", ExistingValue = "N", NewValue = "X" },
                new BasePartialUpdateRecord { ColumnName = "fileName", ExistingValue = "other.csv", NewValue = "lost.csv" },
                new BasePartialUpdateRecord { ColumnName = "statusEx", NewValue = "unchecked" },
            };
            Assert.False((await Repository.PartialUpdateRecByIdAsync(export.exportId, updates, CancellationToken.None, null)).IsError);
            // A record that is applied reports the row's timestamp before the update and a newer
            // one after it.
            Assert.Equal((0, export.UtcTimestamp), (updates[0].ErrorCode, updates[0].OriginalUtcTimestamp));
            Assert.True(updates[0].UtcTimestamp > export.UtcTimestamp);
            Assert.Equal((-998, 0), (updates[1].ErrorCode, updates[2].ErrorCode));

            RptExport loaded = (RptExport)(await LoadAsync(export.exportId)).Data;
            Assert.Equal(("X", "identity.csv", "unchecked"), (loaded.status, loaded.fileName, loaded.statusEx));
        }

        [Fact]
        public async Task DeletesByIdAndByWhereClause()
        {
            RptExport[] saved = await SaveNewAsync("one.csv", "two.csv", "three.csv");

            Assert.Equal(0, (await Repository.DeleteByIdAsync(saved[0].exportId, CancellationToken.None, null)).ResultCode);
            Assert.Equal(-6, (await LoadAsync(saved[0].exportId)).ResultCode);

            // The delete filter is written without the re alias that the query filters use.
            Assert.Equal(0, (await Repository.DeleteByWhereAsync($"[ownerId] = {m_owner} AND [fileName] = 'two.csv'", CancellationToken.None, null)).ResultCode);
            Assert.Equal(new[] { "three.csv" }, ((RptExportCollection)(await Repository.QueryAsync($"re.[ownerId] = {m_owner}", CancellationToken.None, null)).Data).Select(e => e.fileName));
        }

        [Fact]
        public async Task ExecutesSqlRawSqlAndStoredProceduresAndRollsBackASharedTransaction()
        {
            RptExport export = (await SaveNewAsync("sql.csv"))[0];

            // Data is the count of rows changed, 1 here because this owner has a single row.
            Assert.Equal(1, (await Repository.ExecuteSqlAsync($"UPDATE [tbl_RPT_Exports] SET [status] = 'E' WHERE [ownerId] = {m_owner}", CancellationToken.None, null)).Data);
            DataSet raw = (DataSet)(await Repository.ExecuteRawSqlAsync($"SELECT [fileName], [status] FROM [tbl_RPT_Exports] WHERE [ownerId] = {m_owner}", CancellationToken.None, null)).Data;
            Assert.Equal(("sql.csv", "E"), ((string)raw.Tables[0].Rows[0]["fileName"], (string)raw.Tables[0].Rows[0]["status"]));

            // The search parameter is passed to the stored procedure. With LoadObjects on the
            // result is an export collection, and with it off it is a raw DataSet.
            m_repository.Options.SearchParameters.Set("exportId", export.exportId);
            RptExport loaded = Assert.Single((RptExportCollection)(await Repository.ExecuteStoredProcedureAsync("brilavio_GetRptExports", CancellationToken.None, null)).Data);
            Assert.Equal(export.exportId, loaded.exportId);
            m_repository.Options.LoadObjects = false;
            DataSet rows = (DataSet)(await Repository.ExecuteStoredProcedureAsync("brilavio_GetRptExports", CancellationToken.None, null)).Data;
            Assert.Equal("sql.csv", rows.Tables[0].Rows.Cast<DataRow>().Single()["fileName"]);

            // Saves made after BeginTransaction share the transaction: the count sees 2 rows
            // before the rollback and 1 after it, and the rolled-back id no longer loads.
            Assert.False((await Repository.BeginTransactionAsync()).IsError);
            RptExport[] inTransaction = await SaveNewAsync("rolled-back.csv");
            Assert.Equal(2, (await Repository.GetCountAsync($"re.[ownerId] = {m_owner}", CancellationToken.None, null)).Data);
            Assert.False((await Repository.RollbackTransactionAsync()).IsError);
            Assert.Equal(-6, (await LoadAsync(inTransaction[0].exportId)).ResultCode);
            Assert.Equal(1, (await Repository.GetCountAsync($"re.[ownerId] = {m_owner}", CancellationToken.None, null)).Data);
        }
    }
}
