// Stand-in for Microsoft SQL Server (stubs/SqlServer): the sys views. Server-wide ones are
// temporary tables filled from the server's state before a statement reads them; a database's
// own catalog lives in tables inside its SQLite file.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace TalriVia.SqlServerStandin;

static class Katalog
{
    /// <summary>Server-wide views: name → columns with their SQL types.</summary>
    public static readonly Dictionary<string, string> SunucuGorunumleri = new(StringComparer.OrdinalIgnoreCase)
    {
        ["databases"] = "name sysname, database_id int, create_date datetime, compatibility_level tinyint, collation_name sysname, user_access tinyint, user_access_desc nvarchar(60), state tinyint, state_desc nvarchar(60), recovery_model tinyint, recovery_model_desc nvarchar(60), is_read_only bit",
        ["master_files"] = "database_id int, file_id int, type tinyint, type_desc nvarchar(60), name sysname, physical_name nvarchar(260), state tinyint, state_desc nvarchar(60), size int",
        ["dm_exec_sessions"] = "session_id smallint, login_time datetime, host_name nvarchar(128), program_name nvarchar(128), login_name nvarchar(128), status nvarchar(30), database_id smallint, is_user_process bit",
    };

    public static List<Kolon> Kolonlar(string tanim) => tanim.Split(',').Select(p =>
    {
        var s = p.Trim();
        int i = s.IndexOf(' ');
        return new Kolon { Ad = s[..i], Tip = SqlTip.Coz(s[(i + 1)..]) };
    }).ToList();

    static string TabloTanimi(string ad, List<Kolon> kolonlar, bool gecici) =>
        "CREATE " + (gecici ? "TEMP " : "") + "TABLE IF NOT EXISTS " + Yurutucu.Tirnak(ad) + " (" +
        string.Join(", ", kolonlar.Select(k => Yurutucu.Tirnak(k.Ad) + " " + k.Tip.Yakinlik + (k.Tip.Metin ? " COLLATE NOCASE" : ""))) + ")";

    /// <summary>Sets up a new or attached data file: the table of the database's own settings.</summary>
    public static void Kur(SqliteConnection c)
    {
        Calistir(c, "CREATE TABLE IF NOT EXISTS \"sys.$ozellik\" (ad TEXT PRIMARY KEY, deger TEXT)");
    }

    public static List<(string, string)> Ozellikler(SqliteConnection c)
    {
        var l = new List<(string, string)>();
        using var k = new SqliteCommand("SELECT ad, deger FROM \"sys.$ozellik\"", c);
        using var r = k.ExecuteReader();
        while (r.Read()) l.Add((r.GetString(0), r.GetString(1)));
        return l;
    }

    public static void OzellikYaz(SqliteConnection c, Dictionary<string, string> d)
    {
        foreach (var (ad, deger) in d)
        {
            using var k = new SqliteCommand("INSERT OR REPLACE INTO \"sys.$ozellik\" (ad, deger) VALUES (@a, @d)", c);
            k.Parameters.AddWithValue("@a", ad);
            k.Parameters.AddWithValue("@d", deger);
            k.ExecuteNonQuery();
        }
    }

    static void Calistir(SqliteConnection c, string sql)
    {
        using var k = new SqliteCommand(sql, c);
        k.ExecuteNonQuery();
    }

    /// <summary>A new SQLite connection of a session: the server views and the T-SQL functions.</summary>
    public static void Baglandi(Oturum o, SqliteConnection c)
    {
        foreach (var (ad, tanim) in SunucuGorunumleri) Calistir(c, TabloTanimi("sys." + ad, Kolonlar(tanim), true));
        var s = o.Sunucu;
        c.CreateFunction("tsql_serverproperty", (string p) => p?.ToLowerInvariant() switch
        {
            "productversion" => Sunucu.Surum,
            "edition" => Sunucu.Edition,
            "machinename" or "servername" => Environment.MachineName,
            "instancedefaultdatapath" or "instancedefaultlogpath" or "instancedefaultbackuppath" => s.Klasor + "/",
            "collation" => Sunucu.Collation,
            "productmajorversion" => Sunucu.Surum.Split('.')[0],
            "engineedition" => "3",
            _ => null
        });
        c.CreateFunction("tsql_databasepropertyex", (string vt, string p) =>
        {
            var v = s.Bul(vt);
            return v == null ? null : p?.ToLowerInvariant() switch
            {
                "version" => Sunucu.VtSurumu.ToString(),
                "collation" => v.Collation,
                "status" => v.Durum,
                "recovery" => v.Kurtarma,
                "useraccess" => v.Erisim,
                _ => null
            };
        });
        c.CreateFunction("tsql_db_id", (string ad) => ad == null ? o.Vt.Id : s.Bul(ad)?.Id);
        c.CreateFunction("tsql_db_name", (long? id) => id == null ? o.Vt.Ad : s.Vtler.FirstOrDefault(v => v.Id == id)?.Ad);
        c.CreateFunction("tsql_newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        c.CreateFunction("tsql_simdi", (string tur) => tur switch
        {
            "datetimeoffset" => DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture),
            "utc" => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            _ => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture)
        }, false);
    }

    /// <summary>Fills the server-wide views that a statement reads, from the state as it is now.</summary>
    public static void SunucuGorunumuDoldur(Oturum o, string ad)
    {
        var c = o.Baglanti;
        var s = o.Sunucu;
        Calistir(c, "DELETE FROM temp." + Yurutucu.Tirnak(ad));
        var satirlar = new List<object[]>();
        switch (ad.ToLowerInvariant())
        {
            case "sys.databases":
                foreach (var v in s.Vtler)
                    satirlar.Add(new object[] { v.Ad, v.Id, v.Olusturma.ToString("yyyy-MM-dd HH:mm:ss.fff"), v.Uyumluluk, v.Collation,
                        v.Erisim == "MULTI_USER" ? 0 : 1, v.Erisim, v.Durum == "ONLINE" ? 0 : 6, v.Durum,
                        v.Kurtarma == "FULL" ? 1 : v.Kurtarma == "BULK_LOGGED" ? 2 : 3, v.Kurtarma, 0 });
                break;
            case "sys.master_files":
                foreach (var v in s.Vtler)
                    for (int i = 0; i < v.Dosyalar.Count; i++)
                    {
                        var f = v.Dosyalar[i];
                        long boyut = File.Exists(f.Fiziksel) ? new FileInfo(f.Fiziksel).Length : 0;
                        satirlar.Add(new object[] { v.Id, i + 1, f.Tur, f.Tur == 0 ? "ROWS" : "LOG", f.Mantiksal, f.Fiziksel, v.Durum == "ONLINE" ? 0 : 6, v.Durum, (int)Math.Max(1, (boyut + 8191) / 8192) });
                    }
                break;
            case "sys.dm_exec_sessions":
                lock (s.Oturumlar)
                    foreach (var x in s.Oturumlar)
                        satirlar.Add(new object[] { x.Id, x.Giris.ToString("yyyy-MM-dd HH:mm:ss.fff"), x.Makine, x.Program, x.Kullanici, x == o ? "running" : "sleeping", x.Vt?.Id, 1 });
                break;
        }
        foreach (var satir in satirlar)
        {
            using var k = new SqliteCommand("INSERT INTO temp." + Yurutucu.Tirnak(ad) + " VALUES (" + string.Join(", ", satir.Select((_, i) => "@p" + i)) + ")", c);
            for (int i = 0; i < satir.Length; i++) k.Parameters.AddWithValue("@p" + i, satir[i] ?? DBNull.Value);
            k.ExecuteNonQuery();
        }
    }
}
