-- tbl_RPT_Exports: the export queue of the Export File Generator, and its stored procedures.
-- Runs on Microsoft SQL Server (2012 or later) and on the SQL Server stand-in (stubs/SqlServer), which
-- runs it on SQLite when it creates a database. So it keeps to a small T-SQL subset: each statement in a
-- procedure ends with ';'; procedure bodies use only DECLARE, SET, SELECT @v = ..., IF ... RETURN ...,
-- RETURN, EXEC (@variable) and plain INSERT/UPDATE/DELETE/SELECT; dynamic SQL is built with CONCAT.
-- Dates are DATETIME2 and NULL means "not set". UtcTimestamp is set to GETUTCDATE() on each write and
-- is the optimistic-concurrency token (update and partial update compare it).

CREATE TABLE [dbo].[tbl_RPT_Exports] (
    [ownerType] VARCHAR(3) NULL,
    [ownerId] INT NULL,
    [exportId] INT IDENTITY(1,1) PRIMARY KEY,
    [sourceSQL] VARCHAR(MAX) NULL,
    [linkType] VARCHAR(3) NULL,
    [linkId] INT NULL,
    [createTime] DATETIME2 NULL,
    [status] VARCHAR(1) NULL,
    [statusTime] DATETIME2 NULL,
    [statusEx] VARCHAR(MAX) NULL,
    [TotalProcessingTime] INT NULL,
    [fileName] VARCHAR(MAX) NULL,
    [fileFormat] VARCHAR(5) NULL,
    [XlsxUseMultipleWorksheetsIfNecessary] VARCHAR(1) NULL,
    [fileSize] INT NULL,
    [fileSizeUnit] VARCHAR(1) NULL,
    [UtcLocked] DATETIME2 NULL,
    [LockedBy] VARCHAR(100) NULL,
    [UtcTimestamp] DATETIME2 NULL
);
GO

CREATE PROCEDURE [dbo].[brilavio_AddRptExport]
    @OperationAddedByID VARCHAR(50),
    @ownerType VARCHAR(3),
    @ownerId INT,
    @sourceSQL VARCHAR(MAX),
    @linkType VARCHAR(3),
    @linkId INT,
    @createTime DATETIME2,
    @status VARCHAR(1),
    @statusTime DATETIME2,
    @statusEx VARCHAR(MAX),
    @TotalProcessingTime INT,
    @fileName VARCHAR(MAX),
    @fileFormat VARCHAR(5),
    @XlsxUseMultipleWorksheetsIfNecessary VARCHAR(1),
    @fileSize INT,
    @fileSizeUnit VARCHAR(1),
    @UtcLocked DATETIME2,
    @LockedBy VARCHAR(100),
    @UtcTimestamp DATETIME2 OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @newId INT;
    IF @ownerType IS NULL RETURN -1;
    IF @ownerId IS NULL RETURN -2;
    IF @linkType IS NULL RETURN -5;
    IF @linkId IS NULL RETURN -6;
    IF @createTime IS NULL RETURN -7;
    IF @status IS NULL RETURN -8;
    IF @statusEx IS NULL RETURN -10;
    IF @fileFormat IS NULL RETURN -12;
    INSERT INTO [dbo].[tbl_RPT_Exports] (
        [ownerType],
        [ownerId],
        [sourceSQL],
        [linkType],
        [linkId],
        [createTime],
        [status],
        [statusTime],
        [statusEx],
        [TotalProcessingTime],
        [fileName],
        [fileFormat],
        [XlsxUseMultipleWorksheetsIfNecessary],
        [fileSize],
        [fileSizeUnit],
        [UtcLocked],
        [LockedBy],
        [UtcTimestamp])
    VALUES (
        @ownerType,
        @ownerId,
        @sourceSQL,
        @linkType,
        @linkId,
        @createTime,
        @status,
        @statusTime,
        @statusEx,
        @TotalProcessingTime,
        @fileName,
        @fileFormat,
        @XlsxUseMultipleWorksheetsIfNecessary,
        @fileSize,
        @fileSizeUnit,
        @UtcLocked,
        @LockedBy,
        GETUTCDATE());
    SET @newId = SCOPE_IDENTITY();
    SELECT @UtcTimestamp = [UtcTimestamp] FROM [dbo].[tbl_RPT_Exports] WHERE [exportId] = @newId;
    RETURN @newId;
