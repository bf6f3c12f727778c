/*
 * Keeps run-time settings in a process-wide cache of string pairs backed by the ConfigStore table,
 * with typed properties that read and write through it. LoadConfigProperties fills the cache from
 * every row, and GetProperty does so itself while the cache is still null. SetProperty and
 * RemoveProperty change only memory, and SaveConfigProperties writes the whole cache back. The
 * single instance is also the object that the get, set and remove helpers and the save's copy lock
 * on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using obviLor.BusinessLogic;
using obviLor.Models;

namespace obviLor.Controllers.Managers
{
    /// <summary>
    /// ConfigManager handles temporary configuration properties during run-time. It helps to work around the inability
    /// to write to a .config XML file that functions on all platforms.
    ///
    /// Start and end with a call to LoadConfigProperties() and SaveConfigProperties.
    /// </summary>
    public sealed class ConfigManager : DbMgr
    {
        /// <summary>
        /// Defaults apply only when a key is missing from the cache. A stored empty string is not
        /// missing, so a saved null directory reads back as "" rather than the default.
        /// </summary>
        // "~/" rather than "~\": Mono's MapPath takes only the former as the application's root.
        private const string DEFAULT_REPORTS_DIR = "~/App_Data";
        private const string DEFAULT_UPLOADS_DIR = "~/App_Data";
        private const string DEFAULT_USE_AD = "false";
        private const string DEFAULT_DOMAIN = null;
        private const string DEFAULT_CONTAINER = null;

        private const string CONFIG_TABLE = "ConfigStore";
        private const string CONFIG_ID = "Id";
        private const string PARAM_CONFIG_ID = "@Id";
        private const string CONFIG_PROPERTY = "property";
        private const string PARAM_CONFIG_PROPERTY = "@property";
        private const string CONFIG_VALUE = "value";
        private const string PARAM_CONFIG_VALUE = "@value";

        private const string UPLOADS_DIR = "UPLOADS_DIR";
        private const string REPORTS_DIR = "REPORTS_DIR";
        private const string EMAIL_CONFIG = "EMAIL_CONFIG";
        private const string USE_AD = "USE_AD";
        private const string AD_DOMAIN = "AD_DOMAIN";
        private const string AD_CONTAINER = "AD_CONTAINER";


        /// <summary>
        /// Created once by the static initializer; besides being the shared instance, this object
        /// is the monitor that GetProperty, SetProperty, RemoveProperty and the save's copy lock
        /// on.
        /// </summary>
        private static readonly ConfigManager instance = new ConfigManager();
        public static ConfigManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Each value is read through its own getter, so missing keys come back as defaults: both
        /// directories as the App_Data path, UseAD as false, Email as a new EmailConfig, and blank
        /// AD values as null.
        /// </summary>
        public ConfigProps GetConfigProps()
        {
            ConfigProps props = new ConfigProps();
            props.ReportsDir = this.ReportsDir; 
            props.UploadsDir = this.UploadsDir;
            props.Email = this.Email;
            props.UseAD = this.UseAD;
            props.ADDomain = this.ADDomain;
            props.ADContainer = this.ADContainer;
            return props;
        }
        /// <summary>
        /// Assigns the six settings into the cache and then rewrites the whole table, so keys set
        /// earlier through SetProperty are saved too. If the save throws, the cache still holds the
        /// new values.
        /// </summary>
        public void SetConfigProps(ConfigProps props)
        {
            this.ReportsDir = props.ReportsDir;
            this.UploadsDir = props.UploadsDir;
            this.Email = props.Email;
            this.UseAD = props.UseAD;
            this.ADDomain = props.ADDomain;
            this.ADContainer = props.ADContainer;
            SaveConfigProperties();
        }

        /// <summary>
        /// Call method to load in the configuration properties from the database.
        /// </summary>
        public void LoadConfigProperties()
        {
            // Rows go into a fresh dictionary that replaces the cache only after the loop, so a
            // read that throws leaves the previous cache in place. A repeated property name makes
            // Add throw, and a NULL value column fails the String cast.
            Dictionary<string, string> properties = new Dictionary<string, string>();

            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = String.Format("SELECT * FROM {0};",
                CONFIG_TABLE);
                SqlDataReader rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    String property = (String)rdr[CONFIG_PROPERTY];
                    String value = (String)rdr[CONFIG_VALUE];
                    properties.Add(property, value);
                }
                rdr.Close();
                conn.Close();

                this.configProperties = properties;
            }
        }

        /// <summary>
        /// Empties the table but leaves the in-memory cache as it is, so a later save writes the
        /// cached keys back.
        /// </summary>
        public void DeleteConfigProperties()
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = String.Format("DELETE FROM {0};",
                CONFIG_TABLE);

                cmd.ExecuteNonQuery();
                
                conn.Close();
            }
        }

        public void ClearConfigProperties()
        {
            // The table is emptied first; if that throws, the cache keeps its keys.
            DeleteConfigProperties();
            this.configProperties = new Dictionary<string, string>();
        }

        /// <summary>
        /// Rewrites the table from the cache by deleting every row and then inserting one row per
        /// key, in one transaction, so a failed save keeps the stored rows. Null values are stored
        /// as "", so after a reload they come back as "", not null. The two parameters are created
        /// once and given new values for each row.
        /// </summary>
        public void SaveConfigProperties()
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                // A SqlCommand on a connection with an open local transaction must carry that
                // transaction, which is why it is assigned before any statement runs.
                SqlTransaction transaction = conn.BeginTransaction();
                SqlCommand cmd = conn.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = String.Format("DELETE FROM {0};",
                CONFIG_TABLE);
                cmd.ExecuteNonQuery();

                cmd.CommandText = String.Format("INSERT INTO {0} ({1}, {2}) VALUES ({3}, {4});",
                CONFIG_TABLE, CONFIG_PROPERTY, CONFIG_VALUE, PARAM_CONFIG_PROPERTY, PARAM_CONFIG_VALUE);

                cmd.Parameters.Add(PARAM_CONFIG_PROPERTY, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_CONFIG_VALUE, SqlDbType.NVarChar);
                // a copy, taken under the lock, since other requests may change the cache meanwhile
                Dictionary<String, String> properties;
                lock (instance)
                {
                    properties = new Dictionary<String, String>(this.configProperties);
                }
                // Iterating the copy lets the loop make its database calls without holding the
                // lock.
                foreach (String key in properties.Keys)
                {
                    cmd.Parameters[PARAM_CONFIG_PROPERTY].Value = key;
                    if(properties[key] == null)
                    {
                        cmd.Parameters[PARAM_CONFIG_VALUE].Value = "";
                    }
                    else
                    {
                        cmd.Parameters[PARAM_CONFIG_VALUE].Value = properties[key];
                    }
                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the cache dictionary itself, not a copy, and takes no lock; it is null until a
        /// load has run.
        /// </summary>
        public Dictionary<String, String> ConfigProperties
        {
            get { return configProperties; }
        }

        /// <summary>
        /// Adds or overwrites one key in memory only. It expects the cache to exist already,
        /// through LoadConfigProperties or an earlier GetProperty; a null value is kept here and
        /// saved as an empty string.
        /// </summary>
        public void SetProperty(String property, String value)
        {
            lock (instance)
            {
                if (!configProperties.ContainsKey(property))
                {
                    configProperties.Add(property, value);
                }
                else
                {
                    configProperties[property] = value;
                }
            }
        }

        /// <summary>
        /// Loads the cache on first use while holding the lock, so concurrent first reads query the
        /// table once. A missing key returns null, which the typed getters turn into their
        /// defaults.
        /// </summary>
        public String GetProperty(String property)
        {
            lock (instance)
            {
                if (configProperties == null) LoadConfigProperties();

                return configProperties.ContainsKey(property) ? configProperties[property] : null;
            }
        }

        /// <summary>
        /// Removes the key from memory only; the row stays in the table until the next save
        /// rewrites it. A missing key is ignored.
        /// </summary>
        public void RemoveProperty(String property)
        {
            lock (instance)
            {
                if (configProperties.ContainsKey(property))
                {
                    configProperties.Remove(property);
                }
            }
        }
        /// <summary>
        /// Stored as JSON under EMAIL_CONFIG. Every read deserializes again, so a caller's changes
        /// to the returned object are kept only by assigning it back.
        /// </summary>
        public EmailConfig Email
        {
            get
            {
                String serializedEmailConfig = this.GetProperty(EMAIL_CONFIG);
                EmailConfig emailConfig = null;
                if (serializedEmailConfig != null)
                {
                    emailConfig = AppUtil.DeserializeFromJson<EmailConfig>(serializedEmailConfig);
                }
                else
                {
                    emailConfig = new EmailConfig();
                }
                return emailConfig;
            }
            set
            {                
                String serializedEmailConfig = AppUtil.SerializeToJson<EmailConfig>(value);
                this.SetProperty(EMAIL_CONFIG, serializedEmailConfig);
            }
        }

        public String ReportsDir
        {
            get 
            {
                String reportsDir = this.GetProperty(REPORTS_DIR);
                if(reportsDir == null)
                {
                    reportsDir = ConfigManager.DEFAULT_REPORTS_DIR;
                }
                return reportsDir;
            }
            set 
            {
                this.SetProperty(ConfigManager.REPORTS_DIR, value);
            }
        }
        public String UploadsDir
        {
            get 
            {
                String uploadsDir = this.GetProperty(UPLOADS_DIR);
                if(uploadsDir == null)
                {
                    uploadsDir = ConfigManager.DEFAULT_UPLOADS_DIR;
                }
                return uploadsDir;
            }
            set 
            {
                this.SetProperty(ConfigManager.UPLOADS_DIR, value);
            }
        }

        /// <summary>
        /// Stored as bool.ToString(), "True" or "False", which Boolean.Parse reads back regardless
        /// of case. A missing key reads as false, but a stored empty or other text makes Parse
        /// throw FormatException.
        /// </summary>
        public bool UseAD
        {
            get
            {
                String val = this.GetProperty(ConfigManager.USE_AD);
                if(val == null)
                {
                    val = ConfigManager.DEFAULT_USE_AD;
                }
                return Boolean.Parse(val);
            }
            set 
            {
                this.SetProperty(ConfigManager.USE_AD, value.ToString());
            }
        }
        /// <summary>
        /// Blank or whitespace values read as null, so the "" that a saved null becomes comes back
        /// as null here, unlike the directory settings.
        /// </summary>
        public String ADDomain
        {
            get 
            {
                String val = this.GetProperty(ConfigManager.AD_DOMAIN);
                if(String.IsNullOrWhiteSpace(val))
                {
                    val = null;
                }
                return val;
            }
            set 
            {
                this.SetProperty(ConfigManager.AD_DOMAIN, value);
            }
        } 
        /// <summary>
        /// Same blank-to-null rule as ADDomain.
        /// </summary>
        public String ADContainer
        {
            get 
            {
                String val = this.GetProperty(ConfigManager.AD_CONTAINER);
                if(String.IsNullOrWhiteSpace(val))
                {
                    val = null;
                }
                return val;
            }
            set 
            {
                this.SetProperty(ConfigManager.AD_CONTAINER, value);
            }
        } 

        /// <summary>
        /// Null until LoadConfigProperties or the first GetProperty fills it; a load or
        /// ClearConfigProperties replaces it with a new dictionary rather than clearing it in
        /// place.
        /// </summary>
        private Dictionary<String, String> configProperties = null;
    }
}
