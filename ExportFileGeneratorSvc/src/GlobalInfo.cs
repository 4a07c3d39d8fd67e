/*
 * Holds the service's shared settings and its logging helper. LoadConfig reads an encrypted string
 * from a value under HKEY_LOCAL_MACHINE, decrypts it with a key fetched from RemoteService,
 * deserializes the JSON into m_config and checks the database fields; SaveConfig runs the same
 * steps in reverse and writes the value back. ConnectionString is rebuilt from m_config on every
 * read, so edits to Config take effect at once. WriteEventLog is called from both config paths and
 * adds the current server, database, user and test path to every entry, so Config must be non-null
 * whenever it runs.
 */
using BusinessObjects;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Warp10.Framework.BaseObjects;
using Warp10.Framework.Data;

namespace ExportFileGeneratorSvc
{
    public static class GlobalInfo
    {
        /// <summary>
        /// Starts as empty settings so Config is non-null before LoadConfig runs; LoadConfig
        /// replaces it as soon as deserialization succeeds, even if validation then fails.
        /// </summary>
        private static BrilavioSettings m_config = new BrilavioSettings();
        // Add Random instance
        private static Random m_random;
        private const string REGISTRY_KEY_PATH = @"Software\PELRAVIA";
        private const string REGISTRY_VALUE_NAME = "ExportFileGeneratorConfig";
        private static string m_serverName = Environment.MachineName;
        // Static constructor to initialize Random with a unique seed
        static GlobalInfo()
        {
            // The seed XORs the tick count with the current millisecond, so each start gets a
            // different sequence; Worker draws its 2000 to 2999 ms polling delays from it.
            m_random = new Random(Environment.TickCount ^ DateTime.Now.Millisecond);
        }

        public static Random Random
        {
            get { return m_random; }
            set { m_random = value; }
        }

        public static BusinessObjects.BrilavioSettings Config
        {
            get { return m_config; }
            set { m_config = value; }
        }

        public static string ServerName
        {
            get { return m_serverName; }
            set { m_serverName = value; }
        }

        public static string ConnectionString
        {
            get
            {
                // Returns an empty string instead of throwing when there are no settings.
                if (m_config == null)
                    return string.Empty;

                // Encrypt with TrustServerCertificate false means the server's certificate must
                // validate for the connection to open; for example, SqlServer "sql01" and
                // DatabaseName "Exports" become the Data Source and Initial Catalog entries beside
                // the user, password and encryption flags.
                SqlConnectionStringBuilder dbCs = new SqlConnectionStringBuilder
                {
                    DataSource = m_config.SqlServer,
                    InitialCatalog = m_config.DatabaseName,
                    UserID = m_config.SqlUser,
                    Password = m_config.SqlPassword,
                    Encrypt = true,
                    TrustServerCertificate = false,
                };
                return dbCs.ConnectionString;
            }
        }

        private static bool ValidateConfiguration()
        {
            // The password is not checked, so settings with an empty password still pass.
            if (string.IsNullOrWhiteSpace(m_config.SqlServer) ||
                string.IsNullOrWhiteSpace(m_config.DatabaseName) ||
                string.IsNullOrWhiteSpace(m_config.SqlUser))
            {
                WriteEventLog("Invalid configuration: Missing required database settings", EventLogEntryType.Error);
                return false;
            }
            return true;
        }