END
GO

CREATE PROCEDURE [dbo].[brilavio_UpdateRptExport]
    @OperationUpdatedByID VARCHAR(50),
    @ownerType VARCHAR(3),
    @ownerId INT,
    @exportId INT,
    @sourceSQL VARCHAR(MAX),
    @linkType VARCHAR(3),
    @linkId INT,
    @createTime DATETIME2,
    @status VARCHAR(1),
    @statusTime DATETIME2,
    @statusEx VARCHAR(MAX),
    @TotalProcessingTime INT,
    @fileName VARCHAR(MAX),
    @fileFormat VARCHAR(5),
    @XlsxUseMultipleWorksheetsIfNecessary VARCHAR(1),
    @fileSize INT,
    @fileSizeUnit VARCHAR(1),
    @UtcLocked DATETIME2,
    @LockedBy VARCHAR(100),
    @UtcTimestamp DATETIME2 OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF @exportId IS NULL RETURN -3;
    IF @ownerType IS NULL RETURN -1;
    IF @ownerId IS NULL RETURN -2;
    IF @linkType IS NULL RETURN -5;
    IF @linkId IS NULL RETURN -6;
    IF @createTime IS NULL RETURN -7;
    IF @status IS NULL RETURN -8;
    IF @statusEx IS NULL RETURN -10;
    IF @fileFormat IS NULL RETURN -12;
    UPDATE [dbo].[tbl_RPT_Exports] SET
        [ownerType] = @ownerType,
        [ownerId] = @ownerId,
        [sourceSQL] = @sourceSQL,
        [linkType] = @linkType,
        [linkId] = @linkId,
        [createTime] = @createTime,
        [status] = @status,
        [statusTime] = @statusTime,
        [statusEx] = @statusEx,
        [TotalProcessingTime] = @TotalProcessingTime,
        [fileName] = @fileName,
        [fileFormat] = @fileFormat,
        [XlsxUseMultipleWorksheetsIfNecessary] = @XlsxUseMultipleWorksheetsIfNecessary,
        [fileSize] = @fileSize,
        [fileSizeUnit] = @fileSizeUnit,
        [UtcLocked] = @UtcLocked,
        [LockedBy] = @LockedBy,
        [UtcTimestamp] = GETUTCDATE()
    WHERE [exportId] = @exportId
        AND ([UtcTimestamp] = @UtcTimestamp OR ([UtcTimestamp] IS NULL AND @UtcTimestamp IS NULL));
    IF @@ROWCOUNT = 0 RETURN -998;
    SELECT @UtcTimestamp = [UtcTimestamp] FROM [dbo].[tbl_RPT_Exports] WHERE [exportId] = @exportId;
    RETURN 1;
END
GO

CREATE PROCEDURE [dbo].[brilavio_IdentityInsertRptExport]
    @ownerType VARCHAR(3),
    @ownerId INT,
    @exportId INT,
    @sourceSQL VARCHAR(MAX),
    @linkType VARCHAR(3),
    @linkId INT,
    @createTime DATETIME2,
    @status VARCHAR(1),
    @statusTime DATETIME2,
    @statusEx VARCHAR(MAX),
    @TotalProcessingTime INT,
    @fileName VARCHAR(MAX),
    @fileFormat VARCHAR(5),
    @XlsxUseMultipleWorksheetsIfNecessary VARCHAR(1),
    @fileSize INT,
    @fileSizeUnit VARCHAR(1),
    @UtcLocked DATETIME2,
    @LockedBy VARCHAR(100),
    @UtcTimestamp DATETIME2 OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF @exportId IS NULL RETURN -3;
    IF EXISTS (SELECT 1 FROM [dbo].[tbl_RPT_Exports] WHERE [exportId] = @exportId) RETURN -999;
    IF @ownerType IS NULL RETURN -1;
    IF @ownerId IS NULL RETURN -2;
    IF @linkType IS NULL RETURN -5;
    IF @linkId IS NULL RETURN -6;
    IF @createTime IS NULL RETURN -7;
    IF @status IS NULL RETURN -8;
    IF @statusEx IS NULL RETURN -10;
    IF @fileFormat IS NULL RETURN -12;
    SET IDENTITY_INSERT [dbo].[tbl_RPT_Exports] ON;
    INSERT INTO [dbo].[tbl_RPT_Exports] (
        [ownerType],
        [ownerId],
        [exportId],
        [sourceSQL],
        [linkType],
        [linkId],
        [createTime],
        [status],
        [statusTime],
        [statusEx],
        [TotalProcessingTime],
        [fileName],
        [fileFormat],
        [XlsxUseMultipleWorksheetsIfNecessary],
        [fileSize],
        [fileSizeUnit],
        [UtcLocked],
        [LockedBy],
        [UtcTimestamp])
    VALUES (
        @ownerType,
        @ownerId,
        @exportId,
        @sourceSQL,
        @linkType,
        @linkId,
        @createTime,
        @status,
        @statusTime,
        @statusEx,
        @TotalProcessingTime,
        @fileName,
        @fileFormat,
        @XlsxUseMultipleWorksheetsIfNecessary,
        @fileSize,
        @fileSizeUnit,
        @UtcLocked,
        @LockedBy,
        GETUTCDATE());
    SET IDENTITY_INSERT [dbo].[tbl_RPT_Exports] OFF;
    SELECT @UtcTimestamp = [UtcTimestamp] FROM [dbo].[tbl_RPT_Exports] WHERE [exportId] = @exportId;
    RETURN 1;
