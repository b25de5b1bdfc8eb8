// Stand-in for the Microsoft ACE OLE DB provider (System.Data.OleDb), which runs on Windows only.
// It holds only the members Import_Accounts calls and hands the reading of the workbook to
// ExcelDataReader: Data Source names the workbook, HDR=YES in Extended Properties keeps the
// sheet's first row (its headings) out of the table, and "SELECT * FROM [Name$]" reads the sheet Name.
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        private readonly DbConnectionStringBuilder settings;
        private Stream workbook;
        internal IExcelDataReader Reader;
        internal bool FirstRowIsHeader;

        public OleDbConnection(string connectionString)
        {
            settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
        }

        public void Open()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            workbook = File.OpenRead((string)settings["Data Source"]);
            Reader = ExcelReaderFactory.CreateReader(workbook);
            FirstRowIsHeader = Regex.IsMatch((string)settings["Extended Properties"], @"\bHDR=YES\b", RegexOptions.IgnoreCase);
        }

        public void Dispose()
        {
            Reader?.Dispose();
            workbook?.Dispose();
        }
    }

    public class OleDbCommand
    {
        internal readonly string Query;
        internal readonly OleDbConnection Connection;

        public OleDbCommand(string query, OleDbConnection connection)
        {
            Query = query;
            Connection = connection;
        }
    }

    public class OleDbDataAdapter
    {
        private readonly OleDbCommand command;

        public OleDbDataAdapter(OleDbCommand command)
        {
            this.command = command;
        }

        public int Fill(DataTable dataTable)
        {
            IExcelDataReader reader = command.Connection.Reader;
            Match sheet = Regex.Match(command.Query, @"^SELECT \* FROM \[(.+)\$\]$", RegexOptions.IgnoreCase);
            while (!sheet.Success || !string.Equals(reader.Name, sheet.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
            {
                if (!sheet.Success || !reader.NextResult())
                {
                    throw new InvalidOperationException("The workbook has no sheet for the query " + command.Query);
                }
            }

            for (int i = 0; i < reader.FieldCount; i++)
            {
                dataTable.Columns.Add("F" + (i + 1), typeof(object));
            }
            if (command.Connection.FirstRowIsHeader)
            {
                reader.Read();
            }

            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = reader.GetValue(i) ?? DBNull.Value;
                }
                dataTable.Rows.Add(values);
            }
            return dataTable.Rows.Count;
        }
    }
}
