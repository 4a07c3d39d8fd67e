using System;
using Warp10.Framework.BaseObjects;
using System.IO;
using System.Data;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.Streaming;

namespace ExportFileGeneratorSvc
{
    /// <summary>
    /// Shared by the polling loop. Every export path ends in exactly one ClearLock call, whether it
    /// succeeds, fails or is cancelled, so a record is never left locked by a normal run.
    /// ClearAllLocks covers anything left behind.
    /// </summary>
    public static class ExportHelper
    {
        private const int STATUS_UPDATE_INTERVAL = 5000; // Update status every 5 seconds
        private const int NPOI_ROW_ACCESS_WINDOW = 1000; // Number of rows to keep in memory for NPOI SXSSFWorkbook


        /// <summary>
        ///      Finds the oldest export that it can get a lock on
        /// </summary>
        /// <returns>RPT_Exports record containing export file definition.</returns>
        public static BusinessObjects.RptExport FindReport()
        {
            BaseResult results;
            BusinessObjects.RptExportCollection coll;

            try
            {
                using (DataAccess.RptExports DAO = new DataAccess.RptExports(true))
                {
                    // A single poll looks at no more than three candidate records.
                    DAO.Options.MaxResults = 3;
                    DAO.Options.MaxResultBehavior = Warp10.Framework.BaseObjects.DataAccess.BaseDataAccessOptions.MaxResultErrorBehaviors.ReturnAllRecords;

                    // Only records with no status, an empty status or "?" and no lock time are
                    // candidates. Task.Run moves the async call onto the thread pool so that
                    // blocking on it here cannot deadlock on a captured synchronization context.
                    // The same pattern is used for every DAO call in this class.
                    results = Task.Run(() => DAO.QueryAsync("(re.[status] IS NULL OR re.[status] = '' OR re.[status] = '?') AND re.[UtcLocked] IS NULL", false)).GetAwaiter().GetResult();
                }

                if (results is null || results.Data is null)
                {
                    // An empty new record means nothing to process, and every failure path returns
                    // one too. No exception from this method reaches the caller.
                    return new BusinessObjects.RptExport();
                }

                if (results.IsError || results.IsWarning)
                {
                    // An Error "occurred"....
                    return new BusinessObjects.RptExport();
                }

                coll = (BusinessObjects.RptExportCollection)results.Data;

                if (coll.Count == 0)
                {
                    return new BusinessObjects.RptExport();
                }

                foreach (BusinessObjects.RptExport rec in coll)
                {
                    // A record is only tried when both lock fields are empty. A stale lock left by
                    // another server keeps its record out of selection until that lock is cleared.
                    if (rec.UtcLocked == DateTime.MinValue && rec.LockedBy == "")
                    {
                        //Lock the record and Reload to make sure it didn't get changed.

                        if (LockRecord(rec.exportId))
                        {
                            // The record is reloaded after the conditional UPDATE. It is only
                            // treated as ours when LockedBy now holds this server's name, so a
                            // server that loses the race moves on to the next candidate.
                            BusinessObjects.RptExport recLock = GetRecord(rec.exportId);

                            if (recLock == null || recLock.IsNew() || recLock.UtcLocked == DateTime.MinValue || recLock.LockedBy != GlobalInfo.ServerName)
                            {
                                //otherwise - Try the next record
                                continue;
                            }
                        }
                        else
                        {
                            // No lock was taken, so the record is left for later - Try the next record
                            continue;
                        }

                        return rec;
                    }
                }

                return new BusinessObjects.RptExport();
            }
            catch (Exception e)
            {
                var ErrMsg = "Error loading record for: " + e.Message;
                GlobalInfo.WriteEventLog(ErrMsg, EventLogEntryType.Error);
                return new BusinessObjects.RptExport();
            }
        }

        
        /// <summary>
        ///      Gets a specific RPT_Export record by exportId
        /// </summary>
        /// <returns>RPT_Exports record containing export file definition.</returns>

        public static BusinessObjects.RptExport GetRecord(int p_recordID)
        {
            BaseResult results = null;

            try
            {
                // Load the record using standard Warp10 DAO
                using (DataAccess.RptExports DAO = new DataAccess.RptExports(true))
                {
                     results = Task.Run(() => DAO.LoadAsync(p_recordID)).GetAwaiter().GetResult();
                    if (results.IsError || results.IsWarning)
                    {

                        string ErrMsg = $"Error loading record for exportId={p_recordID}: {results.Message}";
                        GlobalInfo.WriteEventLog(ErrMsg, EventLogEntryType.Error);

                        // Return the new record and let the calling function check the appropriate fields to see if it  can lock the record
                        return new BusinessObjects.RptExport();
                    }

                    BusinessObjects.RptExport record = (BusinessObjects.RptExport)results.Data;

                    // Return the loaded record
                    return record;
                }
            }
            catch (Exception e)
            {
                string ErrMsg = $"Error locking record for exportId={p_recordID}: {e.Message}";
                GlobalInfo.WriteEventLog(ErrMsg, EventLogEntryType.Error);
                return new BusinessObjects.RptExport();
            }
            
        }

