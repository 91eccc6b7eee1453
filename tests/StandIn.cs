/*
 * Starts one server process on a free loopback port with its own temp data folder, and gives the
 * tests that share it a connection, command-line switches, a sample database and a text dump of
 * its rows. The constructor blocks until the port accepts connections, and Dispose kills the
 * process and deletes the folder.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TalriVia.SqlYonetici.Tests
{
    /// <summary>Starts the SQL Server stand-in (stubs/SqlServer) on a free port and a data folder of its own.</summary>
    public sealed class StandIn : IDisposable
    {
        public const string Parola = "Gizli.123";
        public readonly string Klasor = Path.Combine(Path.GetTempPath(), "talrivia-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Sunucu;
        readonly Process _p;

        public StandIn()
        {
            // Port 0 lets the OS pick a free port; the listener stops at once so the server
            // process can bind that same number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Sunucu = "127.0.0.1," + port;
            // Starts at the test assembly's folder and climbs parent folders until one holds
            // stubs/SqlServer.
            string kok = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
            while (!Directory.Exists(Path.Combine(kok, "stubs", "SqlServer"))) kok = Path.GetDirectoryName(kok);
            string dll = Path.Combine(kok, "stubs", "SqlServer", "bin", "Release", "net10.0", "SqlServerStandin.dll");
            _p = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + port + " --data \"" + Klasor + "\" --sa-password " + Parola) { UseShellExecute = false });
            // Up to 100 tries 100 ms apart, about ten seconds in all; the first accepted
            // connection returns, so no test runs before the server listens.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("SQL Server stand-in did not start.");
        }

        public Baglanti Baglanti() => new Baglanti { Sunucu = Sunucu, WindowsKimlik = false, Kullanici = "sa", Parola = Parola };

        /// <summary>Komut's switches for this server, after the given arguments.</summary>
        public string[] Arg(params string[] a)
        {
            // The caller's arguments come first, then the switches: Arg("sil", "IsSil") gives sil,
            // IsSil, -S, the address, -U, sa, -P and the password.
            var l = new System.Collections.Generic.List<string>(a) { "-S", Sunucu, "-U", "sa", "-P", Parola };
            return l.ToArray();
        }

        /// <summary>A new database made from ornek-vt.sql, run batch by batch as the Sorgu tab runs it.</summary>
        public void OrnekVt(string ad, Action<DataSet> sonBatch = null)
        {
            var b = Baglanti();
            SqlIslemleri.Olustur(b, ad, m => { });
            string metin = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location), "ornek-vt.sql"));
            DataSet ds = null;
            // Splits at lines holding only GO, with an optional trailing \r; blank batches are
            // skipped, and ds keeps just the last batch's result, null if none ran.
            foreach (var parti in Regex.Split(metin, @"^GO\r?$", RegexOptions.Multiline))
                if (parti.Trim().Length > 0) ds = SqlIslemleri.Sorgula(b, ad, parti, m => { }, out _);
            sonBatch?.Invoke(ds);
        }

        /// <summary>Every row of the sample's tables and its view, as text, to compare two databases.</summary>
        public string Icerik(string vt)
        {
            var ds = SqlIslemleri.Sorgula(Baglanti(), vt, "SELECT * FROM dbo.Musteri ORDER BY Id; SELECT * FROM satis.Siparis ORDER BY Id; SELECT * FROM satis.MusteriToplam ORDER BY Ad", m => { }, out _);
            var sb = new System.Text.StringBuilder();
            // Byte arrays become dash-separated hex and other values use the invariant culture, so
            // the text is the same on any machine.
            foreach (DataTable t in ds.Tables)
                foreach (DataRow r in t.Rows)
                    sb.AppendLine(string.Join("|", r.ItemArray.Select(x => x is byte[] b ? BitConverter.ToString(b) : Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture))));
            return sb.ToString();
        }

        public void Dispose()
        {
            // Errors are swallowed so teardown still reaches the folder delete if the process has
            // already exited.
            try { _p.Kill(); _p.WaitForExit(); } catch { }
            try { Directory.Delete(Klasor, true); } catch { }
        }
    }

    /// <summary>
    /// xUnit creates one StandIn for all classes in the sunucu collection, runs them one after
    /// another and disposes it at the end.
    /// </summary>
    [CollectionDefinition("sunucu")]
    public class SunucuKoleksiyonu : ICollectionFixture<StandIn> { }
}
