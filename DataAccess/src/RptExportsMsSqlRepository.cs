/*
 * Stores and reads RptExport business objects in SQL Server through stored procedures and raw SQL.
 * Each call reports its outcome as a BaseResult with a numeric code and a message: 0 for success
 * and negative codes for the failures this code detects. Write methods either start their own
 * transaction through BeginTransactionAsync and end it themselves, or join the one named by
 * Options.TransactionID, in which case they only stamp its LastUsed time. SaveAsync sorts items
 * into delete, update and add batches run by private helpers. Reads go through
 * ExecuteSqlCommandAsync and LoadRecordsAsync, which turn rows into objects on parallel tasks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using Warp10.Framework.BaseObjects;
using Warp10.Framework.BaseObjects.Common;
using Warp10.Framework.BaseObjects.DataAccess;
using Warp10.Framework.Data.MsSQL;
using Warp10.Framework.Data.MsSQL.Shared;
using Warp10.Framework.Validation;
using System.Threading.Tasks;
using System.Threading;
using Warp10.Framework.Common.Lookup;
using Microsoft.Data.SqlClient;

namespace DataAccess
{
    /// <summary>Rpt Exports data access class for MSSQL.
    ///</summary>
    public sealed partial class RptExportsMsSqlRepository : BaseDataAccessClassSQL, IDataRepository
    {
        /// <summary>Constructor to create the DAL.
        ///</summary>
        // ========================================================================
        public RptExportsMsSqlRepository()
        // ========================================================================
        {
            // The parameterless form sets only RepositoryName. ConnectionOptions and Options must
            // be assigned before use, because most methods below read
            // ConnectionOptions.ConnectionString or Options first, and a null reference there
            // would throw before any of their checks run.
            RepositoryName = "MsSQL";
        }

        /// <summary>Constructor to create the DAL.
        ///</summary>
        /// <param name="p_connectionOptions">Connections Options.</param>
        /// <param name="p_options">DAL Options.</param>
        // ========================================================================
        public RptExportsMsSqlRepository(BaseConnectionOptions p_connectionOptions, BaseDataAccessOptions p_options)
        // ========================================================================
        {
            RepositoryName = "MsSQL";
            // ConnectionOptions supplies the connection string and the command timeout given to
            // every SqlCommand built here. Options carries per-call state such as TransactionID,
            // UserID, search parameters and result limits. BeginTransactionAsync,
            // CommitTransactionAsync, RollbackTransactionAsync, QueryAsync and QueryLookupAsync
            // write back into Options, so whoever holds this Options instance sees those changes.
            ConnectionOptions = p_connectionOptions;
            Options = p_options;
        }

        #region << Properties >>
        // ========================================================================
        public string RepositoryName { get; init; }
        #endregion

        #region << IDataRepository Standard Methods >>

        // ================================================================================================
        async Task<BaseResult> IDataRepository.BeginTransactionAsync()
        // ================================================================================================
        {
            // Opens a new database transaction and publishes it in three places. It goes into the
            // process-wide SqlGlobal.SharedTransactions table keyed by its id, into
            // m_transactionObject, which every write command takes its connection and transaction
            // from, and into Options.TransactionID, which later calls test to decide whether to
            // join instead of starting their own. If BeginTransaction fails, that result is
            // returned unchanged and nothing is registered.
            TransactionObject transaction = new TransactionObject();
            BaseResult resultObject = transaction.BeginTransaction(ConnectionOptions.ConnectionString);
            if (resultObject.IsError)
            {
                return resultObject;
            }

            // CommitTransactionAsync and RollbackTransactionAsync find the transaction by looking
            // up Options.TransactionID in this table. Without this entry both would answer -2 even
            // though the transaction is open.
            SqlGlobal.SharedTransactions.Add(transaction.TransactionId, transaction);
            m_transactionObject = transaction;

            Options.TransactionID = transaction.TransactionId;

            // The new transaction id comes back as the result data with code 0. While that id
            // stays in Options.TransactionID, later write and read calls on this repository join
            // this transaction instead of opening their own.
            return await Task.FromResult(new BaseResult("IDataRepository.BeginTransactionAsync", 0, "Success", transaction.TransactionId));
        }

        // ================================================================================================
        async Task<BaseResult> IDataRepository.RollbackTransactionAsync()
        // ================================================================================================
        {
            // Ends the transaction named by Options.TransactionID. It answers -1 when the id is an
            // exact empty string, -2 when the id is not registered in
            // SqlGlobal.SharedTransactions, and -3 when the registered entry is null or holds no
            // database transaction. It must come after BeginTransactionAsync, which is what
            // registers the id.
            if (Options.TransactionID == "")
            {
                return new BaseResult("IDataRepository.RollbackTransactionAsync", -1, "TransactionID not provided in Options", Options.TransactionID);
            }

            if (!SqlGlobal.SharedTransactions.ContainsKey(Options.TransactionID))
            {
                return new BaseResult("IDataRepository.RollbackTransactionAsync", -2, "Unable to rollback transactionID, not found", Options.TransactionID);
            }

            var transaction = SqlGlobal.SharedTransactions[Options.TransactionID];
            if (transaction != null && transaction.Transaction != null)
            {
                var resultObject = transaction.RollbackTransaction();
                if (resultObject.IsError)
                {
                    // A failed rollback returns its own result and leaves m_transactionObject and
                    // Options.TransactionID as they were, so the state still points at the
                    // transaction that could not be ended.
                    return resultObject;
                }
                // Clearing both the field and the id after a successful rollback puts the
                // repository back in no-transaction mode. The next write method then begins a
                // fresh transaction instead of trying to join the one just ended.
                m_transactionObject = null;
                Options.TransactionID = "";
                return new BaseResult("IDataRepository.RollbackTransactionAsync", 0, "Success");
            }

            return await Task.FromResult(new BaseResult("IDataRepository.RollbackTransactionAsync", -3, "Unable to rollback transaction, transaction object not found", Options.TransactionID));
        }

        // ================================================================================================
        async Task<BaseResult> IDataRepository.CommitTransactionAsync()
        // ================================================================================================
        {
            // Uses the same -1, -2 and -3 checks as RollbackTransactionAsync, in the same order,
            // against the same shared table and Options.TransactionID.
            if (Options.TransactionID == "")
            {
                return new BaseResult("IDataRepository.CommitTransactionAsync", -1, "TransactionID not provided in Options", Options.TransactionID);
            }

            if (!SqlGlobal.SharedTransactions.ContainsKey(Options.TransactionID))
            {
                return new BaseResult("IDataRepository.CommitTransactionAsync", -2, "Unable to commit transactionID, not found", Options.TransactionID);
            }

            var transaction = SqlGlobal.SharedTransactions[Options.TransactionID];
            if (transaction != null && transaction.Transaction != null)
            {
                var resultObject = transaction.CommitTransaction();
                if (resultObject.IsError)
                {
                    return resultObject;
                }
                // After a successful commit the field and id are cleared, as on rollback. A failed
                // commit returns early and leaves both in place, so a rollback can still be
                // attempted on the same id.
                m_transactionObject = null;
                Options.TransactionID = "";
                return new BaseResult("IDataRepository.CommitTransactionAsync", 0, "Success");
            }

            return await Task.FromResult(new BaseResult("IDataRepository.CommitTransactionAsync", -3, "Unable to commit transaction, transaction object not found", Options.TransactionID));
        }

        // ================================================================================================
        async Task<BaseResult> IDataRepository.DeleteAsync(IEnumerable<BaseClass> p_rptExportCollection, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Deletes each RptExport in the collection by running the delete procedure once per
            // item with its exportId, and stops at the first negative return status. Inputs are
            // checked in this order: a missing user id when Options.FailOnMissingUserID is set
            // (-3), an empty connection string (-1), and a null collection (-2). Every element
            // must be a BusinessObjects.RptExport: Cast throws inside the try for any other type,
            // and that becomes -6.
            BusinessObjects.RptExport? processingItem = null;
            BaseResult resultObject;
            string errorMessage = "";
            int rc = 0;

            if (Options.FailOnMissingUserID && string.IsNullOrWhiteSpace(Options.UserID))
            {
                return new BaseResult("IDataRepository.DeleteAsync", -3, "DeletedByID was not provided.", BaseDataAccessClass.GetExecutingContextString("IDataRepository.DeleteAsync"));
            }

            if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString))
            {
                return new BaseResult("IDataRepository.DeleteAsync", -1, "Connection string was empty when it should not be.");
            }
            if (p_rptExportCollection == null)
            {
                return new BaseResult("IDataRepository.DeleteAsync", -2, "Collection passed in was null");
            }

            // When no TransactionID is set, this call begins its own transaction and sets
            // m_useSharedTransaction to false, so it commits or rolls back itself. When an id is
            // set, it joins that transaction, and on each exit it only refreshes LastUsed, leaving
            // commit or rollback to whoever began it. The other public write methods below follow
            // the same pattern.
            if (string.IsNullOrWhiteSpace(Options.TransactionID))
            {
                resultObject = await ((IDataRepository)this).BeginTransactionAsync();
                if (resultObject.IsError)
                {
                    return resultObject;
                }
                m_useSharedTransaction = false;
            }
            else
            {
                // The null test on m_transactionObject after both branches relies on
                // GetTransactionAsync having pointed the field at the transaction registered under
                // this id. If it did not, the call stops with -4 before any command is built.
                resultObject = await GetTransactionAsync(Options.TransactionID);
                if (resultObject.IsError)
                {
                    return new BaseResult("IDataRepository.DeleteAsync", -3, "Unable to find transaction (" + Options.TransactionID + ")");
                }
                m_useSharedTransaction = true;
            }
            if (m_transactionObject == null)
            {  // This should never happen.
                return new BaseResult("IDataRepository.DeleteAsync", -4, "Could not create or find transaction (" + Options.TransactionID + ")");
            }


            // One command is built and prepared once, then reused for every item with only
            // @exportId changing. All deletes in the batch therefore run on the transaction's
            // connection and inside that one transaction.
            using (SqlCommand sqlCmd = new SqlCommand())
            {
                sqlCmd.Connection = m_transactionObject.Connection;
                sqlCmd.Transaction = m_transactionObject.Transaction;
                sqlCmd.CommandTimeout = ConnectionOptions.CommandTimeout;
                sqlCmd.CommandText = "[brilavio_DeleteRptExport]";
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add(new SqlParameter("@OperationDeletedByID", SqlDbType.VarChar, 50, "OperationDeletedByID"));
                // The procedure's integer return status comes back through this ReturnValue
                // parameter after each execution, and the loop reads it to decide whether to go
                // on.
                sqlCmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                sqlCmd.Parameters.Add(new SqlParameter("@exportId", SqlDbType.Int, 4, "exportId"));
                sqlCmd.Prepare();

                try
                {
                    // The deleting user id is the same for the whole batch, so it is assigned once
                    // before the loop rather than per item.
                    sqlCmd.Parameters["@OperationDeletedByID"].Value = Options.UserID;

                    foreach (var tempItem in p_rptExportCollection.Cast<BusinessObjects.RptExport>())
                    {
                        // Cancellation is checked between items, not during one. On cancel, an
                        // owned transaction is rolled back, which undoes the deletes already run
                        // in this call, and the result is -5. A joined transaction keeps those
                        // deletes pending for its owner.
                        if (p_cancellationToken.IsCancellationRequested)
                        {
                            if (!m_useSharedTransaction)
                            {
                                await ((IDataRepository)this).RollbackTransactionAsync();
                            }
                            else
                            {
                                if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            }
                            return new BaseResult("IDataRepository.DeleteAsync", -5, "Delete Canceled", BaseDataAccessClass.GetExecutingContextString("IDataRepository.DeleteAsync"));
                        }
                        // processingItem remembers the item being worked on so the failure message
                        // below can name its exportId.
                        processingItem = tempItem;
                        sqlCmd.Parameters["@exportId"].Value = tempItem.exportId;
                        DbTimer.Start();
                        await sqlCmd.ExecuteNonQueryAsync(p_cancellationToken);
                        DbTimer.Stop();
                        // The status is cast directly to int. A DBNull return value would make the
                        // cast throw, and the catch would report that as -6.
                        rc = (int)sqlCmd.Parameters["@RETURN_VALUE"].Value;

    
                        // A negative status ends the batch at once: an owned transaction is rolled
                        // back, and the status itself becomes the result code. For example, status
                        // -7 on the item with exportId 12 returns code -7 with the message
                        // "Unknown Error Code: -7(Rpt Export Key: 12)".
                        if (rc < 0)
                        {
                            if (!m_useSharedTransaction)
                            {
                                await ((IDataRepository)this).RollbackTransactionAsync();
                            }
                            else
                            {
                                if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            }

                            switch (rc)
                            {
                                default:
                                    if (rc == 1)
                                    {
                                        rc = 0;
                                        errorMessage = "Rpt Exports Deleted.";
                                    }
                                    else errorMessage = "Unknown Error Code: " + rc.ToString()
                                        + (processingItem != null ? "(Rpt Export Key: " + processingItem.exportId + ")" : "");
                                    break;
                            }
                            return new BaseResult("IDataRepository.DeleteAsync", rc, errorMessage,
                                        BaseDataAccessClass.GetExecutingContextString("IDataRepository.DeleteAsync"));
                        }
                    }
                    // Reaching here means every item returned zero or more, so an owned
                    // transaction is committed, while a joined one stays open. An empty collection
                    // runs no command and still commits and reports code 0 with "Rpt Exports
                    // Deleted.".
                    if (!m_useSharedTransaction)
                    {
                        await ((IDataRepository)this).CommitTransactionAsync();
                    }
                    else
                    {
                        if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                    }

                    errorMessage = "Rpt Exports Deleted.";
                    rc = 0;
                }
                catch (Exception ex)
                {
                    // Any exception thrown while building or running commands lands here. An owned
                    // transaction is rolled back, and the exception text is returned with code -6.
                    if (!m_useSharedTransaction)
                    {
                        await ((IDataRepository)this).RollbackTransactionAsync();
                    }
                    else
                    {
                        if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                    }
                    return new BaseResult("IDataRepository.DeleteAsync", -6, "Exception: " + ex,
                                    BaseDataAccessClass.GetExecutingContextString("IDataRepository.DeleteAsync"));
                }
            }

            return new BaseResult("IDataRepository.DeleteAsync", rc, errorMessage, BaseDataAccessClass.GetExecutingContextString("IDataRepository.DeleteAsync"));
        }

        // ================================================================================================
        async Task<BaseResult> IDataRepository.DeleteByGuidAsync(Guid p_id, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Answers with code -1 without opening a connection or a transaction. Deletes in this
            // class address records by their integer exportId instead.
            return await Task.FromResult(new BaseResult("IDataRepository.DeleteByGuidAsync", -1, "Not Implemented", BaseDataAccessClass.GetExecutingContextString("IDataRepository.DeleteByGuidAsync")));
        }

        // ================================================================================================
        async Task<BaseResult> IDataRepository.DeleteByIdAsync(long p_exportId, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Deletes one record by id through the same procedure DeleteAsync uses. Unlike the
            // batch form, it accepts a status of 0 or 1 as success and turns both into result code
            // 0. Any other status, positive values included, rolls back an owned transaction and
            // is returned as the result code.
            BaseResult resultObject;
            string errorMessage = "";
            int rc = 0;

            if (Options.FailOnMissingUserID && string.IsNullOrWhiteSpace(Options.UserID))
            {
                return new BaseResult("IDataRepository.DeleteByAsync", -3, "DeletedByID was not provided.", BaseDataAccessClass.GetExecutingContextString("IDataRepository.DeleteByAsync"));
            }

            if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString))
            {
                return new BaseResult("IDataRepository.DeleteByAsync", -1, "Connection string was empty when it should not be.");
            }

            // Same ownership rule as DeleteAsync: with a blank TransactionID it begins and owns a
            // transaction, and with an id it joins that transaction and leaves the commit or
            // rollback to its owner.
            if (string.IsNullOrWhiteSpace(Options.TransactionID))
            {
                resultObject = await ((IDataRepository)this).BeginTransactionAsync();
                if (resultObject.IsError)
                {
                    return resultObject;
                }
                m_useSharedTransaction = false;
            }
            else
            {
                resultObject = await GetTransactionAsync(Options.TransactionID);
                if (resultObject.IsError)
                {
                    return new BaseResult("IDataRepository.DeleteByAsync", -2, "Unable to find transaction (" + Options.TransactionID + ")");
                }
                m_useSharedTransaction = true;
            }
            if (m_transactionObject == null)
            {  // This should never happen.
                return new BaseResult("IDataRepository.DeleteByAsync", -3, "Could not create or find transaction (" + Options.TransactionID + ")");
            }

            try
            {
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.Connection = m_transactionObject.Connection;
                    sqlCmd.Transaction = m_transactionObject.Transaction;
                    sqlCmd.CommandTimeout = ConnectionOptions.CommandTimeout;
                    sqlCmd.CommandText = "[brilavio_DeleteRptExport]";
                    sqlCmd.CommandType = CommandType.StoredProcedure;

                    sqlCmd.Parameters.Add(new SqlParameter("@OperationDeletedByID", SqlDbType.VarChar, 50, "OperationDeletedByID"));
                    sqlCmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                    // @exportId is declared as a 4-byte int while p_exportId is a long. An id
                    // outside the int range cannot be converted when the command runs, and that
                    // exception comes back as -4.
                    sqlCmd.Parameters.Add(new SqlParameter("@exportId", SqlDbType.Int, 4, "exportId"));
                    sqlCmd.Prepare();

                    sqlCmd.Parameters["@exportId"].Value = p_exportId;
                    sqlCmd.Parameters["@OperationDeletedByID"].Value = Options.UserID;

                    DbTimer.Start();
                    // No cancellation token is passed to this execution, and p_cancellationToken
                    // is not read anywhere else in this method, so cancelling has no effect here.
                    await sqlCmd.ExecuteNonQueryAsync();
                    DbTimer.Stop();
                    rc = (int)sqlCmd.Parameters["@RETURN_VALUE"].Value;
                    // The commit-or-rollback decision for an owned transaction uses the raw
                    // status. A joined transaction is left untouched even when the status signals
                    // failure, so the caller that owns it has to inspect the returned code before
                    // committing.
                    if (!m_useSharedTransaction)
                    {
                        if (rc == 0 || rc == 1)
                        {
                            await ((IDataRepository)this).CommitTransactionAsync();
                        }
                        else
                        {
                            await ((IDataRepository)this).RollbackTransactionAsync();
                        }
                    }
                    else
                    {
                        if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                    }
                    // Examples: status 1 becomes result code 0 with "Rpt Export Deleted.". Status
                    // -8 for id 5 stays -8 with "Unknown Error Code: -8(Rpt Export Key: 5)".
                    switch (rc)
                    {
                        default:
                            if (rc == 0 || rc == 1)
                            {
                                rc = 0;
                                errorMessage = "Rpt Export Deleted.";
                            }
                            else errorMessage = "Unknown Error Code: " + rc + "(Rpt Export Key: " + p_exportId + ")";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception rolls back an owned transaction or stamps LastUsed on a joined one,
                // then returns -4 with the exception text.
                if (!m_useSharedTransaction)
                {
                    await ((IDataRepository)this).RollbackTransactionAsync();
                }
                else
                {
                    if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                }
                return new BaseResult("IDataRepository.DeleteByAsync", -4, "Exception: " + ex,
                                BaseDataAccessClass.GetExecutingContextString("IDataRepository.DeleteByAsync"));
            }
 
            return new BaseResult("IDataRepository.DeleteByAsync", rc, errorMessage, BaseDataAccessClass.GetExecutingContextString("IDataRepository.DeleteByAsync"));
        }

        // ================================================================================================
        async Task<BaseResult> IDataRepository.DeleteByWhereAsync(string p_whereClause, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Deletes by a caller-supplied WHERE clause, which is sent to a separate procedure
            // together with the deleting user id. Results are handled as in DeleteByIdAsync:
            // status 0 or 1 becomes code 0, and anything else is returned as the code after
            // rolling back an owned transaction.
            BaseResult resultObject;
            string errorMessage = "";
            int rc = 0;

            if (Options.FailOnMissingUserID && string.IsNullOrWhiteSpace(Options.UserID))
            {
                return new BaseResult("DeleteByWhereAsync", -3, "DeletedByID was not provided.", BaseDataAccessClass.GetExecutingContextString("DeleteByWhereAsync"));
            }

            if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString))
            {
                return new BaseResult("IDataRepository.DeleteByWhereAsync", -1, "Connection string was empty when it should not be.");
            }

            if (string.IsNullOrWhiteSpace(Options.TransactionID))
            {
                resultObject = await ((IDataRepository)this).BeginTransactionAsync();
                if (resultObject.IsError)
                {
                    return resultObject;
                }
                m_useSharedTransaction = false;
            }
            else
            {
                resultObject = await GetTransactionAsync(Options.TransactionID);
                if (resultObject.IsError)
                {
                    return new BaseResult("IDataRepository.DeleteByWhereAsync", -2, "Unable to find transaction (" + Options.TransactionID + ")");
                }
                m_useSharedTransaction = true;
            }
            if (m_transactionObject == null)
            {  // This should never happen.
                return new BaseResult("IDataRepository.DeleteByWhereAsync", -3, "Could not create or find transaction (" + Options.TransactionID + ")");
            }

            try
            {
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.Connection = m_transactionObject.Connection;
                    sqlCmd.Transaction = m_transactionObject.Transaction;
                    sqlCmd.CommandTimeout = ConnectionOptions.CommandTimeout;
                    sqlCmd.CommandText = "[brilavio_DeleteRptExportsWithQuery]";
                    sqlCmd.CommandType = CommandType.StoredProcedure;

                    sqlCmd.Parameters.Add(new SqlParameter("@OperationDeletedByID", SqlDbType.VarChar, 50, "OperationDeletedByID"));
                    sqlCmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                    // The clause parameter is declared as varchar(8000), so the text handed over
                    // is limited to that declared size.
                    sqlCmd.Parameters.Add(new SqlParameter("@DeleteWhereClause", SqlDbType.VarChar, 8000, "DeleteWhereClause"));
                    sqlCmd.Prepare();

                    // The clause travels as a parameter value. How it is applied to the table is
                    // decided inside the procedure, not in this method.
                    sqlCmd.Parameters["@DeleteWhereClause"].Value = p_whereClause;
                    sqlCmd.Parameters["@OperationDeletedByID"].Value = Options.UserID;

                    DbTimer.Start();
                    // As in DeleteByIdAsync, no cancellation token reaches this execution.
                    await sqlCmd.ExecuteNonQueryAsync();
                    DbTimer.Stop();
                    rc = (int)sqlCmd.Parameters["@RETURN_VALUE"].Value;
                    if (!m_useSharedTransaction)
                    {
                        if (rc == 0 || rc == 1)
                        {
                            await ((IDataRepository)this).CommitTransactionAsync();
                        }
                        else
                        {
                            await ((IDataRepository)this).RollbackTransactionAsync();
                        }
                    }
                    else
                    {
                        if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                    }
                    switch (rc)
                    {
                        default:
                            // A failure message echoes the clause. For example, status -2 with the
                            // clause "status = 3" gives "Unknown Error Code: -2(Rpt Export Where
                            // Clause: status = 3)".
                            if (rc == 0 || rc == 1)
                            {
                                rc = 0;
                                errorMessage = "Rpt Export Deleted.";
                            }
                            else errorMessage = "Unknown Error Code: " + rc + "(Rpt Export Where Clause: " + p_whereClause + ")";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!m_useSharedTransaction)
                {
                    await ((IDataRepository)this).RollbackTransactionAsync();
                }
                else
                {
                    if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                }
                // An exception rolls back an owned transaction, or stamps LastUsed on a joined
                // one, and returns -4 with the exception text.
                return new BaseResult("IDataRepository.DeleteByWhereAsync", -4, "Exception: " + ex,
                                BaseDataAccessClass.GetExecutingContextString("IDataRepository.DeleteAsync"));
            }
 
            return new BaseResult("IDataRepository.DeleteByWhereAsync", rc, errorMessage, BaseDataAccessClass.GetExecutingContextString("IDataRepository.DeleteAsync"));

        }


        // ========================================================================
        async Task<BaseResult> IDataRepository.ExecuteStoredProcedureAsync(string p_spName, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Runs a stored procedure named by the caller. When Options.LoadObjects is false, the
            // call goes straight to ExecuteStoredProcAsync, skipping the connection-string check
            // and the transaction handling below. Otherwise the rows the procedure returns are
            // loaded into a RptExportCollection, which becomes the result data after an owned
            // transaction is committed.
            var tempList = new BusinessObjects.RptExportCollection();

            if (! Options.LoadObjects)
            {
                return await ExecuteStoredProcAsync(p_spName, p_cancellationToken, p_progressCallback);
            }

            if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString))
            {
                return new BaseResult("IDataRepository.ExecuteStoredProcedureAsync", -1, "Connection string was empty when it should not be.");
            }

            BaseResult resultObject;
            if (string.IsNullOrWhiteSpace(Options.TransactionID))
            {
                resultObject = await ((IDataRepository)this).BeginTransactionAsync();
                if (resultObject.IsError)
                {
                    return resultObject;
                }
                m_useSharedTransaction = false;
            }
            else
            {
                resultObject = await GetTransactionAsync(Options.TransactionID);
                if (resultObject.IsError)
                {
                    return new BaseResult("IDataRepository.ExecuteStoredProcedureAsync", -2, "Unable to find transaction (" + Options.TransactionID + ")");
                }
                m_useSharedTransaction = true;
            }
            if (m_transactionObject == null)
            {  // This should never happen.
                return new BaseResult("IDataRepository.ExecuteStoredProcedureAsync", -3, "Could not create or find transaction (" + Options.TransactionID + ")");
            }


            try
            {
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.Connection = m_transactionObject.Connection;
                    sqlCmd.Transaction = m_transactionObject.Transaction;
                    sqlCmd.CommandTimeout = ConnectionOptions.CommandTimeout;
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    // The name is wrapped in square brackets as one identifier, so p_spName should
                    // be a bare procedure name. A schema-qualified value such as dbo.X would
                    // become the single identifier [dbo.X].
                    sqlCmd.CommandText = "[" + p_spName + "]";

                    // Parameters are first created by CreateParameterList and then given values by
                    // LoadSearchParameters. If either step fails, an owned transaction is rolled
                    // back and that step's result is returned unchanged.
                    resultObject = CreateParameterList(sqlCmd, p_cancellationToken, p_progressCallback);
                    if (resultObject.IsError)
                    {
                        if (!m_useSharedTransaction)
                        {
                            await ((IDataRepository)this).RollbackTransactionAsync();
                        }
                        else
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                        }
                        return resultObject;
                    }

                    resultObject = LoadSearchParameters(sqlCmd, p_cancellationToken, p_progressCallback);
                    if (resultObject.IsError)
                    {
                        if (!m_useSharedTransaction)
                        {
                            await ((IDataRepository)this).RollbackTransactionAsync();
                        }
                        else
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                        }
                        return resultObject;
                    }

                    // Rows are loaded as RptExport items in SearchResult state. Add, update and
                    // identity insert refuse items in the Lookup state, so these items can be
                    // passed to them.
                    resultObject = await ExecuteSqlCommandAsync(sqlCmd, tempList, BusinessObjects.RptExport.LoadedStates.SearchResult, p_cancellationToken, p_progressCallback);
                    if (resultObject.IsError)
                    {
                        if (!m_useSharedTransaction)
                        {
                            await ((IDataRepository)this).RollbackTransactionAsync();
                        }
                        else
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                        }
                        return resultObject;
                    }
                    if (!m_useSharedTransaction)
                    {
                        await ((IDataRepository)this).CommitTransactionAsync();
                    }
                    else
                    {
                        if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                    }

                    // Reached only when loading did not report an error. The result is code 0 with
                    // the filled collection as data, after an owned transaction has been committed
                    // or a joined one stamped.
                    return new BaseResult("IDataRepository.ExecuteStoredProcedureAsync", 0, "Stored Procedure Executed Successfully.", tempList);
                }
            }
            catch (Exception ex)
            {
                if (!m_useSharedTransaction)
                {
                    await ((IDataRepository)this).RollbackTransactionAsync();
                }
                else
                {
                    if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                }
                // An exception rolls back an owned transaction or stamps LastUsed on a joined one,
                // then returns -4.
                return new BaseResult("IDataRepository.ExecuteStoredProcedureAsync", -4, "Exception: " + ex,
                                BaseDataAccessClass.GetExecutingContextString("IDataRepository.ExecuteStoredProcedureAsync"));
            }
        }

        // ========================================================================
        async Task<BaseResult> IDataRepository.GetByGuidAsync(Guid p_id, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Answers with code -1 without opening a connection; reads by key in this class use
            // the integer exportId.
            return await Task.FromResult(new BaseResult("IDataRepository.GetByGuidAsync", -1, "Not Implemented", BaseDataAccessClass.GetExecutingContextString("IDataRepository.GetByGuidAsync")));
        }

        // ========================================================================
        async Task<BaseResult> IDataRepository.GetByIdAsync(long p_exportId, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Loads records through the get procedure. A negative id is refused with -1. A
            // positive id returns the single matching RptExport as data, or -6 when no row comes
            // back. An id of 0 is also sent to the procedure and returns the whole collection it
            // yields.
            var tempList = new BusinessObjects.RptExportCollection();
            SqlConnection? tempConnection = null;

            if (p_exportId < 0)
            {
                return new BaseResult("IDataRepository.GetByIdAsync", -1, "Invalid Rpt Export ID (" + p_exportId + ").", BaseDataAccessClass.GetExecutingContextString("IDataRepository.GetByIdAsync"));
            }

            if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString))
            {
                return new BaseResult("IDataRepository.GetByIdAsync", -2, "ConnectionString was empty when it should not be.");
            }

            BaseResult resultObject;
            // Without a transaction id, a private connection is created here and disposed in the
            // finally block; ExecuteSqlCommandAsync opens it because it is closed and closes it
            // again. With an id, the command runs on the joined connection and transaction, and
            // this method neither commits nor refreshes LastUsed.
            if (string.IsNullOrWhiteSpace(Options.TransactionID))
            {
                tempConnection = new SqlConnection(ConnectionOptions.ConnectionString);
            }
            else
            {
                resultObject = await GetTransactionAsync(Options.TransactionID);
                if (resultObject.IsError)
                {
                    return new BaseResult("IDataRepository.GetByIdAsync", -3, "Unable to get transaction.");
                }
            }

            try
            {
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    if (!string.IsNullOrWhiteSpace(Options.TransactionID))
                    {
                        if (m_transactionObject == null)
                        {  // This should never happen.
                            return new BaseResult("IDataRepository.GetByIdAsync", -4, "Could not create or find transaction (" + Options.TransactionID + ")");
                        }
                        sqlCmd.Connection = m_transactionObject.Connection;
                        sqlCmd.Transaction = m_transactionObject.Transaction;
                    }
                    else
                    {
                        sqlCmd.Connection = tempConnection;
                    }

                    sqlCmd.CommandTimeout = ConnectionOptions.CommandTimeout;
                    sqlCmd.CommandText = "[brilavio_GetRptExports]";
                    sqlCmd.CommandType = CommandType.StoredProcedure;

                    sqlCmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                    sqlCmd.Parameters.Add(new SqlParameter("@exportId", SqlDbType.Int, 4, "exportId"));
                    sqlCmd.Prepare();
                    // The long id is again assigned to a 4-byte int parameter, so ids beyond the
                    // int range fail at execution and come back as -5 from the catch.
                    sqlCmd.Parameters["@exportId"].Value = p_exportId;

                    // Rows are loaded in SearchResult state into tempList, and an error result
                    // from loading is passed straight back.
                    resultObject = await ExecuteSqlCommandAsync(sqlCmd, tempList, BusinessObjects.RptExport.LoadedStates.SearchResult, p_cancellationToken, p_progressCallback);
                    if (resultObject.IsError)
                    {
                        return resultObject;
                    }
                }
            }
            catch (Exception ex)
            {
                return new BaseResult("IDataRepository.GetByIdAsync", -5, "Exception: " + ex, BaseDataAccessClass.GetExecutingContextString("IDataRepository.GetByIdAsync"));
            }
            finally
            {
                // The private connection is disposed whether loading succeeded, failed or threw.
                // It is null in the transaction case, so nothing is disposed then.
                tempConnection?.Dispose();
            }

            // Examples: id 7 with one row returns that row's object as data with code 0. Id 7 with
            // no rows returns -6. Id 0 with no rows returns code 1 and the empty collection.
            if (p_exportId > 0)
            {
                if (tempList.Count == 0)
                {
                    return new BaseResult("IDataRepository.GetByIdAsync", -6, "Could not find a Rpt Export with the ID " + p_exportId, BaseDataAccessClass.GetExecutingContextString("IDataRepository.GetByIdAsync"));
                }
                else
                {
                    return new BaseResult("IDataRepository.GetByIdAsync", 0, "Rpt Export Loaded.", tempList[0]);
                }
            }
            else
            {
                if (tempList.Count == 0)
                {
                    return new BaseResult("IDataRepository.GetByIdAsync", 1, "No Rpt Exports found.", tempList);
                }
            }
            // Reached only for id 0 with at least one row. It returns the ExecuteSqlCommandAsync
            // result, whose data is the full collection.
            return resultObject;
        }


        // ========================================================================
        async Task<BaseResult> IDataRepository.GetCountAsync(string p_filter, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Counts rows in the exports table with raw SQL run through
            // ExecuteRawSqlStatementAsync, outside any transaction handling of this class.
            // p_filter must not be null, because it is trimmed before the emptiness test. A blank
            // or whitespace-only filter counts the whole table.
            string sql = "";
            if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString))
            {
                return new BaseResult("IDataRepository.GetCountAsync", -1, "ConnectionString was empty when it should not be.");
            }

            if (p_filter.Trim() == "")
            {
                // Both statements read WITH (NOLOCK), so the count is taken without shared locks
                // and can include rows from transactions that have not committed yet.
                sql = "SELECT COUNT(*) FROM [dbo].[tbl_RPT_Exports] WITH (NOLOCK)";
            }
            else
            {
                // A non-empty filter is appended as-is after WHERE, with the table aliased as
                // [re]. Column references in the filter can use that alias; for example, the
                // filter "[re].status = 2" counts rows with that status.
                sql = "SELECT COUNT(*) FROM [dbo].[tbl_RPT_Exports] [re] WITH (NOLOCK) WHERE " + p_filter;
            }
            BaseResult resultObject = await ExecuteRawSqlStatementAsync(sql, p_cancellationToken, p_progressCallback);
            if (resultObject.IsError)
            {
                return resultObject;
            }

            // The raw result must be a DataSet with exactly one table holding one row and one
            // column. Any other shape, or data that is not a DataSet, falls through to -1. The
            // single cell is read through ToString and int.TryParse, so a value whose text is not
            // an integer gives -2.
            if (resultObject.Data is DataSet ds)
            {
                if (ds.Tables.Count == 1)
                {
                    if (ds.Tables[0].Rows.Count == 1)
                    {
                        if (ds.Tables[0].Columns.Count == 1)
                        {
                            int recordCountToReturn;
                            if (!int.TryParse(ds.Tables[0].Rows[0][0].ToString(), out recordCountToReturn))
                            {
                                return new BaseResult("IDataRepository.GetCountAsync", -2, "Could not covert the returned value " + resultObject.Data + " to an integer.  Filter was: " + p_filter, BaseDataAccessClass.GetExecutingContextString("IDataRepository.GetCountAsync"));
                            }

                            return new BaseResult("IDataRepository.GetCountAsync", 0, "Results found", recordCountToReturn);
                        }
                    }
                }
            }
            return new BaseResult("IDataRepository.GetCountAsync", -1, "Could not get the count!");
        }

        // ========================================================================
        async Task<BaseResult> IDataRepository.IdentityInsertAsync(IEnumerable<BaseClass> p_rptExportCollection, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Sends each item's values, as set by LoadParametersFromObject, to the identity-insert
            // procedure. It uses one prepared command and one execution per item, and stops at the
            // first item whose return status is zero or negative. Unlike DeleteAsync, it does not
            // test Options.FailOnMissingUserID or check cancellation between items; the token only
            // reaches ExecuteNonQueryAsync.
            BusinessObjects.RptExport? processingItem = null;
            string errorMessage = "";
            int rc = 0;

            if (p_rptExportCollection == null)
            {
                return new BaseResult("IDataRepository.IdentityInsertAsync", -1, "Invalid Rpt Export object passed in.", BaseDataAccessClass.GetExecutingContextString("IDataRepository.IdentityInsertAsync"));
            }

            if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString))
            {
                return new BaseResult("IDataRepository.IdentityInsertAsync", -2, "Connection string was empty when it should not be.");
            }

            BaseResult resultObject;
            if (string.IsNullOrWhiteSpace(Options.TransactionID))
            {
                resultObject = await ((IDataRepository)this).BeginTransactionAsync();
                if (resultObject.IsError)
                {
                    return resultObject;
                }
                m_useSharedTransaction = false;
            }
            else
            {
                resultObject = await GetTransactionAsync(Options.TransactionID);
                if (resultObject.IsError)
                {
                    return new BaseResult("IDataRepository.IdentityInsertAsync", -3, "Unable to find transaction (" + Options.TransactionID + ")");
                }
                m_useSharedTransaction = true;
            }
            if (m_transactionObject == null)
            {  // This should never happen.
                return new BaseResult("IDataRepository.IdentityInsertAsync", -4, "Could not create or find transaction (" + Options.TransactionID + ")");
            }


            try
            {
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.Connection = m_transactionObject.Connection;
                    sqlCmd.Transaction = m_transactionObject.Transaction;
                    sqlCmd.CommandTimeout = ConnectionOptions.CommandTimeout;
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.CommandText = "[brilavio_IdentityInsertRptExport]";

                    // Parameters come from CreateParameterList and are prepared once. For each
                    // item, LoadParametersFromObject then overwrites their values, so nothing is
                    // rebuilt inside the loop.
                    resultObject = CreateParameterList(sqlCmd, p_cancellationToken, p_progressCallback);
                    if (resultObject.IsError)
                    {
                        if (!m_useSharedTransaction)
                        {
                            await ((IDataRepository)this).RollbackTransactionAsync();
                        }
                        else
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                        }
                        return resultObject;
                    }
                    sqlCmd.Prepare();

                    foreach (var tempItem in p_rptExportCollection.Cast<BusinessObjects.RptExport>())
                    {
                        processingItem = tempItem;

                        // Items loaded in Lookup state are refused with -5, and an owned
                        // transaction is rolled back, which also undoes items already inserted
                        // earlier in this call.
                        if (tempItem.LoadedState == BusinessObjects.RptExport.LoadedStates.Lookup)
                        {
                            if (!m_useSharedTransaction)
                            {
                                await ((IDataRepository)this).RollbackTransactionAsync();
                            }
                            else
                            {
                                if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            }
                            return new BaseResult("IDataRepository.IdentityInsertAsync", -5, "Cannot add a partially loaded object.", BaseDataAccessClass.GetExecutingContextString("IDataRepository.IdentityInsertAsync"));
                        }

                        resultObject = LoadParametersFromObject(tempItem, sqlCmd.Parameters, null, p_cancellationToken, p_progressCallback);
                        if (resultObject.IsError)
                        {
                            if (!m_useSharedTransaction)
                            {
                                await ((IDataRepository)this).RollbackTransactionAsync();
                            }
                            else
                            {
                                if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            }
                            return resultObject;
                        }
                        DbTimer.Start();
                        await sqlCmd.ExecuteNonQueryAsync(p_cancellationToken);
                        DbTimer.Stop();
                        rc = 0;
                        object tempObject = sqlCmd.Parameters["@RETURN_VALUE"].Value;
                        // The status is parsed from its text rather than cast, so a DBNull status,
                        // whose text is empty, yields -6 with the procedure name in the message
                        // instead of an exception.
                        if (!int.TryParse(tempObject.ToString(), out rc))
                        {
                            if (!m_useSharedTransaction)
                            {
                                await ((IDataRepository)this).RollbackTransactionAsync();
                            }
                            else
                            {
                                if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            }
                            return new BaseResult("IDataRepository.IdentityInsertAsync", -6,
                                        "Could not convert the return value (" + tempObject + ") to an integer from the stored procedure (" + sqlCmd.CommandText + ").");
                        }
                        // A positive status means the row was stored. The @UtcTimestamp output is
                        // copied into the item while ObjectLocked is set, child records go to
                        // IdentityInsertChildRecordsAsync, and AnyModified is cleared. This relies
                        // on CreateParameterList having created @UtcTimestamp; if that name is
                        // missing, the indexer throws and the call returns -7.
                        if (rc > 0)
                        {
                            tempItem.ObjectLocked = true;
                            tempItem.UtcTimestamp = Convert.ToDateTime(sqlCmd.Parameters["@UtcTimestamp"].Value);
                            tempItem.ObjectLocked = false;

                            resultObject = await IdentityInsertChildRecordsAsync(tempItem, p_cancellationToken, p_progressCallback);
                            if (resultObject.IsError)
                            {
                                if (!m_useSharedTransaction)
                                {
                                    await ((IDataRepository)this).RollbackTransactionAsync();
                                }
                                else
                                {
                                    if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                                }
                                return resultObject;
                            }
                            tempItem.AnyModified = false;
                        }
                        else
                        {
                            // A zero or negative status stays in rc and ends the loop, so the
                            // commit decision and the message lookup below see the failing item's
                            // status.
                            break;
                        }
                    }
                    // For an owned transaction the commit depends only on the last status:
                    // positive commits every row inserted, and anything else rolls all of them
                    // back. With an empty collection rc stays 0, so an owned transaction is rolled
                    // back and the method returns code 0 with null data.
                    if (!m_useSharedTransaction)
                    {
                        if (rc > 0)
                        {
                            await ((IDataRepository)this).CommitTransactionAsync();
                        }
                        else
                        {
                            await ((IDataRepository)this).RollbackTransactionAsync();
                        }
                    }
                    else
                    {
                        if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                    }

                    // Statuses map to messages: -999 means a row with this identity already
                    // exists, -998 a change by another user, and each listed negative code names a
                    // required field with the item's value. For example, -2 on an item whose
                    // ownerId is 0 gives "owner Id is required. [ownerId=0] ".
                    switch (rc)
                    {
                        case -999:
                            errorMessage = "There is already a record in the database with this identity." + "{+ExtendedErrorText+}";
                            break;
                        case -998:
                            errorMessage = "This record has been modified by another user.  You must reload this record to update it.";
                            break;
                        case -3: errorMessage = "export Id is required. [exportId=" + processingItem?.exportId + "] ";
                            break;
                        case -7: errorMessage = "create Time is required. [createTime=" + processingItem?.createTime + "] ";
                            break;
                        case -1: errorMessage = "owner Type is required. [ownerType=" + processingItem?.ownerType + "] ";
                            break;
                        case -2: errorMessage = "owner Id is required. [ownerId=" + processingItem?.ownerId + "] ";
                            break;
                        case -5: errorMessage = "link Type is required. [linkType=" + processingItem?.linkType + "] ";
                            break;
                        case -6: errorMessage = "link Id is required. [linkId=" + processingItem?.linkId + "] ";
                            break;
                        case -12: errorMessage = "file Format is required. [fileFormat=" + processingItem?.fileFormat + "] ";
                            break;
                        case -8: errorMessage = "status is required. [status=" + processingItem?.status + "] ";
                            break;
                        case -10: errorMessage = "status Ex is required. [statusEx=" + processingItem?.statusEx + "] ";
                            break;

                        default:
                            if (rc == 1)
                            {
                                errorMessage = "Rpt Export Updated.";
                            }
                            else errorMessage = "Unknown Error Code: " + rc + "(Rpt Export Key: "
                                        + processingItem?.exportId + ")";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception rolls back an owned transaction or stamps LastUsed on a joined one,
                // and returns -7 with the exception text.
                if (!m_useSharedTransaction)
                {
                    await ((IDataRepository)this).RollbackTransactionAsync();
                }
                else
                {
                    if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                }
                return new BaseResult("IDataRepository.IdentityInsertAsync", -7, "Exception: " + ex,
                                BaseDataAccessClass.GetExecutingContextString("IDataRepository.IdentityInsertAsync"));
            }

            // On success the result is code 0 with the last positive status as data. On failure
            // the status becomes the code and the offending item is the data, so the caller can
            // see which item stopped the batch.
            if (rc > 0)
            {
                return new BaseResult("IDataRepository.IdentityInsertAsync", 0, errorMessage, rc);
            }
            else
            {
                return new BaseResult("IDataRepository.IdentityInsertAsync", rc, errorMessage, processingItem);
            }
        }

        // ========================================================================
        async Task<BaseResult> IDataRepository.PartialUpdateRecByIdAsync(long p_id, BasePartialUpdateRecordCollection p_updates, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Applies a list of single-column changes to one record, running the partial-update
            // procedure once per change within one transaction. Per-item failures are not the
            // method's result: each failing item gets its ErrorCode and ErrorMessage set, the loop
            // goes on, and code 0 is returned with the last message and the two timestamps. Only
            // an error result from ExecuteSqlCommandAsync or an exception stops the loop and rolls
            // back an owned transaction.
            try
            {
                // utcDateTime ends up holding the new timestamp from the last successful change,
                // and originalUtcDateTime the original timestamp from the first. Both stay
                // DateTime.MinValue when no change succeeds, which is how a caller can tell that
                // case from the returned array.
                DateTime utcDateTime = DateTime.MinValue;
                DateTime originalUtcDateTime = DateTime.MinValue;
                string errorMessage = "";
                int rc = 0;

                if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString))
                {
                    return new BaseResult("IDataRepository.PartialUpdateByIdAsync", -1, "Connection string was empty when it should not be.");
                }

                BaseResult resultObject;
                if (string.IsNullOrWhiteSpace(Options.TransactionID))
                {
                    resultObject = await ((IDataRepository)this).BeginTransactionAsync();
                    if (resultObject.IsError)
                    {
                        return resultObject;
                    }
                    m_useSharedTransaction = false;
                }
                else
                {
                    resultObject = await GetTransactionAsync(Options.TransactionID);
                    if (resultObject.IsError)
                    {
                        return new BaseResult("IDataRepository.PartialUpdateRecByIdAsync", -2, "Unable to find transaction (" + Options.TransactionID + ")");
                    }
                    m_useSharedTransaction = true;
                }
                if (m_transactionObject == null)
                {  // This should never happen.
                    return new BaseResult("IDataRepository.PartialUpdateRecByIdAsync", -3, "Could not create or find transaction (" + Options.TransactionID + ")");
                }

                try
                {
                    using (SqlCommand sqlCmd = new SqlCommand())
                    {
                        sqlCmd.Connection = m_transactionObject.Connection;
                        sqlCmd.Transaction = m_transactionObject.Transaction;
                        sqlCmd.CommandTimeout = ConnectionOptions.CommandTimeout;
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        sqlCmd.CommandText = "[brilavio_PartialUpdateRptExport]";
                        sqlCmd.Parameters.Add(new SqlParameter("@exportId", SqlDbType.Int, 4, "exportId"));
                        sqlCmd.Parameters.Add(new SqlParameter("@ColumnName", SqlDbType.VarChar, 100, "ColumnName"));
                        sqlCmd.Parameters.Add(new SqlParameter("@NewValue", SqlDbType.VarChar, 8000, "NewValue"));
                        sqlCmd.Parameters.Add(new SqlParameter("@ExistingValue", SqlDbType.VarChar, 8000, "ExistingValue"));
                        sqlCmd.Parameters.Add(new SqlParameter("@UpdatedByID", SqlDbType.VarChar, 50, "UpdatedByID"));
                        // Two DateTime2 output parameters come back from each execution, and both
                        // are read only after a status of 1: the record's new timestamp and its
                        // original one.
                        sqlCmd.Parameters.Add(new SqlParameter("@UtcTimestamp", SqlDbType.DateTime2, 8, ParameterDirection.Output, false, 0, 0, "", DataRowVersion.Current, null));
                        sqlCmd.Parameters.Add(new SqlParameter("@OriginalUtcTimestamp", SqlDbType.DateTime2, 8, ParameterDirection.Output, false, 0, 0, "", DataRowVersion.Current, null));
                        sqlCmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                        sqlCmd.Prepare();

                        // The loop covers every entry in p_updates, in collection order; an empty
                        // collection runs nothing and still commits an owned transaction.
                        foreach (var item in p_updates)
                        {
                            // All five inputs are reassigned for each change, so no column name,
                            // value or updater from the previous change is carried into the next
                            // execution.
                            sqlCmd.Parameters["@exportId"].Value = p_id;
                            sqlCmd.Parameters["@ColumnName"].Value = item.ColumnName;
                            sqlCmd.Parameters["@NewValue"].Value = item.NewValue;
                            sqlCmd.Parameters["@ExistingValue"].Value = item.ExistingValue;
                            sqlCmd.Parameters["@UpdatedByID"].Value = item.UpdatedByID;
                            resultObject = await ExecuteSqlCommandAsync(sqlCmd, p_cancellationToken, p_progressCallback);
                            if (resultObject.IsError)
                            {
                                if (!m_useSharedTransaction)
                                {
                                    await ((IDataRepository)this).RollbackTransactionAsync();
                                }
                                else
                                {
                                    if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                                }
                                return resultObject;
                            }
                            // A status of 0 becomes -1 with "No records were updated.", and that
                            // -1 is then written onto the item. The listed negative codes name a
                            // required column and show the item's NewValue. -998 reports a change
                            // by another user.
                            rc = (int)sqlCmd.Parameters["@RETURN_VALUE"].Value;
                            switch (rc)
                            {
                                case 0:
                                    errorMessage = "No records were updated.";
                                    rc = -1;
                                    break;
                                case -3: errorMessage = "export Id is required. [exportId= " + item.NewValue + "] ";
                                    break;
                                case -7: errorMessage = "create Time is required. [createTime= " + item.NewValue + "] ";
                                    break;
                                case -1: errorMessage = "owner Type is required. [ownerType= " + item.NewValue + "] ";
                                    break;
                                case -2: errorMessage = "owner Id is required. [ownerId= " + item.NewValue + "] ";
                                    break;
                                case -5: errorMessage = "link Type is required. [linkType= " + item.NewValue + "] ";
                                    break;
                                case -6: errorMessage = "link Id is required. [linkId= " + item.NewValue + "] ";
                                    break;
                                case -12: errorMessage = "file Format is required. [fileFormat= " + item.NewValue + "] ";
                                    break;
                                case -8: errorMessage = "status is required. [status= " + item.NewValue + "] ";
                                    break;
                                case -10: errorMessage = "status Ex is required. [statusEx= " + item.NewValue + "] ";
                                    break;

                                case -998:
                                    errorMessage = "This record has been modified by another user.  You must reload this record to update it.";
                                    break;
                                default:
                                    if (rc == 1)
                                    {
                                        errorMessage = "Rpt Export Updated.";
                                    }
                                    else errorMessage = "Unknown Error Code: " + rc + "(Rpt Export Key: " + item.NewValue + ")";
                                    break;
                            }

                            // After a status of 1, both output timestamps are read. If either is
                            // not a DateTime, the item gets -2 or -3 with a conversion message;
                            // these share values with the procedure's own -2 and -3 statuses, so
                            // only the message tells them apart.
                            if (rc == 1)
                            {
                                if (sqlCmd.Parameters["@UtcTimestamp"].Value is DateTime)
                                {
                                    utcDateTime = Convert.ToDateTime(sqlCmd.Parameters["@UtcTimestamp"].Value);
                                    item.UtcTimestamp = utcDateTime;
                                }
                                else
                                {
                                    errorMessage = "Could not convert the UtcTimestamp to a DateTime.";
                                    rc = -2;
                                }
                                if (sqlCmd.Parameters["@OriginalUtcTimestamp"].Value is DateTime)
                                {
                                    // The original timestamp is captured once, from the first
                                    // successful change, and that value is handed to every later
                                    // item. For example, if changes A and B both succeed, B's
                                    // OriginalUtcTimestamp equals A's even when the procedure
                                    // returned a different value for B.
                                    if (originalUtcDateTime == DateTime.MinValue)
                                    {
                                        originalUtcDateTime = Convert.ToDateTime(sqlCmd.Parameters["@OriginalUtcTimestamp"].Value);
                                    }
                                    item.OriginalUtcTimestamp = originalUtcDateTime;
                                }
                                else
                                {
                                    errorMessage = "Could not convert the OriginalUtcTimestamp to a DateTime.";
                                    rc = -3;
                                }
                            }
                            // Only negative outcomes are written onto the item. Successful items
                            // keep whatever ErrorCode and ErrorMessage they already had.
                            if (rc < 0)
                            {
                                item.ErrorCode = rc;
                                item.ErrorMessage = errorMessage;
                            }
                        }
                        // The commit happens even when some items recorded errors, so the
                        // successful column changes are kept. Callers find the failed ones by
                        // checking each item's ErrorCode.
                        if (!m_useSharedTransaction)
                        {
                            await ((IDataRepository)this).CommitTransactionAsync();
                        }
                        else
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                        }

                        // The data is a two-element object array: index 0 holds the latest new
                        // timestamp and index 1 the first original timestamp.
                        return new BaseResult("IDataRepository.PartialUpdateRecByIdAsync", 0, errorMessage, new object[] { utcDateTime, originalUtcDateTime });
                    }
                }
                catch (Exception ex)
                {
                    // An exception inside the command block rolls back an owned transaction, or
                    // stamps LastUsed on a joined one, before returning -4.
                    if (!m_useSharedTransaction)
                    {
                        await ((IDataRepository)this).RollbackTransactionAsync();
                    }
                    else
                    {
                        if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                    }
                    return new BaseResult("IDataRepository.PartialUpdateRecByIdAsync", -4, "Exception: " + ex,
                                    BaseDataAccessClass.GetExecutingContextString("IDataRepository.PartialUpdateRecByIdAsync"));
                }
            }
            catch (Exception ex)
            {
                // This outer handler catches exceptions thrown before the inner try, such as from
                // BeginTransactionAsync or GetTransactionAsync. It returns -4 without any rollback
                // attempt.
                return new BaseResult("IDataRepository.PartialUpdateRecByIdAsync", -4, "Exception: " + ex,
                                BaseDataAccessClass.GetExecutingContextString("IDataRepository.PartialUpdateRecByIdAsync"));
            }
        }

        // ========================================================================
        async Task<BaseResult> IDataRepository.PartialUpdateRecByGuidAsync(Guid p_id, BasePartialUpdateRecordCollection p_updates, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Answers with code -1 without touching the database; partial updates here go through
            // the integer-id overload.
            return await Task.FromResult(new BaseResult("IDataRepository.PartialUpdateRecByGuidAsync", -1, "Not Implemented", BaseDataAccessClass.GetExecutingContextString("IDataRepository.PartialUpdateRecByGuidAsync")));
        }

        // ================================================================================================
        async Task<BaseResult> IDataRepository.SaveAsync(IEnumerable<BaseClass> p_rptExportCollection, bool p_returnCollection, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // The time of day with seven fractional digits, such as 14:05:09.1234567, names the
            // snapshot each item takes through SaveState in the helpers before it is written. On
            // failure, RestoreState is called on every input item with this same name.
            string stateName = System.DateTime.Now.ToString("HH:mm:ss.fffffff");
            bool rollback = false;
            BaseResult resultObject;

            if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString))
            {
                return new BaseResult("IDataRepository.SaveAsync", -1, "Connection string was empty when it should not be.");
            }
            if (p_rptExportCollection == null)
            {
                return new BaseResult("IDataRepository.SaveAsync", -2, "Collection passed in was null");
            }

            // The usual ownership rule applies. No null check on m_transactionObject follows here,
            // but each internal helper returns -1 when it is null, and a negative code takes the
            // rollback path.
            if (string.IsNullOrWhiteSpace(Options.TransactionID))
            {
                resultObject = await ((IDataRepository)this).BeginTransactionAsync();
                if (resultObject.IsError)
                {
                    return resultObject;
                }
                m_useSharedTransaction = false;
            }
            else
            {
                resultObject = await GetTransactionAsync(Options.TransactionID);
                if (resultObject.IsError)
                {
                    return new BaseResult("IDataRepository.SaveAsync", -3, "Unable to find transaction (" + Options.TransactionID + ")");
                }
                m_useSharedTransaction = true;
            }

            var addRecords = new BusinessObjects.RptExportCollection();
            var updateRecords = new BusinessObjects.RptExportCollection();
            var deleteRecords = new BusinessObjects.RptExportCollection();

            if (p_rptExportCollection == null)
            {
                return new BaseResult("IDataRepository.SaveAsync", 1, "Rpt Exports passed in is null.");
            }

            try
            {
                // Items are sorted without touching the database. Anything marked for deletion
                // goes to deletes regardless of other changes, modified new items go to adds,
                // other modified items to updates, and unmodified items are skipped. An item not
                // ready for saving ends the call with -3 before any helper has written to the
                // database.
                foreach (var tempItem in p_rptExportCollection.Cast<BusinessObjects.RptExport>())
                {
                    if (tempItem.DeletedState == BusinessObjects.RptExport.DeletedStates.MarkedForDeletion)
                    {
                        deleteRecords.Add(tempItem);
                    }
                    else if (tempItem.AnyModified)
                    {
                        if (!tempItem.IsReadyForSave())
                        {
                            return new BaseResult("IDataRepository.SaveAsync", -3, "RptExport wasn't ready to be saved.", BaseDataAccessClass.GetExecutingContextString("IDataRepository.SaveAsync"));
                        }
                        if (tempItem.IsNew())
                        {
                            addRecords.Add(tempItem);
                        }
                        else
                        {
                            updateRecords.Add(tempItem);
                        }
                    }
                }
                // Batches run in a fixed order, deletes then updates then adds, all in the one
                // transaction. The first helper result with a negative code is returned as it is,
                // after the finally block has handled the rollback and the restore.
                if (deleteRecords.Count > 0)
                {
                    resultObject = await DeleteAsyncInternal(deleteRecords, stateName, p_cancellationToken, p_progressCallback);
                    if (resultObject.ResultCode < 0)
                    {
                        rollback = true;
                        return resultObject;
                    }
                }

                if (updateRecords.Count > 0 && !rollback)
                {
                    resultObject = await UpdateAsyncInternal(updateRecords, stateName, p_cancellationToken, p_progressCallback);
                    if (resultObject.ResultCode < 0)
                    {
                        rollback = true;
                        return resultObject;
                    }
                }

                if (addRecords.Count > 0 && !rollback)
                {
                    resultObject = await AddAsyncInternal(addRecords, stateName, p_cancellationToken, p_progressCallback);
                    if (resultObject.ResultCode < 0)
                    {
                        rollback = true;
                        return resultObject;
                    }
                }

            }
            catch (Exception ex)
            {
                rollback = true;
                return new BaseResult("IDataRepository.SaveAsync", -4, "Exception: " + ex, BaseDataAccessClass.GetExecutingContextString("IDataRepository.SaveAsync"));
            }
            finally
            {
                // The finally block runs on every exit from the try, early returns included. When
                // rollback is set, an owned transaction is rolled back and a joined one only
                // stamped, and item states are restored either way. Otherwise an owned transaction
                // is committed.
                if (rollback)
                {
                    if (!m_useSharedTransaction)
                    {
                        await ((IDataRepository)this).RollbackTransactionAsync();
                    }
                    else
                    {
                        if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                    }

                    // Every item in the input is restored, not only those in the failing batch, so
                    // deletes and updates that succeeded earlier in this call are put back in
                    // memory as well.
                    foreach (BusinessObjects.RptExport tempItem in p_rptExportCollection.Cast<BusinessObjects.RptExport>())
                    {
                        tempItem.RestoreState(stateName);
                    }
                }
                else
                {
                    if (!m_useSharedTransaction)
                    {
                        // The commit result replaces resultObject, so a failed commit is caught by
                        // the IsError test after the finally block and returned instead of
                        // success.
                        resultObject = await ((IDataRepository)this).CommitTransactionAsync();
                    }
                    else
                    {
                        if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                    }
                }
            }
            if (resultObject.IsError)
            {
                return resultObject;
            }
            // Code 0 is returned both after real writes and for an input with nothing modified or
            // marked for deletion.
            return new BaseResult("IDataRepository.SaveAsync", 0, "Rpt Exports Saved.");

        }

        // ================================================================================================
        async Task<BaseResult> IDataRepository.FindAsync(CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Runs the find procedure with the search parameters currently in Options and returns
            // full items in SearchResult state, which the save path accepts.
            return await ExecuteSearchableStoredProcedureDbAsync("[brilavio_FindRptExports]", BusinessObjects.RptExport.LoadedStates.SearchResult, p_cancellationToken, p_progressCallback);
        }


        // ================================================================================================
        async Task<BaseResult> IDataRepository.LookupAsync(CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Follows the same path as FindAsync, but items come back in Lookup state.
            // AddAsyncInternal, UpdateAsyncInternal and IdentityInsertAsync refuse such items, so
            // they must be reloaded in full before they can be saved.
            return await ExecuteSearchableStoredProcedureDbAsync("[brilavio_LookupRptExports]", BusinessObjects.RptExport.LoadedStates.Lookup, p_cancellationToken, p_progressCallback);
        }

        // ================================================================================================
        async Task<BaseResult> IDataRepository.QueryAsync(string p_query, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Clearing first discards any search parameters the caller set beforehand, so the
            // query procedure receives only this WhereClause value. The cleared Options stay that
            // way for later calls.
            Options.SearchParameters.Clear();
            Options.SearchParameters.Set("WhereClause", p_query);
            return await ExecuteSearchableStoredProcedureDbAsync("[brilavio_QueryRptExports]", BusinessObjects.RptExport.LoadedStates.SearchResult, p_cancellationToken, p_progressCallback);
        }

        // ================================================================================================
        async Task<BaseResult> IDataRepository.QueryLookupAsync(string p_query, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Same clearing and WhereClause as QueryAsync, but the items come back in Lookup state
            // and so cannot be saved directly.
            Options.SearchParameters.Clear();
            Options.SearchParameters.Set("WhereClause", p_query);
            return await ExecuteSearchableStoredProcedureDbAsync("[brilavio_QueryLookupRptExports]", BusinessObjects.RptExport.LoadedStates.Lookup, p_cancellationToken, p_progressCallback);
        }


        // ================================================================================================
        async Task<BaseResult> IDataRepository.ExecuteSqlAsync(string p_sql, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Passes the statement straight to ExecuteSqlStatementAsync; this class adds no
            // transaction handling or result wrapping around it.
            return await ExecuteSqlStatementAsync(p_sql, p_cancellationToken, p_progressCallback);
        }


        // ================================================================================================
        async Task<BaseResult> IDataRepository.ExecuteRawSqlAsync(string p_sql, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Passes the statement straight to ExecuteRawSqlStatementAsync, the same call
            // GetCountAsync uses for its count query.
            return await ExecuteRawSqlStatementAsync(p_sql, p_cancellationToken, p_progressCallback);
        }

        #endregion

        #region << Private Methods >>



        // ========================================================================
        async private Task<BaseResult> AddAsyncInternal(
            IEnumerable<BaseClass> p_rptExportCollection,
            string p_stateName, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {

            // Inserts each new item through the add procedure inside the transaction set up by
            // SaveAsync. It never commits or rolls back itself: once the command exists, each exit
            // only refreshes LastUsed, and SaveAsync decides the outcome from the returned code. A
            // positive status is the new identity, and a zero or negative status stops the batch.
            BusinessObjects.RptExport? processingItem = null;
            string errorMessage = "";
            int rc = 0;
            BaseResult resultObject;

            if (m_transactionObject == null)
            {
                return new BaseResult("AddAsyncInternal", -1, "Transaction was null when it should not be.");
            }


            if (p_rptExportCollection == null)
            {
                return new BaseResult("AddAsyncInternal", -2, "Invalid p_rptExportCollection object passed in.", BaseDataAccessClass.GetExecutingContextString("AddAsyncInternal"));
            }

            try
            {
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.Connection = m_transactionObject.Connection;
                    sqlCmd.Transaction = m_transactionObject.Transaction;
                    sqlCmd.CommandTimeout = ConnectionOptions.CommandTimeout;
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.CommandText = "[brilavio_AddRptExport]";

                    resultObject = CreateParameterList(sqlCmd, p_cancellationToken, p_progressCallback);
                    if (resultObject.IsError)
                    {
                        return resultObject;
                    }
                    sqlCmd.Prepare();
                    // The adding user id is set once on a parameter that CreateParameterList is
                    // relied on to have created. If @OperationAddedByID is missing, the indexer
                    // throws and the catch returns -4.
                    sqlCmd.Parameters["@OperationAddedByID"].Value = Options.UserID;

                    foreach (var tempItem in p_rptExportCollection.Cast<BusinessObjects.RptExport>())
                    {
                        if (p_cancellationToken.IsCancellationRequested)
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            return new BaseResult("AddAsyncInternal", -3, "Add Canceled", BaseDataAccessClass.GetExecutingContextString("AddAsyncInternal"));
                        }

                        // The snapshot is taken before any check on the item, so SaveAsync can
                        // restore it under p_stateName whatever happens to the item next.
                        tempItem.SaveState(p_stateName);

                        processingItem = tempItem;

                        // Lookup-state items are refused with -4; the same code is used for
                        // exceptions, so the message is what tells the two apart.
                        if (tempItem.LoadedState == BusinessObjects.RptExport.LoadedStates.Lookup)
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            return new BaseResult("AddAsyncInternal", -4, "Cannot add a partially loaded object.", BaseDataAccessClass.GetExecutingContextString("AddAsyncInternal"));
                        }

                        resultObject = LoadParametersFromObject(tempItem, sqlCmd.Parameters, null, p_cancellationToken, p_progressCallback);
                        if (resultObject.IsError)
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            return resultObject;
                        }
                        DbTimer.Start();
                        await sqlCmd.ExecuteNonQueryAsync(p_cancellationToken);
                        DbTimer.Stop();
                        rc = 0;
                        object tempObject = sqlCmd.Parameters["@RETURN_VALUE"].Value;
                        // The status is parsed from its text; if it does not parse, the call
                        // returns -1 with the procedure name in the message.
                        if (!int.TryParse(tempObject.ToString(), out rc))
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            return new BaseResult(-1,
                                "Could not convert the return value (" + tempObject + ") to an integer from the stored procedure (" + sqlCmd.CommandText + ").");
                        }
                        // For example, if the procedure returns 42 for a new row, the item's
                        // exportId becomes 42 and its UtcTimestamp takes the @UtcTimestamp output,
                        // both written while ObjectLocked is set. SaveChildRecordsAsync then runs,
                        // and AnyModified is cleared.
                        if (rc > 0)
                        {
                            tempItem.ObjectLocked = true;
                            tempItem.exportId = rc;
                            tempItem.UtcTimestamp = Convert.ToDateTime(sqlCmd.Parameters["@UtcTimestamp"].Value);
                            tempItem.ObjectLocked = false;

                            resultObject = await SaveChildRecordsAsync(tempItem, p_cancellationToken, p_progressCallback);
                            if (resultObject.IsError)
                            {
                                if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                                return resultObject;
                            }
                            tempItem.AnyModified = false;
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }

                    // The messages match IdentityInsertAsync's, except that -999 has no entry here
                    // and any positive status reads "Rpt Export Added.".
                    switch (rc)
                    {
                        case -998:
                            errorMessage = "This record has been modified by another user.  You must reload this record to update it.";
                            break;
                        case -3: errorMessage = "export Id is required. [exportId=" + processingItem?.exportId + "] ";
                            break;
                        case -7: errorMessage = "create Time is required. [createTime=" + processingItem?.createTime + "] ";
                            break;
                        case -1: errorMessage = "owner Type is required. [ownerType=" + processingItem?.ownerType + "] ";
                            break;
                        case -2: errorMessage = "owner Id is required. [ownerId=" + processingItem?.ownerId + "] ";
                            break;
                        case -5: errorMessage = "link Type is required. [linkType=" + processingItem?.linkType + "] ";
                            break;
                        case -6: errorMessage = "link Id is required. [linkId=" + processingItem?.linkId + "] ";
                            break;
                        case -12: errorMessage = "file Format is required. [fileFormat=" + processingItem?.fileFormat + "] ";
                            break;
                        case -8: errorMessage = "status is required. [status=" + processingItem?.status + "] ";
                            break;
                        case -10: errorMessage = "status Ex is required. [statusEx=" + processingItem?.statusEx + "] ";
                            break;

                        default:
                            if (rc > 0)
                            {
                                errorMessage = "Rpt Export Added.";
                            }
                            else errorMessage = "Unknown Error Code: " + rc + "(Rpt Export Key: "
                                        + processingItem?.exportId + ")";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                return new BaseResult("AddAsyncInternal", -4, "Exception: " + ex,
                                BaseDataAccessClass.GetExecutingContextString("AddAsyncInternal"));
            }

            // Success returns code 0 with the last new identity as data. SaveAsync looks only at
            // ResultCode, so that data goes no further.
            if (rc > 0)
            {
                return new BaseResult("AddAsyncInternal", 0, errorMessage, rc);
            }
            else
            {
                return new BaseResult("AddAsyncInternal", rc, errorMessage, processingItem);
            }
        }

        // ================================================================================================
        async private Task<BaseResult> UpdateAsyncInternal(
            IEnumerable<BaseClass> p_rptExportCollection,
            string p_stateName, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {

            // Updates each modified item through the update procedure inside SaveAsync's
            // transaction, leaving commit or rollback to SaveAsync. Unlike AddAsyncInternal, it
            // also requires m_transactionObject.Transaction to be set. Positive statuses keep the
            // loop going, and a zero or negative status stops it.
            BusinessObjects.RptExport? processingItem = null;
            string errorMessage = "";
            int rc = 0;
            BaseResult resultObject;

            if (m_transactionObject == null || m_transactionObject.Transaction == null)
            {
                return new BaseResult("UpdateAsyncInternal", -1, "Transaction was null when it should not be.");
            }

            if (p_rptExportCollection == null)
            {
                return new BaseResult("UpdateAsyncInternal", -2, "Invalid p_rptExportCollection object passed in.", BaseDataAccessClass.GetExecutingContextString("UpdateAsyncInternal"));
            }

            try
            {
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.Connection = m_transactionObject.Connection;
                    sqlCmd.Transaction = m_transactionObject.Transaction;
                    sqlCmd.CommandTimeout = ConnectionOptions.CommandTimeout;
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.CommandText = "[brilavio_UpdateRptExport]";

                    resultObject = CreateParameterList(sqlCmd, p_cancellationToken, p_progressCallback);
                    if (resultObject.IsError)
                    {
                        return resultObject;
                    }
                    sqlCmd.Prepare();
                    // The updating user id is set once for the batch on a parameter that
                    // CreateParameterList must have created; if it is missing, the indexer throws
                    // and the call returns -5.
                    sqlCmd.Parameters["@OperationUpdatedByID"].Value = Options.UserID;

                    foreach (var tempItem in p_rptExportCollection.Cast<BusinessObjects.RptExport>())
                    {
                        if (p_cancellationToken.IsCancellationRequested)
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            return new BaseResult("IDataRepository.UpdateAsyncInternal", -3, "Update Canceled", BaseDataAccessClass.GetExecutingContextString("IDataRepository.UpdateAsyncInternal"));
                        }

                        // Each item is snapshotted under the shared state name before it is
                        // checked or written, so SaveAsync can restore it.
                        tempItem.SaveState(p_stateName);

                        processingItem = tempItem;

                        // Lookup-state items are refused with -4, because such an item was loaded
                        // in the reduced Lookup form.
                        if (tempItem.LoadedState == BusinessObjects.RptExport.LoadedStates.Lookup)
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            return new BaseResult("IDataRepository.UpdateAsyncInternal", -4, "Cannot update a partially loaded object.", BaseDataAccessClass.GetExecutingContextString("IDataRepository.UpdateAsyncInternal"));
                        }

                        resultObject = LoadParametersFromObject(tempItem, sqlCmd.Parameters, null, p_cancellationToken, p_progressCallback);
                        if (resultObject.IsError)
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            return resultObject;
                        }
                        DbTimer.Start();
                        await sqlCmd.ExecuteNonQueryAsync(p_cancellationToken);
                        DbTimer.Stop();
                        rc = 0;
                        object tempObject = sqlCmd.Parameters["@RETURN_VALUE"].Value;
                        if (!int.TryParse(tempObject.ToString(), out rc))
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            return new BaseResult(-1,
                                "Could not convert the return value (" + tempObject + ") to an integer from the stored procedure (" + sqlCmd.CommandText + ").");
                        }
                        // A positive status refreshes the item's UtcTimestamp from the procedure's
                        // output while ObjectLocked is set. The exportId is left unchanged, and
                        // child records and AnyModified are handled as in the add path.
                        if (rc > 0)
                        {
                            tempItem.ObjectLocked = true;
                            tempItem.UtcTimestamp = Convert.ToDateTime(sqlCmd.Parameters["@UtcTimestamp"].Value);
                            tempItem.ObjectLocked = false;

                            resultObject = await SaveChildRecordsAsync(tempItem, p_cancellationToken, p_progressCallback);
                            if (resultObject.IsError)
                            {
                                if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                                return resultObject;
                            }
                            tempItem.AnyModified = false;
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                    // -998 reports a change by another user since the record was read. A positive
                    // final status other than 1 reaches the default branch: for example, a last
                    // status of 2 on item 9 returns code 0 with the message "Unknown Error Code:
                    // 2(Rpt Export Key: 9)".
                    switch (rc)
                    {
                        case -998:
                            errorMessage = "This record has been modified by another user.  You must reload this record to update it.";
                            break;
                        case -3: errorMessage = "export Id is required. [exportId=" + processingItem?.exportId + "] ";
                            break;
                        case -7: errorMessage = "create Time is required. [createTime=" + processingItem?.createTime + "] ";
                            break;
                        case -1: errorMessage = "owner Type is required. [ownerType=" + processingItem?.ownerType + "] ";
                            break;
                        case -2: errorMessage = "owner Id is required. [ownerId=" + processingItem?.ownerId + "] ";
                            break;
                        case -5: errorMessage = "link Type is required. [linkType=" + processingItem?.linkType + "] ";
                            break;
                        case -6: errorMessage = "link Id is required. [linkId=" + processingItem?.linkId + "] ";
                            break;
                        case -12: errorMessage = "file Format is required. [fileFormat=" + processingItem?.fileFormat + "] ";
                            break;
                        case -8: errorMessage = "status is required. [status=" + processingItem?.status + "] ";
                            break;
                        case -10: errorMessage = "status Ex is required. [statusEx=" + processingItem?.statusEx + "] ";
                            break;

                        default:
                            if (rc == 1)
                            {
                                errorMessage = "Rpt Export Updated.";
                            }
                            else errorMessage = "Unknown Error Code: " + rc + "(Rpt Export Key: "
                                        + processingItem?.exportId + ")";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                return new BaseResult("UpdateAsyncInternal", -5, "Exception: " + ex,
                                BaseDataAccessClass.GetExecutingContextString("UpdateAsyncInternal"));
            }

            if (rc > 0)
            {
                return new BaseResult("UpdateAsyncInternal", 0, errorMessage, rc);
            }
            else
            {
                return new BaseResult("UpdateAsyncInternal", rc, errorMessage, processingItem);
            }
        }

        // ================================================================================================
        async private Task<BaseResult> DeleteAsyncInternal(
            IEnumerable<BaseClass> p_rptExportCollection,
            string p_stateName, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {

            // Deletes items marked for deletion inside SaveAsync's transaction, leaving commit or
            // rollback to SaveAsync. Unlike DeleteAsync, it snapshots each item first, parses the
            // status as text, and marks the item Deleted after a non-negative status.
            BusinessObjects.RptExport? processingItem = null;
            string errorMessage = "";
            int rc = 0;

            // The user id is checked before the transaction, so a missing user id is reported as
            // -3 even when no transaction exists. The same -3 is used for cancellation below.
            if (Options.FailOnMissingUserID && string.IsNullOrWhiteSpace(Options.UserID))
            {
                return new BaseResult("DeleteAsyncInternal", -3, "DeletedByID was not provided.", BaseDataAccessClass.GetExecutingContextString("DeleteAsyncInternal"));
            }

            if (m_transactionObject == null || m_transactionObject.Transaction == null)
            {
                return new BaseResult("DeleteAsyncInternal", -1, "Transaction was null when it should not be.");
            }

            if (p_rptExportCollection == null)
            {
                return new BaseResult("DeleteAsyncInternal", -2, "Invalid p_rptExportCollection object passed in.", BaseDataAccessClass.GetExecutingContextString("DeleteAsyncInternal"));
            }

            try
            {
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.Connection = m_transactionObject.Connection;
                    sqlCmd.Transaction = m_transactionObject.Transaction;
                    sqlCmd.CommandTimeout = ConnectionOptions.CommandTimeout;
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.CommandText = "[brilavio_DeleteRptExport]";

                    sqlCmd.Parameters.Add(new SqlParameter("@OperationDeletedByID", SqlDbType.VarChar, 50, "OperationDeletedByID"));
                    sqlCmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                    sqlCmd.Parameters.Add(new SqlParameter("@exportId", SqlDbType.Int, 4, "exportId"));
                    sqlCmd.Prepare();

                    sqlCmd.Parameters["@OperationDeletedByID"].Value = Options.UserID;
                    foreach (var tempItem in p_rptExportCollection.Cast<BusinessObjects.RptExport>())
                    {
                        if (p_cancellationToken.IsCancellationRequested)
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            return new BaseResult("DeleteAsyncInternal", -3, "Delete Canceled", BaseDataAccessClass.GetExecutingContextString("DeleteAsyncInternal"));
                        }

                        // The snapshot is taken before the delete runs, so SaveAsync's
                        // RestoreState can bring back the item's earlier DeletedState if a later
                        // batch fails.
                        tempItem.SaveState(p_stateName);

                        processingItem = tempItem;
                        DbTimer.Start();
                        sqlCmd.Parameters["@exportId"].Value = tempItem.exportId;
                        await sqlCmd.ExecuteNonQueryAsync(p_cancellationToken);
                        DbTimer.Stop();
                        rc = 0;
                        object tempObject = sqlCmd.Parameters["@RETURN_VALUE"].Value;
                        if (!int.TryParse(tempObject.ToString(), out rc))
                        {
                            if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                            return new BaseResult(-1,
                                "Could not convert the return value (" + tempObject + ") to an integer from the stored procedure (" + sqlCmd.CommandText + ").");
                        }
                        // As in DeleteByIdAsync, the procedure's 0 or 1 both mean the record was deleted.
                        if (rc >= 0)
                        {
                            // DeletedState changes only in memory here; SaveAsync calls
                            // RestoreState on this item if a later batch in the same save fails.
                            tempItem.DeletedState = BusinessObjects.RptExport.DeletedStates.Deleted;
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }

                    // The field-required messages are shared with add and update. Statuses 0 and 1
                    // both read "Rpt Export Deleted.".
                    switch (rc)
                    {
                        case -3: errorMessage = "export Id is required. [exportId=" + processingItem?.exportId + "] ";
                            break;
                        case -7: errorMessage = "create Time is required. [createTime=" + processingItem?.createTime + "] ";
                            break;
                        case -1: errorMessage = "owner Type is required. [ownerType=" + processingItem?.ownerType + "] ";
                            break;
                        case -2: errorMessage = "owner Id is required. [ownerId=" + processingItem?.ownerId + "] ";
                            break;
                        case -5: errorMessage = "link Type is required. [linkType=" + processingItem?.linkType + "] ";
                            break;
                        case -6: errorMessage = "link Id is required. [linkId=" + processingItem?.linkId + "] ";
                            break;
                        case -12: errorMessage = "file Format is required. [fileFormat=" + processingItem?.fileFormat + "] ";
                            break;
                        case -8: errorMessage = "status is required. [status=" + processingItem?.status + "] ";
                            break;
                        case -10: errorMessage = "status Ex is required. [statusEx=" + processingItem?.statusEx + "] ";
                            break;

                        default:
                            if (rc == 0 || rc == 1)
                            {
                                errorMessage = "Rpt Export Deleted.";
                            }
                            else errorMessage = "Unknown Error Code: " + rc + "(Rpt Export Key: "
                                        + processingItem?.exportId + ")";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (m_transactionObject != null) { m_transactionObject.LastUsed = System.DateTime.Now; }
                return new BaseResult("DeleteAsyncInternal", -5, "Exception: " + ex,
                                BaseDataAccessClass.GetExecutingContextString("DeleteAsyncInternal"));
            }

            // Status 1 returns code 0 with 1 as data, while status 0 goes to the else branch and
            // returns code 0 with the item as data. SaveAsync only tests for a negative code, so
            // it treats both as success.
            if (rc > 0)
            {
                return new BaseResult("DeleteAsyncInternal", 0, errorMessage, rc);
            }
            else
            {
                return new BaseResult("DeleteAsyncInternal", rc, errorMessage, processingItem);
            }

        }

        // ========================================================================
        BaseResult LoadChildRecords(BusinessObjects.RptExport p_item, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Returns success without reading anything. LoadRecord calls it when Options ask for
            // child records, then adds up any timing entries found in its AdditionalData.
            return new BaseResult("IDataRepository.LoadChildRecords", 0, "");
        }

        // ========================================================================
        async Task<BaseResult> LoadChildRecordsAsync(BusinessObjects.RptExport p_item, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Async counterpart that also returns success without reading anything.
            return await Task.FromResult(new BaseResult("IDataRepository.LoadChildRecordsAsync", 0, ""));
        }

        // ========================================================================
        async Task<BaseResult> SaveChildRecordsAsync(BusinessObjects.RptExport p_item, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Returns success without writing. AddAsyncInternal and UpdateAsyncInternal call it
            // after each stored item and would stop their batch on an error result from it.
            return await Task.FromResult(new BaseResult("IDataRepository.SaveChildRecordsAsync", 0, ""));
        }


        // ========================================================================
        // ========================================================================
        async Task<BaseResult> IdentityInsertChildRecordsAsync(BusinessObjects.RptExport p_item, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Returns success without writing. IdentityInsertAsync calls it after each stored item
            // and rolls back an owned transaction on an error result.
            return await Task.FromResult(new BaseResult(0, ""));
        }

        // ================================================================================================
        async Task<BaseResult> ExecuteSearchableStoredProcedureDbAsync(string p_storedProcedureName, BusinessObjects.RptExport.LoadedStates p_loadedState, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Shared read path for find, lookup and both query methods. It builds a
            // stored-procedure command, creates its parameters, fills them through
            // LoadSearchParameters, and returns ExecuteSqlCommandAsync's result, whose data is the
            // loaded collection. It never begins a transaction: it uses a private connection
            // unless Options.TransactionID names one to join.
            var tempItems = new BusinessObjects.RptExportCollection();
            SqlConnection? tempConnection = null;

            if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString))
            {
                return new BaseResult("IDataRepository.ExecuteSearchableStoredProcedureDbAsync", -1, "ConnectionString was empty when it should not be.");
            }

            if (string.IsNullOrWhiteSpace(Options.TransactionID))
            {
                tempConnection = new SqlConnection(ConnectionOptions.ConnectionString);
            }
            else
            {
                var resultObject = await GetTransactionAsync(Options.TransactionID);
                if (resultObject.IsError)
                {
                    // A transaction that cannot be found is reported as -1, the same code as an
                    // empty connection string, and the message is what separates the two.
                    return new BaseResult(-1, "Unable to get transaction.");
                }
            }

            try
            {
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    if (!string.IsNullOrWhiteSpace(Options.TransactionID))
                    {
                        if (m_transactionObject == null)
                        {  // This should never happen.
                            return new BaseResult("IDataRepository.ExecuteSearchableStoredProcedureDbAsync", -2, "Could not create or find transaction (" + Options.TransactionID + ")");
                        }
                        sqlCmd.Connection = m_transactionObject.Connection;
                        sqlCmd.Transaction = m_transactionObject.Transaction;
                    }
                    else
                    {
                        sqlCmd.Connection = tempConnection;
                    }

                    sqlCmd.CommandTimeout = ConnectionOptions.CommandTimeout;
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.CommandText = p_storedProcedureName;

                    // A failure from CreateParameterList or LoadSearchParameters is returned
                    // directly. No transaction is involved, and the finally block still disposes
                    // the private connection.
                    var resultObject = CreateParameterList(sqlCmd, p_cancellationToken, p_progressCallback);
                    if (resultObject.IsError)
                    {
                        return resultObject;
                    }
                    resultObject = LoadSearchParameters(sqlCmd, p_cancellationToken, p_progressCallback);
                    if (resultObject.IsError)
                    {
                        return resultObject;
                    }

                    // Awaiting inside the try keeps the private connection alive until loading has
                    // finished; the finally block disposes it only afterwards.
                    return await ExecuteSqlCommandAsync(sqlCmd, tempItems, p_loadedState, p_cancellationToken, p_progressCallback);
                }
            }
            catch (Exception ex)
            {
                return new BaseResult("IDataRepository.ExecuteSearchableStoredProcedureDbAsync", -3, "Exception: " + ex,
                                BaseDataAccessClass.GetExecutingContextString("ExecuteSearchableStoredProcedureDbAsync"));
            }
            finally
            {
                tempConnection?.Dispose();
            }
        }


        // ========================================================================
        async private Task<BaseResult> ExecuteSqlCommandAsync(SqlCommand p_sqlCmd, BusinessObjects.RptExportCollection? p_itemCollection, BusinessObjects.RptExport.LoadedStates p_loadedState, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            // Executes a prepared command, feeds its reader to LoadRecordsAsync, and wraps the
            // outcome. Items loaded without a warning give code 0 with the collection. Items
            // loaded under a warning give 1 with the collection. No items give 1 with an empty
            // collection. Error results from loading are returned as they are.
            SqlDataReader? tempDataReader = null;
            int childDbTime = 0;
            bool closeConnection = false;

            if (p_itemCollection == null)
            {
                return new BaseResult("IDataRepository.ExecuteSqlCommandAsync", -1, "p_itemCollection is null!", BaseDataAccessClass.GetExecutingContextString("ExecuteSqlCommandAsync"));
            }

            if (p_sqlCmd == null)
            {
                return new BaseResult("IDataRepository.ExecuteSqlCommandAsync", -2, "Connection was null when it should not be.");
            }

            BaseResult resultObject;
            try
            {
                if (p_itemCollection == null)
                {
                    return new BaseResult("IDataRepository.ExecuteSqlCommandAsync", -3, "p_itemCollection is null!", BaseDataAccessClass.GetExecutingContextString("ExecuteSqlCommandAsync"));
                }

                if (p_sqlCmd == null)
                {
                    return new BaseResult("IDataRepository.ExecuteSqlCommandAsync", -4, "Connection was null when it should not be.");
                }

                // The connection is opened only when no transaction is set and it is closed.
                // closeConnection records that, so the finally block closes exactly what this
                // method opened and leaves a transaction's connection alone.
                if (string.IsNullOrWhiteSpace(Options.TransactionID))
                {
                    if (p_sqlCmd.Connection?.State == ConnectionState.Closed)
                    {
                        p_sqlCmd.Connection?.Open();
                        closeConnection = true;
                    }
                }
                RecordCount = 0;
                DbTimer.Start();
                // ExecuteReader runs synchronously inside this async method, so the calling thread
                // waits while the query runs; DbTimer measures only this execution.
                tempDataReader = p_sqlCmd.ExecuteReader();
                DbTimer.Stop();

                if (tempDataReader == null)
                {
                    return new BaseResult("IDataRepository.ExecuteSqlCommandAsync", -5, "ExecuteSqlCommandAsync could not get the DataReader after executing the query.", BaseDataAccessClass.GetExecutingContextString("ExecuteSqlCommandAsync"));
                }

                // A cancellation noticed after execution returns code 1 with no data, and the
                // finally block still closes the reader and any connection this method opened.
                if (p_cancellationToken.IsCancellationRequested)
                {
                    return new BaseResult("IDataRepository.ExecuteSqlCommandAsync", 1, "ExecuteSqlCommandAsync canceled.");
                }

                // ParseChildrenToLoad runs before any row is converted, so LoadRecord sees its
                // effect on every row it loads.
                ParseChildrenToLoad();

                resultObject = await LoadRecordsAsync(tempDataReader, p_itemCollection, p_loadedState, p_cancellationToken, p_progressCallback);
                if (resultObject.IsError)
                {
                    return resultObject;
                }
            }
            catch (Exception ex)
            {
                return new BaseResult("IDataRepository.ExecuteSqlCommandAsync", -6, "Error Encountered. Error: " + ex.Message,
                    BaseDataAccessClass.GetExecutingContextString("ExecuteSqlCommandAsync"));
            }
            finally
            {
                tempDataReader?.Close();
                if (closeConnection)
                {
                    p_sqlCmd.Connection?.Close();
                }
            }

            // The wrapping below runs after the finally block has closed the reader and
            // connection. All rows are already in p_itemCollection by then, so nothing more is
            // read.
            if (p_itemCollection.Count > 0)
            {
                if (resultObject.IsWarning)
                {
                    // keep the result type and update the return result from the query (e.g. Timeout)
                    resultObject = new BaseResult("IDataRepository.ExecuteSqlCommandAsync", 1, resultObject.Message, p_itemCollection);
                    resultObject.AdditionalData.Add(new GenericLookupItem { ItemText = "ChildDBTime", ItemValue = childDbTime.ToString() });
                }
                else
                {
                    resultObject = new BaseResult("IDataRepository.ExecuteSqlCommandAsync", 0, "Results found", p_itemCollection);
                    resultObject.AdditionalData.Add(new GenericLookupItem { ItemText = "ChildDBTime", ItemValue = childDbTime.ToString() });
                }
            }
            else
            {
                // An empty result is code 1 rather than an error. GetByIdAsync relies on this,
                // turning an empty collection into its own -6 or code 1 result.
                resultObject = new BaseResult("IDataRepository.ExecuteSqlCommandAsync", 1, "No Results found", p_itemCollection);
                resultObject.AdditionalData.Add(new GenericLookupItem { ItemText = "ChildDBTime", ItemValue = childDbTime.ToString() });
            }
            return resultObject;
        }


        // ========================================================================
        BaseResult LoadRecord(DataRow p_dataRow, BusinessObjects.RptExport.LoadedStates p_loadedState)
        // ========================================================================
        {
            // Turns one DataRow into a new RptExport. Values are copied by LoadValuesInObject
            // while ObjectLocked is set, and child records are loaded when
            // Options.LoadChildRecords is true or ChildrenToLoad is non-empty. Then the loaded
            // state is stamped and AnyModified cleared. It runs on the worker tasks of
            // LoadRecordsAsync and passes CancellationToken.None and no progress callback to
            // LoadChildRecords.
            BaseResult? resultObject = null;
            BusinessObjects.RptExport tempItem = new BusinessObjects.RptExport();
            string type = "";
            int childDBTime = 0;

            tempItem.ObjectLocked = true;
            resultObject = LoadValuesInObject(tempItem, p_dataRow, null);
            if (resultObject.IsError)
            {
                return resultObject;
            }
            if (Options.LoadChildRecords || Options.ChildrenToLoad != "")
            {
                resultObject = LoadChildRecords(tempItem, CancellationToken.None, null);
                if (resultObject.IsError)
                {
                    return resultObject;
                }
                foreach (var item in resultObject.AdditionalData)
                {
                    // Timing entries are matched after trimming and upper-casing. For example, an
                    // entry " ChildDbTime " with value 15 adds 15, and a null value counts as 0.
                    type = item.ItemText.Trim().ToUpper();
                    if (type == "CHILDDBTIME" || type == "DBTIME")
                    {
                        childDBTime += Int32.Parse(item.ItemValue?.ToString() ?? "0");
                    }
                }
            }


            // The state is stamped and the lock released only after all values and children are in
            // place; AnyModified is then cleared so the new object does not count as edited.
            tempItem.LoadedState = p_loadedState;
            tempItem.ObjectLocked = false;
            tempItem.AnyModified = false;

            return new BaseResult("IDataRepository.LoadRecord", 0, "", tempItem);
        }


        // ================================================================================================
        async private Task<BaseResult> LoadRecordsAsync(SqlDataReader p_dataReader, BusinessObjects.RptExportCollection p_itemCollection, BusinessObjects.RptExport.LoadedStates p_loadedState, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ================================================================================================
        {
            // Turns reader rows into RptExport objects in two phases. First all rows are copied
            // into a DataTable on the calling flow; then each row is converted by LoadRecord on
            // its own task, with a semaphore limiting how many conversions run at once. Successful
            // items are added in row order, failures are gathered and returned together as -3, and
            // reaching Options.MaxResults is reported as Options.MaxResultBehavior sets.
            List<BaseResult>? failedResults = new List<BaseResult>();
            List<Task<BaseResult>>? tasks = null;
            DataTable? tempDataTable = null;
            SemaphoreSlim? semaphore = null;
            long recordCountToReturn = 0;
            long recordsRead = 0;
            long maxResults = 0;
            int fieldCount = 0;
            bool maxRecordsHit = false;

            if (p_dataReader == null)
            {
                return new BaseResult("IDataRepository.LoadRecordsAsync", -1, "Invalid Data Reader!", BaseDataAccessClass.GetExecutingContextString("LoadRecordsAsync"));
            }

            if (p_itemCollection == null)
            {
                return new BaseResult("IDataRepository.LoadRecordsAsync", -2, "p_itemCollection is null!", BaseDataAccessClass.GetExecutingContextString("LoadRecordsAsync"));
            }


            DataLoadingTimer.Start();
            // MaxResults of 0 means no limit, and DataTable.Load pulls in every row at once. Any
            // other value copies rows one at a time through ReadAsync, so reading can stop at the
            // limit and observe the cancellation token.
            if (Options.MaxResults == 0)
            {
                tempDataTable = new DataTable();
                tempDataTable.BeginLoadData();
                tempDataTable.Load(p_dataReader);
                tempDataTable.EndLoadData();
                recordsRead = tempDataTable.Rows.Count;
            }
            else
            {
                tempDataTable = new DataTable();
                // Columns are created from the reader's schema, by name and .NET type, in ordinal
                // order, so the row[i] assignments below line up with the reader's fields.
                p_dataReader.GetColumnSchema().ToList<DbColumn>()
                    .ForEach(p_column => tempDataTable.Columns.Add(p_column.ColumnName, p_column.DataType));
                fieldCount = p_dataReader.FieldCount;
                maxResults = Options.MaxResults;

                while (await p_dataReader.ReadAsync(p_cancellationToken))
                {
                    DataRow row = tempDataTable.NewRow();
                    tempDataTable.Rows.Add(row);

                    for (int i = 0; i < fieldCount; i++)
                    {
                        row[i] = p_dataReader[i];
                    }
                    recordsRead++;
                    // For example, with MaxResults 3 and five rows available, rows one to three
                    // are copied, recordsRead reaches 3, maxRecordsHit is set, and the remaining
                    // rows are never read.
                    if (recordsRead >= maxResults && maxResults > 0)
                    {
                        maxRecordsHit = true;
                        break;
                    }
                }
            }
            DataLoadingTimer.Stop();
            recordCountToReturn = tempDataTable.Rows.Count;

            if (recordCountToReturn > 0)
            {
                if (recordCountToReturn > tempDataTable.Rows.Count)
                {
                    recordCountToReturn = tempDataTable.Rows.Count;
                }

                tasks = new List<Task<BaseResult>>();
                // With threading off (UseThreading false or DisableThreading true), the semaphore
                // admits one conversion at a time, so the row tasks run one after another.
                // Otherwise up to MaxThreadsAllowed conversions run together.
                if (!Options.UseThreading || Options.DisableThreading)
                {
                    semaphore = new SemaphoreSlim(1);
                }
                else
                {
                    semaphore = new SemaphoreSlim(Options.MaxThreadsAllowed);
                }
                DataProcessingTimer.Start();

                // The outer Task.Run only creates the per-row tasks, adding them to the list in
                // index order; their completion is awaited separately through Task.WhenAll.
                await Task.Run(() =>
                {
                    for (int i = 0; i < recordCountToReturn; i++)
                    {
                        // Have to create a local variable because of the delayed
                        // execution of the task.  The lambda expression uses the 
                        // variable that gets modified for subsequent loops in the 
                        // task.  This problem was not caught by Resharper.
                        int taskNumber = i;
                        tasks.Add(Task.Run(() =>
                        {
                            try
                            {
                                BaseResult? resultObject;
                                // Because the wait takes the token, a cancellation can end it by
                                // throwing. One noticed just after the wait turns the row into a
                                // -1 result instead.
                                semaphore.Wait(p_cancellationToken);
                                BusinessObjects.RptExport? tempItem = null;
                                if (p_cancellationToken.IsCancellationRequested)
                                {
                                    return new BaseResult(-1, "Canceled Task");
                                }

                                resultObject = LoadRecord(tempDataTable.Rows[taskNumber], p_loadedState);
                                if (resultObject.ResultType == BaseResult.ResultTypes.Error)
                                {
                                    return resultObject;
                                }
                                tempItem = (BusinessObjects.RptExport)resultObject.Data!;

                                // Progress is reported for rows whose index is a multiple of
                                // ShowProgressEveryNumberOfRecords. For example, with 100 and 250
                                // rows, reports come at indexes 0, 100 and 200, and they can
                                // arrive out of order because rows load concurrently.
                                if (p_progressCallback != null && taskNumber % Options.ShowProgressEveryNumberOfRecords == 0)
                                {
                                    p_progressCallback?.Report(new BaseDataAccessProgressInfo { CurrentRecord = taskNumber, TotalRecords = recordCountToReturn, Message = $"Loaded {taskNumber} of {recordCountToReturn} records." });
                                }
                                return new BaseResult(0, "", tempItem);
                            }
                            finally
                            {
                                semaphore.Release();
                            }
                        }));
                    }
                });
                // Task.WhenAll returns results in the order the tasks were added, which is row
                // order, so the collection keeps the reader's order no matter which task finished
                // first.
                var results = await Task.WhenAll(tasks);
                // The lock guards the caller's collection while it is filled; results that are
                // neither success nor error are left out of both lists.
                lock (p_itemCollection)
                {
                    foreach (var result in results)
                    {
                        if (result.ResultType == BaseResult.ResultTypes.Success)
                        {
                            p_itemCollection.Add((BusinessObjects.RptExport)result.Data!);
                        }
                        else if (result.ResultType == BaseResult.ResultTypes.Error)
                        {
                            failedResults.Add(result);
                        }
                    }
                }
                DataProcessingTimer.Stop();
                RecordCount = p_itemCollection.Count;
                // Any failed row fails the whole load with -3 and the list of row errors as data,
                // even though items from successful rows have already been added to
                // p_itemCollection.
                if (failedResults.Count > 0)
                {
                    return new BaseResult("IDataRepository.LoadRecordsAsync", -3, "LoadRecordsAsync Failed.  See Data for a list of errors.", failedResults);
                }
                else
                {
                    if (maxRecordsHit)
                    {
                        // When the limit was reached, Ignore returns plain success, Error returns
                        // -1, and Warning returns 1 with the limit formatted using group
                        // separators; in an en-US culture, MaxResults 5000 reads "A maximum of
                        // 5,000 records returned.".
                        if (Options.MaxResultBehavior == BaseDataAccessOptions.MaxResultErrorBehaviors.Ignore)
                        {
                            // do nothing
                        }
                        else if (Options.MaxResultBehavior == BaseDataAccessOptions.MaxResultErrorBehaviors.Error)
                        {
                            return new BaseResult("IDataRepository.LoadRecordsAsync", -1,
                                "A maximum of " + $"{Options.MaxResults:#,#}" + " records returned.", BaseDataAccessClass.GetExecutingContextString("LoadRecordsAsync"));
                        }
                        else if (Options.MaxResultBehavior == BaseDataAccessOptions.MaxResultErrorBehaviors.Warning)
                        {
                            return new BaseResult("IDataRepository.LoadRecordsAsync", 1,
                                "A maximum of " + $"{Options.MaxResults:#,#}" + " records returned.");
                        }
                    }
                }
                return new BaseResult("IDataRepository.LoadRecordsAsync", 0, "");
            }
            // With no rows at all, the result is plain success, and ExecuteSqlCommandAsync then
            // reports the empty collection as code 1.
            return new BaseResult(0, "");
        }



        #endregion
    }  // End of Rpt Exports MsSql data access class.
} //End of namespace
