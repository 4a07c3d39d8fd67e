// Stand-in for Microsoft SQL Server, for development and tests only: a small TDS 7.4 server that
// speaks just enough of the protocol for Microsoft.Data.SqlClient and runs the SQL on SQLite.
// This file: one client connection (PRELOGIN + TLS, LOGIN7, SQL batches, RPC, transactions, tokens).
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Security;
using System.Numerics;
using System.Security.Authentication;
using System.Text;

namespace SqlServerStandIn;

internal sealed class TdsSession
{
    private const int PacketSize = 4096;
    private static readonly byte[] s_collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    private static readonly Encoding s_ansi;
    private readonly TdsServer _server;
    private readonly Stream _net;
    private Stream _io;
    private SqlEngine _engine;
    private long _tranId;
    private readonly Dictionary<int, string> _prepared = new();

    static TdsSession()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        s_ansi = Encoding.GetEncoding(1252);
    }

    public TdsSession(TdsServer p_server, Stream p_net) { _server = p_server; _net = _io = p_net; }

    public void Run()
    {
        try
        {
            var (type, _, payload) = ReadMessage(_io);
            if (type != 0x12) return;
            PreLogin(payload);
            // TLS 1.2 only: with TLS 1.3 SqlClient wraps records sent after the handshake in PRELOGIN packets.
            var transport = new TdsTransport(_net);
            var ssl = new SslStream(transport, false);
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificate = _server.Certificate,
                EnabledSslProtocols = SslProtocols.Tls12,
                ClientCertificateRequired = false,
            });
            transport.Wrapped = false;
            _io = ssl;
            (type, _, payload) = ReadMessage(_io);
            if (type != 0x10 || !Login(payload)) return;
            // Requests are read on a thread of their own, so that an attention (cancel) can interrupt SQLite.
            var requests = new System.Collections.Concurrent.BlockingCollection<(byte, byte, byte[])>();
            new Thread(() =>
            {
                try
                {
                    for (var m = ReadMessage(_io); ; m = ReadMessage(_io))
                    {
                        if (m.Type == 6) _engine.Interrupt();
                        requests.Add(m);
                        if (m.Type == 0) return;
                    }
                }
                catch (Exception) { requests.Add((0, 0, null)); }
            }) { IsBackground = true, Name = "tds-reader" }.Start();
            while (true)
            {
                var (t, status, p) = requests.Take();
                if (t == 0) return;
                if ((status & 0x08) != 0) { _engine.Reset(); _prepared.Clear(); }
                var w = new TdsBuf();
                switch (t)
                {
                    case 1: SqlBatch(w, p); break;
                    case 3: Rpc(w, p); break;
                    case 14: Transaction(w, p); break;
                    case 6: Done(w, 0xFD, 0x20, 0, -1); break;
                    default: Error(w, 50000, $"Unsupported TDS packet type {t}."); Done(w, 0xFD, 0x02, 0, -1); break;
                }
                WritePackets(_io, 4, w.Ms.ToArray());
            }
        }
        finally { _engine?.Dispose(); _io.Dispose(); }
    }

    // ---------------------------------------------------------------- PRELOGIN and LOGIN7

    /// <summary>Answers PRELOGIN: encryption is always on (the whole session runs over TLS).</summary>
    private void PreLogin(byte[] p_payload)
    {
        byte clientEncrypt = 0;
        for (int i = 0; i < p_payload.Length && p_payload[i] != 0xFF; i += 5)
            if (p_payload[i] == 0x01) clientEncrypt = p_payload[(p_payload[i + 1] << 8) | p_payload[i + 2]];
        byte encrypt = clientEncrypt == 1 ? (byte)1 : (byte)3; // ENCRYPT_ON, else ENCRYPT_REQ
        // options: VERSION, ENCRYPTION, INSTOPT, THREADID, MARS; then the terminator and the data
        byte[][] data = { new byte[] { 16, 0, 0x10, 0, 0, 0 }, new[] { encrypt }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var w = new TdsBuf();
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            w.B(i).B(offset >> 8).B(offset).B(0).B(data[i].Length);
            offset += data[i].Length;
        }
        w.B(0xFF);
        foreach (var d in data) w.Bytes(d);
        WritePackets(_io, 4, w.Ms.ToArray());
    }

    private bool Login(byte[] p)
    {
        string Field(int p_at) => Encoding.Unicode.GetString(p, U16(p, p_at), U16(p, p_at + 2) * 2);
        string user = Field(40), database = Field(68);
        byte[] pw = p.AsSpan(U16(p, 44), U16(p, 46) * 2).ToArray();
        for (int i = 0; i < pw.Length; i++) { int b = pw[i] ^ 0xA5; pw[i] = (byte)((b << 4 | b >> 4) & 0xFF); }
        string password = Encoding.Unicode.GetString(pw);
        if (database.Length == 0) database = "master";
        var w = new TdsBuf();
        var o = _server.Options;
        // With Login left null, any user name and password are accepted, unlike SQL Server, which
        // checks them. When Login is set, the user name is matched without regard to case and the
        // password exactly, and a mismatch gets error 18456 with class 14.
        if (o.Login != null && (!string.Equals(user, o.Login, StringComparison.OrdinalIgnoreCase) || password != o.Password))
        {
            Error(w, 18456, $"Login failed for user '{user}'.", 14);
            Done(w, 0xFD, 0x02, 0, -1);
            WritePackets(_io, 4, w.Ms.ToArray());
            return false;
        }
        // A database that does not exist yet is created here on first login, with the schema
        // script run into it, whereas SQL Server refuses such a login with error 4060. Here that
        // error is sent only when creating or opening the SQLite file throws.
        try { _engine = new SqlEngine(_server.DatabaseFile(database)); }
        catch (Exception ex)
        {
            Error(w, 4060, $"Cannot open database \"{database}\" requested by the login. {ex.Message}", 11);
            Done(w, 0xFD, 0x02, 0, -1);
            WritePackets(_io, 4, w.Ms.ToArray());
            return false;
        }
        EnvChange(w, 1, TdsBuf.BStrBytes(database), TdsBuf.BStrBytes("master"));
        // Every database reports the same fixed collation, and every string result column carries
        // it too, while SQL Server reports each database's own collation.
        EnvChange(w, 7, [5, .. s_collation], [0]);
        var ack = new TdsBuf().B(1).B(0x74).B(0).B(0).B(4).BStr("Microsoft SQL Server").B(16).B(0).B(0x10).B(0);
        w.B(0xAD).U16(ack.Length).Bytes(ack.Ms.ToArray());
        // The packet size is always reported as 4096, whatever size the client asked for in
        // LOGIN7, and WritePackets always splits replies at that size.
        EnvChange(w, 4, TdsBuf.BStrBytes(PacketSize.ToString()), TdsBuf.BStrBytes(PacketSize.ToString()));
        Done(w, 0xFD, 0, 0, -1);
        WritePackets(_io, 4, w.Ms.ToArray());
        return true;
    }

    // ---------------------------------------------------------------- requests

    private void SqlBatch(TdsBuf w, byte[] p)
    {
        int start = BinaryPrimitives.ReadInt32LittleEndian(p);
        string sql = Encoding.Unicode.GetString(p, start, p.Length - start);
        var outs = new List<StmtOut>();
        try
        {
            _engine.ExecBatch(sql, null, outs);
            WriteOuts(w, outs, 0xFD);
            Done(w, 0xFD, 0, 0, -1);
        }
        catch (Exception ex)
        {
            WriteOuts(w, outs, 0xFD);
            ErrorFrom(w, ex);
            Done(w, 0xFD, 0x02, 0, -1);
        }
    }

    private void Rpc(TdsBuf w, byte[] p)
    {
        var r = new Rd(p) { Pos = BinaryPrimitives.ReadInt32LittleEndian(p) };
        while (!r.End)
        {
            int nameLen = r.U16();
            string name = nameLen == 0xFFFF ? ProcIdName(r.U16()) : r.Ucs(nameLen);
            r.U16(); // option flags
            var args = new List<RpcParam>();
            while (!r.End && r.Peek() != 0xFF && r.Peek() != 0xFE && r.Peek() != 0x80)
            {
                var a = new RpcParam { Name = r.Ucs(r.U8()), Status = r.U8() };
                a.Type = ReadTypeInfo(r);
                a.Value = ReadValue(r, a.Type);
                args.Add(a);
            }
            bool more = !r.End;
            if (more) r.U8();
            var outs = new List<StmtOut>();
            try
            {
                int status = RunRpc(name, args, outs);
                WriteOuts(w, outs, 0xFF);
                w.B(0x79).I32(status);
                for (int i = 0; i < args.Count; i++)
                {
                    var a = args[i];
                    if ((a.Status & 1) == 0) continue;
                    var ct = OutType(a.Type);
                    object v = SqlEngine.ConvertOrString(a.Value, ref ct);
                    w.B(0xAC).U16(i).BStr(a.Name.StartsWith('@') ? a.Name : "@" + a.Name).B(1).I32(0).U16(1);
                    TypeInfo(w, ct);
                    Value(w, ct, v);
                }
                Done(w, 0xFE, more ? 1 : 0, 0, -1);
            }
            catch (Exception ex)
            {
                WriteOuts(w, outs, 0xFF);
                ErrorFrom(w, ex);
                Done(w, 0xFE, (more ? 1 : 0) | 0x02, 0, -1);
            }
        }
    }

    private static string ProcIdName(int p_id) => p_id switch
    {
        10 => "sp_executesql", 11 => "sp_prepare", 12 => "sp_execute", 13 => "sp_prepexec", 15 => "sp_unprepare",
        _ => "sp_procid_" + p_id,
    };

    /// <summary>Runs one RPC; output parameter values are written back into args. Returns the return status.</summary>
    private int RunRpc(string p_name, List<RpcParam> p_args, List<StmtOut> p_outs)
    {
        string name = SqlEngine.NormalizeName(p_name);
        Dictionary<string, object> Vars(int p_skip)
        {
            var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in p_args.Skip(p_skip)) vars[a.Name.StartsWith('@') ? a.Name : "@" + a.Name] = a.Value;
            return vars;
        }
        void Back(Dictionary<string, object> p_vars, int p_skip)
        {
            foreach (var a in p_args.Skip(p_skip))
                if ((a.Status & 1) != 0) a.Value = p_vars[a.Name.StartsWith('@') ? a.Name : "@" + a.Name];
        }
        switch (name.ToLowerInvariant())
        {
            case "sp_executesql":
            {
                // The second argument, the parameter declaration string, is skipped and never
                // parsed. Parameters keep the types and values they arrived with, where SQL Server
                // would convert them to the declared types.
                var vars = Vars(2);
                _engine.ExecBatch((string)p_args[0].Value, vars, p_outs);
                Back(vars, 2);
                return 0;
            }
            case "sp_prepare":
            case "sp_prepexec":
            {
                int handle = _prepared.Count + 1;
                _prepared[handle] = (string)p_args[2].Value;
                p_args[0].Value = handle;
                if (name.Equals("sp_prepare", StringComparison.OrdinalIgnoreCase)) return 0;
                var vars = Vars(3);
                _engine.ExecBatch(_prepared[handle], vars, p_outs);
                Back(vars, 3);
                return 0;
            }
            case "sp_execute":
            {
                var vars = Vars(1);
                _engine.ExecBatch(_prepared[Convert.ToInt32(p_args[0].Value)], vars, p_outs);
                Back(vars, 1);
                return 0;
            }
            case "sp_unprepare":
                _prepared.Remove(Convert.ToInt32(p_args[0].Value));
                return 0;
            default:
            {
                var args = p_args.Select(a => (a.Name, (a.Status & 0x02) != 0 ? SqlEngine.UseDefault : a.Value)).ToList();
                var (status, outputs) = _engine.ExecProc(name, args, p_outs);
                for (int i = 0; i < p_args.Count; i++) p_args[i].Value = outputs[i];
                return status;
            }
        }
    }

    private void Transaction(TdsBuf w, byte[] p)
    {
        var r = new Rd(p) { Pos = BinaryPrimitives.ReadInt32LittleEndian(p) };
        int request = r.U16();
        try
        {
            switch (request)
            {
                case 5: // begin
                    r.U8();
                    Begin(w);
                    break;
                case 7: // commit
                case 8: // rollback
                {
                    string name = r.Ucs(r.U8());
                    byte flags = r.End ? (byte)0 : r.U8();
                    if (request == 8 && name.Length > 0) { _engine.RollbackTo(name); break; }
                    if (request == 7) _engine.Commit(); else _engine.Rollback();
                    EnvChange(w, request == 7 ? 9 : 10, [0], [8, .. BitConverter.GetBytes(_tranId)]);
                    if ((flags & 1) != 0) Begin(w);
                    break;
                }
                case 9: _engine.Save(r.Ucs(r.U8())); break;
                default: throw new NotSupportedException($"Transaction request {request} is not supported.");
            }
            Done(w, 0xFD, 0, 0, -1);
        }
        catch (Exception ex)
        {
            ErrorFrom(w, ex);
            Done(w, 0xFD, 0x02, 0, -1);
        }
    }

    private void Begin(TdsBuf w)
    {
        _engine.Begin();
        _tranId++;
        EnvChange(w, 8, [8, .. BitConverter.GetBytes(_tranId)], [0]);
    }

    // ---------------------------------------------------------------- tokens

    private static void WriteOuts(TdsBuf w, List<StmtOut> p_outs, byte p_doneToken)
    {
        foreach (var o in p_outs)
        {
            if (o.Rs != null)
            {
                var rs = o.Rs;
                w.B(0x81).U16(rs.Names.Length);
                for (int c = 0; c < rs.Names.Length; c++)
                {
                    w.I32(0).U16(0x0009);
                    TypeInfo(w, rs.Types[c]);
                    w.BStr(rs.Names[c].Length > 128 ? rs.Names[c][..128] : rs.Names[c]);
                }
                foreach (var row in rs.Rows)
                {
                    w.B(0xD1);
                    for (int c = 0; c < row.Length; c++) Value(w, rs.Types[c], row[c]);
                }
                Done(w, p_doneToken, 0x11, 0xC1, rs.Rows.Count);
            }
            else Done(w, p_doneToken, 0x11, o.Cmd, o.Count);
        }
    }

    private static void Done(TdsBuf w, byte p_token, int p_status, int p_cmd, long p_count)
    {
        if (p_count < 0) p_count = 0;
        w.B(p_token).U16(p_status).U16(p_cmd).I64(p_count);
    }

    private static void EnvChange(TdsBuf w, int p_type, byte[] p_new, byte[] p_old) =>
        w.B(0xE3).U16(1 + p_new.Length + p_old.Length).B(p_type).Bytes(p_new).Bytes(p_old);

    private static void Error(TdsBuf w, int p_number, string p_message, byte p_class = 16)
    {
        if (p_message.Length > 4000) p_message = p_message[..4000];
        var e = new TdsBuf().I32(p_number).B(1).B(p_class).UsStr(p_message).BStr("localhost").BStr("").I32(1);
        w.B(0xAA).U16(e.Length).Bytes(e.Ms.ToArray());
    }

    private static void ErrorFrom(TdsBuf w, Exception ex)
    {
        var e = SqlEngine.ToError(ex);
        Error(w, e.Number, e.Message);
    }

    private static void TypeInfo(TdsBuf w, ColType t)
    {
        // Result columns are described with only eight types: int, bigint, bit, float, decimal
        // with precision 38, datetime2(7), varbinary(max), and nvarchar(max) for every other kind.
        // Clients therefore see these types rather than the declared column types SQL Server would
        // report.
        switch (t.Kind)
        {
            case Kind.Int: w.B(0x26).B(4); break;
            case Kind.BigInt: w.B(0x26).B(8); break;
            case Kind.Bit: w.B(0x68).B(1); break;
            case Kind.Float: w.B(0x6D).B(8); break;
            case Kind.Decimal: w.B(0x6A).B(17).B(38).B(t.Scale); break;
            case Kind.DateTime2: w.B(0x2A).B(7); break;
            case Kind.VarBinary: w.B(0xA5).U16(0xFFFF); break;
            default: w.B(0xE7).U16(0xFFFF).Bytes(s_collation); break;
        }
    }

    private static void Value(TdsBuf w, ColType t, object v)
    {
        if (v == null || v is DBNull)
        {
            if (t.Kind is Kind.NVarChar or Kind.VarBinary) w.I64(-1); else w.B(0);
            return;
        }
        switch (t.Kind)
        {
            case Kind.Int: w.B(4).I32((int)v); break;
            case Kind.BigInt: w.B(8).I64((long)v); break;
            case Kind.Bit: w.B(1).B((bool)v ? 1 : 0); break;
            case Kind.Float: w.B(8).I64(BitConverter.DoubleToInt64Bits((double)v)); break;
            case Kind.Decimal:
            {
                decimal d = Math.Round((decimal)v, t.Scale);
                var mag = BigInteger.Parse(Math.Abs(d).ToString("F" + t.Scale, CultureInfo.InvariantCulture).Replace(".", ""));
                byte[] bytes = new byte[16];
                mag.ToByteArray(isUnsigned: true).CopyTo(bytes, 0);
                w.B(17).B(d < 0 ? 0 : 1).Bytes(bytes);
                break;
            }
            case Kind.DateTime2:
            {
                var dt = (DateTime)v;
                long time = dt.TimeOfDay.Ticks;
                int days = (int)(dt.Date.Ticks / TimeSpan.TicksPerDay);
                w.B(8).B((int)time).B((int)(time >> 8)).B((int)(time >> 16)).B((int)(time >> 24)).B((int)(time >> 32));
                w.B(days).B(days >> 8).B(days >> 16);
                break;
            }
            default:
            {
                byte[] bytes = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                w.I64(bytes.Length);
                if (bytes.Length > 0) w.I32(bytes.Length).Bytes(bytes);
                w.I32(0);
                break;
            }
        }
    }

    // ---------------------------------------------------------------- incoming parameter values

    private sealed class RpcParam { public string Name; public byte Status; public TypeInf Type; public object Value; }
    private sealed class TypeInf { public byte Code; public int Len; public byte Scale; public byte[] Collation; }

    private static TypeInf ReadTypeInfo(Rd r)
    {
        var t = new TypeInf { Code = r.U8() };
        switch (t.Code)
        {
            case 0x1F: t.Len = 0; break;
            case 0x30: case 0x32: t.Len = 1; break;
            case 0x34: t.Len = 2; break;
            case 0x38: case 0x3A: case 0x3B: case 0x7A: t.Len = 4; break;
            case 0x3C: case 0x3D: case 0x3E: case 0x7F: t.Len = 8; break;
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: t.Len = r.U8(); break;
            case 0x37: case 0x3F: case 0x6A: case 0x6C: t.Len = r.U8(); r.U8(); t.Scale = r.U8(); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B: t.Scale = r.U8(); break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: t.Len = r.U16(); t.Collation = r.Take(5); break;
            case 0xA5: case 0xAD: t.Len = r.U16(); break;
            case 0x23: case 0x63: t.Len = r.I32(); t.Collation = r.Take(5); break;
            case 0x22: t.Len = r.I32(); break;
            // Any other parameter type code is refused with error 50000. SQL Server accepts
            // further types, such as table-valued parameters.
            default: throw new SqlError(50000, $"Parameter type 0x{t.Code:X2} is not supported by the SQL Server stand-in.");
        }
        return t;
    }

    private static object ReadValue(Rd r, TypeInf t)
    {
        byte[] data;
        switch (t.Code)
        {
            case 0x1F: return null;
            case 0x30: case 0x32: case 0x34: case 0x38: case 0x3A: case 0x3B: case 0x7A: case 0x3C: case 0x3D: case 0x3E: case 0x7F:
                data = r.Take(t.Len); break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                if (t.Len == 0xFFFF)
                {
                    ulong total = r.U64();
                    if (total == ulong.MaxValue) return null;
                    var ms = new MemoryStream();
                    for (int n = r.I32(); n != 0; n = r.I32()) ms.Write(r.Take(n));
                    data = ms.ToArray();
                }
                else
                {
                    int n = r.U16();
                    if (n == 0xFFFF) return null;
                    data = r.Take(n);
                }
                break;
            case 0x23: case 0x63: case 0x22:
            {
                int n = r.I32();
                if (n == -1) return null;
                data = r.Take(n);
                break;
            }
            default:
            {
                int n = r.U8();
                if (n == 0) return null;
                data = r.Take(n);
                break;
            }
        }
        return Decode(t, data);
    }

    private static object Decode(TypeInf t, byte[] d)
    {
        long Le(int p_from, int p_count) { long v = 0; for (int i = p_count - 1; i >= 0; i--) v = v << 8 | d[p_from + i]; return v; }
        DateTime Date(int p_from) => new DateTime(Le(p_from, 3) * TimeSpan.TicksPerDay);
        long Time(int p_len) => Le(0, p_len) * (long)Math.Pow(10, 7 - t.Scale);
        int timeLen = t.Scale <= 2 ? 3 : t.Scale <= 4 ? 4 : 5;
        switch (t.Code)
        {
            case 0x30: return d[0];
            case 0x34: return BinaryPrimitives.ReadInt16LittleEndian(d);
            case 0x38: return BinaryPrimitives.ReadInt32LittleEndian(d);
            case 0x7F: return BinaryPrimitives.ReadInt64LittleEndian(d);
            case 0x26: return d.Length switch { 1 => d[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(d), 4 => BinaryPrimitives.ReadInt32LittleEndian(d), _ => (object)BinaryPrimitives.ReadInt64LittleEndian(d) };
            case 0x32: case 0x68: return d[0] != 0;
            case 0x3B: case 0x3E: case 0x6D: return d.Length == 4 ? BitConverter.ToSingle(d) : BitConverter.ToDouble(d);
            case 0x3C: case 0x7A: case 0x6E:
                return d.Length == 4 ? BinaryPrimitives.ReadInt32LittleEndian(d) / 10000m
                    : ((long)BinaryPrimitives.ReadInt32LittleEndian(d) << 32 | BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4))) / 10000m;
            case 0x3A: case 0x3D: case 0x6F:
                return d.Length == 4
                    ? new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(d)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(2)))
                    : new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(d)).AddTicks((long)Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4)) * (TimeSpan.TicksPerSecond / 300.0)));
            case 0x37: case 0x3F: case 0x6A: case 0x6C:
            {
                string digits = new BigInteger(d.AsSpan(1), isUnsigned: true).ToString().PadLeft(t.Scale + 1, '0');
                string s = (d[0] == 0 ? "-" : "") + digits[..^t.Scale] + (t.Scale > 0 ? "." + digits[^t.Scale..] : "");
                return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var m) ? m : double.Parse(s, CultureInfo.InvariantCulture);
            }
            case 0x28: return Date(0);
            case 0x29: return new TimeSpan(Time(timeLen));
            case 0x2A: return Date(timeLen).AddTicks(Time(timeLen));
            case 0x2B:
                return new DateTimeOffset(Date(timeLen).AddTicks(Time(timeLen)), TimeSpan.Zero)
                    .ToOffset(TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(timeLen + 3))));
            case 0x24: return new Guid(d);
            case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(d);
            case 0xA7: case 0xAF: case 0x23:
                // Non-Unicode strings whose collation does not select UTF-8 through this bit are
                // always read as code page 1252, whatever locale the collation names. SQL Server
                // uses the code page of the collation instead.
                return (t.Collation[3] & 0x04) != 0 ? Encoding.UTF8.GetString(d) : s_ansi.GetString(d);
            default: return d;
        }
    }

    /// <summary>
    /// Output parameters are sent back with one of the eight result types of TypeInfo rather than
    /// the type they arrived with. Every code not matched here, including values decoded as Guid or
    /// TimeSpan, becomes nvarchar, while SQL Server returns each output parameter in its declared
    /// type.
    /// </summary>
    private static ColType OutType(TypeInf t) => t.Code switch
    {
        0x30 or 0x34 or 0x38 => new ColType(Kind.Int),
        0x7F => new ColType(Kind.BigInt),
        0x26 => new ColType(t.Len == 8 ? Kind.BigInt : Kind.Int),
        0x32 or 0x68 => new ColType(Kind.Bit),
        0x3B or 0x3E or 0x6D => new ColType(Kind.Float),
        0x37 or 0x3F or 0x6A or 0x6C => new ColType(Kind.Decimal, t.Scale),
        0x3C or 0x7A or 0x6E => new ColType(Kind.Decimal, 4),
        0x3A or 0x3D or 0x6F or 0x28 or 0x2A => new ColType(Kind.DateTime2),
        0xA5 or 0xAD or 0x22 => new ColType(Kind.VarBinary),
        _ => new ColType(Kind.NVarChar),
    };

    // ---------------------------------------------------------------- packets

    internal static bool ReadFully(Stream s, byte[] b, int n)
    {
        for (int got = 0; got < n;)
        {
            int k = s.Read(b, got, n - got);
            if (k <= 0) { if (got == 0) return false; throw new EndOfStreamException(); }
            got += k;
        }
        return true;
    }

    /// <summary>Reads one message (packets up to EOM): type 0 when the client closed the connection.</summary>
    private static (byte Type, byte Status, byte[] Payload) ReadMessage(Stream s)
    {
        var ms = new MemoryStream();
        byte type = 0, status = 0;
        byte[] header = new byte[8];
        for (bool first = true; ; first = false)
        {
            if (!ReadFully(s, header, 8)) return (0, 0, null);
            if (first) { type = header[0]; status = header[1]; }
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            if (body.Length > 0 && !ReadFully(s, body, body.Length)) throw new EndOfStreamException();
            ms.Write(body);
            if ((header[1] & 0x01) != 0) return (type, status, ms.ToArray());
        }
    }

    internal static void WritePackets(Stream s, byte p_type, ReadOnlySpan<byte> p_data)
    {
        byte id = 1;
        var packet = new byte[PacketSize];
        int pos = 0;
        do
        {
            int n = Math.Min(PacketSize - 8, p_data.Length - pos);
            bool last = pos + n == p_data.Length;
            packet[0] = p_type; packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)(n + 8);
            packet[4] = 0; packet[5] = 0x33; packet[6] = id++; packet[7] = 0;
            p_data.Slice(pos, n).CopyTo(packet.AsSpan(8));
            s.Write(packet, 0, n + 8);
            pos += n;
        } while (pos < p_data.Length);
        s.Flush();
    }

    private static int U16(byte[] b, int p_at) => b[p_at] | b[p_at + 1] << 8;

    private sealed class Rd
    {
        private readonly byte[] _b;
        public int Pos;
        public Rd(byte[] b) { _b = b; }
        public bool End => Pos >= _b.Length;
        public byte Peek() => _b[Pos];
        public byte U8() => _b[Pos++];
        public int U16() { int v = TdsSession.U16(_b, Pos); Pos += 2; return v; }
        public int I32() { int v = BinaryPrimitives.ReadInt32LittleEndian(_b.AsSpan(Pos)); Pos += 4; return v; }
        public ulong U64() { ulong v = BinaryPrimitives.ReadUInt64LittleEndian(_b.AsSpan(Pos)); Pos += 8; return v; }
        public byte[] Take(int n) { var v = _b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
        public string Ucs(int p_chars) => Encoding.Unicode.GetString(Take(p_chars * 2));
    }
}

/// <summary>Little-endian token writer.</summary>
internal sealed class TdsBuf
{
    public readonly MemoryStream Ms = new();
    public int Length => (int)Ms.Length;
    public TdsBuf B(int v) { Ms.WriteByte((byte)v); return this; }
    public TdsBuf U16(int v) => B(v).B(v >> 8);
    public TdsBuf I32(int v) => U16(v).U16(v >> 16);
    public TdsBuf I64(long v) => I32((int)v).I32((int)(v >> 32));
    public TdsBuf Bytes(byte[] b) { Ms.Write(b); return this; }
    public TdsBuf BStr(string s) => B(s.Length).Bytes(Encoding.Unicode.GetBytes(s));
    public TdsBuf UsStr(string s) => U16(s.Length).Bytes(Encoding.Unicode.GetBytes(s));
    public static byte[] BStrBytes(string s) => new TdsBuf().BStr(s).Ms.ToArray();
}
