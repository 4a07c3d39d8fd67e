// Stand-in for the Warp10 framework's data-access layer (Warp10.Framework.BaseObjects.DataAccess,
// .BaseObjects.Common, .Data, .Data.MsSQL and .Data.MsSQL.Shared), which no package registry serves.
// It holds only the members that the Export File Generator calls: connection and data-access
// options, the repository interface, shared transactions and the SQL Server base class that runs
// statements, raw queries and stored procedures through Microsoft.Data.SqlClient.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Warp10.Framework.BaseObjects;
using Warp10.Framework.BaseObjects.Common;
using Warp10.Framework.BaseObjects.DataAccess;
using Warp10.Framework.Data.MsSQL.Shared;

namespace Warp10.Framework
{
    public static class Global
    {
        /// <summary>The data-access assemblies that the program announces for the remote service.</summary>
        public static List<string> AssemblyNames { get; } = new List<string>();

        /// <summary>The connection that data-access objects use when they are told to take the default.</summary>
        public static BaseConnectionOptions DefaultConnectionOptions { get; set; } = new BaseConnectionOptions();
    }
}

namespace Warp10.Framework.BaseObjects.DataAccess
{
    public class BaseConnectionOptions
    {
        public string ConnectionString { get; set; } = "";

        public int CommandTimeout { get; set; } = 30;
    }

    /// <summary>Named values for the parameters of a searchable stored procedure.</summary>
    public sealed class BaseSearchParameterCollection : Dictionary<string, object>
    {
        public void Set(string p_name, object p_value) {
            this[p_name] = p_value;
        }
    }

    public class BaseDataAccessOptions
    {
        public enum MaxResultErrorBehaviors { Ignore, Error, Warning, ReturnAllRecords }

        /// <summary>The shared transaction to work in; "" starts one of its own per call.</summary>
        public string TransactionID { get; set; } = "";

        public string UserID { get; set; } = "";

        public bool FailOnMissingUserID { get; set; }

        public bool LoadObjects { get; set; } = true;

        public bool LoadChildRecords { get; set; }

        public string ChildrenToLoad { get; set; } = "";

        /// <summary>How many records a load reads at most; 0 reads them all.</summary>
        public int MaxResults { get; set; }

        public MaxResultErrorBehaviors MaxResultBehavior { get; set; } = MaxResultErrorBehaviors.Ignore;

        public bool UseThreading { get; set; } = true;

        public bool DisableThreading { get; set; }

        public int MaxThreadsAllowed { get; set; } = Environment.ProcessorCount;

        public int ShowProgressEveryNumberOfRecords { get; set; } = 100;

        public BaseSearchParameterCollection SearchParameters { get; } = new BaseSearchParameterCollection();
    }

    public sealed class BaseDataAccessProgressInfo
    {
        public long CurrentRecord { get; set; }

        public long TotalRecords { get; set; }

        public string Message { get; set; } = "";
    }

