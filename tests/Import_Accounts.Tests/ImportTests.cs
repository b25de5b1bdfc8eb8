/*
 * Runs the built Import_Accounts program end to end and judges it only by the Accounts table and
 * the log file it leaves behind. Run copies the program into a temporary folder, edits or removes
 * config keys, creates the database with three accounts already in it, starts the program with
 * dotnet and waits for it, then returns every row as "code|description|detail|portal" sorted by
 * code, along with the log text. Each test changes only the settings it passes to Run and compares
 * the result with Before, the seeded rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Import_Accounts.Tests
{
    /// <summary>
    /// Each test starts the built program as a user does, in a folder of its own with its own
    /// Import_Accounts.dll.config, a database made from src/Accounts.sql and the workbook
    /// Accounts.xlsx: a heading row, then 4000 | Sales | " Retail ", 4100A | Returns | (empty),
    /// 4200 | " Other " | Misc.
    /// </summary>
    public class ImportTests
    {
        private const string Portal = "6F9619FF-8B86-D011-B42D-00CF4FC964FF";
        private const string OtherPortal = "0E984725-C51C-4BF4-9960-E1C80E27ABA0";
        /// <summary>
        /// Goes up five folders from the test output; the paths below expect this to be the folder
        /// holding src and tests.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        /// <summary>
        /// The seeded rows as Run formats them, sorted by code: one per portal and "shared" with no
        /// portal.
        /// </summary>
        private static readonly string[] Before = { "old|NULL|NULL|" + Portal, "other|NULL|NULL|" + OtherPortal, "shared|NULL|NULL|NULL" };

        private static (string[] Rows, string Log) Run(params (string Key, string Value)[] settings)
        {
            string dir = Directory.CreateTempSubdirectory("import_accounts").FullName;
            // Maps the test's output path onto the same relative path under src, so the program
            // must be built with the same configuration and framework as the tests.
            string programDir = Path.Combine(Root, "src", Path.GetRelativePath(Path.Combine(Root, "tests", "Import_Accounts.Tests"), AppContext.BaseDirectory));
            // A log left by an earlier run would otherwise be copied and mixed into this run's
            // log.
            foreach (string file in Directory.GetFiles(programDir, "*", SearchOption.AllDirectories).Where(f => !f.Contains("LogFiles")))
            {
                string target = Path.Combine(dir, Path.GetRelativePath(programDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            File.Copy(Path.Combine(Root, "tests", "Import_Accounts.Tests", "Accounts.xlsx"), Path.Combine(dir, "Accounts.xlsx"));

            string configPath = Path.Combine(dir, "Import_Accounts.dll.config");
            XDocument config = XDocument.Load(configPath);
            foreach ((string key, string value) in settings)
            {
                // Single throws unless the key occurs exactly once, so a misspelled key fails the
                // test. A null value removes the setting instead of blanking it.
                XElement add = config.Descendants("add").Single(e => (string)e.Attribute("key") == key);
                if (value == null) add.Remove(); else add.SetAttributeValue("value", value);
            }
            config.Save(configPath);

            // Without pooling, closing the connection releases the database file, so
            // Directory.Delete below can remove the folder.
            using var db = new SqliteConnection("Data Source=" + Path.Combine(dir, "Accounts.db") + ";Pooling=False");
            db.Open();
            using (SqliteCommand create = new SqliteCommand(File.ReadAllText(Path.Combine(Root, "src", "Accounts.sql")) +
                $"INSERT INTO Accounts (AccountId, AccountCode, PortalId) VALUES ('1', 'old', '{Portal}'), ('2', 'other', '{OtherPortal}'), ('3', 'shared', NULL);", db))
            {
                create.ExecuteNonQuery();
            }

            // The exit code is not checked.
            using (Process program = Process.Start(new ProcessStartInfo("dotnet", "Import_Accounts.dll") { WorkingDirectory = dir }))
            {
                program.WaitForExit();
            }

            var rows = new List<string>();
            // SQLite sorts NULL codes first, which puts "NULL|Returns" at the head of the
            // empty-cell test.
            using (SqliteCommand select = new SqliteCommand("SELECT IFNULL(AccountCode, 'NULL') || '|' || IFNULL(Description, 'NULL') || '|' || IFNULL(Detail, 'NULL') || '|' || IFNULL(PortalId, 'NULL') FROM Accounts ORDER BY AccountCode", db))
            using (SqliteDataReader reader = select.ExecuteReader())
            {
                while (reader.Read()) rows.Add(reader.GetString(0));
            }
            string logPath = Path.Combine(dir, "LogFiles", "Import_Accounts.log");
            // An empty string when no log was written, which the disabled-logging test relies on.
            string log = File.Exists(logPath) ? File.ReadAllText(logPath) : "";
            db.Close();
            Directory.Delete(dir, true);
            return (rows.ToArray(), log);
        }

        [Fact]
        public void Import_ReplacesSharedAccountsWithEverySheetRowUnderTheHeading()
        {
            var (rows, _) = Run();

            // Only the portal-less "shared" row is replaced; cells come back trimmed (" Retail "
            // to "Retail") and the empty cell becomes NULL.
            Assert.Equal(new[] { "4000|Sales|Retail|NULL", "4100A|Returns|NULL|NULL", "4200|Other|Misc|NULL", Before[0], Before[1] }, rows);
        }

        [Fact]
        public void Import_EmptyAccountCodeCell_IsStoredAsNullWithTheOtherRows()
        {
            // Column 3 holds the details, so row 4100A, whose detail cell is empty, gets a NULL
            // code and is still imported.
            var (rows, log) = Run(("AccountCodeColumn", "3"));

            Assert.Equal(new[] { "NULL|Returns|NULL|NULL", "Misc|Other|Misc|NULL", "Retail|Sales|Retail|NULL", Before[0], Before[1] }, rows);
            Assert.Contains("Import complete: 3 rows processed.", log);
        }

        [Fact]
        public void Import_WithoutHeadingRow_TakesEveryRowAndGivesNullForColumnsOutOfRange()
        {
            // The heading row is imported as the fourth row (code "Code"). Columns 0 and 4 lie
            // outside the three-column sheet, so they give NULL.
            var (rows, log) = Run(("TreatFirstRowAsHeader", "false"), ("DescriptionColumn", "0"), ("DetailColumn", "4"));

            Assert.Equal(new[] { "4000|NULL|NULL|NULL", "4100A|NULL|NULL|NULL", "4200|NULL|NULL|NULL", "Code|NULL|NULL|NULL", Before[0], Before[1] }, rows);
            Assert.Contains("Import complete: 4 rows processed.", log);
        }

        [Fact]
        public void Portal_Guid_ReplacesOnlyThatPortalsAccounts()
        {
            // The lowercase GUID still matches the uppercase one stored for "old", which is
            // replaced, while "shared" survives.
            var (rows, log) = Run(("PortalId", Portal.ToLowerInvariant()));

            Assert.Equal(new[] { "4000|Sales|Retail|" + Portal, "4100A|Returns|NULL|" + Portal, "4200|Other|Misc|" + Portal, Before[1], Before[2] }, rows);
            Assert.Contains("DELETE FROM Accounts WHERE PortalId = @PortalId", log);
        }

        [Fact]
        public void Portal_Invalid_WarnsAndReplacesSharedAccounts()
        {
            var (rows, log) = Run(("PortalId", "portal-7"));

            Assert.Contains("Warning: Invalid PortalId value in config. Using NULL.", log);
            Assert.Equal(new[] { "4000|Sales|Retail|NULL", "4100A|Returns|NULL|NULL", "4200|Other|Misc|NULL", Before[0], Before[1] }, rows);
        }

        [Fact]
        public void Log_RecordsTheRunInOrder()
        {
            var (_, log) = Run();

            string[] expected = { "Application started.", "PortalId = ", "Deleting previous accounts using DELETE FROM Accounts WHERE PortalId is NULL", "Import complete: 3 rows processed." };
            // IndexOf returns -1 for a missing phrase, and ascending positions mean the lines were
            // written in this order.
            int[] positions = expected.Select(line => log.IndexOf(line, StringComparison.Ordinal)).ToArray();
            Assert.DoesNotContain(-1, positions);
            Assert.Equal(positions.OrderBy(p => p), positions);
        }

        [Fact]
        public void Log_Disabled_WritesNothingAndStillImports()
        {
            var (rows, log) = Run(("LoggingEnabled", "false"));

            Assert.Equal("", log);
            // The three imported rows plus the two portal rows that were kept.
            Assert.Equal(5, rows.Length);
        }

        [Theory]
        [InlineData("ConnectionString", "", "One or more required App.config settings are missing.")]
        [InlineData("ExcelPath", "Missing.xlsx", "Could not find the Excel file: Missing.xlsx")]
        [InlineData("SheetName", "Sheet2$", "Unable to read the Excel sheet Sheet2$")]
        [InlineData("SheetName", "Sheet1", "Unable to read the Excel sheet Sheet1")]
        [InlineData("TreatFirstRowAsHeader", null, "Unexpected Error: ")]
        [InlineData("DetailColumn", "C", "Unexpected Error: ")]
        [InlineData("TableName", "Missing", "Unable to save data to the database")]
        public void Refusal_IsLoggedAndLeavesTheTableAsItWas(string key, string value, string message)
        {
            // Each bad setting must be logged and leave every seeded row unchanged, so nothing may
            // be deleted before the failure.
            var (rows, log) = Run((key, value));

            Assert.Contains(message, log);
            Assert.Equal(Before, rows);
        }
    }
}
