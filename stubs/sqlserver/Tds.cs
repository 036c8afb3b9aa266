// The TDS 7.4 side: packets, PRELOGIN (with TLS carried in PRELOGIN packets), LOGIN7, SQL batch,
// RPC sp_executesql, transaction manager requests, attention, and the result tokens.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SqlServerStub;

sealed class TdsSession
{
    const byte PktBatch = 1, PktRpc = 3, PktReply = 4, PktAttention = 6, PktTm = 14, PktLogin7 = 16, PktPrelogin = 18;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
    static int _spid = 50;

    readonly TcpClient client;
    readonly NetworkStream net;
    readonly X509Certificate2? cert;
    readonly string dbPath;
    readonly string who;
    Stream io;
    int packetSize = 4096;
    byte packetId;
    bool skipTlsAlert;
    long tranDescriptor;
    readonly ushort spid = (ushort)Interlocked.Increment(ref _spid);

    public TdsSession(TcpClient c, X509Certificate2? cert, string dbPath)
    {
        client = c;
        net = c.GetStream();
        io = net;
        this.cert = cert;
        this.dbPath = dbPath;
        who = c.Client.RemoteEndPoint?.ToString() ?? "?";
    }

    public void Run()
    {
        using var engine = new Engine(dbPath) { ClientAddress = (client.Client.RemoteEndPoint as System.Net.IPEndPoint)?.Address.ToString() ?? "" };
        try
        {
            if (!Handshake(engine)) return;
            while (true)
            {
                var msg = ReadMessage();
                if (msg == null) return;
                var (type, status, data) = msg.Value;
                if ((status & 0x18) != 0) engine.Reset(keepTransaction: (status & 0x08) == 0);
                switch (type)
                {
                    case PktBatch: Batch(engine, data); break;
                    case PktRpc: Rpc(engine, data); break;
                    case PktTm: Tm(engine, data); break;
                    case PktAttention: { var w = new Tokens(); w.Done(0xFD, 0x20, 0, 0); Send(w.ToArray()); break; }
                    default:
                    {
                        var o = new TdsOut(false);
                        o.Error(new SqlError(4002, $"The incoming tabular data stream (TDS) protocol stream is incorrect (packet type {type})."));
                        Send(o.Finish());
                        break;
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or AuthenticationException or ObjectDisposedException or EndOfStreamException)
        {
            Log("closed: " + e.Message);
        }
        catch (Exception e) { Log("error: " + e); }
        finally { client.Close(); }
    }

    void Log(string s) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {who} spid {spid}: {s}");

    // ── packets ──

    static void ReadExact(Stream s, byte[] buf, int off, int n)
    {
        while (n > 0)
        {
            int r = s.Read(buf, off, n);
            if (r <= 0) throw new EndOfStreamException("connection closed by the client");
            off += r; n -= r;
        }
    }

    (byte Type, byte Status, byte[] Data)? ReadPacket(Stream s)
    {
        var h = new byte[8];
        int first = s.Read(h, 0, 1);
        if (first <= 0) return null;
        if (skipTlsAlert && h[0] == 0x15)
        {
            // a TLS close_notify left behind when the client dropped login-only TLS: skip the record
            var rec = new byte[4];
            ReadExact(s, rec, 0, 4);
            var body = new byte[(rec[2] << 8) | rec[3]];
            ReadExact(s, body, 0, body.Length);
            skipTlsAlert = false;
            return ReadPacket(s);
        }
        skipTlsAlert = false;
        ReadExact(s, h, 1, 7);
        int len = (h[2] << 8) | h[3];
        if (len < 8) throw new IOException("bad TDS packet length " + len);
        var data = new byte[len - 8];
        ReadExact(s, data, 0, data.Length);
        return (h[0], h[1], data);
    }

    (byte Type, byte Status, byte[] Data)? ReadMessage()
    {
        var first = ReadPacket(io);
        if (first == null) return null;
        var (type, status, data) = first.Value;
        if ((status & 0x01) != 0) return first;
        var all = new MemoryStream();
        all.Write(data);
        while (true)
        {
            var p = ReadPacket(io) ?? throw new EndOfStreamException("connection closed inside a message");
            all.Write(p.Data);
            if ((p.Status & 0x01) != 0) break;
        }
        return (type, status, all.ToArray());
    }

    void Send(byte[] payload, byte type = PktReply) => SendTo(io, payload, type, packetSize);

    void SendTo(Stream s, byte[] payload, byte type, int size)
    {
        int max = size - 8, off = 0;
        do
        {
            int n = Math.Min(max, payload.Length - off);
            var h = new byte[8];
            h[0] = type;
            h[1] = (byte)(off + n >= payload.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(2), (ushort)(n + 8));
            BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(4), spid);
            h[6] = ++packetId;
            s.Write(h);
            s.Write(payload, off, n);
            off += n;
        } while (off < payload.Length);
        s.Flush();
    }

    // ── PRELOGIN, TLS, LOGIN7 ──

    bool Handshake(Engine engine)
    {
        var pre = ReadMessage();
        if (pre == null || pre.Value.Type != PktPrelogin) { Log("first packet is not PRELOGIN"); return false; }
        byte clientEnc = 2;
        var d = pre.Value.Data;
        for (int i = 0; i + 4 < d.Length && d[i] != 0xFF; i += 5)
        {
            int off = (d[i + 1] << 8) | d[i + 2], len = (d[i + 3] << 8) | d[i + 4];
            if (d[i] == 1 && len >= 1 && off < d.Length) clientEnc = d[off];
        }
        // 0 = login only, 1 = on, 2 = not supported, 3 = required
        byte enc = clientEnc switch
        {
            0 => cert != null ? (byte)0 : (byte)2,
            1 or 3 => cert != null ? (byte)1 : (byte)2,
            _ => 2,
        };
        var opts = new List<(byte Token, byte[] Data)>
        {
            (0, new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }),   // version 16.0.2000
            (1, new[] { enc }),
            (2, new byte[] { 0 }),
            (3, Array.Empty<byte>()),
            (4, new byte[] { 0 }),
        };
        var resp = new MemoryStream();
        int dataOff = opts.Count * 5 + 1;
        foreach (var (tok, od) in opts)
        {
            resp.WriteByte(tok);
            resp.WriteByte((byte)(dataOff >> 8)); resp.WriteByte((byte)dataOff);
            resp.WriteByte((byte)(od.Length >> 8)); resp.WriteByte((byte)od.Length);
            dataOff += od.Length;
        }
        resp.WriteByte(0xFF);
        foreach (var (_, od) in opts) resp.Write(od);
        Send(resp.ToArray());
        if (clientEnc is 1 or 3 && enc == 2)
        {
            Log("client wants encryption but no certificate is loaded (run stubs/sqlserver/certs.sh)");
            return false;
        }

        bool loginOnly = false;
        if (enc != 2)
        {
            var wrap = new PreloginWrap(net);
            var ssl = new SslStream(wrap, leaveInnerStreamOpen: true);
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificate = cert,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            });
            wrap.Wrap = false;
            io = ssl;
            loginOnly = enc == 0;
        }

