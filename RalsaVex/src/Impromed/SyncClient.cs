/*
 * Reads clients and their phone columns from an Impromed SQL Server database. SetupConfiguration
 * builds the connection string, so it and SetupLogger must be called before RunSync, which uses
 * both without checks. GetClientData first has CreateColumnMapping ask FIELD_DEFINITIONS which
 * client columns hold phone, cell or fax numbers and assign each one to a PhoneClient field by
 * keyword. It then selects those columns for non-deleted clients and, in parallel, fills one
 * PhoneClient per row through UpdateClientContactDetails. The results go to the shared clientlist,
 * which RunSync returns.
 */
using Garvaria.Core;
using Garvaria.Core.DatabaseModels;
using RalsaVex.CRMSync;
using RalsaVex.Helper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Impromed
{
    class SyncClient : ISyncClient
    {
        /// <summary>
        /// Set only by SetupConfiguration; until then every connection gets an empty string.
        /// </summary>
        private string _ConnectionString = "";
        public event System.EventHandler<List<PhoneClient>> ClientUpdate;
        List<PhoneClient> clientlist = new List<PhoneClient>();
        private ILogger _logger;
        /// <summary>
        /// Each tuple holds the column name, its user-defined label or an empty string, and the
        /// target PhoneClient property name, or an empty string when no target was left.
        /// </summary>
        private List<Tuple<string, string, string>> impromedColumnMappings;
        public List<PhoneClient> RunSync()
        {
            // The start and end lines bracket the whole read, so their gap is the sync time.
            _logger.LogInformation("Start: " + DateTime.Now.ToString());
            GetClientData();
            _logger.LogInformation("End: " + DateTime.Now.ToString());
            return clientlist;
        }

        public void SetupConfiguration(IConfiguration configuration)
        {
            var configSection = configuration.GetSection("Impromed");
            var connectionSb = new SqlConnectionStringBuilder();

            // Uses SQL authentication; the configured password is passed through
            // CredentialProtector.Decrypt before it goes into the builder.
            connectionSb.IntegratedSecurity = false;
            connectionSb.DataSource = configSection["Server"];
            connectionSb.InitialCatalog = configSection["Database"];
            connectionSb.UserID = configSection["Username"];
            connectionSb.Password = CredentialProtector.Decrypt(configSection["Password"]);

            _ConnectionString = connectionSb.ConnectionString;
        }

        public void SetupLogger(ILogger logger)
        {
            _logger = logger;
        }
        private void GetClientData()
        {
            try
            {
                // The list is replaced at the start of each run. After a failure it keeps whatever
                // was added before the exception, and RunSync returns that.
                clientlist = new List<PhoneClient>();
                impromedColumnMappings = CreateColumnMapping();
                string column = "";
                foreach (var item in impromedColumnMappings)
                {
                    // Mapped columns "Phone_1" and "Fax" give ",[Phone_1],[Fax]". A "]" inside a
                    // name is doubled, so the name stays one bracketed identifier.
                    column += ",[" + item.Item1.Replace("]", "]]") + "]";
                }
                DataTable dataTable = new DataTable();
                using (SqlConnection connection = new(_ConnectionString))
                {
                    // Rows whose Deleted is NULL or any value other than 1 are kept.
                    string query = "Select Client_Account_ID, First_Name, Last_name " + column + " from Clients Where (Deleted IS NULL OR Deleted <> 1) ";
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query;
                        command.CommandType = CommandType.Text;
                        using (SqlDataAdapter adapter = new())
                        {
                            connection.Open();
                            adapter.SelectCommand = command;
                            DataSet dataSet = new DataSet();
                            adapter.Fill(dataSet);
                            connection.Close();

                            if (dataSet.Tables.Count == 0)
                            {
                                throw new Exception("Failed to fetch records");
                            }
                            dataTable = dataSet.Tables[0];
                        }
                    }
                }


                if (dataTable != null && impromedColumnMappings != null)
                {
                    // Rows are handled in parallel, so the list order does not follow the table,
                    // and rows with a blank or whitespace id are skipped.
                    Parallel.ForEach(dataTable.AsEnumerable(), drTemp =>
                    {
                        PhoneClient client = new PhoneClient();
                        client.ClientId = Convert.ToString(drTemp["Client_Account_ID"]).Trim();
                        if (string.IsNullOrEmpty(client.ClientId)) return;

                        client.FirstName = Convert.ToString(drTemp["First_Name"]);
                        client.LastName = Convert.ToString(drTemp["Last_name"]);

                        UpdateClientContactDetails(client, drTemp);
                        //Lock the critical block for data consistency, as this is attached in a parallel loop
                        lock (clientlist)
                        {
                            clientlist.Add(client);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Error in GetClientData: " + ex.Message);
            }
        }
        /// <summary>
        /// Opens its own connection and returns the mapping ordered by FIELD_NAME descending, which
        /// is also the order in which later assignments overwrite earlier ones.
        /// </summary>
        private List<Tuple<string, string, string>> CreateColumnMapping()
        {
            List<Tuple<string, string, string>> Mapping = new List<Tuple<string, string, string>>();
            List<string> userdef = new() { "USERDEF1", "USERDEF2", "USERDEF3", "USERDEF4", "USERDEF5" };
            using (SqlConnection connection = new(this._ConnectionString))
            {
                string query = "SELECT  FIELD_NAME,USER_DEFINED_FIELD_NAME FROM FIELD_DEFINITIONS " +
                                 " WHERE (TABLE_NAME = 'CLIENTS') " +
                                 " AND ( (USER_DEFINED_FIELD_NAME LIKE '%phone%' OR USER_DEFINED_FIELD_NAME LIKE '%cell%' OR USER_DEFINED_FIELD_NAME LIKE '%fax%') OR " +
                                 " (FIELD_NAME like '%phone%' or FIELD_NAME like '%fax%' or FIELD_NAME like '%cell%') ) ORDER BY FIELD_NAME DESC";
                connection.Open();

                using (SqlCommand command = new SqlCommand())
                {
                    command.CommandText = query;
                    command.CommandType = CommandType.Text;
                    command.Connection = connection;
                    using (SqlDataReader dr = command.ExecuteReader())
                    {
                        int FIELD_NAME_Index = dr.GetOrdinal("FIELD_NAME");
                        int USER_DEFINED_FIELD_NAME_Index = dr.GetOrdinal("USER_DEFINED_FIELD_NAME");


                        while (dr.Read())
                        {
                            // A NULL label becomes an empty string, so the ToLower calls below
                            // always have a value to work on.
                            Mapping.Add(new Tuple<string, string, string>(dr.GetString(FIELD_NAME_Index), dr.IsDBNull(USER_DEFINED_FIELD_NAME_Index) ? "" : dr.GetString(USER_DEFINED_FIELD_NAME_Index), ""));
                        }
                    }
                }
                connection.Close();
            }

            // Keywords are tested in the order home, spouse, work, cell, fax, on either the column
            // name or its label. So "SpouseCell" maps to CellPhone2 and "WorkCell" to WorkPhone,
            // and a column that only says "phone" falls to a user-defined slot.
            for (int i = 0; i < Mapping.Count; i++)
            {
                if (Mapping[i].Item1.ToLower().Contains("home") || Mapping[i].Item2.ToLower().Contains("home"))
                {
                    Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, "HomePhone");
                    continue;
                }
                else if (Mapping[i].Item1.ToLower().Contains("spouse") || Mapping[i].Item2.ToLower().Contains("spouse"))
                {
                    Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, "CellPhone2");
                    continue;
                }
                else if (Mapping[i].Item1.ToLower().Contains("work") || Mapping[i].Item2.ToLower().Contains("work"))
                {
                    Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, "WorkPhone");
                    continue;
                }
                else if (Mapping[i].Item1.ToLower().Contains("cell") || Mapping[i].Item2.ToLower().Contains("cell"))
                {
                    Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, "CellPhone");
                    continue;
                }
                else if (Mapping[i].Item1.ToLower().Contains("fax") || Mapping[i].Item2.ToLower().Contains("fax"))
                {
                    Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, "FaxNo");
                    continue;
                }
                else
                {
                    // Takes the first USERDEF name not yet used as a target: with USERDEF1 and
                    // USERDEF2 taken, this gets USERDEF3. Once all five are taken the result is
                    // null, Item3 stays empty, and the column is selected but stored nowhere.
                    var fieldValue = userdef.Where(c => !Mapping.Any(m => m.Item3 == c)).FirstOrDefault();
                    if (!string.IsNullOrEmpty(fieldValue))
                    {
                        Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, fieldValue);
                        continue;
                    }
                }
            }

            return Mapping;
        }
        /// <summary>
        /// Columns are applied in mapping order, so when two columns share a target the later one
        /// wins even when its value is empty; for example, two "home" columns leave HomePhone with
        /// the second column's number or "".
        /// </summary>
        private void UpdateClientContactDetails(PhoneClient client, DataRow drTemp)
        {

            foreach (var item in impromedColumnMappings)
            {
                string number = "";
                if (!string.IsNullOrEmpty(item.Item1))
                {
                    string phone = drTemp[item.Item1].ToString();
                    // Text from "ext" onward is cut off, so "770-263-7111 ext 12" becomes
                    // "770-263-7111 " before parsing.
                    if (phone.ToLower().Contains("ext"))
                    {
                        try
                        {
                            phone = phone.Substring(0, phone.ToLower().IndexOf("ext"));
                        }
                        catch (Exception e)
                        {
                            _logger.LogError("error Client ID: " + client.ClientId + "\nNumber: " + phone);
                        }

                    }
                    // A DBNull cell reads as an empty string, and FormatNumber then returns "", as
                    // it also does for text it cannot parse as a US number.
                    number = PhoneNumberUtils.FormatNumber(phone, "US");
                }

                if (item.Item3 == "HomePhone") client.HomePhone = number;
                else if (item.Item3 == "CellPhone2") client.CellPhone2 = number;
                else if (item.Item3 == "WorkPhone") client.WorkPhone = number;
                else if (item.Item3 == "CellPhone") client.CellPhone = number;
                else if (item.Item3 == "FaxNo") client.FaxNo = number;
                else if (item.Item3 == "USERDEF1") client.USERDEF1 = number;
                else if (item.Item3 == "USERDEF2") client.USERDEF2 = number;
                else if (item.Item3 == "USERDEF3") client.USERDEF3 = number;
                else if (item.Item3 == "USERDEF4") client.USERDEF4 = number;
                else if (item.Item3 == "USERDEF5") client.USERDEF5 = number;
            }

        }


    }
}
