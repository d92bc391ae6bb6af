// This program stands in for Microsoft SQL Server: it speaks the part of TDS 7.x that
// System.Data.SqlClient uses and hands the work to PostgreSQL.
// This file: command line, database creation from T-SQL scripts, SSRP (UDP 1434) and the TCP listener.
//
// dotnet SqlServer.dll --pg "Host=<socket dir>;Port=5432;Username=postgres" --port 1433
//                      --create seed3=<path>/seed3.sql [--create NAME=FILE ...] [--verbose]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
    public static bool Verbose;
    static readonly object logLock = new();

    public static void Log(string s)
    {
        lock (logLock) Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss}] {s}");
    }

    static int Main(string[] args)
    {
        string pg = null; int port = 1433;
        var creates = new List<(string name, string file)>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--pg": pg = args[++i]; break;
                case "--port": port = int.Parse(args[++i]); break;
                case "--create":
                    {
                        var a = args[++i]; int eq = a.IndexOf('=');
                        if (eq <= 0) { Console.Error.WriteLine("--create NAME=FILE"); return 2; }
                        creates.Add((a.Substring(0, eq).ToLowerInvariant(), a.Substring(eq + 1)));
                        break;
                    }
                case "--verbose": Verbose = true; break;
                default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
            }
        }
        if (pg == null) { Console.Error.WriteLine("usage: SqlServer --pg <npgsql connection string> [--port 1433] [--create NAME=FILE]..."); return 2; }
        if (Environment.GetEnvironmentVariable("SQLSTUB_VERBOSE") == "1") Verbose = true;

        foreach (var (name, file) in creates)
        {
            if (!CreateDatabase(pg, name, file)) return 1;
        }

        TcpListener tcp; UdpClient udp;
        try
        {
            tcp = new TcpListener(IPAddress.Loopback, port);
            tcp.Start();
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        }
        catch (SocketException e)
        {
            Console.WriteLine($"cannot listen on 127.0.0.1 TCP {port} / UDP 1434: {e.Message}");
            return 1;
        }
        var udpThread = new Thread(() => Ssrp(udp, port)) { IsBackground = true };
        udpThread.Start();
        Console.WriteLine("ready");
        Console.Out.Flush();
        while (true)
        {
            var c = tcp.AcceptTcpClient();
            c.NoDelay = true;
            var s = new Session(c, pg);
            new Thread(s.Run) { IsBackground = true }.Start();
        }
    }

    static bool CreateDatabase(string pg, string name, string file)
    {
        using (var admin = new NpgsqlConnection(Engine.ConnString(pg, "postgres")))
        {
            admin.Open();
            using var c = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @n", admin);
            c.Parameters.AddWithValue("n", name);
            if (c.ExecuteScalar() != null) { Console.WriteLine($"database {name} exists"); return true; }
            // ICU ordering of strings is closer to SQL Server's than byte order
            try
            {
                using var cr = new NpgsqlCommand($"CREATE DATABASE {Translator.Ident(name)} TEMPLATE template0 ENCODING 'UTF8' LOCALE_PROVIDER icu ICU_LOCALE 'en-US' LOCALE 'C'", admin);
                cr.ExecuteNonQuery();
            }
            catch (PostgresException)
            {
                using var cr = new NpgsqlCommand($"CREATE DATABASE {Translator.Ident(name)} TEMPLATE template0 ENCODING 'UTF8'", admin);
                cr.ExecuteNonQuery();
            }
        }
        string script;
        try { script = File.ReadAllText(file); }
        catch (Exception e) { Console.WriteLine($"cannot read {file}: {e.Message}"); Drop(pg, name); return false; }
        bool ok = true;
        try
        {
        using (var engine = new Engine(pg, name))
        {
            // Only a line holding GO alone, optionally followed by a semicolon, splits batches. A
            // count such as GO 5, which sqlcmd uses to repeat the batch, is not recognised and
            // stays inside the batch text.
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(batch)) continue;
                var sink = new Sink(new TdsWriter(), false);
                engine.RunBatch(batch, null, sink);
                if (sink.Errored)
                {
                    Console.WriteLine($"{file}: statement failed: {sink.LastError}\n--- batch:\n{batch.Trim()}\n---");
                    ok = false;
                    break;
                }
            }
        }
        }
        catch (Exception e) { Console.WriteLine($"{file}: {e.Message}"); ok = false; }
        NpgsqlConnection.ClearAllPools();
        if (!ok) { Drop(pg, name); return false; }
        Console.WriteLine($"database {name} created from {file}");
        return true;
    }

    static void Drop(string pg, string name)
    {
        try
        {
            using var admin = new NpgsqlConnection(Engine.ConnString(pg, "postgres"));
            admin.Open();
            using var c = new NpgsqlCommand($"DROP DATABASE IF EXISTS {Translator.Ident(name)} WITH (FORCE)", admin);
            c.ExecuteNonQuery();
        }
        catch (Exception e) { Console.WriteLine("could not drop database " + name + ": " + e.Message); }
    }

    /// <summary>SQL Server Resolution Protocol: tells clients the TCP port of instance SQLEXPRESS.</summary>
    static void Ssrp(UdpClient udp, int port)
    {
        while (true)
        {
            try
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] d = udp.Receive(ref from);
                if (d.Length == 0) continue;
                bool answer = false;
                // Only the instance name SQLEXPRESS gets an answer, whereas the SQL Server Browser
                // service answers for each instance installed on the host.
                if (d[0] == 0x04) // CLNT_UCAST_INST: instance name, zero-terminated
                {
                    int end = Array.IndexOf(d, (byte)0, 1);
                    string inst = Encoding.ASCII.GetString(d, 1, (end < 0 ? d.Length : end) - 1);
                    answer = inst.Equals("SQLEXPRESS", StringComparison.OrdinalIgnoreCase);
                }
                else if (d[0] == 0x02 || d[0] == 0x03) answer = true; // CLNT_BCAST_EX, CLNT_UCAST_EX
                if (!answer) continue;
                // The version and instance are fixed strings, not read from any server, and only
                // this one instance is ever listed.
                string resp = $"ServerName;{Environment.MachineName};InstanceName;SQLEXPRESS;IsClustered;No;Version;16.0.1000.6;tcp;{port};;";
                var rb = Encoding.ASCII.GetBytes(resp);
                var pkt = new byte[3 + rb.Length];
                pkt[0] = 0x05; pkt[1] = (byte)rb.Length; pkt[2] = (byte)(rb.Length >> 8);
                rb.CopyTo(pkt, 3);
                udp.Send(pkt, pkt.Length, from);
            }
            catch (Exception e) { Log("SSRP: " + e.Message); Thread.Sleep(100); }
        }
    }
}