        var login = ReadMessage();
        if (login == null || login.Value.Type != PktLogin7) { Log("expected LOGIN7"); return false; }
        if (loginOnly) { io = net; skipTlsAlert = true; }
        var l = login.Value.Data;
        int requested = BinaryPrimitives.ReadInt32LittleEndian(l.AsSpan(8));
        string Field(int at)
        {
            int off = BinaryPrimitives.ReadUInt16LittleEndian(l.AsSpan(at)), cch = BinaryPrimitives.ReadUInt16LittleEndian(l.AsSpan(at + 2));
            return cch == 0 || off + cch * 2 > l.Length ? "" : Encoding.Unicode.GetString(l, off, cch * 2);
        }
        string user = Field(40), app = Field(48), server = Field(52), database = Field(68);
        engine.Database = database.Length > 0 ? database : "master";
        Log($"login user={user} database={engine.Database} server={server} app={app} tls={(enc == 2 ? "none" : loginOnly ? "login-only" : "on")}");

        int newSize = requested is >= 512 and <= 32767 ? requested : 4096;
        var w = new Tokens();
        w.EnvChange(1, engine.Database, "master");
        w.EnvChangeBytes(7, Collation, Array.Empty<byte>());
        w.EnvChange(2, "us_english", "");
        w.LoginAck();
        w.EnvChange(4, newSize.ToString(CultureInfo.InvariantCulture), "4096");
        w.Done(0xFD, 0, 0, 0);
        Send(w.ToArray());
        packetSize = newSize;
        return true;
    }

    // ── requests ──

    static int SkipHeaders(byte[] d) => d.Length >= 4 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(d) : 0;

    void Batch(Engine engine, byte[] d)
    {
        int start = SkipHeaders(d);
        string sql = Encoding.Unicode.GetString(d, start, d.Length - start);
        var o = new TdsOut(false);
        engine.Run(sql, new Dictionary<string, Var>(), o);
        Send(o.Finish());
    }

    void Rpc(Engine engine, byte[] d)
    {
        var r = new Reader(d, SkipHeaders(d));
        ushort nameLen = r.U16();
        string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "proc") : r.Chars(nameLen);
        r.U16();   // option flags
        var args = new List<(string Name, Var Value)>();
        while (r.More && d[r.Pos] != 0xFF && d[r.Pos] != 0x80)
        {
            string name = r.Chars(r.U8());
            r.U8();   // status flags
            args.Add((name, Params.Read(r)));
        }
        var o = new TdsOut(true);
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || args.Count == 0 || args[0].Value.Value is not string sql)
        {
            o.Error(new SqlError(2812, $"Could not find stored procedure '{proc}'."));
            Send(o.Finish());
            return;
        }
        var ps = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < args.Count; i++)
        {
            if (i == 1 && (args[i].Name.Length == 0 || args[i].Name.Equals("@params", StringComparison.OrdinalIgnoreCase))) continue;
            ps[args[i].Name] = args[i].Value;
        }
        engine.Run(sql, ps, o);
        Send(o.Finish());
    }

    void Tm(Engine engine, byte[] d)
    {
        var r = new Reader(d, SkipHeaders(d));
        ushort req = r.U16();
        var w = new Tokens();
        try
        {
            switch (req)
            {
                case 5:   // TM_BEGIN_XACT
                    engine.Begin();
                    tranDescriptor++;
                    w.EnvChangeBytes(8, BitConverter.GetBytes(tranDescriptor), Array.Empty<byte>());
                    break;
                case 7: case 8:   // TM_COMMIT_XACT, TM_ROLLBACK_XACT
                {
                    r.Chars(r.U8());
                    byte flags = r.More ? r.U8() : (byte)0;
                    if (req == 7) engine.Commit(); else if (engine.InTransaction) engine.Rollback();
                    w.EnvChangeBytes(req == 7 ? (byte)9 : (byte)10, Array.Empty<byte>(), BitConverter.GetBytes(tranDescriptor));
                    if ((flags & 1) != 0)
                    {
                        engine.Begin();
                        tranDescriptor++;
                        w.EnvChangeBytes(8, BitConverter.GetBytes(tranDescriptor), Array.Empty<byte>());
                    }
                    break;
                }
                case 9: break;   // TM_SAVE_XACT: savepoints are not kept
                default: throw new SqlError(4002, "Transaction manager request " + req + " is not supported by the stand-in.");
            }
            w.Done(0xFD, 0, 0, 0);
        }
        catch (SqlError e)
        {
            w.Error(e);
            w.Done(0xFD, 0x02, 0, 0);
        }
        Send(w.ToArray());
    }
}

