/*
 * Starts the export service: loads the encrypted settings, then either prompts for them at a
 * console and saves them, or, when running as a service, reloads them and proves the test folder
 * is writable. Only after those steps succeed does it set the framework's default connection,
 * clear leftover export locks and run the host, whose one hosted service is Worker. A failed save,
 * load or write test logs and returns from Main, so the host never starts.
 */
using BusinessObjects;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Warp10.Framework.BaseObjects;
using Warp10.Framework.BaseObjects.DataAccess;
using Warp10.Framework.Data;


namespace ExportFileGeneratorSvc
{
    internal class Program
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        public static bool IsRunningAsService()
        {
            // GetConsoleWindow returns zero when no console is attached; Main treats a false
            // result as the interactive setup mode.
            return (!Environment.UserInteractive || GetConsoleWindow() == IntPtr.Zero);
        }

        public static void Main( string[] args )
        {
            // Add Ctrl+C handler to prevent saving on exit
            Console.CancelKeyPress += (sender, e) =>
            {
                Console.WriteLine("\nCtrl+C pressed. Exiting without saving...");
                // Leaving Cancel false lets Ctrl+C end the process; SaveConfig runs only after the
                // final key press, so quitting during the prompts discards every entry.
                e.Cancel = false;
            };

            // Initialize ServerName
            GlobalInfo.ServerName = Environment.MachineName;

            // Add assembly name to list for remote service
            Warp10.Framework.Global.AssemblyNames.Add( "EFG.DAL.MsSql" );

            // Load config
            if ( !GlobalInfo.LoadConfig().Result )
            {
                // Resets to empty settings so prompts start blank and no partly loaded settings
                // that failed validation stay in Config.
                GlobalInfo.Config = new BrilavioSettings();
            }

            // Handle configuration
            bool isDebug = !IsRunningAsService();   // always validate if in debug mode
            if ( isDebug )
            {
                Console.WriteLine("Enter SQL Server Name (" + GlobalInfo.Config.SqlServer + "):");
                // Pressing Enter on an empty line keeps the current value, as with every prompt
                // here.
                string? userInput = Console.ReadLine()?.Trim() ?? string.Empty;
                if ( !string.IsNullOrWhiteSpace(userInput))
                {
                    GlobalInfo.Config.SqlServer = userInput;
                }

                Console.WriteLine("Enter SQL Database Name (" + GlobalInfo.Config.DatabaseName + "):");
                userInput = Console.ReadLine()?.Trim() ?? string.Empty;
                if ( !string.IsNullOrWhiteSpace(userInput))
                {
                    GlobalInfo.Config.DatabaseName = userInput;
                }

                Console.WriteLine("Enter SQL User Name (" + GlobalInfo.Config.SqlUser + "):");
                userInput = Console.ReadLine()?.Trim() ?? string.Empty;
                if ( !string.IsNullOrWhiteSpace(userInput))
                {
                    GlobalInfo.Config.SqlUser = userInput;
                }

                // The stored password is never shown, and the new one is read without echo.
                Console.WriteLine("Enter SQL Password (" + (string.IsNullOrEmpty(GlobalInfo.Config.SqlPassword) ? "" : "********") + "):");
                userInput = string.Empty;
                // Reads keys without echo until Enter; typing "ab", Backspace, "c" yields "ac",
                // and Math.Max keeps Backspace on an empty entry from going below zero length.
                for ( ConsoleKeyInfo key = Console.ReadKey(true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(true) )
                {
                    userInput = key.Key == ConsoleKey.Backspace ? userInput[..Math.Max(0, userInput.Length - 1)] : userInput + key.KeyChar;
                }
                Console.WriteLine();
                // Trimming drops leading and trailing spaces, so a password cannot start or end
                // with one.
                userInput = userInput.Trim();
                if ( !string.IsNullOrWhiteSpace(userInput))
                {
                    GlobalInfo.Config.SqlPassword = userInput;
                }

                Console.WriteLine("Please enter path to test for ability to write.  Should be a UNC folder path, e.g., \\\\server\\share\\folder");
                Console.WriteLine("This will be used to test the ability to write files to the location on starup and will fail the service is it is unable to write a test file. (" + GlobalInfo.Config.TestPath + ")");

                userInput = Console.ReadLine()?.Trim() ?? string.Empty;
                if ( !string.IsNullOrWhiteSpace(userInput) )
                {
                    GlobalInfo.Config.TestPath = userInput;
                }

                // The connection string is shown without its password.
                SqlConnectionStringBuilder shownConnectionString = new SqlConnectionStringBuilder(GlobalInfo.ConnectionString);
                // Only this copy loses the password; Config and GlobalInfo.ConnectionString are
                // unchanged.
                shownConnectionString.Remove("Password");
                Console.WriteLine("ConnectionString =  " + shownConnectionString.ConnectionString );

                // Wait for key press, but use Ctrl+C to exit without saving
                Console.WriteLine("Press any key to save or Ctrl+C to exit...");
                // Any key continues to the save; Ctrl+C here exits through the handler above.
                Console.ReadKey();

                // Save config to registry
                if ( !GlobalInfo.SaveConfig().Result )
                    return;
            }
            else
            {
                // The service path loads the settings a second time, and any failure here stops
                // start-up instead of falling back to empty settings.
                if ( !GlobalInfo.LoadConfig().Result )
                {
                    string message = "Error loading config";
                    GlobalInfo.WriteEventLog( message, EventLogEntryType.Error );
                    return;
                }
                if ( string.IsNullOrWhiteSpace( GlobalInfo.Config.TestPath ) )
                {
                    string message = "Test path not entered (" + GlobalInfo.Config.TestPath + ")";
                    GlobalInfo.WriteEventLog(message, EventLogEntryType.Error);
                    return;
                }

                // The folder must already exist; it is never created here.
                if ( !Directory.Exists(GlobalInfo.Config.TestPath ) )
                {
                    string message = "Test path does not exist (" + GlobalInfo.Config.TestPath + ")";
                    GlobalInfo.WriteEventLog(message, EventLogEntryType.Error);
                    return;
                }else { // test file
                    // create a test file 
                    // "Test" + yyyy-mm-dd_hh-mm-ss-ffffff + ".txt" 
                    string testFileName = $"Test{DateTime.Now:yyyy-MM-dd_HHmmssffffff}.txt";
                    string testFilePath = Path.Combine(GlobalInfo.Config.TestPath, testFileName);
                    GlobalInfo.WriteEventLog("Writing testFile " + testFilePath, EventLogEntryType.Information);
                    try
                    {
                        // Both the write and the delete must succeed; if the delete throws,
                        // start-up stops and the test file stays behind.
                        File.WriteAllText(testFilePath, "Test file created to check write permissions.");
                        File.Delete(testFilePath);
                    }catch (Exception e )
                    {
                        string message = "Unable to create/delete test file: " + testFilePath + Environment.NewLine + e.Message;
                        GlobalInfo.WriteEventLog(message, EventLogEntryType.Error);
                        return;
                    }
                }
                
                
            }

            // The framework's default connection is set only after validation, from the same
            // settings just loaded or saved.
            Warp10.Framework.Global.DefaultConnectionOptions = new BaseConnectionOptions { ConnectionString = GlobalInfo.ConnectionString };
            // Locks are cleared before any export thread starts; Worker clears them again when it
            // shuts down.
            ExportHelper.ClearAllLocks();
            IHost host = CreateHostBuilder(args).Build();
            // Run blocks until the host is stopped.
            host.Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices((hostContext, services) =>
                {
                    // Worker is the only hosted service; UseWindowsService lets the same host run
                    // under the Windows service manager or at a console.
                    services.AddHostedService<Worker>();
                });
    }
}