        /// <summary>
        ///     Locks a specific RPT_Export record by exportId
        /// </summary>
        /// <returns>true if the lock update succeeded, false otherwise.</returns>
        public static bool LockRecord(int p_recordID)
        {
            BaseResult results = null;
            try
            {
                //Lock the record to prevent reselection, etc

                using (DataAccess.RptExports DAO = new DataAccess.RptExports(true))
                {

                    // Build the update statement

                    string sqlUpdate =
                        $"UPDATE [tbl_RPT_Exports] " +
                        $"SET [UtcLocked] = GETUTCDATE(), " +
                        $"[UtcTimestamp] = GETUTCDATE(), " +
                        $"[LockedBy] = '{GlobalInfo.ServerName.Replace("'", "''")}' " +
                        $"WHERE [exportId] = {p_recordID} " +
                        $"AND ([LockedBy] = '' OR [LockedBy] IS NULL)";

                    results = Task.Run(() => DAO.ExecuteSqlAsync(sqlUpdate)).GetAwaiter().GetResult();

                    if (results.IsError)
                    {

                        string ErrMsg = $"Error locking record for exportId={p_recordID}: {results.Message}";
                        GlobalInfo.WriteEventLog(ErrMsg, EventLogEntryType.Error);

                        return false;
                    }
                    return true;
                }
            }
            catch (Exception e)
            {

                    string ErrMsg = $"Error locking record for exportId={p_recordID}: {e.Message}";
                    GlobalInfo.WriteEventLog(ErrMsg, EventLogEntryType.Error);
            }
            return false;
        }

        /// <summary>
        ///     Clears all record locks for this server
        /// </summary>
        public static void ClearAllLocks()
        {

            BaseResult results = null;
            try
            {
                using (DataAccess.RptExports DAO = new DataAccess.RptExports(true))
                {
                    // Release all records locked by this server
                    results = Task.Run(() => DAO.ExecuteSqlAsync("UPDATE [tbl_RPT_Exports] SET [UtcLocked] = NULL, [LockedBy] = '', [UtcTimestamp] = GETUTCDATE() WHERE [LockedBy] = '" + GlobalInfo.ServerName.Replace("'", "''") + "'")).GetAwaiter().GetResult();
                   
                    if (results.IsError)
                    {

                        string ErrMsg = "Error clearing record locks for " + GlobalInfo.ServerName + ": " + results.Message;
                        GlobalInfo.WriteEventLog(ErrMsg, EventLogEntryType.Error);

                        return;
                    }

                }
            }
            catch (Exception e)
            {

                string ErrMsg = "Error clearing record locks for " + GlobalInfo.ServerName + ": " + e.Message;
                GlobalInfo.WriteEventLog(ErrMsg, EventLogEntryType.Error);
            }

        }

