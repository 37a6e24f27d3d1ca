/*
 * Reads active clients and their phone rows over ODBC from a Cornerstone database. Because CLIENT
 * is joined with CLIPHONE, a client comes back once per phone row. GetClientData groups the rows
 * by client id and, in parallel, builds one PhoneClient per id, letting ProccessRow place each
 * number into a named field or an overflow slot according to its description. The shared clients
 * list is rebuilt on each call and locked while the parallel loop adds to it. Without a logger,
 * messages go to the console.
 */
using Garvaria.Core.DatabaseModels;
using RalsaVex.CRMSync;
using RalsaVex.Helper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Cornerstone
{
    public class SyncClient : ISyncClient
    {
        private ILogger _logger;
        private IConfiguration _configuration;

        public event EventHandler<List<PhoneClient>> ClientUpdate;
        List<PhoneClient> clients = new List<PhoneClient>();

        public SyncClient()
        {

        }
        /// <summary>
        /// Writes at Debug level, so with a typical Information minimum level these messages,
        /// including error text, do not appear.
        /// </summary>
        private void WriteLog(string str)
        {
            if (_logger == null)
            {
                Console.WriteLine(str);
                return;
            }
            _logger.LogDebug(str);
        }
        /// <summary>
        /// Failures while building the connection or filling the table return a new empty list. A
        /// failure after that point returns whatever the shared list holds at that moment.
        /// </summary>
        public List<PhoneClient> GetClientData()
        {
            try
            {
                clients = new List<PhoneClient>();
                DataTable dataTable = new DataTable();

                try
                {
                    using (OdbcConnection connection = new OdbcConnection())
                    {
                        try
                        {
                            // Optional overrides from appsettings.json under section "Cornerstone"
                            var cornerstoneSection = _configuration?.GetSection("Cornerstone");
                            string csServer = cornerstoneSection?["Server"]; // IP address or hostname; not required for DSN
                            string csUid = cornerstoneSection?["UID"];
                            // The configured PWD is passed through CredentialProtector.Decrypt and
                            // is appended only when UID is set.
                            string csPwd = CredentialProtector.Decrypt(cornerstoneSection?["PWD"]);

                            // Build connection string
                            if (!string.IsNullOrEmpty(csServer) && Regex.IsMatch(csServer, @"^[\w\.-]+$"))
                            {
                                // Use direct connection to Pervasive with ServerName=IP and explicit DBNames
                                connection.ConnectionString = $"Driver={{Pervasive ODBC Client Interface}};ServerName={csServer};dbnames=CornerstoneDB;";
                            }
                            else
                            {
                                // Fallback to DSN-based configuration
                                connection.ConnectionString = "Dsn=Cornerstone";
                            }

                            // Append credentials if present (used for both DSN and non-DSN)
                            if (!string.IsNullOrEmpty(csUid))
                            {
                                // For example, the DSN form with UID "app" becomes
                                // "Dsn=Cornerstone;UID=app;PWD=…".
                                connection.ConnectionString += $";UID={csUid};PWD={csPwd}";
                            }

                            // The inner join drops clients with no CLIPHONE row. Active = 1 sits
                            // in the join condition, so inactive clients are excluded as well.
                            var query = @"SELECT CLIENT.CLIENTID, CLIENT.FIRSTNAME, CLIENT.LASTNAME, CLIPHONE.PHONE, CLIPHONE.DESCRIPTION FROM CLIENT INNER JOIN CLIPHONE ON CLIENT.CLIENTID = CLIPHONE.CLIENTID AND CLIENT.Active = 1 ORDER BY CLIENT.CLIENTID";

                            using (OdbcDataAdapter adapter = new OdbcDataAdapter(query, connection))
                            {
                                // Fill opens the closed connection itself and closes it again when
                                // done.
                                adapter.Fill(dataTable);
                            }
                        }
                        catch (Exception innerEx)
                        {
                            WriteLog("Failed to execute query or fill DataTable.");
                            WriteLog("Error: " + innerEx.Message);
                            WriteLog("Error: " + innerEx.StackTrace);
                            return new List<PhoneClient>();
                        }
                    }
                }
                catch (Exception conEx)
                {
                    WriteLog("Failed to initialize OdbcConnection.");
                    WriteLog("Error: " + conEx.Message);
                    WriteLog("Error: " + conEx.StackTrace);
                    return new List<PhoneClient>();
                }

                WriteLog("No of records fetched: " + dataTable.Rows.Count.ToString());
                // An empty result returns a fresh empty list rather than the shared field.
                if (dataTable.Rows.Count == 0)
                {
                    WriteLog("No records found.");
                    return new List<PhoneClient>();
                }
                // The query returns CLIENTID, but DataRow lookups by column name ignore case, so
                // "ClientID" finds it.
                var Ids = dataTable.AsEnumerable().Select(s => s["ClientID"] as string).Distinct().ToList();
                //Syncronizing client data using multiple threads
                Parallel.ForEach(Ids, id =>
                {
                    // Each id scans the whole table for its rows, so the work grows with ids times
                    // rows. Names come from the first matching row, and every row is then passed
                    // to ProccessRow in table order. Tasks finish in any order, so the list does
                    // not keep the query's client order.
                    var client = new PhoneClient() { ClientId = id };
                    var filteredTable = dataTable.AsEnumerable().Where(row => id.Equals(row["ClientID"]));
                    var drCornerstone = filteredTable.FirstOrDefault();
                    if (drCornerstone != null)
                    {
                        client.FirstName = drCornerstone["FirstName"].ToString();
                        client.LastName = drCornerstone["LastName"].ToString();
                    }
                    foreach (var row in filteredTable)
                    {
                        ProccessRow(row, ref client);
                    }
                    // List<T> is not safe for concurrent Add, so each task adds under this lock.
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                });
                // The same list object stays in the field and is replaced on the next call.
                return clients;
            }
            catch (Exception ex)
            {
                WriteLog("Error in GetClientData : " + ex.Message);
                return clients;
            }
        }

        /**
         * 
         * process the row and add to client
         */
        private void ProccessRow(DataRow drCRM, ref PhoneClient client)
        {

            // Descriptions are matched in the order cell, work, fax, home, so "Work Cell" counts
            // as a cell number and "Home" fills Phone, not HomePhone. For example, four "Cell"
            // rows fill CellPhone, CellPhone2 and SpouseCell, and the fourth overflows to
            // USERDEF1. Numbers beyond USERDEF5 are logged and dropped.
            bool isOverflow = false;

            // Convert.ToString turns DBNull into an empty string, so a row with no description
            // falls through to the overflow slots.
            string phoneDesc = System.Convert.ToString(drCRM["DESCRIPTION"]);
            string number = System.Convert.ToString(drCRM["PHONE"]);

            if (string.IsNullOrEmpty(number))
            {
                WriteLog("\t Since phone no is empty skipping this record.");
                return;
            }

            var desc = phoneDesc.ToLower();

            if (desc.Contains("cell"))
            {
                if (string.IsNullOrEmpty(client.CellPhone)) client.CellPhone = number;
                else if (string.IsNullOrEmpty(client.CellPhone2)) client.CellPhone2 = number;
                else if (string.IsNullOrEmpty(client.SpouseCell)) client.SpouseCell = number;
                else isOverflow = true;
            }
            else if (desc.Contains("work"))
            {
                if (string.IsNullOrEmpty(client.WorkPhone)) client.WorkPhone = number;
                else isOverflow = true;
            }
            else if (desc.Contains("fax"))
            {
                if (string.IsNullOrEmpty(client.FaxNo)) client.FaxNo = number;
                else isOverflow = true;
            }
            else if (desc.Contains("home"))
            {
                if (string.IsNullOrEmpty(client.Phone)) client.Phone = number;
                else isOverflow = true;
            }
            else
            {
                isOverflow = true;
            }

            if (isOverflow)
            {
                if (string.IsNullOrEmpty(client.USERDEF1)) { client.USERDEF1 = number; return; }
                else if (string.IsNullOrEmpty(client.USERDEF2)) { client.USERDEF2 = number; return; }
                else if (string.IsNullOrEmpty(client.USERDEF3)) { client.USERDEF3 = number; return; }
                else if (string.IsNullOrEmpty(client.USERDEF4)) { client.USERDEF4 = number; return; }
                else if (string.IsNullOrEmpty(client.USERDEF5)) { client.USERDEF5 = number; return; }
                else { WriteLog($"Skipping {number} with description as {phoneDesc} could not be stored "); }
            }



        }

        /// <summary>
        /// Builds one dictionary per row, keyed by column name and holding the raw cell values,
        /// with DBNull values left as they are.
        /// </summary>
        public static List<Dictionary<string, object>> DataTableToJSON(DataTable table)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (DataRow row in table.Rows)
            {
                var dict = new Dictionary<string, object>();
                foreach (DataColumn col in table.Columns)
                {
                    dict[col.ColumnName] = row[col];
                }
                rows.Add(dict);
            }
            return rows;
        }
        /// <summary>
        /// Configuration and logger are optional here; all the work and error handling sit in
        /// GetClientData.
        /// </summary>
        public List<PhoneClient> RunSync()
        {
            return GetClientData();
        }

        public void SetupConfiguration(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void SetupLogger(ILogger logger)
        {
            _logger = logger;
        }
    }
}