        public static async Task<bool> LoadConfig()
        {
            try
            {
                string encryptedConfig = string.Empty;

                // Try to read from registry first
                try
                {
                    // Opened read-only; a missing key or value leaves encryptedConfig empty, and
                    // that empty string still goes to the decrypt call, where a null or empty
                    // result is reported as a decrypt failure.
                    using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_PATH, false))
                    {
                        if (key != null)
                        {
                            encryptedConfig = key.GetValue(REGISTRY_VALUE_NAME, string.Empty) as string;
                            if (!string.IsNullOrEmpty(encryptedConfig))
                            {
                                WriteEventLog("Configuration loaded from registry", EventLogEntryType.Information);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A registry error is only a warning here; loading goes on with an empty
                    // string and fails at the decrypt step.
                    WriteEventLog($"Error reading from registry: {ex.Message}.", EventLogEntryType.Warning);
                    encryptedConfig = string.Empty;
                }

                // The key is fetched on every load and save, so both must get the same key for a
                // saved value to decrypt later.
                string? encryptionKey = RemoteService.GetRemoteEncryptionKey();
                string? configString = await BaseCrypto.DecryptAESStringAsync(encryptedConfig, encryptionKey);
                if (string.IsNullOrEmpty(configString))
                {
                    WriteEventLog("Failed to decrypt configuration", EventLogEntryType.Error);
                    return false;
                }

                WriteEventLog($"Config JSON data loaded successfully", EventLogEntryType.Information);
                // m_config is replaced before ValidateConfiguration runs, so settings that fail
                // validation are still left in Config when false is returned.
                m_config = (BrilavioSettings)BaseSerializers.JsonDeserialize(configString, typeof(BusinessObjects.BrilavioSettings))!;

                if (!ValidateConfiguration()) return false;

                return true;
            }
            catch (Exception ex)
            {
                // The full exception text, including its stack trace, is logged rather than just
                // the message.
                string message = $"Error in LoadConfig: {ex}";
                WriteEventLog(message, EventLogEntryType.Error);
                return false;
            }
        }

        public static async Task<bool> SaveConfig()
        {
            string encryptedConfig = string.Empty;

            try
            {
                if (m_config == null)
                {
                    return false;
                }

                // Serializes whatever Config holds, including values typed at the console by
                // Program.Main.
                string configString = BaseSerializers.JsonSerialize(m_config)!;
                if (string.IsNullOrEmpty(configString))
                {
                    return false;
                }

                encryptedConfig = await BaseCrypto.EncryptAESStringAsync(configString, RemoteService.GetRemoteEncryptionKey());

                if (string.IsNullOrEmpty(encryptedConfig))
                {
                    return false;
                }

                // Save to registry
                try
                {
                    // CreateSubKey opens the key for writing and creates it if it does not exist
                    // yet.
                    using (RegistryKey? key = Registry.LocalMachine.CreateSubKey(REGISTRY_KEY_PATH, true))
                    {
                        if (key != null)
                        {
                            key.SetValue(REGISTRY_VALUE_NAME, encryptedConfig, RegistryValueKind.String);
                            WriteEventLog("Configuration saved to registry successfully", EventLogEntryType.Information);
                            return true;
                        }
                    }
                    // Reached only when CreateSubKey returned null.
                    WriteEventLog("Failed to create or open registry key", EventLogEntryType.Error);
                    return false;
                }
                catch (Exception ex)
                {
                    WriteEventLog($"Error saving to registry: {ex.Message}.", EventLogEntryType.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                string message = $"Error in SaveConfig: {ex}";
                WriteEventLog(message, EventLogEntryType.Error);
                return false;
            }

        }


        public static void WriteEventLog(string p_message, EventLogEntryType p_type)
        {
            string sApplicationName = "ExportFileGeneratorSvc";
            string sCategory = "Application";
            // The assembly version is prefixed to every entry so log lines show which build wrote
            // them.
            Version version = Assembly.GetExecutingAssembly().GetName().Version!;
            string configSettings = $"Config: SqlServer: {GlobalInfo.Config.SqlServer}, Database: {GlobalInfo.Config.DatabaseName}, User: {GlobalInfo.Config.SqlUser}, TestPath: {GlobalInfo.Config.TestPath}{Environment.NewLine}";

            try
            {
                // Check if the event source exists, and create it if it doesn't
                try
                {
                    // The source check and creation are caught on their own, so a failure there
                    // still lets WriteEntry be attempted below.
                    if (!EventLog.SourceExists(sApplicationName))
                    {
                        EventLog.CreateEventSource(sApplicationName, sCategory);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to write to event log: " + ex.Message);
                }

                EventLog.WriteEntry(sApplicationName, $"Export File Generator v{version}{Environment.NewLine}{configSettings} - {p_message}", p_type);
                // The console copy holds only the message, without the version and settings
                // prefix.
                Console.WriteLine(p_message ?? "");
            }
            catch (Exception ex)
            {
                // Any failure inside this block is written to the console instead of being thrown
                // to the caller.
                Console.WriteLine("Failed to write to event log: " + ex.Message);
            }
        }
    }
}