        /// <summary>
        ///     Clears the export record lock and stores the final status.
        /// </summary>     
        /// <param name="p_recordID">RPT_Export.exportId</param>
        /// <param name="p_status">status code to store, if any</param>
        /// <param name="p_statusMessage">status message to store, if any</param>
        /// <param name="p_fileSize">size of the generated file</param>
        /// <param name="p_fileSizeUnit">unit of the file size</param>
        /// <param name="p_totalProcessingTime">total processing time in milliseconds</param>
        public static void ClearLock(int p_recordID, string p_status, string p_statusMessage, int p_fileSize, string p_fileSizeUnit, int p_totalProcessingTime)
        {

            BaseResult results = null;
            string updateStatusFields = string.Empty;

            try
            {
                using (DataAccess.RptExports DAO = new DataAccess.RptExports(true))
                {

                    // Build fields collection for update
                    if (!string.IsNullOrWhiteSpace(p_status))
                    {
                        updateStatusFields = $", [status] = '{p_status.Replace("'", "''")}', [statusTime] = GetUtcDate()";
                    }
                    if (!string.IsNullOrWhiteSpace(p_statusMessage))
                    {
                        updateStatusFields += $", [statusEx] = '{p_statusMessage.Replace("'", "''")}'";
                    }
                    if (p_fileSize > 0 && !string.IsNullOrWhiteSpace(p_fileSizeUnit))
                    {
                        updateStatusFields += $", [fileSize] = {p_fileSize}, [fileSizeUnit] = '{p_fileSizeUnit.Replace("'", "''")}'";
                    }

                    if (p_totalProcessingTime > 0)
                    { 
                        updateStatusFields += $", [TotalProcessingTime] = {p_totalProcessingTime}";
                    }
                    // UtcTimestamp is always appended last, so the fragment always starts with a
                    // comma and the SET list stays valid even when no optional field was added.
                    updateStatusFields += $", [UtcTimestamp] = GETUTCDATE()";

                    // Update the record using ExecuteSqlAsync - this assumes that all other service/applications will load the record and so check the lock flags themselves
                    string sqlUpdate = $"UPDATE [tbl_RPT_Exports] SET [UtcLocked] = NULL, [LockedBy] = ''{updateStatusFields} WHERE [exportId] = {p_recordID}";

                    results = Task.Run(() => DAO.ExecuteSqlAsync(sqlUpdate)).GetAwaiter().GetResult();

                    if (results.IsError)
                    {
                        // An Error "occurred"....
                        string ErrMsg = $"Error clearing record lock for exportId={p_recordID}: {results.Message}";
                        GlobalInfo.WriteEventLog(ErrMsg, EventLogEntryType.Error);
                        return;
                    }

                }
            }
            catch (Exception e)
            {

                string ErrMsg = $"Error clearing record lock for exportId={p_recordID}: {e.Message}";
                GlobalInfo.WriteEventLog(ErrMsg, EventLogEntryType.Error);
            }

            Console.WriteLine($"Export record {p_recordID} cleared with status: {p_status}, message: {p_statusMessage}, file size: {p_fileSize} {p_fileSizeUnit}");
        }

