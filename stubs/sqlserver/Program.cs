// Stand-in for SQL Server, used for tries and tests only: it speaks enough TDS 7.4 for
// Microsoft.Data.SqlClient and runs the T-SQL forms that this project's services use on one
// SQLite database (every database name the clients ask for maps to the same tables).
//
//   dotnet run --project stubs/sqlserver -- <db-folder> <schema.sql> [--port 1433] [--certs DIR]
//   dotnet run --project stubs/sqlserver -- <db-folder> <schema.sql> --seed FILE   (runs FILE's T-SQL on the database, then exits)
//
// The database file is <db-folder>/sqlserver-stub.db. It is created, or brought up to date, from
// schema.sql whenever that file is newer than the database (new tables and new columns are added,
// existing tables and rows are kept). TLS uses DIR/server.crt and DIR/server.key (made by
// certs.sh; default DIR is $HOME/.dalvavel-stubs); without them only unencrypted clients can connect.
// DIR/ca.crl is served at http://127.0.0.1:1480/ca.crl, the certificate's CRL distribution point,
// because SqlClient checks revocation when it validates the server certificate.
// STUB_SQL_TRACE=1 prints every statement as it is sent to SQLite.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using SqlServerStub;

var rest = new List<string>();
int port = 1433;
string? seed = null;
string certDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dalvavel-stubs");
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else if (args[i] == "--certs" && i + 1 < args.Length) certDir = args[++i];
    else if (args[i] == "--seed" && i + 1 < args.Length) seed = args[++i];
    else rest.Add(args[i]);
}
if (rest.Count != 2)
{
    Console.Error.WriteLine("usage: SqlServerStub <db-folder> <schema.sql> [--port 1433] [--certs DIR] [--seed FILE]");
    return 2;
}

SQLitePCL.Batteries_V2.Init();
string dbDir = Path.GetFullPath(rest[0]), schema = Path.GetFullPath(rest[1]);
Directory.CreateDirectory(dbDir);
string dbPath = Path.Combine(dbDir, "sqlserver-stub.db");

bool fresh = !File.Exists(dbPath);
using (var setup = new Engine(dbPath))
{
    setup.LoadCatalog();
    if (!File.Exists(schema)) Console.Error.WriteLine("schema file not found: " + schema);
    else if (fresh || File.GetLastWriteTimeUtc(schema) > File.GetLastWriteTimeUtc(dbPath))
    {
        Console.WriteLine("applying " + schema);
        setup.ApplySchema(File.ReadAllText(schema));
        File.SetLastWriteTimeUtc(dbPath, DateTime.UtcNow);
    }
    Console.WriteLine($"database {dbPath}: {Engine.Cat.Tables.Count} tables");
    if (seed != null)
    {
        var o = new SeedOut();
        setup.Run(File.ReadAllText(seed), new(), o);
        Console.WriteLine($"seed {seed}: {o.Errors} error(s)");
        return o.Errors == 0 ? 0 : 1;
    }
}

X509Certificate2? cert = null;
string crt = Path.Combine(certDir, "server.crt"), key = Path.Combine(certDir, "server.key");
if (File.Exists(crt) && File.Exists(key))
{
    cert = X509Certificate2.CreateFromPemFile(crt, key);
    Console.WriteLine($"TLS certificate {crt} ({cert.GetNameInfo(X509NameType.SimpleName, false)})");
}
if (cert != null && File.Exists(Path.Combine(certDir, "ca.crl"))) ServeCrl(File.ReadAllBytes(Path.Combine(certDir, "ca.crl")));
if (cert == null) Console.WriteLine($"no TLS certificate in {certDir}: clients with Encrypt=True cannot connect (run stubs/sqlserver/certs.sh)");

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{port}");
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    var session = new TdsSession(client, cert, dbPath);
    new Thread(session.Run) { IsBackground = true, Name = "tds" }.Start();
}

// A tiny HTTP server for the one CRL file (any GET gets it).
static void ServeCrl(byte[] crl)
{
    TcpListener http;
    try { http = new TcpListener(IPAddress.Loopback, 1480); http.Start(); }
    catch (SocketException e) { Console.WriteLine("cannot serve the CRL on 127.0.0.1:1480 (" + e.Message + "); Encrypt=True clients will fail"); return; }
    Console.WriteLine("serving the CA's CRL at http://127.0.0.1:1480/ca.crl");
    new Thread(() =>
    {
        while (true)
        {
            using var c = http.AcceptTcpClient();
            try
            {
                var s = c.GetStream();
                var buf = new byte[4096];
                int n = 0;
                s.ReadTimeout = 5000;
                while (n < buf.Length && !System.Text.Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n"))
                {
                    int r = s.Read(buf, n, buf.Length - n);
                    if (r <= 0) break;
                    n += r;
                }
                var head = System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/pkix-crl\r\nContent-Length: {crl.Length}\r\nConnection: close\r\n\r\n");
                s.Write(head);
                s.Write(crl);
            }
            catch (IOException) { }
        }
    }) { IsBackground = true, Name = "crl" }.Start();
}

// Prints the errors of a --seed run.
sealed class SeedOut : IOut
{
    public int Errors;
    public void Result(Column[] cols, List<object?[]> rows) { }
    public void Done(ushort curCmd, long? count, bool error = false) { }
    public void Error(SqlError e) { Errors++; Console.Error.WriteLine("seed: " + e.Message); }
}
