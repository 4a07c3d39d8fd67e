// Stand-in for Microsoft SQL Server, for development and tests only: a small TDS 7.4 server that
// speaks just enough of the protocol for Microsoft.Data.SqlClient and runs the SQL on SQLite
// (Microsoft.Data.Sqlite), one database file per database name. This file: options, listener, TLS transport.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SqlServerStandIn;

/// <summary>Settings of the stand-in. Null Login/Password: any login is accepted. Null SchemaScriptPath:
/// new databases start empty. Null CertificatePath: an in-memory self-signed certificate (clients then
/// need TrustServerCertificate=True). Null DataDirectory: a folder under the temp directory.</summary>
public sealed class TdsServerOptions
{
    public int Port { get; set; } = 1433; // 0 = pick a free port
    public string DataDirectory { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    public string SchemaScriptPath { get; set; }
    public string CertificatePath { get; set; }
    public string KeyPath { get; set; }
}

/// <summary>The running stand-in: listens on 127.0.0.1 and serves each connection on its own thread.</summary>
public sealed class TdsServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<TcpClient> _clients = new();
    private readonly object _createLock = new();
    private volatile bool _stopped;
    internal TdsServerOptions Options { get; }
    internal X509Certificate2 Certificate { get; }
    public int Port { get; }

    private TdsServer(TdsServerOptions p_options)
    {
        Options = p_options;
        Options.DataDirectory ??= Path.Combine(Path.GetTempPath(), "SqlServerStandIn");
        Directory.CreateDirectory(Options.DataDirectory);
        Certificate = LoadCertificate(p_options.CertificatePath, p_options.KeyPath);
        _listener = new TcpListener(IPAddress.Loopback, p_options.Port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true, Name = "tds-accept" }.Start();
    }

    public static TdsServer Start(TdsServerOptions p_options) => new TdsServer(p_options ?? new TdsServerOptions());

    private void AcceptLoop()
    {
        while (!_stopped)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) { if (_stopped) return; continue; }
            client.NoDelay = true;
            lock (_clients) _clients.Add(client);
            new Thread(() =>
            {
                try { new TdsSession(this, client.GetStream()).Run(); }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or EndOfStreamException) { }
                catch (Exception ex) { if (!_stopped) Console.Error.WriteLine("SqlServer stand-in: session failed: " + ex); }
                finally { lock (_clients) _clients.Remove(client); client.Dispose(); }
            }) { IsBackground = true, Name = "tds-session" }.Start();
        }
    }

    /// <summary>Path of the SQLite file for a database; creates it and runs the schema script when new.</summary>
    internal string DatabaseFile(string p_database)
    {
        string safe = string.Concat(p_database.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_'));
        lock (_createLock)
        {
            // database names are case-insensitive, like SQL Server's
            string path = Directory.EnumerateFiles(Options.DataDirectory, "*.db")
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(safe, StringComparison.OrdinalIgnoreCase));
            if (path != null) return path;
            path = Path.Combine(Options.DataDirectory, safe + ".db");
            try
            {
                using var engine = new SqlEngine(path);
                if (!string.IsNullOrEmpty(Options.SchemaScriptPath)) engine.RunScript(File.ReadAllText(Options.SchemaScriptPath));
            }
            catch
            {
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                foreach (var f in new[] { path, path + "-wal", path + "-shm" }) File.Delete(f);
                throw;
            }
            return path;
        }
    }

    private static X509Certificate2 LoadCertificate(string p_certPath, string p_keyPath)
    {
        X509Certificate2 cert;
        if (!string.IsNullOrEmpty(p_certPath))
            cert = X509Certificate2.CreateFromPemFile(p_certPath, string.IsNullOrEmpty(p_keyPath) ? null : p_keyPath);
        else
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            req.CertificateExtensions.Add(san.Build());
            cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        }
        using (cert) return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }

    public void Dispose()
    {
        _stopped = true;
        _listener.Stop();
        lock (_clients) foreach (var c in _clients.ToArray()) c.Dispose();
    }
}

/// <summary>The stream under SslStream: while handshaking, TLS records travel inside PRELOGIN (0x12)
/// packets; afterwards they pass through as they are.</summary>
internal sealed class TdsTransport : Stream
{
    private readonly Stream _inner;
    private int _left;
    public bool Wrapped = true;

    public TdsTransport(Stream p_inner) { _inner = p_inner; }

    public override int Read(byte[] p_buffer, int p_offset, int p_count)
    {
        if (!Wrapped) return _inner.Read(p_buffer, p_offset, p_count);
        if (p_count == 0) return 0;
        while (_left == 0)
        {
            byte[] header = new byte[8];
            if (!TdsSession.ReadFully(_inner, header, 8)) return 0;
            _left = (header[2] << 8 | header[3]) - 8;
        }
        int n = _inner.Read(p_buffer, p_offset, Math.Min(p_count, _left));
        _left -= n;
        return n;
    }

    public override void Write(byte[] p_buffer, int p_offset, int p_count)
    {
        if (!Wrapped) { _inner.Write(p_buffer, p_offset, p_count); return; }
        TdsSession.WritePackets(_inner, 0x12, p_buffer.AsSpan(p_offset, p_count));
    }

    public override void Flush() => _inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long p_offset, SeekOrigin p_origin) => throw new NotSupportedException();
    public override void SetLength(long p_value) => throw new NotSupportedException();
}
