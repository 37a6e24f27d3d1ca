using System.Data.SqlClient;
using System.Linq;

namespace Database.Core
{
    public class DatabaseSettings
    {
        public DatabaseSettings()
        {
        }

        /// <summary>
        /// This constructor parses and SQL connetion string
        /// </summary>
        /// <param name="ConnectionSting"></param>
        public DatabaseSettings(string ConnectionSting)
        {
            SqlConnectionStringBuilder sqlstringBuilder = new SqlConnectionStringBuilder(ConnectionSting);
            
            Host = sqlstringBuilder.DataSource;
            
            User = sqlstringBuilder.UserID; 
            Password = sqlstringBuilder.Password;
            
            Database = sqlstringBuilder.InitialCatalog;
            IntegratedSecurity = sqlstringBuilder.IntegratedSecurity;
        }

        public DatabaseSettings(SqlConnectionStringBuilder stringBuilder)
        {
            Host = stringBuilder.DataSource;

            User = stringBuilder.UserID;
            Password = stringBuilder.Password;

            Database = stringBuilder.InitialCatalog;
            IntegratedSecurity = stringBuilder.IntegratedSecurity;
        }



        public string ConnectionString
        {
            get {

                SqlConnectionStringBuilder ConnectionStringBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = Host ?? "",
                    UserID = User ?? "",
                    Password = Password ?? "",
                    InitialCatalog = Database ?? "",
                    IntegratedSecurity = IntegratedSecurity
                };

                return ConnectionStringBuilder.ConnectionString;
            }
        }

        /// <summary>
        /// Host to conenct to local for connecting on the local machine 'remote' for a remote database.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// user to connect to the server with.
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// password of the user from the User field to log into the server with.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Name of the database to connect to.
        /// </summary>
        public string Database { get; set; }

        /// <summary>
        /// Should just be true ussing winauthAdmin 
        /// </summary>
        public bool IntegratedSecurity { get; set; }
    }
}
