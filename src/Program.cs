/*
 * Imports accounts from one worksheet of an Excel file into a SQL Server table, with all settings
 * taken from App.config. Main first prepares the log4net folder and logger, then reads the
 * settings and checks the required ones and the file. It then hands off to ReadExcelFile, which
 * loads the sheet into a DataTable through the ACE OLE DB provider, and to WriteToSql. WriteToSql
 * deletes the table's existing rows for the configured PortalId, then inserts one row per sheet
 * row, each with a new AccountId. Every method logs through the shared static logger and reports
 * failure by logging and returning null or false, not by throwing.
 */
using log4net;
using log4net.Config;
using System;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;

namespace Import_Accounts
{
    class Program
    {
        /// <summary>
        /// Shared by every method and assigned only in Main, so the helpers must not run before
        /// Main has configured logging.
        /// </summary>
        private static ILog log;

        static void Main(string[] args)
        {
            // Build path to LogFiles folder
            string logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogFiles");

            // Ensure directory exists
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            // Set the LogDirectory property before configuring logging
            log4net.GlobalContext.Properties["LogDirectory"] = logDirectory;

            // Initialize logging (from App.config)
            XmlConfigurator.Configure();
            log = LogManager.GetLogger(typeof(Program));

            string loggingEnabled = ConfigurationManager.AppSettings["LoggingEnabled"];
            // A missing setting gives null, which does not equal "true", so logging is off unless
            // the value is "true" in any letter case.
            bool enableLogging = string.Equals(loggingEnabled, "true", StringComparison.OrdinalIgnoreCase);
            if (!enableLogging)
            {
                // With the threshold at Off, every later log call is dropped, including the error
                // messages that are the only signal of failure.
                log.Logger.Repository.Threshold = log4net.Core.Level.Off;
            }

            try
            {
                log.Info("");
                log.Info("====================");
                log.Info("Application started.");
                log.Info("====================");

                string connectionString = ConfigurationManager.AppSettings["ConnectionString"];
                string excelPath = ConfigurationManager.AppSettings["ExcelPath"];
                string sheetName = ConfigurationManager.AppSettings["SheetName"];
                string tableName = ConfigurationManager.AppSettings["TableName"];

                // Case-insensitive match on "true"; the three column settings that follow are
                // 1-based positions, later read through GetColumnValue.
                bool treatFirstRowAsHeader = ConfigurationManager.AppSettings["TreatFirstRowAsHeader"].ToLower() == "true";
                int colAccountCode = int.Parse(ConfigurationManager.AppSettings["AccountCodeColumn"]);
                int colDescription = int.Parse(ConfigurationManager.AppSettings["DescriptionColumn"]);
                int colDetail = int.Parse(ConfigurationManager.AppSettings["DetailColumn"]);

                // Only these three settings are checked here; TableName and the column settings
                // are used as read.
                if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(excelPath) || string.IsNullOrEmpty(sheetName))
                {
                    log.Error("One or more required App.config settings are missing.");
                    return;
                }

                if (!File.Exists(excelPath))
                {
                    log.Error("Could not find the Excel file: " + excelPath);
                    return;
                }

                // This value is only logged; WriteToSql re-reads the PortalId setting and parses
                // it with the same outcome for blank, "NULL" and invalid values.
                Guid? portalId = ParsePortalId(ConfigurationManager.AppSettings["PortalId"]);
                log.Info(String.Format("PortalId = {0}", portalId));

                DataTable excelData = ReadExcelFile(excelPath, sheetName, treatFirstRowAsHeader);

                if (excelData == null)
                {
                    log.Error("Unable to read the Excel sheet " + sheetName);
                }
                else
                {
                    if (WriteToSql(excelData, connectionString, tableName, colAccountCode, colDescription, colDetail, treatFirstRowAsHeader))
                    {
                        // With a header row the first sheet row becomes column names, so this
                        // count covers data rows only.
                        log.Info("Import complete: " + excelData.Rows.Count + " rows processed.");
                    }
                    else
                    {
                        log.Error("Unable to save data to the database");
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace.
                log.Error("Unexpected Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null for a blank value, the text NULL in any case, or an unparsable value,
        /// logging a warning only for the last; a valid GUID string is returned as a Guid.
        /// </summary>
        private static Guid? ParsePortalId(string portalIdSetting)
        {
            if (string.IsNullOrWhiteSpace(portalIdSetting) ||
                portalIdSetting.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (Guid.TryParse(portalIdSetting, out Guid result))
            {
                return result;
            }

            log.Info("Warning: Invalid PortalId value in config. Using NULL.");
            return null;
        }

        private static DataTable ReadExcelFile(string filePath, string sheetName, bool treatFirstRowAsHeader)
        {
            // HDR=YES makes the provider use the first row as column names and leave it out of the
            // rows; IMEX=1 asks it to read mixed-type columns as text.
            string hdr = treatFirstRowAsHeader ? "YES" : "NO";
            // Requires the ACE 12.0 OLE DB provider; "Excel 12.0 Xml" selects the .xlsx workbook
            // format.
            string connectionString = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={filePath};Extended Properties=\"Excel 12.0 Xml;HDR={hdr};IMEX=1\";";

            try
            {
                using (OleDbConnection conn = new OleDbConnection(connectionString))
                {
                    conn.Open();
                    // The sheet setting is placed inside brackets as the table name, so it must be
                    // written the way the provider names sheets, such as Sheet1$.
                    string query = $"SELECT * FROM [{sheetName}]";
                    OleDbCommand cmd = new OleDbCommand(query, conn);
                    OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
                    DataTable dataTable = new DataTable();
                    adapter.Fill(dataTable);
                    return dataTable;
                }
            }
            catch (Exception ex)
            {
                // A missing provider, a bad sheet name or a locked file all end here and give null
                // to Main.
                log.Error("Unexpected error in ReadExcelFile: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The delete and each insert run as separate statements with no transaction, so if a later
        /// insert fails, the delete and earlier inserts stay and false is returned.
        /// </summary>
        private static bool WriteToSql(DataTable dt, string sqlConnStr, string tableName, int colAccountCode, int colDescription, int colDetail, bool treatFirstRowAsHeader)
        {

            using (SqlConnection conn = new SqlConnection(sqlConnStr))
            {
                try
                {

                    string portalIdSetting = ConfigurationManager.AppSettings["PortalId"];
                    object portalIdValue = DBNull.Value;

                    Guid parsedPortalId = Guid.Empty;
                    if (!string.IsNullOrEmpty(portalIdSetting) &&
                        !string.Equals(portalIdSetting, "NULL", StringComparison.OrdinalIgnoreCase) &&
                        Guid.TryParse(portalIdSetting, out parsedPortalId))
                    {
                        portalIdValue = parsedPortalId;
                    }

                    conn.Open();

                    string statement = string.Empty;

                    // A null PortalId needs IS NULL, because "= NULL" matches no rows in SQL.
                    if (portalIdValue == DBNull.Value)
                    {
                        statement = "DELETE FROM " + tableName + " WHERE PortalId is NULL";
                    }
                    else
                    {
                        statement = "DELETE FROM " + tableName + " WHERE PortalId = @PortalId";
                    }

                    log.Info("Deleting previous accounts using " + statement);

                    using (SqlCommand deleteCmd = new SqlCommand(statement, conn))
                    {
                        if (portalIdValue != DBNull.Value)
                        {
                            // The parameter is added only in the "=" form, since the IS NULL text
                            // has no placeholder.
                            deleteCmd.Parameters.AddWithValue("@PortalId", parsedPortalId);
                        }
                        deleteCmd.ExecuteNonQuery();
                    }

                    for (int rowIndex = 0; rowIndex < dt.Rows.Count; rowIndex++)
                    {
                        DataRow row = dt.Rows[rowIndex];

                        string accountCode = GetColumnValue(row, colAccountCode);
                        string description = GetColumnValue(row, colDescription);
                        string detail = GetColumnValue(row, colDetail);

                        // A fresh key is made per row, so each run gives the same accounts new
                        // AccountIds.
                        Guid newAccountId = Guid.NewGuid();

                        string insertQuery = "INSERT INTO " + tableName + " (AccountId, AccountCode, Description, Detail, PortalId) " +
                                             "VALUES (@AccountId, @AccountCode, @Description, @Detail, @PortalId)";

                        using (SqlCommand insertCmd = new SqlCommand(insertQuery, conn))
                        {
                            insertCmd.Parameters.AddWithValue("@AccountId", newAccountId);
                            // GetColumnValue gives null for an empty cell or an out-of-range
                            // column, which is stored as DBNull.
                            insertCmd.Parameters.AddWithValue("@AccountCode", (object)accountCode ?? DBNull.Value);
                            insertCmd.Parameters.AddWithValue("@Description", (object)description ?? DBNull.Value);
                            insertCmd.Parameters.AddWithValue("@Detail", (object)detail ?? DBNull.Value);
                            // The same PortalId, or DBNull, is stamped on every inserted row,
                            // matching the rows the delete removed.
                            insertCmd.Parameters.AddWithValue("@PortalId", portalIdValue);

                            insertCmd.ExecuteNonQuery();
                        }
                    }

                    return true;

                }
                catch (Exception ex)
                {
                    log.Error("Unexpected Error in WriteToSql: " + ex.Message);
                    return false;
                }
            }

        }

        private static string GetColumnValue(DataRow row, int columnIndex)
        {
            // Converts the 1-based setting to a 0-based index, so a setting of 3 reads column
            // index 2, and a setting of 0 or one past the column count gives null.
            int colIndex = columnIndex - 1;
            if (colIndex < 0 || colIndex >= row.Table.Columns.Count) return null;
            object value = row[colIndex];
            if (value == DBNull.Value || value == null) return null;
            // Values come back trimmed, so a cell of " 1001 " is stored as "1001".
            return value.ToString().Trim();
        }
    }
}
