/*
 * Tests for the record classes' own rules, run without a database. Validation reports each broken
 * rule as an error with a code and message, and passes again once the values are fixed. Clone and
 * Assign copy values and leave the modified flags cleared, and Assign between different record
 * types throws. IsDuplicate compares only the properties it is given.
 */
using System;
using System.Linq;
using BusinessObjects;
using Xunit;

namespace ExportFileGenerator.Tests
{
    public class BusinessObjectTests
    {
        [Fact]
        public void RptExportIsValidRejectsLongFieldsAndOldDatesWithTheirCodes()
        {
            // Each value here is one step past what the second half accepts (four, six and 101
            // characters), so each field gives its own error.
            RptExport export = new RptExport { ownerType = "ABCD", fileFormat = "XLSXXX", LockedBy = new string('x', 101), createTime = new DateTime(1700, 1, 1) };

            Assert.False(export.IsValid());
            // The codes are sorted only to make the comparison independent of the order the errors
            // are reported in; no code is tied to a field here.
            Assert.Equal(new[] { 0, -1, -12, -16 }, export.Errors.Select(e => e.ErrorCode).OrderByDescending(c => c).ToArray());
            Assert.Contains(export.Errors, e => e.Message == "Invalid Date for createTime");

            // The column sizes themselves and the unset date pass.
            export.ownerType = "ABC";
            export.fileFormat = "XLSX";
            export.LockedBy = new string('x', 100);
            export.createTime = DateTime.MinValue;
            Assert.True(export.IsValid());
            Assert.Empty(export.Errors);
        }

        [Fact]
        public void BrilavioSettingsIsValidNeedsServerDatabaseUserAndPassword()
        {
            // A user of only a space counts as missing, and the password is never set, so two
            // errors are expected, user before password.
            BrilavioSettings settings = new BrilavioSettings { SqlServer = "db", DatabaseName = "EFG", SqlUser = " " };

            Assert.False(settings.IsValid());
            Assert.Equal(new[] { "Invalid Sql User", "Invalid Sql Password" }, settings.Errors.Select(e => e.Message));

            settings.SqlUser = "efg";
            settings.SqlPassword = "secret";
            Assert.True(settings.IsValid());
        }

        [Fact]
        public void CloneAndAssignCopyTheValuesAndClearTheModifiedFlag()
        {
            RptExport export = new RptExport { exportId = 7, sourceSQL = "SELECT 1", fileName = "a.csv", statusTime = new DateTime(2026, 1, 2), fileSize = 12 };

            RptExport clone = (RptExport)export.Clone();
            Assert.Equal(new object[] { 7, "SELECT 1", "a.csv", new DateTime(2026, 1, 2), 12 },
                new object[] { clone.exportId, clone.sourceSQL, clone.fileName, clone.statusTime, clone.fileSize });
            // The clone starts unmodified even though every copied value differs from a new
            // record's defaults.
            Assert.False(clone.AnyModified);

            BrilavioSettings settings = new BrilavioSettings();
            settings.Assign(new BrilavioSettings { SqlServer = "db", SqlPassword = "pw", TestPath = "/tmp" });
            Assert.Equal(("db", "pw", "/tmp"), (settings.SqlServer, settings.SqlPassword, settings.TestPath));
            Assert.False(settings.Modified);

            // settings is a BrilavioSettings, so Assign rejects a source of another type.
            Assert.Throws<Warp10.Framework.BaseObjects.BaseException>(() => export.Assign(settings));
        }

        [Fact]
        public void IsDuplicateComparesOnlyTheNamedProperties()
        {
            RptExport first = new RptExport { fileName = "a.csv", fileFormat = "CSV", status = "X" };
            RptExport second = new RptExport { fileName = "a.csv", fileFormat = "CSV", status = "E" };

            Assert.True(first.IsDuplicate(second, new[] { "fileName", "fileFormat" }));
            Assert.False(first.IsDuplicate(second, new[] { "fileName", "status" }));
            // With no property list the differing status counts, so the two are not duplicates.
            Assert.False(first.IsDuplicate(second));
            Assert.Throws<Warp10.Framework.BaseObjects.BaseException>(() => first.IsDuplicate(null, new[] { "fileName" }));
        }
    }
}