        /// <summary>
        ///   Updates the status fields without releasing the lock - signaling the export is still in progress.
        /// </summary>     
        /// <param name="p_recordID">RPT_Export.exportId</param>
        /// <param name="p_status">status code (e.g., "X", "E", "R", "?")</param>
        /// <param name="p_statusMessage">human-readable status message</param>
        /// <returns>true if update successful, false otherwise</returns>
        public static bool UpdateStatus(int p_recordID, string p_status, string p_statusMessage)
        {
            // Validate status value - don't allow empty or null values
            if (string.IsNullOrWhiteSpace(p_status))
            {
                GlobalInfo.WriteEventLog($"Cannot update status: Status value cannot be empty for exportId={p_recordID}", EventLogEntryType.Warning);
                return false;
            }

            BaseResult results = null;
            string sqlUpdate = string.Empty;

            try
            {
                using (DataAccess.RptExports DAO = new DataAccess.RptExports(true))
                {
                    // Build update SQL - lock fields are left untouched
                    sqlUpdate = $"UPDATE [tbl_RPT_Exports] SET [status] = '{p_status.Replace("'", "''")}'";
                    
                    if (!string.IsNullOrWhiteSpace(p_statusMessage))
                    {
                        sqlUpdate += $", [statusEx] = '{p_statusMessage.Replace("'", "''")}'";
                    }
                    
                    sqlUpdate += $", [UtcTimestamp] = GETUTCDATE(), [statusTime] = GETUTCDATE() WHERE [exportId] = {p_recordID}";

                    results = Task.Run(() => DAO.ExecuteSqlAsync(sqlUpdate)).GetAwaiter().GetResult();

                    if (results.IsError)
                    {
                        string ErrMsg = $"Error updating status for exportId={p_recordID}: {results.Message}";
                        GlobalInfo.WriteEventLog(ErrMsg, EventLogEntryType.Error);
                        return false;
                    }
                }

                Console.WriteLine($"Export record {p_recordID} status updated to: {p_status}, message: {p_statusMessage}");
                return true;
            }
            catch (Exception e)
            {
                string ErrMsg = $"Error updating status for exportId={p_recordID}: {e.Message}";
                GlobalInfo.WriteEventLog(ErrMsg, EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Processes an export record, generating the export file based on the specified format.
        /// </summary>
        /// <param name="p_record">The RPT_Exports record containing export configuration and file details.</param>
        public static void ExportData(BusinessObjects.RptExport p_record, CancellationToken p_cancelToken)
        {
            string validationErrorMessage = string.Empty;

            // Determine format based on extension and fileFormat specifier
            switch (p_record.fileFormat.Trim().ToUpper())
            {
                case "CSV":
                case "TAB":
                    // Process export - CSV format
                    ExportCsv(p_record, p_cancelToken);
                    break;

                case "XLSX":
                    // Process export - XLSX format
                    if (!ValidateFileFormat(p_record, "xlsx",  out validationErrorMessage))
                    {
                        ClearLock(p_record.exportId, "E", "Export file name must end with .xlsx for XLSX format.", 0, "", 0);
                        return;
                    }

                    // Either "X" or "Y" turns on sheet overflow. Any other value truncates at the
                    // row limit instead.
                    if (p_record.XlsxUseMultipleWorksheetsIfNecessary.ToUpper() == "X" || p_record.XlsxUseMultipleWorksheetsIfNecessary.ToUpper() == "Y")                    {
                        ExportXlsx(p_record, p_cancelToken, true);
                    }
                    else
                    {
                        ExportXlsx(p_record, p_cancelToken, false);
                    }
                    break;
                case "XLS":
                    // Process export - XLS format
                    if (!ValidateFileFormat(p_record, "xls", out validationErrorMessage))
                    {
                        ClearLock(p_record.exportId, "E", "Export file name must end with .xls for XLS format.", 0, "", 0);
                        return;
                    }

                    ExportXls(p_record, p_cancelToken);
                    break;
               default:
                    // Unsupported format
                    ClearLock(p_record.exportId, "E", $"Unsupported file format specified in export record ({p_record.fileFormat}).", 0, "", 0);
                    break;
            }

        }
        /// <summary>
        /// Exports data to a CSV or TAB delimited file format.
        /// </summary>
        /// <param name="p_record">The RPT_Exports record containing export configuration and file details.</param>
        /// <param name="p_cancelToken">Cancellation token to allow the caller to request cancellation of the export operation.</param>
        public static void ExportCsv(BusinessObjects.RptExport p_record, CancellationToken p_cancelToken)
        {
            DateTime ProcessingStartTimeUTC = DateTime.UtcNow;
            string progressMessage = string.Empty;
            int rowCount = 0;
            
            try
            {
                // Get connection to AIS
                var ConnStr = GlobalInfo.ConnectionString;

                // Set delimiter based on format
                char delimiter = p_record.fileFormat.Trim().ToUpper() == "TAB" ? '\t' : ',';

                // The first progress update is due five seconds after the start. After that, each
                // update schedules the next one five seconds later, so updates are throttled by
                // time rather than by row count.
                DateTime lastStatusUpdateUtc = ProcessingStartTimeUTC.AddMilliseconds(STATUS_UPDATE_INTERVAL);

                // Delete file if exists
                if (File.Exists(p_record.fileName))
                {
                    File.Delete(p_record.fileName);
                }

                // Connect to AIS and execute query
                using (SqlConnection conn = new SqlConnection(ConnStr))
                using (SqlCommand cmd = new SqlCommand(p_record.sourceSQL, conn))
                using (StreamWriter writer = new StreamWriter(p_record.fileName, false, System.Text.Encoding.UTF8))
                {
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Write header
                        var headerFields = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).Select(name => EscapeCsvField(name, delimiter));
                        // The header comes from the reader's column names and goes through the
                        // same escaping as the data. A result set with no rows still produces a
                        // file with just the header.
                        writer.WriteLine(string.Join(delimiter, headerFields));

                        // Update status to indicate running before processing records
                        UpdateStatus(p_record.exportId, "A", "Running");

                        // Process each row
                        while (reader.Read())
                        {
                            // Cancellation is checked once per row, before the row is written. The
                            // partial file stays on disk and its size is not recorded.
                            if (p_cancelToken.IsCancellationRequested)
                            {
                                ClearLock(p_record.exportId, "E", "Export cancelled.", 0, "", (int)(DateTime.UtcNow - ProcessingStartTimeUTC).TotalMilliseconds);
                                return;
                            }

                            // Update status at regular intervals
                            if (DateTime.UtcNow > lastStatusUpdateUtc)
                            {
                                lastStatusUpdateUtc = DateTime.UtcNow.AddMilliseconds(STATUS_UPDATE_INTERVAL);
                                // rowCount + 1 is the 1-based number of the row about to be
                                // written. For example, 12345 rows done gives "Exporting row
                                // 12,346".
                                progressMessage = $"Running. Exporting row {rowCount + 1:N0}";
                                UpdateStatus(p_record.exportId, "A", progressMessage);
                            }

                            var fields = new string[reader.FieldCount];
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // A null value becomes an empty field. Other values use ToString,
                                // so dates and numbers follow the current culture's formatting.
                                var val = reader.IsDBNull(i) ? "" : reader.GetValue(i).ToString();
                                fields[i] = EscapeCsvField(val, delimiter);
                            }
                            writer.WriteLine(string.Join(delimiter, fields));
                            rowCount++;
                        }
                    }
                }
                // Calculate and update file size
                UpdateFileSize(p_record, p_record.fileName);

                ClearLock(p_record.exportId, "X", $"Export completed successfully. Total Rows {rowCount:N0}", p_record.fileSize, p_record.fileSizeUnit, (int)(System.DateTime.UtcNow - ProcessingStartTimeUTC).TotalMilliseconds);

            }
            catch (Exception e)
            {
                // On failure, no file size is stored, but the elapsed time still is.
                ClearLock(p_record.exportId, "E", "Export failed: " + e.Message, 0, "", (int)(System.DateTime.UtcNow - ProcessingStartTimeUTC).TotalMilliseconds);
            }
        }