/// <summary>Carries the TLS handshake inside TDS PRELOGIN packets; after the handshake, passes bytes through.</summary>
sealed class PreloginWrap : Stream
{
    readonly Stream inner;
    public bool Wrap = true;
    byte[] pending = Array.Empty<byte>();
    int pos;
    public PreloginWrap(Stream s) { inner = s; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (!Wrap) return inner.Read(buffer, offset, count);
        while (pos >= pending.Length)
        {
            var h = new byte[8];
            int got = 0;
            while (got < 8) { int r = inner.Read(h, got, 8 - got); if (r <= 0) return 0; got += r; }
            int len = ((h[2] << 8) | h[3]) - 8;
            pending = new byte[Math.Max(0, len)];
            for (int o = 0; o < pending.Length;) { int r = inner.Read(pending, o, pending.Length - o); if (r <= 0) return 0; o += r; }
            pos = 0;
        }
        int n = Math.Min(count, pending.Length - pos);
        Array.Copy(pending, pos, buffer, offset, n);
        pos += n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!Wrap) { inner.Write(buffer, offset, count); return; }
        while (count > 0)
        {
            int n = Math.Min(count, 4096 - 8);
            var h = new byte[8];
            h[0] = 0x12;
            h[1] = (byte)(n == count ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(2), (ushort)(n + 8));
            inner.Write(h);
            inner.Write(buffer, offset, n);
            offset += n; count -= n;
        }
    }

    public override void Flush() => inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

