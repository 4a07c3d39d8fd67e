using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Data.SqlClient;
using Warp10.Framework.BaseObjects;
using Warp10.Framework.BaseObjects.DataAccess;

namespace DataAccess
{
    /// <summary>Rpt Exports data access class for MSSQL: the parameters of its stored procedures and
    /// the mapping between RptExport properties and tbl_RPT_Exports columns of the same names.
    ///</summary>
    public sealed partial class RptExportsMsSqlRepository
    {
        #region << Columns >>

        // The stored properties of RptExport, one per column; the Display attribute marks them.
        private static readonly PropertyInfo[] s_columns = typeof(BusinessObjects.RptExport).GetProperties()
            .Where(p_property => p_property.IsDefined(typeof(DisplayAttribute)))
            .ToArray();

        // ========================================================================
        private static SqlParameter CreateColumnParameter(PropertyInfo p_column, ParameterDirection p_direction)
        // ========================================================================
        {
            if (p_column.PropertyType == typeof(int))
            {
                return new SqlParameter("@" + p_column.Name, SqlDbType.Int, 4) { Direction = p_direction };
            }
            if (p_column.PropertyType == typeof(DateTime))
            {
                return new SqlParameter("@" + p_column.Name, SqlDbType.DateTime2, 8) { Direction = p_direction };
            }
            // Strings without a StringLength attribute are VARCHAR(MAX) columns.
            int size = p_column.GetCustomAttribute<StringLengthAttribute>()?.MaximumLength ?? -1;
            return new SqlParameter("@" + p_column.Name, SqlDbType.VarChar, size) { Direction = p_direction };
        }

        #endregion

        #region << Parameters >>

        /// <summary>Adds the parameters of the stored procedure named in the command text.
        ///</summary>
        // ========================================================================
        private BaseResult CreateParameterList(SqlCommand p_sqlCmd, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            string procedureName = p_sqlCmd.CommandText.Replace("[", "").Replace("]", "");
            procedureName = procedureName.Substring(procedureName.LastIndexOf('.') + 1);

            p_sqlCmd.Parameters.Clear();
            p_sqlCmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
            switch (procedureName)
            {
                case "brilavio_AddRptExport":
                case "brilavio_UpdateRptExport":
                case "brilavio_IdentityInsertRptExport":
                    if (procedureName == "brilavio_AddRptExport")
                    {
                        p_sqlCmd.Parameters.Add(new SqlParameter("@OperationAddedByID", SqlDbType.VarChar, 50));
                    }
                    else if (procedureName == "brilavio_UpdateRptExport")
                    {
                        p_sqlCmd.Parameters.Add(new SqlParameter("@OperationUpdatedByID", SqlDbType.VarChar, 50));
                    }
                    foreach (PropertyInfo column in s_columns)
                    {
                        // The identity is the database's to give on add; the timestamp always comes
                        // back, and update also sends the one it loaded to detect a stale record.
                        if (column.Name == "exportId" && procedureName == "brilavio_AddRptExport")
                        {
                            continue;
                        }
                        ParameterDirection direction = column.Name != "UtcTimestamp" ? ParameterDirection.Input
                            : procedureName == "brilavio_UpdateRptExport" ? ParameterDirection.InputOutput : ParameterDirection.Output;
                        p_sqlCmd.Parameters.Add(CreateColumnParameter(column, direction));
                    }
                    break;

                case "brilavio_QueryRptExports":
                case "brilavio_QueryLookupRptExports":
                    p_sqlCmd.Parameters.Add(new SqlParameter("@WhereClause", SqlDbType.VarChar, 8000) { Value = "" });
                    break;

                case "brilavio_FindRptExports":
                case "brilavio_LookupRptExports":
                    // A search parameter that is not set stays NULL, which matches any value.
                    foreach (PropertyInfo column in s_columns)
                    {
                        SqlParameter parameter = CreateColumnParameter(column, ParameterDirection.Input);
                        parameter.Value = DBNull.Value;
                        p_sqlCmd.Parameters.Add(parameter);
                    }
                    break;
            }
            return new BaseResult("CreateParameterList", 0, "");
        }

        /// <summary>Sets the parameters named in Options.SearchParameters, adding those the procedure
        /// list does not hold.
        ///</summary>
        // ========================================================================
        private BaseResult LoadSearchParameters(SqlCommand p_sqlCmd, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            foreach (var searchParameter in Options.SearchParameters)
            {
                string name = "@" + searchParameter.Key.TrimStart('@');
                object value = ToDbValue(searchParameter.Value);
                if (p_sqlCmd.Parameters.Contains(name))
                {
                    p_sqlCmd.Parameters[name].Value = value;
                }
                else
                {
                    p_sqlCmd.Parameters.AddWithValue(name, value);
                }
            }
            return new BaseResult("LoadSearchParameters", 0, "");
        }

        /// <summary>Sets the input parameters from the RptExport properties of the same names.
        ///</summary>
        /// <param name="p_propertiesToLoad">The properties to take; null takes all.</param>
        // ========================================================================
        private BaseResult LoadParametersFromObject(BusinessObjects.RptExport p_item, SqlParameterCollection p_parameters, string[]? p_propertiesToLoad, CancellationToken p_cancellationToken, IProgress<BaseDataAccessProgressInfo> p_progressCallback)
        // ========================================================================
        {
            if (p_item == null)
            {
                return new BaseResult("LoadParametersFromObject", -1, "Rpt Export passed in is null.");
            }
            foreach (PropertyInfo column in s_columns)
            {
                string name = "@" + column.Name;
                if (!p_parameters.Contains(name) || p_parameters[name].Direction == ParameterDirection.Output
                    || (p_propertiesToLoad != null && !p_propertiesToLoad.Contains(column.Name)))
                {
                    continue;
                }
                p_parameters[name].Value = ToDbValue(column.GetValue(p_item));
            }
            return new BaseResult("LoadParametersFromObject", 0, "");
        }

        /// <summary>Fills an RptExport from the columns that the row has (a lookup row has fewer);
        /// NULL gives the property's empty value.
        ///</summary>
        /// <param name="p_propertiesToLoad">The properties to take; null takes all.</param>
        // ========================================================================
        private BaseResult LoadValuesInObject(BusinessObjects.RptExport p_item, DataRow p_dataRow, string[]? p_propertiesToLoad)
        // ========================================================================
        {
            try
            {
                foreach (PropertyInfo column in s_columns)
                {
                    if (!p_dataRow.Table.Columns.Contains(column.Name)
                        || (p_propertiesToLoad != null && !p_propertiesToLoad.Contains(column.Name)))
                    {
                        continue;
                    }
                    object value = p_dataRow[column.Name];
                    if (value == DBNull.Value)
                    {
                        value = column.PropertyType == typeof(string) ? "" : Activator.CreateInstance(column.PropertyType)!;
                    }
                    column.SetValue(p_item, Convert.ChangeType(value, column.PropertyType));
                }
                p_item.OriginalPropertyValues.Clear();
            }
            catch (Exception ex)
            {
                return new BaseResult("LoadValuesInObject", -1, "Exception: " + ex.Message, BaseDataAccessClass.GetExecutingContextString("LoadValuesInObject"));
            }
            return new BaseResult("LoadValuesInObject", 0, "");
        }

        // DateTime.MinValue is "not set", which the database holds as NULL.
        // ========================================================================
        private static object ToDbValue(object? p_value)
        // ========================================================================
        {
            return p_value == null || (p_value is DateTime date && date == DateTime.MinValue) ? DBNull.Value : p_value;
        }

        #endregion
    }
}
