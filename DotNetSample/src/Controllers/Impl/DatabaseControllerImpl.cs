/*
 * Creates and reaches a SQLite database file in the user's personal folder that holds one Profile
 * table. Setup must run first: it opens a short-lived connection, probes for the table and creates
 * it when the probe fails. GetProfileDAO then hands out one shared ProfileDAO built on its own
 * connection, which this class opens and never closes.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using DotNetSample.Controllers;
using DotNetSample.Models;

namespace DotNetSample.Controllers.Impl
{
    internal class DatabaseControllerImpl : DatabaseController
    {
        #region Constants and Fields
        /// <summary>
        /// The id primary key makes a second insert of a profile with the same id fail.
        /// </summary>
        private const string DB_TABLE_PROFILE =
            "CREATE TABLE Profile (" +
            "id VARCHAR(100) NOT NULL," +
            "image VARBINARY NOT NULL," +
            "template VARBINARY NOT NULL," +
            "CONSTRAINT Profile_Pk PRIMARY KEY (id));";

        private readonly string DB_CONNECTION_STRING =
            "Data Source=" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DorlaVoSample.sqlite");

        private ProfileDAO profileDAO;
        #endregion

        #region Public

        public bool Setup()
        {
            using (DbConnection conn = this.NewConnection()) {
                // Deploy runs only when the probe fails, and an error inside Deploy propagates
                // rather than returning false.
                return this.IsDeployed(conn) || this.Deploy(conn);
            }
        }

        public ProfileDAO GetProfileDAO()
        {
            // Created on the first call and reused afterwards, so every caller shares one DAO and
            // its connection.
            if (this.profileDAO == null) {
                this.profileDAO = new ProfileDAO(this.NewConnection());
            }
            return this.profileDAO;
        }
        #endregion

        #region Private

        private bool IsDeployed(DbConnection connection)
        {
            try {
                using (DbCommand cmd = connection.CreateCommand()) {
                    cmd.CommandText = "SELECT * FROM Profile";
                    using (cmd.ExecuteReader()) { }
                    return true;
                }
            }
            catch (Exception) {
                return false;
            }
        }

        private DbConnection NewConnection()
        {
            return new SQLiteConnection(this.DB_CONNECTION_STRING).OpenAndReturn();
        }
        
        private bool Deploy(DbConnection connection)
        {
            using (DbCommand cmd = connection.CreateCommand()) {
                cmd.CommandText = DB_TABLE_PROFILE;
                cmd.ExecuteNonQuery();
                return true;
            }
        }
        #endregion
    }
}
