/*
 * Persists profiles over a DbConnection with parameterized SQL against a Profile table that has
 * id, image and template columns. Store inserts only new ids and notifies observers of the insert.
 * DeleteAll empties the table, compacts the database and notifies observers. Load and Exists look
 * up one id, and LoadAllIds lists every id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Data.Common;

namespace DotNetSample.Models
{
    public class ProfileDAO : AbstractDAO<String, Profile>
    {
        public ProfileDAO(DbConnection connection) : base(connection)
        {

        }

        public override Profile Load(string key)
        {
            using (DbCommand cmd = GetConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT id, image, template FROM Profile WHERE id = $id";
                cmd.Prepare();
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "$id";
                p.Value = key;
                cmd.Parameters.Add(p);
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    // No matching row yields null; a found row takes its id from the key, not from
                    // column 0.
                    if (!r.Read())
                    {
                        return null;
                    }
                    Profile profile = new Profile();
                    profile.SetId(key);
                    // Both columns are cast straight to byte[], so a NULL column, read as
                    // DBNull.Value, throws InvalidCastException.
                    profile.SetImage((byte[])r.GetValue(1));
                    profile.SetTemplate((byte[])r.GetValue(2));
                    return profile;
                }
            }
        }

        /// <summary>
        /// True when at least one row has the id.
        /// </summary>
        public bool Exists(string key)
        {
            using (DbCommand cmd = GetConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT id FROM Profile WHERE id = $id";
                cmd.Prepare();
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "$id";
                p.Value = key;
                cmd.Parameters.Add(p);
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    return r.Read();
                }
            }
        }

        public override bool Store(Profile profile)
        {
            // An existing id makes Store return false without writing, so Store never replaces a
            // profile.
            if (Exists(profile.GetId()))
                return false;

            using (DbCommand cmd = GetConnection().CreateCommand())
            {
                cmd.CommandText = "INSERT INTO Profile(id, image, template) VALUES($id, $image, $template)";
                cmd.Prepare();
                DbParameter p1 = cmd.CreateParameter();
                p1.ParameterName = "$id";
                p1.Value = profile.GetId();
                cmd.Parameters.Add(p1);
                DbParameter p2 = cmd.CreateParameter();
                p2.ParameterName = "$image";
                p2.Value = profile.GetImage();
                cmd.Parameters.Add(p2);
                DbParameter p3 = cmd.CreateParameter();
                p3.ParameterName = "$template";
                p3.Value = profile.GetTemplate();
                cmd.Parameters.Add(p3);
                // Zero affected rows counts as failure; observers are told only after a row is
                // inserted.
                if (cmd.ExecuteNonQuery() == 0)
                    return false;
                NotifyObservers(Task.Insert, profile);
                return true;
            }
        }

        public override void DeleteAll()
        {
            using (DbCommand cmd1 = GetConnection().CreateCommand())
            {
                cmd1.CommandText = "DELETE FROM Profile";
                cmd1.ExecuteNonQuery();
            }
            using (DbCommand cmd2 = GetConnection().CreateCommand())
            {
                // VACUUM rebuilds the database file to reclaim the space the delete freed.
                cmd2.CommandText = "VACUUM";
                cmd2.ExecuteNonQuery();
            }
            // Observers get a null datum here, since no single profile is involved.
            NotifyObservers(Task.DeleteAll, null);
        }

        /// <summary>
        /// Reads every id into a list before returning, so the reader is already closed when the
        /// caller iterates; an empty table gives an empty list.
        /// </summary>
        public override IEnumerable<String> LoadAllIds()
        {
            List<String> ids = new List<String>();
            using (DbCommand cmd = GetConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT id FROM Profile";
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        ids.Add(r.GetString(0));
                    }
                    return ids;
                }
            }
        }
    }
}