sealed class Reader
{
    readonly byte[] d;
    public int Pos;
    public Reader(byte[] data, int pos) { d = data; Pos = pos; }
    public bool More => Pos < d.Length;
    public byte U8() => d[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(Pos)); Pos += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(Pos)); Pos += 4; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var b = d.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Chars(int n) { var s = Encoding.Unicode.GetString(d, Pos, n * 2); Pos += n * 2; return s; }

    /// <summary>A PLP value: total length, then chunks until a zero-length one. Null gives null.</summary>
    public byte[]? Plp()
    {
        ulong total = U64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            uint n = U32();
            if (n == 0) break;
            ms.Write(d, Pos, (int)n);
            Pos += (int)n;
        }
        return ms.ToArray();
    }
}

/// <summary>Decodes RPC parameter values (TYPE_INFO + value) into what SQLite stores, with their T-SQL type.</summary>
static class Params
{
    static readonly DateTime Base1900 = new(1900, 1, 1), Base0001 = new(1, 1, 1);

    public static Var Read(Reader r)
    {
        byte t = r.U8();
        switch (t)
        {
            case 0x1F: return new Var(SqlType.Int, null);                                     // NULLTYPE
            case 0x30: return new Var(new SqlType(SK.TinyInt), (long)r.U8());
            case 0x32: return new Var(SqlType.Bit, r.U8() != 0 ? 1L : 0L);
            case 0x34: return new Var(new SqlType(SK.SmallInt), (long)(short)r.U16());
            case 0x38: return new Var(SqlType.Int, (long)(int)r.U32());
            case 0x7F: return new Var(SqlType.BigInt, (long)r.U64());
            case 0x3E: return new Var(SqlType.Float, BitConverter.Int64BitsToDouble((long)r.U64()));
            case 0x3B: return new Var(new SqlType(SK.Real), (double)BitConverter.Int32BitsToSingle((int)r.U32()));
            case 0x3D: return new Var(SqlType.DateTime, Functions.FormatDate(DateTime8(r)));
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
            {
                byte max = r.U8();
                byte len = r.U8();
                SqlType ty = t switch
                {
                    0x26 => max switch { 1 => new SqlType(SK.TinyInt), 2 => new SqlType(SK.SmallInt), 4 => SqlType.Int, _ => SqlType.BigInt },
                    0x68 => SqlType.Bit,
                    0x6D => max == 4 ? new SqlType(SK.Real) : SqlType.Float,
                    0x6F => SqlType.DateTime,
                    0x6E => new SqlType(SK.Decimal, 0, 19, 4),
                    _ => SqlType.Guid,
                };
                if (len == 0) return new Var(ty, null);
                object v = t switch
                {
                    0x26 => len switch { 1 => (long)r.U8(), 2 => (long)(short)r.U16(), 4 => (long)(int)r.U32(), _ => (long)r.U64() },
                    0x68 => r.U8() != 0 ? 1L : 0L,
                    0x6D => len == 4 ? (double)BitConverter.Int32BitsToSingle((int)r.U32()) : BitConverter.Int64BitsToDouble((long)r.U64()),
                    0x6F => Functions.FormatDate(len == 4 ? DateTime4(r) : DateTime8(r)),
                    0x6E => len == 4 ? (int)r.U32() / 10000.0 : (double)(((long)(int)r.U32() << 32) | r.U32()) / 10000.0,
                    _ => new Guid(r.Bytes(16)).ToString().ToUpperInvariant(),
                };
                return new Var(ty, v);
            }
            case 0x6A: case 0x6C:   // DECIMALN / NUMERICN
            {
                r.U8();
                byte prec = r.U8(), scale = r.U8();
                var ty = new SqlType(SK.Decimal, 0, prec, scale);
                byte len = r.U8();
                if (len == 0) return new Var(ty, null);
                bool pos = r.U8() == 1;
                var mag = r.Bytes(len - 1);
                var big = new System.Numerics.BigInteger(mag, isUnsigned: true, isBigEndian: false);
                double v = (double)big / Math.Pow(10, scale);
                return new Var(ty, pos ? v : -v);
            }
            case 0x28:   // DATEN
            {
                byte len = r.U8();
                if (len == 0) return new Var(SqlType.Date, null);
                return new Var(SqlType.Date, Functions.FormatDate(Base0001.AddDays(Int24(r)), true));
            }
            case 0x29: case 0x2A: case 0x2B:   // TIMEN, DATETIME2N, DATETIMEOFFSETN
            {
                byte scale = r.U8();
                var ty = t == 0x29 ? new SqlType(SK.Time, 0, 16, scale) : new SqlType(SK.DateTime2, 0, 27, scale);
                byte len = r.U8();
                if (len == 0) return new Var(ty, null);
                int tlen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                var tb = r.Bytes(tlen);
                ulong units = 0;
                for (int i = tlen - 1; i >= 0; i--) units = (units << 8) | tb[i];
                long ticks = (long)units * (long)Math.Pow(10, 7 - scale);
                if (t == 0x29) return new Var(ty, new TimeSpan(ticks).ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture));
                var d = Base0001.AddDays(Int24(r)).AddTicks(ticks);
                if (t == 0x2B) d = d.AddMinutes((short)r.U16());   // offset: stored as local time of the value
                return new Var(ty, Functions.FormatDate(d));
            }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF:   // NVARCHAR, VARCHAR, NCHAR, CHAR
            {
                ushort max = r.U16();
                r.Bytes(5);   // collation
                bool uni = t is 0xE7 or 0xEF;
                var ty = new SqlType(t switch { 0xE7 => SK.NVarChar, 0xA7 => SK.VarChar, 0xEF => SK.NChar, _ => SK.Char }, max == 0xFFFF ? -1 : (uni ? max / 2 : max));
                byte[]? b = max == 0xFFFF ? r.Plp() : ShortValue(r);
                return new Var(ty, b == null ? null : uni ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b));
            }
            case 0xA5: case 0xAD:   // VARBINARY, BINARY
            {
                ushort max = r.U16();
                var ty = new SqlType(t == 0xA5 ? SK.VarBinary : SK.Binary, max == 0xFFFF ? -1 : max);
                return new Var(ty, max == 0xFFFF ? r.Plp() : ShortValue(r));
            }
            case 0x63: case 0x23: case 0x22:   // NTEXT, TEXT, IMAGE
            {
                r.U32();
                if (t != 0x22) r.Bytes(5);
                int parts = r.U8();
                for (int i = 0; i < parts; i++) r.Chars(r.U16());
                byte ptr = r.U8();
                var ty = t == 0x63 ? new SqlType(SK.NText, -1) : t == 0x23 ? new SqlType(SK.Text, -1) : new SqlType(SK.Image, -1);
                if (ptr == 0) return new Var(ty, null);
                r.Bytes(ptr); r.Bytes(8);
                var b = r.Bytes((int)r.U32());
                return new Var(ty, t == 0x22 ? b : t == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b));
            }
            default: throw new SqlError(8016, $"The incoming RPC parameter type 0x{t:X2} is not supported by the stand-in.");
        }
    }

    static byte[]? ShortValue(Reader r)
    {
        ushort len = r.U16();
        return len == 0xFFFF ? null : r.Bytes(len);
    }

    static int Int24(Reader r) { var b = r.Bytes(3); return b[0] | (b[1] << 8) | (b[2] << 16); }

    static DateTime DateTime8(Reader r)
    {
        int days = (int)r.U32();
        uint ticks = r.U32();
        return Base1900.AddDays(days).AddTicks((long)Math.Round(ticks * 10_000_000.0 / 300));
    }

    static DateTime DateTime4(Reader r)
    {
        ushort days = r.U16(), mins = r.U16();
        return Base1900.AddDays(days).AddMinutes(mins);
    }
}

