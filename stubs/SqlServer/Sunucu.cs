// Stand-in for Microsoft SQL Server (stubs/SqlServer): the server's state, its databases, their
// files and the sessions, kept in sunucu.json in the data folder across restarts.
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TalriVia.SqlServerStandin;

sealed class SqlHatasi : Exception
{
    public readonly int No;
    public readonly byte Sinif;
    public SqlHatasi(int no, string mesaj, byte sinif = 16) : base(mesaj) { No = no; Sinif = sinif; }
}

sealed class VtDosyasi
{
    public string Mantiksal { get; set; }
    public string Fiziksel { get; set; }
    public int Tur { get; set; }   // 0 veri, 1 log
}

sealed class Vt
{
    public int Id { get; set; }
    public string Ad { get; set; }
    public List<VtDosyasi> Dosyalar { get; set; } = new();
    public string Kurtarma { get; set; } = "FULL";
    public int Uyumluluk { get; set; } = Sunucu.Uyumluluk;
    public string Collation { get; set; } = Sunucu.Collation;
    public string Durum { get; set; } = "ONLINE";
    public string Erisim { get; set; } = "MULTI_USER";
    public DateTime Olusturma { get; set; } = DateTime.Now;
    public string Mdf => Dosyalar.First(d => d.Tur == 0).Fiziksel;
}

sealed class Sunucu
{
    /// <summary>
    /// Version, edition and collation are fixed here, whereas SQL Server reports its installed
    /// build and edition and the collation chosen at setup.
    /// </summary>
    public const string Surum = "16.0.4135.4", Edition = "Developer Edition (64-bit)", Collation = "SQL_Latin1_General_CP1_CI_AS";
    public const int VtSurumu = 957, Uyumluluk = 160;
    public readonly string Klasor, SaParola;
    // One request runs at a time: the state and the SQLite files are only touched under it.
    public readonly object Kilit = new();
    public List<Vt> Vtler = new();
    public readonly List<Oturum> Oturumlar = new();
    short _sonOturum = 50;

    string KayitDosyasi => Path.Combine(Klasor, "sunucu.json");

    public Sunucu(string klasor, string saParola)
    {
        Klasor = klasor;
        SaParola = saParola;
        Directory.CreateDirectory(klasor);
        if (File.Exists(KayitDosyasi)) Vtler = JsonSerializer.Deserialize<List<Vt>>(File.ReadAllText(KayitDosyasi));
        else
        {
            foreach (var ad in new[] { "master", "tempdb", "model", "msdb" }) Olustur(ad, null);
        }
    }

    public void Kaydet() => File.WriteAllText(KayitDosyasi, JsonSerializer.Serialize(Vtler, new JsonSerializerOptions { WriteIndented = true }));

    public Vt Bul(string ad) => Vtler.FirstOrDefault(v => string.Equals(v.Ad, ad, StringComparison.OrdinalIgnoreCase));

    public Vt BulGerekli(string ad) => Bul(ad) ?? throw new SqlHatasi(911, "Database '" + ad + "' does not exist. Make sure that the name is entered correctly.");

    int YeniId() => Vtler.Count == 0 ? 1 : Vtler.Max(v => v.Id) + 1;

    public short OturumEkle(Oturum o)
    {
        lock (Oturumlar)
        {
            Oturumlar.Add(o);
            return ++_sonOturum;
        }
    }

    public void OturumCikar(Oturum o) { lock (Oturumlar) Oturumlar.Remove(o); }

    public List<Oturum> VtOturumlari(Vt vt) { lock (Oturumlar) return Oturumlar.Where(o => o.Vt == vt).ToList(); }

    public static SqliteConnection Ac(string dosya)
    {
        var c = new SqliteConnection("Data Source=" + dosya + ";Pooling=False");
        c.Open();
        return c;
    }

    /// <summary>CREATE DATABASE: an SQLite data file and a log file in the data folder.</summary>
    public Vt Olustur(string ad, string collation)
    {
        if (Bul(ad) != null) throw new SqlHatasi(1801, "Database '" + ad + "' already exists. Choose a different database name.");
        string mdf = Path.Combine(Klasor, ad + ".mdf"), ldf = Path.Combine(Klasor, ad + "_log.ldf");
        foreach (var f in new[] { mdf, ldf })
            if (File.Exists(f)) throw new SqlHatasi(5170, "Cannot create file '" + f + "' because it already exists. Change the file path or the file name, and retry the operation.");
        // A new database gets FULL recovery (SIMPLE for master, tempdb and msdb) whatever model
        // holds, whereas SQL Server copies model's current recovery model into each new database.
        var vt = new Vt { Id = YeniId(), Ad = ad, Collation = collation ?? Collation, Kurtarma = ad is "master" or "tempdb" or "msdb" ? "SIMPLE" : "FULL" };
        vt.Dosyalar.Add(new VtDosyasi { Mantiksal = ad, Fiziksel = mdf, Tur = 0 });
        vt.Dosyalar.Add(new VtDosyasi { Mantiksal = ad + "_log", Fiziksel = ldf, Tur = 1 });
        using (var c = Ac(mdf)) Katalog.Kur(c);
        LogYaz(ldf, ad);
        Vtler.Add(vt);
        Kaydet();
        return vt;
    }