    /// <summary>What every repository of a business object offers.</summary>
    public interface IDataRepository
    {
        Task<BaseResult> BeginTransactionAsync();
        Task<BaseResult> RollbackTransactionAsync();
        Task<BaseResult> CommitTransactionAsync();
        Task<BaseResult> DeleteAsync(IEnumerable<BaseClass> p_items, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> DeleteByGuidAsync(Guid p_id, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> DeleteByIdAsync(long p_id, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> DeleteByWhereAsync(string p_whereClause, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> ExecuteStoredProcedureAsync(string p_spName, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> GetByGuidAsync(Guid p_id, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> GetByIdAsync(long p_id, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> GetCountAsync(string p_filter, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> IdentityInsertAsync(IEnumerable<BaseClass> p_items, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> PartialUpdateRecByIdAsync(long p_id, BasePartialUpdateRecordCollection p_updates, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> PartialUpdateRecByGuidAsync(Guid p_id, BasePartialUpdateRecordCollection p_updates, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> SaveAsync(IEnumerable<BaseClass> p_items, bool p_returnCollection, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> FindAsync(CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> LookupAsync(CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> QueryAsync(string p_query, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> QueryLookupAsync(string p_query, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> ExecuteSqlAsync(string p_sql, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
        Task<BaseResult> ExecuteRawSqlAsync(string p_sql, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback);
    }

    /// <summary>Options, timers and counters that every data-access class has.</summary>
    public abstract class BaseDataAccessClass
    {
        public BaseConnectionOptions ConnectionOptions { get; set; } = new BaseConnectionOptions();

        public BaseDataAccessOptions Options { get; set; } = new BaseDataAccessOptions();

        public Stopwatch DbTimer { get; } = new Stopwatch();

        public Stopwatch DataLoadingTimer { get; } = new Stopwatch();

        public Stopwatch DataProcessingTimer { get; } = new Stopwatch();

        public long RecordCount { get; set; }

        /// <summary>The child collections named in Options.ChildrenToLoad.</summary>
        public List<string> ChildrenToLoad { get; private set; } = new List<string>();

        public void ParseChildrenToLoad() {
            ChildrenToLoad = Options.ChildrenToLoad.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        /// <summary>Where a result came from: the method, machine, thread and time.</summary>
        public static string GetExecutingContextString(string p_method) {
            return $"{p_method} on {Environment.MachineName}, thread {Environment.CurrentManagedThreadId}, at {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}";
        }
    }
}

namespace Warp10.Framework.BaseObjects.Common
{
    /// <summary>One column change of a partial update, with what the database answered.</summary>
    public sealed class BasePartialUpdateRecord
    {
        public string ColumnName { get; set; } = "";

        public string NewValue { get; set; }

        public string ExistingValue { get; set; }

        public string UpdatedByID { get; set; } = "";

        public DateTime UtcTimestamp { get; set; }

        public DateTime OriginalUtcTimestamp { get; set; }

        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; } = "";
    }

    public sealed class BasePartialUpdateRecordCollection : List<BasePartialUpdateRecord>
    {
    }
}

namespace Warp10.Framework.Data
{
    /// <summary>
    /// Stands in for the remote key service: one key per machine, made on first use and kept in a
    /// file under the local application data folder, so that every process on the machine agrees.
    /// </summary>
    public static class RemoteService
    {
        public static string GetRemoteEncryptionKey() {
            string l_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Warp10", "remote-encryption.key");
            if (!File.Exists(l_path)) {
                Directory.CreateDirectory(Path.GetDirectoryName(l_path)!);
                try {
                    using FileStream l_stream = new FileStream(l_path, FileMode.CreateNew, FileAccess.Write);
                    using StreamWriter l_writer = new StreamWriter(l_stream);
                    l_writer.Write(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                } catch (IOException) when (File.Exists(l_path)) {
                    // Another process made it first; its key is the machine's.
                }
            }
            return File.ReadAllText(l_path).Trim();
        }
    }
}

namespace Warp10.Framework.Data.MsSQL.Shared
{
    public sealed class SharedTransactionCollection : ConcurrentDictionary<string, Data.MsSQL.TransactionObject>
    {
        public void Add(string p_transactionId, Data.MsSQL.TransactionObject p_transaction) {
            TryAdd(p_transactionId, p_transaction);
        }

        public void Remove(string p_transactionId) {
            TryRemove(p_transactionId, out _);
        }
    }

    public static class SqlGlobal
    {
        /// <summary>The open transactions by id, so that several data-access objects can share one.</summary>
        public static SharedTransactionCollection SharedTransactions { get; } = new SharedTransactionCollection();
    }
}

namespace Warp10.Framework.Data.MsSQL
{
    /// <summary>A connection with its open transaction; it closes and forgets itself when it ends.</summary>
    public sealed class TransactionObject
    {
        public string TransactionId { get; } = Guid.NewGuid().ToString();

        public SqlConnection Connection { get; private set; }

        public SqlTransaction Transaction { get; private set; }

        public DateTime LastUsed { get; set; }

        public BaseResult BeginTransaction(string p_connectionString) {
            try {
                Connection = new SqlConnection(p_connectionString);
                Connection.Open();
                Transaction = Connection.BeginTransaction();
                LastUsed = DateTime.Now;
                return new BaseResult("TransactionObject.BeginTransaction", 0, "Success", TransactionId);
            } catch (Exception l_ex) {
                Connection?.Dispose();
                return new BaseResult("TransactionObject.BeginTransaction", -1, "Exception: " + l_ex.Message);
            }
        }

        public BaseResult CommitTransaction() {
            return EndTransaction(true);
        }

        public BaseResult RollbackTransaction() {
            return EndTransaction(false);
        }

        private BaseResult EndTransaction(bool p_commit) {
            string l_method = p_commit ? "TransactionObject.CommitTransaction" : "TransactionObject.RollbackTransaction";
            try {
                if (p_commit) {
                    Transaction.Commit();
                } else {
                    Transaction.Rollback();
                }
                return new BaseResult(l_method, 0, "Success");
            } catch (Exception l_ex) {
                return new BaseResult(l_method, -1, "Exception: " + l_ex.Message);
            } finally {
                Transaction?.Dispose();
                Transaction = null;
                Connection?.Dispose();
                SqlGlobal.SharedTransactions.Remove(TransactionId);
            }
        }
    }

    /// <summary>
    /// Runs SQL for a repository, in the shared transaction that Options.TransactionID names or
    /// else on a connection of its own.
    /// </summary>
    public abstract class BaseDataAccessClassSQL : BaseDataAccessClass
    {
        protected TransactionObject m_transactionObject;

        protected bool m_useSharedTransaction;

        protected Task<BaseResult> GetTransactionAsync(string p_transactionId) {
            if (!SqlGlobal.SharedTransactions.TryGetValue(p_transactionId ?? "", out TransactionObject l_transaction)) {
                return Task.FromResult(new BaseResult("GetTransactionAsync", -1, "Transaction not found (" + p_transactionId + ")"));
            }
            m_transactionObject = l_transaction;
            l_transaction.LastUsed = DateTime.Now;
            return Task.FromResult(new BaseResult("GetTransactionAsync", 0, "Success", l_transaction));
        }

        /// <summary>Runs a statement that returns no rows; Data is the number of rows affected.</summary>
        protected Task<BaseResult> ExecuteSqlStatementAsync(string p_sql, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback) {
            return RunCommandAsync("ExecuteSqlStatementAsync", p_sql, CommandType.Text,
                async l_command => await l_command.ExecuteNonQueryAsync(p_cancellationToken));
        }

        /// <summary>Runs a query; Data is a DataSet with one table per result set.</summary>
        protected Task<BaseResult> ExecuteRawSqlStatementAsync(string p_sql, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback) {
            return RunCommandAsync("ExecuteRawSqlStatementAsync", p_sql, CommandType.Text, FillDataSet);
        }

        /// <summary>Runs a stored procedure with Options.SearchParameters; Data is a DataSet.</summary>
        protected Task<BaseResult> ExecuteStoredProcAsync(string p_spName, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback) {
            return RunCommandAsync("ExecuteStoredProcAsync", p_spName, CommandType.StoredProcedure, l_command => {
                foreach (KeyValuePair<string, object> l_parameter in Options.SearchParameters) {
                    l_command.Parameters.AddWithValue("@" + l_parameter.Key, l_parameter.Value ?? DBNull.Value);
                }
                return FillDataSet(l_command);
            });
        }

        /// <summary>Runs a prepared command on the connection it already has; Data is the rows affected.</summary>
        protected async Task<BaseResult> ExecuteSqlCommandAsync(SqlCommand p_sqlCmd, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback) {
            try {
                DbTimer.Start();
                int l_rows = await p_sqlCmd.ExecuteNonQueryAsync(p_cancellationToken);
                DbTimer.Stop();
                return new BaseResult("ExecuteSqlCommandAsync", 0, "Success", l_rows);
            } catch (Exception l_ex) {
                DbTimer.Stop();
                return new BaseResult("ExecuteSqlCommandAsync", -1, "Exception: " + l_ex.Message, GetExecutingContextString("ExecuteSqlCommandAsync"));
            }
        }

        private static Task<object> FillDataSet(SqlCommand p_command) {
            DataSet l_dataSet = new DataSet();
            using SqlDataAdapter l_adapter = new SqlDataAdapter(p_command);
            l_adapter.Fill(l_dataSet);
            return Task.FromResult<object>(l_dataSet);
        }

        private async Task<BaseResult> RunCommandAsync(string p_method, string p_commandText, CommandType p_commandType, Func<SqlCommand, Task<object>> p_run) {
            if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString)) {
                return new BaseResult(p_method, -1, "Connection string was empty when it should not be.");
            }
            SqlConnection l_ownConnection = null;
            try {
                using SqlCommand l_command = new SqlCommand(p_commandText) { CommandType = p_commandType, CommandTimeout = ConnectionOptions.CommandTimeout };
                if (string.IsNullOrWhiteSpace(Options.TransactionID)) {
                    l_ownConnection = new SqlConnection(ConnectionOptions.ConnectionString);
                    await l_ownConnection.OpenAsync();
                    l_command.Connection = l_ownConnection;
                } else {
                    BaseResult l_transactionResult = await GetTransactionAsync(Options.TransactionID);
                    if (l_transactionResult.IsError) {
                        return l_transactionResult;
                    }
                    l_command.Connection = m_transactionObject.Connection;
                    l_command.Transaction = m_transactionObject.Transaction;
                }
                DbTimer.Start();
                object l_data = await p_run(l_command);
                DbTimer.Stop();
                return new BaseResult(p_method, 0, "Success", l_data);
            } catch (Exception l_ex) {
                DbTimer.Stop();
                return new BaseResult(p_method, -2, "Exception: " + l_ex.Message, GetExecutingContextString(p_method));
            } finally {
                l_ownConnection?.Dispose();
            }
        }
    }
}