        /// <summary>
        /// Exports data to XLSX format using NPOI library.
        /// </summary>
        /// <param name="p_record">The RPT_Exports record containing export configuration and file details.</param>
        /// <param name="p_cancelToken">Cancellation token to allow the caller to request cancellation of the export operation.</param>
        /// <param name="p_useMultipleWorksheets">If true, creates new worksheets instead of truncating at row limit.</param>
        public static void ExportXlsx(BusinessObjects.RptExport p_record, CancellationToken p_cancelToken, bool p_useMultipleWorksheets)
        {
            DateTime ProcessingStartTimeUTC = DateTime.UtcNow;
            string progressMessage = string.Empty;
            try
            {
                // Get connection to AIS
                string ConnStr = GlobalInfo.ConnectionString;

                // Delete file if exists
                if (File.Exists(p_record.fileName))
                {
                    File.Delete(p_record.fileName);
                }

                bool rowLimitReached = false;
                int totalRowsProcessed = 0;
                DateTime lastStatusUpdateUtc = ProcessingStartTimeUTC.AddMilliseconds(STATUS_UPDATE_INTERVAL);

                // Update status to indicate running before processing records
                UpdateStatus(p_record.exportId, "A", "Running");

                // Connect to AIS and execute query
                using (SqlConnection conn = new SqlConnection(ConnStr))
                using (SqlCommand cmd = new SqlCommand(p_record.sourceSQL, conn))
                {
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Create SXSSFWorkbook for streaming writes
                        using (var workbook = new SXSSFWorkbook(NPOI_ROW_ACCESS_WINDOW))
                        {
                            int currentWorksheetIndex = 1;
                            var currentSheet = workbook.CreateSheet("Export");
                            
                            // Create a style for header with bold font
                            var headerStyle = workbook.CreateCellStyle();
                            var font = workbook.CreateFont();
                            font.IsBold = true;
                            headerStyle.SetFont(font);

                            // Write header for first worksheet
                            WriteNpoiHeader(currentSheet, reader, headerStyle);

                            // Row 0 holds the header, so data starts at index 1 on every sheet.
                            int currentRowIndex = 1;
                            while (reader.Read())
                            {
                                totalRowsProcessed++;

                                // Check for row limit if not using multiple worksheets
                                if (rowLimitReached)
                                {
                                    if (p_cancelToken.IsCancellationRequested)
                                    {
                                        ClearLock(p_record.exportId, "E", "Export cancelled.", 0, "", (int)(System.DateTime.UtcNow - ProcessingStartTimeUTC).TotalMilliseconds);
                                        return;
                                    }
                                }
                                else
                                {
                                    // Check for cancellation
                                    if (p_cancelToken.IsCancellationRequested)
                                    {
                                        ClearLock(p_record.exportId, "E", "Export cancelled.", 0, "", (int)(System.DateTime.UtcNow - ProcessingStartTimeUTC).TotalMilliseconds);
                                        return;
                                    }

                                    // Update status at regular intervals
                                    if (DateTime.UtcNow > lastStatusUpdateUtc)
                                    {
                                        lastStatusUpdateUtc = DateTime.UtcNow.AddMilliseconds(STATUS_UPDATE_INTERVAL);
                                        if (p_useMultipleWorksheets && currentWorksheetIndex > 1)
                                        {
                                            progressMessage = $"Running. Exported {totalRowsProcessed:N0} rows across {currentWorksheetIndex} worksheet(s)";
                                        }
                                        else
                                        {
                                            // currentRowIndex + 1 is the 1-based spreadsheet row,
                                            // counting the header, so the first data row shows as
                                            // row 2.
                                            progressMessage = $"Running. Exporting row {currentRowIndex + 1}";
                                        }
                                        UpdateStatus(p_record.exportId, "A", progressMessage);
                                    }

                                    // Check if current worksheet has reached max rows
                                    if (currentRowIndex >= 1048574)
                                    {
                                        if (p_useMultipleWorksheets)
                                        {
                                            // Create new worksheet if flag is set
                                            currentWorksheetIndex++;
                                            // Overflow sheets are named Export_2, Export_3 and so
                                            // on, each with its own header, and rows restart at
                                            // index 1.
                                            currentSheet = workbook.CreateSheet($"Export_{currentWorksheetIndex}");
                                            WriteNpoiHeader(currentSheet, reader, headerStyle);
                                            currentRowIndex = 1;
                                        }
                                        else
                                        {
                                            // Stop processing further data rows
                                            rowLimitReached = true;
                                            continue;
                                        }
                                    }

                                    // Write data row to current worksheet
                                    var row = currentSheet.CreateRow(currentRowIndex);
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        var cell = row.CreateCell(i);
                                        if (reader.IsDBNull(i))
                                        {
                                            cell.SetCellValue("");
                                        }
                                        else
                                        {
                                            var value = reader.GetValue(i);
                                            SetNpoiCellValue(cell, value);
                                        }
                                    }
                                    currentRowIndex++;
                                }
                            }

                            // Add truncation message row if limit was reached
                            if (rowLimitReached)
                            {
                                // The exported row count in this message is the fixed sheet
                                // capacity. It is not taken from the counter.
                                var truncationMsg = $"Data has been truncated. Total Rows: {totalRowsProcessed:N0} - Exported rows: {1048573:N0}";
                                var truncationRow = currentSheet.CreateRow(currentRowIndex);
                                var truncationCell = truncationRow.CreateCell(0);
                                truncationCell.SetCellValue(truncationMsg);

                                // Style the truncation cell
                                var truncationStyle = workbook.CreateCellStyle();
                                var truncationFont = workbook.CreateFont();
                                truncationFont.IsBold = true;
                                truncationFont.Color = NPOI.SS.UserModel.IndexedColors.Red.Index;
                                truncationStyle.SetFont(truncationFont);
                                truncationStyle.FillForegroundColor = NPOI.SS.UserModel.IndexedColors.LightYellow.Index;
                                truncationStyle.FillPattern = NPOI.SS.UserModel.FillPattern.SolidForeground;
                                truncationCell.CellStyle = truncationStyle;
                            }

                            // Write the workbook to file
                            using (FileStream fs = new FileStream(p_record.fileName, FileMode.Create, FileAccess.Write))
                            {
                                workbook.Write(fs);
                            }

                            // Dispose the streaming workbook to clean up resources
                            workbook.Dispose();
                        }
                    }
                }
                // Calculate and update file size
                UpdateFileSize(p_record, p_record.fileName);