/// <summary>Token stream writer.</summary>
sealed class Tokens
{
    readonly MemoryStream ms = new();
    public byte[] ToArray() => ms.ToArray();
    public void U8(int v) => ms.WriteByte((byte)v);
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); ms.Write(b); }
    public void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); ms.Write(b); }
    public void U64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); ms.Write(b); }
    public void Raw(byte[] b) => ms.Write(b);
    public void BVarChar(string s) { if (s.Length > 255) s = s[..255]; U8(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
    public void USVarChar(string s) { if (s.Length > 32000) s = s[..32000]; U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

    byte[] Sub(Action<Tokens> f) { var t = new Tokens(); f(t); return t.ToArray(); }

    public void EnvChange(byte type, string now, string old)
    {
        var body = Sub(t => { t.U8(type); t.BVarChar(now); t.BVarChar(old); });
        U8(0xE3); U16(body.Length); Raw(body);
    }

    public void EnvChangeBytes(byte type, byte[] now, byte[] old)
    {
        var body = Sub(t => { t.U8(type); t.U8(now.Length); t.Raw(now); t.U8(old.Length); t.Raw(old); });
        U8(0xE3); U16(body.Length); Raw(body);
    }

    public void LoginAck()
    {
        var body = Sub(t =>
        {
            t.U8(1);
            t.Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 });   // TDS 7.4
            t.BVarChar("Microsoft SQL Server");
            t.Raw(new byte[] { 16, 0, 0x07, 0xD0 });
        });
        U8(0xAD); U16(body.Length); Raw(body);
    }

    public void Done(byte token, int status, int curCmd, ulong count) { U8(token); U16(status); U16(curCmd); U64(count); }

    public void Error(SqlError e)
    {
        var body = Sub(t =>
        {
            t.U32((uint)e.Number); t.U8(1); t.U8(e.Class);
            t.USVarChar(e.Message); t.BVarChar("sqlserver-stub"); t.BVarChar(""); t.U32(1);
        });
        U8(0xAA); U16(body.Length); Raw(body);
    }
}