    public static void LogYaz(string ldf, string ad) => File.WriteAllText(ldf, "TalriVia SQL Server stand-in log\nDatabase=" + ad + "\n");

    /// <summary>CREATE DATABASE … FOR ATTACH[_REBUILD_LOG]: takes existing files under a new name.</summary>
    public Vt Ekle(string ad, List<string> dosyalar, bool logYenile)
    {
        if (Bul(ad) != null) throw new SqlHatasi(1801, "Database '" + ad + "' already exists. Choose a different database name.");
        foreach (var f in dosyalar)
            if (!File.Exists(f)) throw new SqlHatasi(5120, "Unable to open the physical file \"" + f + "\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
        string mdf = dosyalar.FirstOrDefault(VeriDosyasiMi) ?? throw new SqlHatasi(5172, "The header for file '" + dosyalar[0] + "' is not a valid database file header.");
        string ldf = dosyalar.FirstOrDefault(f => f != mdf);
        if (ldf == null)
        {
            if (!logYenile) throw new SqlHatasi(1813, "Could not open new database '" + ad + "'. CREATE DATABASE is aborted.");
            ldf = Path.Combine(Path.GetDirectoryName(mdf), Path.GetFileNameWithoutExtension(mdf) + "_log.ldf");
            LogYaz(ldf, ad);
        }
        var vt = new Vt { Id = YeniId(), Ad = ad };
        using (var c = Ac(mdf))
        {
            Katalog.Kur(c);
            foreach (var (k, v) in Katalog.Ozellikler(c))
            {
                if (k == "Kurtarma") vt.Kurtarma = v;
                else if (k == "Uyumluluk") vt.Uyumluluk = int.Parse(v);
                else if (k == "Collation") vt.Collation = v;
                else if (k == "Mantiksal") vt.Dosyalar.Add(new VtDosyasi { Mantiksal = v, Fiziksel = mdf, Tur = 0 });
                else if (k == "MantiksalLog") vt.Dosyalar.Add(new VtDosyasi { Mantiksal = v, Fiziksel = ldf, Tur = 1 });
            }
        }
        if (!vt.Dosyalar.Any(d => d.Tur == 0)) vt.Dosyalar.Add(new VtDosyasi { Mantiksal = ad, Fiziksel = mdf, Tur = 0 });
        if (!vt.Dosyalar.Any(d => d.Tur == 1)) vt.Dosyalar.Add(new VtDosyasi { Mantiksal = ad + "_log", Fiziksel = ldf, Tur = 1 });
        Vtler.Add(vt);
        Kaydet();
        return vt;
    }

    static bool VeriDosyasiMi(string f)
    {
        var b = new byte[16];
        using (var s = File.OpenRead(f)) s.ReadExactly(b, 0, Math.Min(16, (int)s.Length));
        return System.Text.Encoding.ASCII.GetString(b).StartsWith("SQLite format 3");
    }

    /// <summary>Writes the database's own settings into its data file, so they travel with it.</summary>
    public static void OzellikleriYaz(Vt vt)
    {
        using var c = Ac(vt.Mdf);
        Katalog.OzellikYaz(c, new Dictionary<string, string>
        {
            ["Kurtarma"] = vt.Kurtarma, ["Uyumluluk"] = vt.Uyumluluk.ToString(), ["Collation"] = vt.Collation,
            ["Mantiksal"] = vt.Dosyalar.First(d => d.Tur == 0).Mantiksal, ["MantiksalLog"] = vt.Dosyalar.First(d => d.Tur == 1).Mantiksal
        });
    }

    public void Ayir(Vt vt)
    {
        OzellikleriYaz(vt);
        Vtler.Remove(vt);
        Kaydet();
    }

    public void Sil(Vt vt)
    {
        Vtler.Remove(vt);
        Kaydet();
        foreach (var f in vt.Dosyalar) File.Delete(f.Fiziksel);
    }
}
