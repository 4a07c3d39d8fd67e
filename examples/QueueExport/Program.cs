// Example: how a user queues work for the Export File Generator service.
//   dotnet run --project examples/QueueExport -- queue "<source SQL>" <file name> <CSV|TAB|XLSX|XLS>
//     saves a new RptExport through the repository and prints its exportId; the service picks it up.
//   dotnet run --project examples/QueueExport -- status <exportId>
//     prints that export's status, message, file size and processing time.
// The database is the one that EFG_CONNECTION_STRING names (default: the SQL Server stand-in as
// stubs/SqlServer/start.sh starts it).
using System;
using System.Threading;
using BusinessObjects;
using DataAccess;
using Warp10.Framework.BaseObjects;
using Warp10.Framework.BaseObjects.DataAccess;

string connectionString = Environment.GetEnvironmentVariable("EFG_CONNECTION_STRING")
    ?? "Data Source=localhost;Initial Catalog=EFG;User ID=efg;Password=EfgStandIn#2024;Encrypt=True;TrustServerCertificate=False";
Warp10.Framework.Global.DefaultConnectionOptions = new BaseConnectionOptions { ConnectionString = connectionString };

if (args.Length == 4 && args[0] == "queue")
{
    RptExport export = new RptExport { createTime = DateTime.UtcNow, sourceSQL = args[1], fileName = args[2], fileFormat = args[3] };
    IDataRepository repository = new RptExportsMsSqlRepository(Warp10.Framework.Global.DefaultConnectionOptions, new BaseDataAccessOptions());
    BaseResult result = await repository.SaveAsync(new[] { export }, false, CancellationToken.None, null);
    Console.WriteLine(result.IsError ? "Not queued: " + result.Message : "Queued export " + export.exportId);
    return result.IsError ? 1 : 0;
}
if (args.Length == 2 && args[0] == "status" && int.TryParse(args[1], out int exportId))
{
    using RptExports dao = new RptExports(true);
    BaseResult result = await dao.LoadAsync(exportId);
    if (result.IsError || result.Data is not RptExport export)
    {
        Console.WriteLine("Not found: " + result.Message);
        return 1;
    }
    Console.WriteLine($"Export {export.exportId}: status '{export.status}' {export.statusEx}; {export.fileSize} {export.fileSizeUnit}, {export.TotalProcessingTime} ms; locked by '{export.LockedBy}'");
    return 0;
}
Console.WriteLine("Usage: queue \"<source SQL>\" <file name> <CSV|TAB|XLSX|XLS> | status <exportId>");
return 2;