/// <summary>Turns engine results into COLMETADATA / ROW / DONE tokens.</summary>
sealed class TdsOut : IOut
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Base1900 = new(1900, 1, 1), Base0001 = new(1, 1, 1);
    readonly Tokens w = new();
    readonly bool rpc;
    bool failed;
    public TdsOut(bool rpc) { this.rpc = rpc; }

    public void Error(SqlError e) { w.Error(e); failed = true; }

    public void Done(ushort curCmd, long? count, bool error = false)
    {
        int status = 0x01 | (count != null ? 0x10 : 0) | (error ? 0x02 : 0);
        w.Done(rpc ? (byte)0xFF : (byte)0xFD, status, curCmd, (ulong)(count ?? 0));
    }

    public byte[] Finish()
    {
        if (rpc) { w.U8(0x79); w.U32(0); w.Done(0xFE, failed ? 0x02 : 0, 0, 0); }
        else w.Done(0xFD, failed ? 0x02 : 0, 0, 0);
        return w.ToArray();
    }

    enum Wire { Int, Bit, Float, Real, Decimal, Str, StrMax, Bin, BinMax, DateTime, DateTime2, Date, Time, Guid }

    public void Result(Column[] cols, List<object?[]> rows)
    {
        var wire = new Wire[cols.Length];
        w.U8(0x81);
        w.U16(cols.Length);
        for (int i = 0; i < cols.Length; i++)
        {
            var t = cols[i].Type;
            w.U32(0);
            w.U16(0x0009);
            if (t.IsInt) { wire[i] = Wire.Int; w.U8(0x26); w.U8(t.K switch { SK.TinyInt => 1, SK.SmallInt => 2, SK.Int => 4, _ => 8 }); }
            else if (t.K == SK.Bit) { wire[i] = Wire.Bit; w.U8(0x68); w.U8(1); }
            else if (t.K == SK.Float) { wire[i] = Wire.Float; w.U8(0x6D); w.U8(8); }
            else if (t.K == SK.Real) { wire[i] = Wire.Real; w.U8(0x6D); w.U8(4); }
            else if (t.K == SK.Decimal) { wire[i] = Wire.Decimal; w.U8(0x6A); w.U8(17); w.U8(Math.Min((int)t.Prec, 38)); w.U8(t.Scale); }
            else if (t.K == SK.DateTime) { wire[i] = Wire.DateTime; w.U8(0x6F); w.U8(8); }
            else if (t.K == SK.DateTime2) { wire[i] = Wire.DateTime2; w.U8(0x2A); w.U8(7); }
            else if (t.K == SK.Date) { wire[i] = Wire.Date; w.U8(0x28); }
            else if (t.K == SK.Time) { wire[i] = Wire.Time; w.U8(0x29); w.U8(7); }
            else if (t.K == SK.Guid) { wire[i] = Wire.Guid; w.U8(0x24); w.U8(16); }
            else if (t.IsBinary)
            {
                bool max = t.IsMax || rows.Any(r => r[i] is byte[] b && b.Length > 8000);
                wire[i] = max ? Wire.BinMax : Wire.Bin;
                w.U8(0xA5); w.U16(max ? 0xFFFF : 8000);
            }
            else
            {
                bool max = t.IsMax || rows.Any(r => r[i] is string s && s.Length > 4000 || r[i] is byte[]);
                wire[i] = max ? Wire.StrMax : Wire.Str;
                w.U8(0xE7); w.U16(max ? 0xFFFF : 8000); w.Raw(Collation);
            }
            w.BVarChar(cols[i].Name);
        }
        foreach (var row in rows)
        {
            w.U8(0xD1);
            for (int i = 0; i < cols.Length; i++) Value(wire[i], cols[i].Type, row[i]);
        }
    }

    void Value(Wire k, SqlType t, object? v)
    {
        var inv = CultureInfo.InvariantCulture;
        switch (k)
        {
            case Wire.Int:
            {
                int size = t.K switch { SK.TinyInt => 1, SK.SmallInt => 2, SK.Int => 4, _ => 8 };
                if (v == null) { w.U8(0); return; }
                long l = v switch { long x => x, double d => (long)d, _ => long.Parse(Convert.ToString(v, inv)!, inv) };
                w.U8(size);
                if (size == 1) w.U8((byte)l); else if (size == 2) w.U16((ushort)(short)l); else if (size == 4) w.U32((uint)(int)l); else w.U64((ulong)l);
                return;
            }
            case Wire.Bit:
                if (v == null) { w.U8(0); return; }
                w.U8(1); w.U8(Convert.ToDouble(v, inv) != 0 ? 1 : 0);
                return;
            case Wire.Float:
                if (v == null) { w.U8(0); return; }
                w.U8(8); w.U64((ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, inv)));
                return;
            case Wire.Real:
                if (v == null) { w.U8(0); return; }
                w.U8(4); w.U32((uint)BitConverter.SingleToInt32Bits((float)Convert.ToDouble(v, inv)));
                return;
            case Wire.Decimal:
            {
                if (v == null) { w.U8(0); return; }
                decimal m = Math.Round(Convert.ToDecimal(v, inv), t.Scale);
                var scaled = new System.Numerics.BigInteger(decimal.Truncate(Math.Abs(m) * (decimal)Math.Pow(10, t.Scale)));
                var mag = new byte[16];
                scaled.TryWriteBytes(mag, out _, isUnsigned: true, isBigEndian: false);
                w.U8(17); w.U8(m >= 0 ? 1 : 0); w.Raw(mag);
                return;
            }
            case Wire.DateTime:
            {
                if (v == null) { w.U8(0); return; }
                var d = Functions.ToDate(v)!.Value;
                long ticks300 = (long)Math.Round((d - d.Date).Ticks * 300.0 / TimeSpan.TicksPerSecond);
                var day = d.Date;
                if (ticks300 >= 300L * 86400) { ticks300 = 0; day = day.AddDays(1); }
                w.U8(8); w.U32((uint)(int)(day - Base1900).TotalDays); w.U32((uint)ticks300);
                return;
            }
            case Wire.DateTime2: case Wire.Date: case Wire.Time:
            {
                if (v == null) { w.U8(0); return; }
                DateTime d = k == Wire.Time && v is string ts && TimeSpan.TryParse(ts, inv, out var span) ? Base0001.Add(span) : Functions.ToDate(v)!.Value;
                w.U8(k == Wire.DateTime2 ? 8 : k == Wire.Date ? 3 : 5);
                if (k != Wire.Date)
                {
                    long tod = (d - d.Date).Ticks;
                    for (int b = 0; b < 5; b++) w.U8((int)((tod >> (8 * b)) & 0xFF));
                }
                if (k != Wire.Time)
                {
                    int days = (int)(d.Date - Base0001).TotalDays;
                    w.U8(days & 0xFF); w.U8((days >> 8) & 0xFF); w.U8((days >> 16) & 0xFF);
                }
                return;
            }
            case Wire.Guid:
                if (v == null) { w.U8(0); return; }
                w.U8(16); w.Raw(Guid.Parse(Convert.ToString(v, inv)!).ToByteArray());
                return;
            case Wire.Bin: case Wire.BinMax:
            {
                byte[]? b = v switch { null => null, byte[] x => x, string s => Encoding.UTF8.GetBytes(s), _ => Encoding.UTF8.GetBytes(Convert.ToString(v, inv)!) };
                Bytes(k == Wire.BinMax, b);
                return;
            }
            default:
            {
                string? s = v switch
                {
                    null => null, string x => x, byte[] x => Encoding.UTF8.GetString(x),
                    double d => d.ToString("0.###############", inv), _ => Convert.ToString(v, inv),
                };
                Bytes(k == Wire.StrMax, s == null ? null : Encoding.Unicode.GetBytes(s));
                return;
            }
        }
    }

    void Bytes(bool plp, byte[]? b)
    {
        if (!plp)
        {
            if (b == null) { w.U16(0xFFFF); return; }
            w.U16(b.Length); w.Raw(b);
            return;
        }
        if (b == null) { w.U64(ulong.MaxValue); return; }
        w.U64((ulong)b.Length);
        if (b.Length > 0) { w.U32((uint)b.Length); w.Raw(b); }
        w.U32(0);
    }
}