END
GO

CREATE PROCEDURE [dbo].[brilavio_PartialUpdateRptExport]
    @exportId INT,
    @ColumnName VARCHAR(100),
    @NewValue VARCHAR(8000) = NULL,
    @ExistingValue VARCHAR(8000) = NULL,
    @UpdatedByID VARCHAR(50),
    @UtcTimestamp DATETIME2 OUTPUT,
    @OriginalUtcTimestamp DATETIME2 OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    -- @sql starts as VARCHAR(MAX) so that CONCAT does not cut the statement at 8000 characters.
    -- A NULL @NewValue sets NULL; a NULL @ExistingValue skips the check of the current value.
    DECLARE @sql VARCHAR(MAX) = '';
    IF NOT EXISTS (SELECT 1 FROM [dbo].[tbl_RPT_Exports] WHERE [exportId] = @exportId) RETURN 0;
    SELECT @OriginalUtcTimestamp = [UtcTimestamp] FROM [dbo].[tbl_RPT_Exports] WHERE [exportId] = @exportId;
    SET @sql = CONCAT(@sql,
        'UPDATE [dbo].[tbl_RPT_Exports] SET [', @ColumnName, '] = ',
        CASE WHEN @NewValue IS NULL THEN 'NULL' ELSE CONCAT('''', REPLACE(@NewValue, '''', ''''''), '''') END, ', ',
        '[UtcTimestamp] = GETUTCDATE() WHERE [exportId] = ', @exportId,
        CASE WHEN @ExistingValue IS NULL THEN ''
             ELSE CONCAT(' AND [', @ColumnName, '] = ''', REPLACE(@ExistingValue, '''', ''''''), '''') END);
    EXEC (@sql);
    IF @@ROWCOUNT = 0 RETURN -998;
    SELECT @UtcTimestamp = [UtcTimestamp] FROM [dbo].[tbl_RPT_Exports] WHERE [exportId] = @exportId;
    RETURN 1;
END
GO

CREATE PROCEDURE [dbo].[brilavio_DeleteRptExport]
    @OperationDeletedByID VARCHAR(50),
    @exportId INT
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM [dbo].[tbl_RPT_Exports] WHERE [exportId] = @exportId;
    RETURN 1;
END
GO

CREATE PROCEDURE [dbo].[brilavio_DeleteRptExportsWithQuery]
    @OperationDeletedByID VARCHAR(50),
    @DeleteWhereClause VARCHAR(8000)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @sql VARCHAR(MAX) = '';
    SET @sql = CONCAT(@sql, 'DELETE FROM [dbo].[tbl_RPT_Exports] WHERE ', @DeleteWhereClause);
    EXEC (@sql);
    RETURN 1;
END
GO

CREATE PROCEDURE [dbo].[brilavio_GetRptExports]
    @exportId INT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT
        [ownerType],
        [ownerId],
        [exportId],
        [sourceSQL],
        [linkType],
        [linkId],
        [createTime],
        [status],
        [statusTime],
        [statusEx],
        [TotalProcessingTime],
        [fileName],
        [fileFormat],
        [XlsxUseMultipleWorksheetsIfNecessary],
        [fileSize],
        [fileSizeUnit],
        [UtcLocked],
        [LockedBy],
        [UtcTimestamp]
    FROM [dbo].[tbl_RPT_Exports]
    WHERE @exportId = 0 OR [exportId] = @exportId
    ORDER BY [exportId];
END
GO

CREATE PROCEDURE [dbo].[brilavio_QueryRptExports]
    @WhereClause VARCHAR(8000)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @sql VARCHAR(MAX) = '';
    SET @sql = CONCAT(@sql,
        'SELECT re.[ownerType], re.[ownerId], re.[exportId], re.[sourceSQL], re.[linkType], re.[linkId], re.[createTime], re.[status], re.[statusTime], re.[statusEx], re.[TotalProcessingTime], re.[fileName], re.[fileFormat], re.[XlsxUseMultipleWorksheetsIfNecessary], re.[fileSize], re.[fileSizeUnit], re.[UtcLocked], re.[LockedBy], re.[UtcTimestamp] ',
        'FROM [dbo].[tbl_RPT_Exports] re',
        CASE WHEN LTRIM(RTRIM(ISNULL(@WhereClause, ''))) = '' THEN '' ELSE CONCAT(' WHERE ', @WhereClause) END,
        ' ORDER BY re.[exportId]');
    EXEC (@sql);
END
GO

CREATE PROCEDURE [dbo].[brilavio_QueryLookupRptExports]
    @WhereClause VARCHAR(8000)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @sql VARCHAR(MAX) = '';
    SET @sql = CONCAT(@sql,
        'SELECT re.[exportId], re.[ownerType], re.[ownerId], re.[fileName], re.[fileFormat], re.[status], re.[UtcTimestamp] ',
        'FROM [dbo].[tbl_RPT_Exports] re',
        CASE WHEN LTRIM(RTRIM(ISNULL(@WhereClause, ''))) = '' THEN '' ELSE CONCAT(' WHERE ', @WhereClause) END,
        ' ORDER BY re.[exportId]');
    EXEC (@sql);
END
GO

CREATE PROCEDURE [dbo].[brilavio_FindRptExports]
    @ownerType VARCHAR(3) = NULL,
    @ownerId INT = NULL,
    @exportId INT = NULL,
    @sourceSQL VARCHAR(MAX) = NULL,
    @linkType VARCHAR(3) = NULL,
    @linkId INT = NULL,
    @createTime DATETIME2 = NULL,
    @status VARCHAR(1) = NULL,
    @statusTime DATETIME2 = NULL,
    @statusEx VARCHAR(MAX) = NULL,
    @TotalProcessingTime INT = NULL,
    @fileName VARCHAR(MAX) = NULL,
    @fileFormat VARCHAR(5) = NULL,
    @XlsxUseMultipleWorksheetsIfNecessary VARCHAR(1) = NULL,
    @fileSize INT = NULL,
    @fileSizeUnit VARCHAR(1) = NULL,
    @UtcLocked DATETIME2 = NULL,
    @LockedBy VARCHAR(100) = NULL,
    @UtcTimestamp DATETIME2 = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT
        [ownerType],
        [ownerId],
        [exportId],
        [sourceSQL],
        [linkType],
        [linkId],
        [createTime],
        [status],
        [statusTime],
        [statusEx],
        [TotalProcessingTime],
        [fileName],
        [fileFormat],
        [XlsxUseMultipleWorksheetsIfNecessary],
        [fileSize],
        [fileSizeUnit],
        [UtcLocked],
        [LockedBy],
        [UtcTimestamp]
    FROM [dbo].[tbl_RPT_Exports]
    WHERE (@ownerType IS NULL OR [ownerType] = @ownerType)
        AND (@ownerId IS NULL OR [ownerId] = @ownerId)
        AND (@exportId IS NULL OR [exportId] = @exportId)
        AND (@sourceSQL IS NULL OR [sourceSQL] = @sourceSQL)
        AND (@linkType IS NULL OR [linkType] = @linkType)
        AND (@linkId IS NULL OR [linkId] = @linkId)
        AND (@createTime IS NULL OR [createTime] = @createTime)
        AND (@status IS NULL OR [status] = @status)
        AND (@statusTime IS NULL OR [statusTime] = @statusTime)
        AND (@statusEx IS NULL OR [statusEx] = @statusEx)
        AND (@TotalProcessingTime IS NULL OR [TotalProcessingTime] = @TotalProcessingTime)
        AND (@fileName IS NULL OR [fileName] = @fileName)
        AND (@fileFormat IS NULL OR [fileFormat] = @fileFormat)
        AND (@XlsxUseMultipleWorksheetsIfNecessary IS NULL OR [XlsxUseMultipleWorksheetsIfNecessary] = @XlsxUseMultipleWorksheetsIfNecessary)
        AND (@fileSize IS NULL OR [fileSize] = @fileSize)
        AND (@fileSizeUnit IS NULL OR [fileSizeUnit] = @fileSizeUnit)
        AND (@UtcLocked IS NULL OR [UtcLocked] = @UtcLocked)
        AND (@LockedBy IS NULL OR [LockedBy] = @LockedBy)
        AND (@UtcTimestamp IS NULL OR [UtcTimestamp] = @UtcTimestamp)
    ORDER BY [exportId];
END
GO

CREATE PROCEDURE [dbo].[brilavio_LookupRptExports]
    @ownerType VARCHAR(3) = NULL,
    @ownerId INT = NULL,
    @exportId INT = NULL,
    @sourceSQL VARCHAR(MAX) = NULL,
    @linkType VARCHAR(3) = NULL,
    @linkId INT = NULL,
    @createTime DATETIME2 = NULL,
    @status VARCHAR(1) = NULL,
    @statusTime DATETIME2 = NULL,
    @statusEx VARCHAR(MAX) = NULL,
    @TotalProcessingTime INT = NULL,
    @fileName VARCHAR(MAX) = NULL,
    @fileFormat VARCHAR(5) = NULL,
    @XlsxUseMultipleWorksheetsIfNecessary VARCHAR(1) = NULL,
    @fileSize INT = NULL,
    @fileSizeUnit VARCHAR(1) = NULL,
    @UtcLocked DATETIME2 = NULL,
    @LockedBy VARCHAR(100) = NULL,
    @UtcTimestamp DATETIME2 = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT
        [exportId],
        [ownerType],
        [ownerId],
        [fileName],
        [fileFormat],
        [status],
        [UtcTimestamp]
    FROM [dbo].[tbl_RPT_Exports]
    WHERE (@ownerType IS NULL OR [ownerType] = @ownerType)
        AND (@ownerId IS NULL OR [ownerId] = @ownerId)
        AND (@exportId IS NULL OR [exportId] = @exportId)
        AND (@sourceSQL IS NULL OR [sourceSQL] = @sourceSQL)
        AND (@linkType IS NULL OR [linkType] = @linkType)
        AND (@linkId IS NULL OR [linkId] = @linkId)
        AND (@createTime IS NULL OR [createTime] = @createTime)
        AND (@status IS NULL OR [status] = @status)
        AND (@statusTime IS NULL OR [statusTime] = @statusTime)
        AND (@statusEx IS NULL OR [statusEx] = @statusEx)
        AND (@TotalProcessingTime IS NULL OR [TotalProcessingTime] = @TotalProcessingTime)
        AND (@fileName IS NULL OR [fileName] = @fileName)
        AND (@fileFormat IS NULL OR [fileFormat] = @fileFormat)
        AND (@XlsxUseMultipleWorksheetsIfNecessary IS NULL OR [XlsxUseMultipleWorksheetsIfNecessary] = @XlsxUseMultipleWorksheetsIfNecessary)
        AND (@fileSize IS NULL OR [fileSize] = @fileSize)
        AND (@fileSizeUnit IS NULL OR [fileSizeUnit] = @fileSizeUnit)
        AND (@UtcLocked IS NULL OR [UtcLocked] = @UtcLocked)
        AND (@LockedBy IS NULL OR [LockedBy] = @LockedBy)
        AND (@UtcTimestamp IS NULL OR [UtcTimestamp] = @UtcTimestamp)
    ORDER BY [exportId];
END
GO
