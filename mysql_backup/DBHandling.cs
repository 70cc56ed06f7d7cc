using System;
using System.Collections.Generic;
using MyInterfaces;
using MySqlConnector;

namespace mysql_backup
{
    /// <summary>
    /// Runs one statement on dbserver as dbuser and returns the first column of every row.
    /// Connection and login errors are thrown to the caller.
    /// </summary>
    public class DBHandling : IDBHandling
    {
        public List<String> GetDBInfo(String query)
        {
            List<String> firstColumn = new List<String>();

            MySqlConnectionStringBuilder connectionString = new MySqlConnectionStringBuilder();
            connectionString.Server = Properties.Settings.Default.dbserver;
            connectionString.UserID = Properties.Settings.Default.dbuser;
            connectionString.Password = Properties.Settings.Default.dbpwd;

            using (MySqlConnection connection = new MySqlConnection(connectionString.ConnectionString))
            using (MySqlCommand command = new MySqlCommand(query, connection))
            {
                connection.Open();
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        firstColumn.Add(reader.GetValue(0).ToString());
                    }
                }
            }
            return firstColumn;
        }
    }
}
