// A stand-in for SQL Server on this machine (there is none here): it speaks TDS on 127.0.0.1 and keeps
// its data in a SQLite file. Started as: dotnet run --project stubs/SqlServer -- <port> <sqlite-file>
using SqlServerStandIn;

var server = new TdsServer(int.Parse(args[0]), args[1]);
server.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}, data in {args[1]}");
Thread.Sleep(Timeout.Infinite);
