// Stand-in for Microsoft SQL Server, for development and tests only: a small TDS 7.4 server that
// speaks just enough of the protocol for Microsoft.Data.SqlClient and runs the SQL on SQLite.
// This file: the command line.
//
//   dotnet run --project stubs/SqlServer -- [--port N] [--data DIR] [--login NAME] [--password PW]
//                                           [--schema FILE] [--cert PEM] [--key PEM]
//
// Defaults: port 1433; data stubs/SqlServer/data and schema DataAccess/sql/tbl_RPT_Exports.sql,
// both relative to the repo root (found by walking up from the current directory to the folder that
// holds stubs/SqlServer/SqlServer.csproj; the current directory when there is none); no login and
// password (any login is accepted); no certificate (an in-memory self-signed one, so clients need
// TrustServerCertificate=True). stubs/SqlServer/start.sh passes all of them. Runs until Ctrl+C.
namespace SqlServerStandIn;

public static class Program
{
    public static int Main(string[] p_args)
    {
        string root = Directory.GetCurrentDirectory();
        for (var d = new DirectoryInfo(root); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "SqlServer", "SqlServer.csproj"))) { root = d.FullName; break; }
        var options = new TdsServerOptions
        {
            DataDirectory = Path.Combine(root, "stubs", "SqlServer", "data"),
            SchemaScriptPath = Path.Combine(root, "DataAccess", "sql", "tbl_RPT_Exports.sql"),
        };
        for (int i = 0; i + 1 < p_args.Length; i += 2)
        {
            string v = p_args[i + 1];
            switch (p_args[i])
            {
                case "--port": options.Port = int.Parse(v); break;
                case "--data": options.DataDirectory = Path.GetFullPath(v); break;
                case "--login": options.Login = v; break;
                case "--password": options.Password = v; break;
                case "--schema": options.SchemaScriptPath = Path.GetFullPath(v); break;
                case "--cert": options.CertificatePath = Path.GetFullPath(v); break;
                case "--key": options.KeyPath = Path.GetFullPath(v); break;
                default: Console.Error.WriteLine($"Unknown option {p_args[i]}"); return 2;
            }
        }
        if (p_args.Length % 2 != 0) { Console.Error.WriteLine($"Option {p_args[^1]} needs a value"); return 2; }
        using var server = TdsServer.Start(options);
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port} (data: {options.DataDirectory})");
        var stop = new ManualResetEventSlim();
        using var sigint = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
        using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();
        return 0;
    }
}