                if (p_useMultipleWorksheets)
                {
                    progressMessage = $"Excel Export completed successfully. Exported {totalRowsProcessed:N0} rows.";
                }
                else
                {
                    progressMessage = $"Excel Export completed successfully. Exported {totalRowsProcessed:N0} rows.";
                    if (rowLimitReached)
                    {
                        // Math.Min caps the reported count at sheet capacity. For example,
                        // 1,200,000 total rows reports 1,048,573 of 1,200,000.
                        var exportedRows = Math.Min(totalRowsProcessed, 1048573);
                        progressMessage = $"Export completed with {exportedRows:N0} out of {totalRowsProcessed:N0} rows. Data truncated due to Excel (.xlsx) row limit.";
                        GlobalInfo.WriteEventLog($"XLSX Export reached row limit. Exported {exportedRows:N0} out of {totalRowsProcessed:N0} rows with truncation message.", EventLogEntryType.Warning);
                    }
                }
                ClearLock(p_record.exportId, "X", progressMessage, p_record.fileSize, p_record.fileSizeUnit, (int)(System.DateTime.UtcNow - ProcessingStartTimeUTC).TotalMilliseconds);
            }
            catch (Exception e)
            {
                ClearLock(p_record.exportId, "E", "XLSX Export failed: " + e.Message, 0, "", (int)(System.DateTime.UtcNow - ProcessingStartTimeUTC).TotalMilliseconds);
            }
        }

        /// <summary>
        /// Writes a header row to the NPOI worksheet from the data reader columns.
        /// </summary>
        private static void WriteNpoiHeader(ISheet sheet, SqlDataReader reader, ICellStyle headerStyle)
        {
            // The header always goes in row 0, in bold, with one cell per reader column.
            var headerRow = sheet.CreateRow(0);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var cell = headerRow.CreateCell(i);
                cell.SetCellValue(reader.GetName(i));
                cell.CellStyle = headerStyle;
            }
        }

        /// <summary>
        /// Sets the appropriate cell value based on the .NET type.
        /// </summary>
        private static void SetNpoiCellValue(ICell cell, object value)
        {
            // Type patterns map values to native numeric, boolean and date cells, so Excel sees
            // them as numbers rather than text. Any other type, such as Guid or byte[], falls back
            // to ToString.
            switch (value)
            {
                case DateTime dt:
                    cell.SetCellValue(dt);
                    break;
                case int i:
                    cell.SetCellValue(i);
                    break;
                case double d:
                    cell.SetCellValue(d);
                    break;
                case float f:
                    cell.SetCellValue(f);
                    break;
                case decimal dec:
                    // NPOI numeric cells hold a double, so decimals beyond about 15 significant
                    // digits lose precision.
                    cell.SetCellValue((double)dec);
                    break;
                case bool b:
                    cell.SetCellValue(b);
                    break;
                case long l:
                    cell.SetCellValue(l);
                    break;
                case short sh:
                    cell.SetCellValue(sh);
                    break;
                case byte byt:
                    cell.SetCellValue(byt);
                    break;
                default:
                    cell.SetCellValue(value?.ToString() ?? "");
                    break;
            }
        }

        /// <summary>
        /// Exports data to XLS format using NPOI library.
        /// </summary>
        /// <param name="p_record">The RPT_Exports record containing export configuration and file details.</param>
        /// <param name="p_cancelToken">Cancellation token to allow the caller to request cancellation of the export operation.</param>
        public static void ExportXls(BusinessObjects.RptExport p_record, CancellationToken p_cancelToken)
        {
            DateTime ProcessingStartTimeUTC = DateTime.UtcNow;
            try
            {
                // Get connection to AIS
                string ConnStr = GlobalInfo.ConnectionString;

                // Delete file if exists
                if (File.Exists(p_record.fileName))
                {
                    File.Delete(p_record.fileName);
                }

                bool rowLimitReached = false;
                int totalRowsProcessed = 0;
                DateTime lastStatusUpdateUtc = ProcessingStartTimeUTC.AddMilliseconds(STATUS_UPDATE_INTERVAL);

                // Update status to indicate running before processing records
                UpdateStatus(p_record.exportId, "A", "Running");

                // Connect to AIS and execute query
                using (SqlConnection conn = new SqlConnection(ConnStr))
                using (SqlCommand cmd = new SqlCommand(p_record.sourceSQL, conn))
                {
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Create HSSFWorkbook for XLS format
                        using (var workbook = new HSSFWorkbook())
                        {
                            var sheet = workbook.CreateSheet("Export");

                            // Create a style for header with bold font
                            var headerStyle = workbook.CreateCellStyle();
                            var font = workbook.CreateFont();
                            font.IsBold = true;
                            headerStyle.SetFont(font);

                            // Write header
                            WriteNpoiHeader(sheet, reader, headerStyle);

                            int currentRowIndex = 1;
                            while (reader.Read())
                            {
                                totalRowsProcessed++;
                                // Check for row limit
                                if (rowLimitReached)
                                {
                                    if (p_cancelToken.IsCancellationRequested)
                                    {
                                        ClearLock(p_record.exportId, "E", "Export cancelled.", 0, "", (int)(System.DateTime.UtcNow - ProcessingStartTimeUTC).TotalMilliseconds);
                                        return;
                                    }
                                }
                                else
                                {
                                    // Check for cancellation
                                    if (p_cancelToken.IsCancellationRequested)
                                    {
                                        ClearLock(p_record.exportId, "E", "Export cancelled.", 0, "", (int)(System.DateTime.UtcNow - ProcessingStartTimeUTC).TotalMilliseconds);
                                        return;
                                    }

                                    // Update status at regular intervals
                                    if (DateTime.UtcNow > lastStatusUpdateUtc)
                                    {
                                        lastStatusUpdateUtc = DateTime.UtcNow.AddMilliseconds(STATUS_UPDATE_INTERVAL);
                                        UpdateStatus(p_record.exportId, "A", $"Running. Exporting row {currentRowIndex + 1}");
                                    }

                                    // XLS format row limit (65534 data rows max - leaving 1 row for truncation message)
                                    if (currentRowIndex >= 65534)
                                    {
                                        rowLimitReached = true;
                                        // continue skips writing, but totalRowsProcessed has
                                        // already been incremented, so the final total still
                                        // counts every row read.
                                        continue;
                                    }

                                    var row = sheet.CreateRow(currentRowIndex);
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        var cell = row.CreateCell(i);
                                        if (reader.IsDBNull(i))
                                        {
                                            cell.SetCellValue("");
                                        }
                                        else
                                        {
                                            var value = reader.GetValue(i);
                                            SetNpoiCellValue(cell, value);
                                        }
                                    }
                                    currentRowIndex++;
                                }
                            }

                            // Add truncation message row if limit was reached
                            if (rowLimitReached)
                            {
                                var truncationMsg = $"Data has been truncated. Total Rows: {totalRowsProcessed:N0} -  Exported rows: {65533:N0}";
                                var truncationRow = sheet.CreateRow(currentRowIndex);
                                var truncationCell = truncationRow.CreateCell(0);
                                truncationCell.SetCellValue(truncationMsg);

                                // Style the truncation cell
                                var truncationStyle = workbook.CreateCellStyle();
                                var truncationFont = workbook.CreateFont();
                                truncationFont.IsBold = true;
                                truncationFont.Color = NPOI.SS.UserModel.IndexedColors.Red.Index;
                                truncationStyle.SetFont(truncationFont);
                                truncationStyle.FillForegroundColor = NPOI.SS.UserModel.IndexedColors.LightYellow.Index;
                                truncationStyle.FillPattern = NPOI.SS.UserModel.FillPattern.SolidForeground;
                                truncationCell.CellStyle = truncationStyle;
                            }

                            // Write the workbook to file
                            using (FileStream fs = new FileStream(p_record.fileName, FileMode.Create, FileAccess.Write))
                            {
                                workbook.Write(fs);
                            }
                        }
                    }
                }
                // Calculate and update file size
                UpdateFileSize(p_record, p_record.fileName);

                var message = $"XLS Export completed successfully. Exported {totalRowsProcessed:N0} rows.";
                if (rowLimitReached)
                {
                    // For example, 70,000 rows read reports 65,533 of 70,000.
                    var exportedRows = Math.Min(totalRowsProcessed, 65533);
                    message = $"Export completed with {exportedRows:N0} of {totalRowsProcessed:N0} rows. Data truncated due to Excel (.xls) row limit.";
                    GlobalInfo.WriteEventLog($"XLS Export reached row limit. Exported {exportedRows:N0} of {totalRowsProcessed:N0} rows.", EventLogEntryType.Warning);
                }
                ClearLock(p_record.exportId, "X", message, p_record.fileSize, p_record.fileSizeUnit, (int)(System.DateTime.UtcNow - ProcessingStartTimeUTC).TotalMilliseconds);
            }
            catch (Exception e)
            {
                ClearLock(p_record.exportId, "E", "XLS Export failed: " + e.Message, 0, "", (int)(System.DateTime.UtcNow - ProcessingStartTimeUTC).TotalMilliseconds);
            }
        }

        /// <summary>
        /// Calculates and updates the file size information in the export record based on the actual file size on disk.
        /// </summary>
        /// <param name="record"></param>
        /// <param name="filePath"></param>
        private static void UpdateFileSize(BusinessObjects.RptExport record, string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            // The size is stored in the unit given by fileSizeUnit: "B", "K" or "M".
            // The length is scaled as a long, so a file over 2 GB does not overflow the int size.
            long fileSize = fileInfo.Length;
            record.fileSizeUnit = "B";

            // Scale to KB or MB if needed
            if (fileSize > 2050)
            {
                fileSize = fileSize / 1024;
                record.fileSizeUnit = "K";
            }
            if (fileSize > 2050)
            {
                fileSize = fileSize / 1024;
                record.fileSizeUnit = "M";
            }
            record.fileSize = (int)fileSize;
        }

        /// <summary>
        /// Validates that the export file path has the correct file extension for the specified format.
        /// </summary>
        /// <param name="p_record">The RPT_Exports record containing export configuration.</param>
        /// <param name="p_expectedExtension">The expected file extension (e.g., "xlsx" or "xls").</param>
        /// <param name="p_errorMessage">Output parameter containing the error message if validation fails; empty string if validation passes.</param>
        /// <returns>true if the file extension is valid; false otherwise.</returns>
        private static bool ValidateFileFormat(BusinessObjects.RptExport p_record, string p_expectedExtension, out string p_errorMessage)
        {
            // The extension check ignores case, so "Report.XLSX" passes for xlsx. "file.xlsx" does
            // not pass the xls check, because ".xls" must be the ending.
            if (!p_record.fileName.EndsWith("." + p_expectedExtension, StringComparison.OrdinalIgnoreCase))
            {
                p_errorMessage = $"Export file name must end with .{p_expectedExtension} for {p_record.fileFormat} format.";
                return false;
            }
            p_errorMessage = string.Empty;
            return true;
        }



        /// <summary>
        /// Fields that contain a quote, the delimiter, CR or LF are wrapped in quotes, with inner
        /// quotes doubled. For example, a"b becomes "a""b". Other fields are written as they are.
        /// </summary>
        internal static string EscapeCsvField(string field, char delimiter)
        {
            if (field.Contains("\"") || field.Contains(delimiter) || field.Contains("\n") || field.Contains("\r"))
            {
                field = field.Replace("\"", "\"\"");
                return "\"" + field + "\"";
            }
            return field;
        }
    }
}
