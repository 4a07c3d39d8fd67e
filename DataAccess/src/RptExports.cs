using System;
using System.Threading;
using System.Threading.Tasks;
using Warp10.Framework.BaseObjects;
using Warp10.Framework.BaseObjects.DataAccess;

namespace DataAccess
{
    /// <summary>Rpt Exports data access object: what the service calls to reach tbl_RPT_Exports.
    /// It hands each call on to the MSSQL repository, which shares its Options.
    ///</summary>
    public sealed class RptExports : IDisposable
    {
        private readonly IDataRepository m_repository;

        /// <summary>Constructor to create the data access object.
        ///</summary>
        /// <param name="p_useDefaultConnection">true takes Warp10.Framework.Global.DefaultConnectionOptions.</param>
        // ========================================================================
        public RptExports(bool p_useDefaultConnection)
        // ========================================================================
        {
            Options = new BaseDataAccessOptions();
            m_repository = new RptExportsMsSqlRepository(p_useDefaultConnection ? Warp10.Framework.Global.DefaultConnectionOptions : new BaseConnectionOptions(), Options);
        }

        #region << Properties >>
        // ========================================================================
        public BaseDataAccessOptions Options { get; }
        #endregion

        #region << Methods >>

        /// <summary>Loads the Rpt Exports that match a where clause over tbl_RPT_Exports aliased re.
        ///</summary>
        /// <param name="p_whereClause">The where clause.</param>
        /// <param name="p_lookup">true loads the lookup columns only.</param>
        // ========================================================================
        public Task<BaseResult> QueryAsync(string p_whereClause, bool p_lookup)
        // ========================================================================
        {
            return p_lookup
                ? m_repository.QueryLookupAsync(p_whereClause, CancellationToken.None, null)
                : m_repository.QueryAsync(p_whereClause, CancellationToken.None, null);
        }

        // ========================================================================
        public Task<BaseResult> LoadAsync(long p_exportId)
        // ========================================================================
        {
            return m_repository.GetByIdAsync(p_exportId, CancellationToken.None, null);
        }

        // ========================================================================
        public Task<BaseResult> ExecuteSqlAsync(string p_sql)
        // ========================================================================
        {
            return m_repository.ExecuteSqlAsync(p_sql, CancellationToken.None, null);
        }

        /// <summary>Rolls back a shared transaction left open, so that no connection stays behind.
        ///</summary>
        // ========================================================================
        public void Dispose()
        // ========================================================================
        {
            if (!string.IsNullOrWhiteSpace(Options.TransactionID))
            {
                m_repository.RollbackTransactionAsync().GetAwaiter().GetResult();
            }
        }

        #endregion
    }
}
