#!/usr/bin/env bash
# Stand-in for Microsoft SQL Server (dev/test only): speaks just enough TDS for Microsoft.Data.SqlClient
# and runs the SQL on SQLite. Starts it in the foreground (Ctrl+C stops it); works from any directory.
#   EFG_SQL_PORT      port on 127.0.0.1          (default 1433)
#   EFG_SQL_USER      login it accepts           (default efg)
#   EFG_SQL_PASSWORD  password of that login     (default EfgStandIn#2024)
# Data: stubs/SqlServer/data/<database>.db (a new database gets DataAccess/sql/tbl_RPT_Exports.sql).
# Connection string: Data Source=localhost,1433;Initial Catalog=EFG;User ID=efg;Password=EfgStandIn#2024;
#                    Encrypt=True;TrustServerCertificate=False
# Extra arguments are passed on to the program (e.g. --data DIR).
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(cd "$here/../.." && pwd)"
bash "$here/cert.sh" >/dev/null
exec dotnet run --project "$here/SqlServer.csproj" -c Release -- \
    --port "${EFG_SQL_PORT:-1433}" \
    --data "$here/data" \
    --schema "$root/DataAccess/sql/tbl_RPT_Exports.sql" \
    --cert "$here/certs/localhost.crt" \
    --key "$here/certs/localhost.key" \
    --login "${EFG_SQL_USER:-efg}" \
    --password "${EFG_SQL_PASSWORD:-EfgStandIn#2024}" \
    "$@"
