// Stand-in for Microsoft SQL Server, which cannot run on these machines. It speaks TDS on loopback
// so that the program's real client (System.Data.SqlClient) can do its jobs against it: each
// database is an SQLite file (.mdf) with a small log file (.ldf) beside it, T-SQL is parsed with
// ScriptDom and run in SQLite, and every answer is computed from the server's own state.
//   dotnet SqlServerStandin.dll --port 1433 --data /absolute/folder --sa-password parola
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TalriVia.SqlServerStandin;

static class Program
{
    static int Main(string[] args)
    {
        int port = 1433;
        string klasor = null, parola = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--data": klasor = args[i + 1]; break;
                case "--sa-password": parola = args[i + 1]; break;
            }
        }
        if (klasor == null || parola == null || !Path.IsPathRooted(klasor))
        {
            Console.Error.WriteLine("kullanım: SqlServerStandin --port N --data /mutlak/klasor --sa-password parola");
            return 2;
        }
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var sunucu = new Sunucu(klasor, parola);
        var dinleyiciler = new List<TcpListener>();
        foreach (var adres in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
        {
            try
            {
                var d = new TcpListener(adres, port);
                d.Start();
                dinleyiciler.Add(d);
            }
            catch (SocketException) when (adres.AddressFamily == AddressFamily.InterNetworkV6) { }
        }
        Console.WriteLine("SQL Server stand-in: port " + port + ", veri " + klasor);
        foreach (var d in dinleyiciler.Skip(1)) _ = Dinle(sunucu, d);
        Dinle(sunucu, dinleyiciler[0]).Wait();
        return 0;
    }

    static async Task Dinle(Sunucu sunucu, TcpListener d)
    {
        while (true)
        {
            var tcp = await d.AcceptTcpClientAsync();
            var o = new Oturum(sunucu, tcp);
            new Thread(o.Calis) { IsBackground = true }.Start();
        }
    }
}
