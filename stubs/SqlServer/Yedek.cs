// Stand-in for Microsoft SQL Server (stubs/SqlServer): BACKUP DATABASE to, and RESTORE from, a
// file of the stand-in's own format: a marker, the backup's header as JSON, then the database's
// files as they are at that moment (compressed with gzip under WITH COMPRESSION).
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace TalriVia.SqlServerStandin;

/// <summary>
/// Writes a backup as a marker, a JSON header and the database's files, then reads that header back
/// for RESTORE HEADERONLY and FILELISTONLY, or copies the files out again for RESTORE DATABASE.
/// </summary>
sealed class YedekBasligi
{
    public string VeritabaniAdi { get; set; }
    public string SunucuAdi { get; set; }
    public string Ad { get; set; }
    public DateTime Baslangic { get; set; }
    public DateTime Bitis { get; set; }
    public int Uyumluluk { get; set; }
    public string Collation { get; set; }
    public string Kurtarma { get; set; }
    public bool Sikistirilmis { get; set; }
    public bool KopyaYedek { get; set; }
    public DateTime Olusturma { get; set; }
    public List<VtDosyasi> Dosyalar { get; set; }
    public List<long> Boyutlar { get; set; }
}

static class Yedek
{
    static readonly byte[] Isaret = Encoding.ASCII.GetBytes("TVSQLBAK");

    /// <summary>
    /// Only the first device is read, unlike SQL Server, which stripes a backup across every listed
    /// device.
    /// </summary>
    static string Yol(Yurutucu y, IList<DeviceInfo> aygitlar) => Convert.ToString(y.Skaler(aygitlar[0].PhysicalDevice, out _));

    /// <summary>Copies a stream while sending "n percent processed." every STATS percent.</summary>
    static void Kopyala(Stream kaynak, Stream hedef, long toplam, ref long yapilan, long hepsi, int adim, TdsYanit yanit)
    {
        var tampon = new byte[64 * 1024];
        int sonYuzde = (int)(yapilan * 100 / Math.Max(1, hepsi));
        for (long kalan = toplam; kalan > 0;)
        {
            int n = kaynak.Read(tampon, 0, (int)Math.Min(tampon.Length, kalan));
            if (n <= 0) throw new SqlHatasi(3203, "Read on the backup device failed: unexpected end of file.");
            hedef.Write(tampon, 0, n);
            kalan -= n;
            yapilan += n;
            int yuzde = (int)(yapilan * 100 / Math.Max(1, hepsi));
            for (int p = (sonYuzde / adim + 1) * adim; adim > 0 && p <= yuzde; p += adim)
                yanit.Mesaj(false, 3211, 1, 0, p + " percent processed.", Environment.MachineName);
            sonYuzde = yuzde;
        }
    }

    public static void Al(Yurutucu y, Oturum o, TdsYanit yanit, BackupDatabaseStatement b)
    {
        var s = o.Sunucu;
        var vt = s.BulGerekli(Convert.ToString(b.DatabaseName.Identifier?.Value ?? y.Skaler(b.DatabaseName.ValueExpression, out _)));
        string dosya = Yol(y, b.Devices);
        int adim = b.Options.Where(x => x.OptionKind == BackupOptionKind.Stats).Select(x => x.Value == null ? 10 : Convert.ToInt32(y.Skaler(x.Value, out _))).FirstOrDefault();
        // Bitis is set before any data is copied, so BackupFinishDate shows about the start time,
        // unlike SQL Server.
        var baslik = new YedekBasligi
        {
            VeritabaniAdi = vt.Ad, SunucuAdi = Environment.MachineName, Baslangic = DateTime.Now, Uyumluluk = vt.Uyumluluk, Collation = vt.Collation, Kurtarma = vt.Kurtarma,
            Ad = b.Options.Where(x => x.OptionKind == BackupOptionKind.Name).Select(x => Convert.ToString(y.Skaler(x.Value, out _))).FirstOrDefault(),
            Sikistirilmis = b.Options.Any(x => x.OptionKind == BackupOptionKind.Compression), KopyaYedek = b.Options.Any(x => x.OptionKind == BackupOptionKind.CopyOnly),
            Olusturma = vt.Olusturma, Dosyalar = vt.Dosyalar, Boyutlar = vt.Dosyalar.Select(f => new FileInfo(f.Fiziksel).Length).ToList(), Bitis = DateTime.Now
        };
        long hepsi = baslik.Boyutlar.Sum(), yapilan = 0;
        try
        {
            // The file is always overwritten and holds one backup set; SQL Server's default NOINIT
            // appends a new set.
            using var fs = new FileStream(dosya, FileMode.Create, FileAccess.Write);
            fs.Write(Isaret);
            var json = JsonSerializer.SerializeToUtf8Bytes(baslik);
            fs.Write(BitConverter.GetBytes(json.Length));
            fs.Write(json);
            using (Stream veri = baslik.Sikistirilmis ? new GZipStream(fs, CompressionLevel.Optimal, true) : fs)
                foreach (var f in vt.Dosyalar)
                    using (var k = new FileStream(f.Fiziksel, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        Kopyala(k, veri, k.Length, ref yapilan, hepsi, adim, yanit);
        }
        catch (IOException e)
        {
            throw new SqlHatasi(3201, "Cannot open backup device '" + dosya + "'. Operating system error: " + e.Message);
        }
        long sayfa = (hepsi + 8191) / 8192;
        // One 4035 message counts the pages of all files under the first file's name, where SQL
        // Server sends one per file.
        yanit.Mesaj(false, 4035, 1, 0, "Processed " + sayfa + " pages for database '" + vt.Ad + "', file '" + vt.Dosyalar[0].Mantiksal + "' on file 1.", Environment.MachineName);
        yanit.Mesaj(false, 3014, 1, 0, "BACKUP DATABASE successfully processed " + sayfa + " pages in " + (DateTime.Now - baslik.Baslangic).TotalSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " seconds.", Environment.MachineName);
    }

    static (YedekBasligi, FileStream) Ac(string dosya, string komut)
    {
        FileStream fs;
        try { fs = new FileStream(dosya, FileMode.Open, FileAccess.Read); }
        catch (IOException e) { throw new SqlHatasi(3201, "Cannot open backup device '" + dosya + "'. Operating system error: " + e.Message + "\n" + komut + " is terminating abnormally."); }
        var isaret = new byte[Isaret.Length];
        fs.ReadAtLeast(isaret, isaret.Length, false);
        if (!isaret.SequenceEqual(Isaret))
        {
            fs.Dispose();
            throw new SqlHatasi(3241, "The media family on device '" + dosya + "' is incorrectly formed. SQL Server cannot process this media family.\n" + komut + " is terminating abnormally.");
        }
        var uzunluk = new byte[4];
        fs.ReadExactly(uzunluk);
        var json = new byte[BitConverter.ToInt32(uzunluk)];
        fs.ReadExactly(json);
        return (JsonSerializer.Deserialize<YedekBasligi>(json), fs);
    }

    /// <summary>RESTORE HEADERONLY and FILELISTONLY: the backup's header as a result set.</summary>
    public static (List<Kolon>, List<object[]>) Bilgi(Yurutucu y, RestoreStatement r)
    {
        var (b, fs) = Ac(Yol(y, r.Devices), "RESTORE " + (r.Kind == RestoreStatementKind.HeaderOnly ? "HEADERONLY" : "FILELISTONLY"));
        fs.Dispose();
        if (r.Kind == RestoreStatementKind.HeaderOnly)
        {
            var s = Sunucu.Surum.Split('.').Select(int.Parse).ToArray();
            return (Katalog.Kolonlar("BackupName nvarchar(128), BackupType smallint, Compressed bit, Position smallint, DeviceType tinyint, UserName nvarchar(128), ServerName nvarchar(128), DatabaseName nvarchar(128), DatabaseVersion int, DatabaseCreationDate datetime, BackupSize numeric(20,0), BackupStartDate datetime, BackupFinishDate datetime, CompatibilityLevel tinyint, SoftwareVersionMajor int, SoftwareVersionMinor int, SoftwareVersionBuild int, MachineName nvarchar(128), Collation nvarchar(128), IsCopyOnly bit, RecoveryModel nvarchar(60)"),
                new List<object[]> { new object[] { b.Ad, (short)1, b.Sikistirilmis, (short)1, (byte)2, "sa", b.SunucuAdi, b.VeritabaniAdi, Sunucu.VtSurumu, b.Olusturma, (decimal)b.Boyutlar.Sum(),
                    b.Baslangic, b.Bitis, (byte)b.Uyumluluk, s[0], s[1], s[2], b.SunucuAdi, b.Collation, b.KopyaYedek, b.Kurtarma } });
        }
        return (Katalog.Kolonlar("LogicalName nvarchar(128), PhysicalName nvarchar(260), Type char(1), FileGroupName nvarchar(128), Size numeric(20,0), MaxSize numeric(20,0), FileId bigint"),
            b.Dosyalar.Select((f, i) => new object[] { f.Mantiksal, f.Fiziksel, f.Tur == 0 ? "D" : "L", f.Tur == 0 ? "PRIMARY" : null, (decimal)b.Boyutlar[i], 35184372080640m, (long)(i + 1) }).ToList());
    }

    /// <summary>RESTORE DATABASE: builds the database, under any name, from the backup, its files at the MOVE paths.</summary>
    public static void Yukle(Yurutucu y, Oturum o, TdsYanit yanit, RestoreStatement r)
    {
        var s = o.Sunucu;
        string ad = Convert.ToString(r.DatabaseName.Identifier?.Value ?? y.Skaler(r.DatabaseName.ValueExpression, out _));
        string dosya = Yol(y, r.Devices);
        // Options other than REPLACE, STATS and MOVE, such as NORECOVERY or FILE, are not read, so
        // the database always comes online.
        bool degistir = r.Options.Any(x => x.OptionKind == RestoreOptionKind.Replace);
        int adim = r.Options.OfType<ScalarExpressionRestoreOption>().Where(x => x.OptionKind == RestoreOptionKind.Stats).Select(x => Convert.ToInt32(y.Skaler(x.Value, out _))).FirstOrDefault();
        var tasi = r.Options.OfType<MoveRestoreOption>().ToDictionary(x => Convert.ToString(y.Skaler(x.LogicalFileName, out _)), x => Convert.ToString(y.Skaler(x.OSFileName, out _)), StringComparer.OrdinalIgnoreCase);
        var eski = s.Bul(ad);
        // This fails whenever the name exists and REPLACE is absent, even when the backup is of
        // that same database.
        if (eski != null && !degistir)
            throw new SqlHatasi(3154, "The backup set holds a backup of a database other than the existing '" + ad + "' database.\nRESTORE DATABASE is terminating abnormally.");
        if (eski != null && s.VtOturumlari(eski).Any(x => x != o))
            throw new SqlHatasi(3101, "Exclusive access could not be obtained because the database is in use.\nRESTORE DATABASE is terminating abnormally.");
        var (b, fs) = Ac(dosya, "RESTORE DATABASE");
        using (fs)
        {
            var dosyalar = b.Dosyalar.Select(f => new VtDosyasi { Mantiksal = f.Mantiksal, Tur = f.Tur, Fiziksel = tasi.TryGetValue(f.Mantiksal, out var yeni) ? yeni : f.Fiziksel }).ToList();
            foreach (var f in dosyalar)
            {
                var sahip = s.Vtler.FirstOrDefault(v => v != eski && v.Dosyalar.Any(x => string.Equals(x.Fiziksel, f.Fiziksel, StringComparison.OrdinalIgnoreCase)));
                if (sahip != null)
                    throw new SqlHatasi(1834, "The file '" + f.Fiziksel + "' cannot be overwritten.  It is being used by database '" + sahip.Ad + "'.\nRESTORE DATABASE is terminating abnormally.");
            }
            if (eski != null)
            {
                o.BaglantiyiBirak();
                s.Vtler.Remove(eski);
                foreach (var f in eski.Dosyalar) File.Delete(f.Fiziksel);
            }
            long hepsi = b.Boyutlar.Sum(), yapilan = 0;
            using (Stream veri = b.Sikistirilmis ? new GZipStream(fs, CompressionMode.Decompress) : fs)
                for (int i = 0; i < dosyalar.Count; i++)
                    using (var h = new FileStream(dosyalar[i].Fiziksel, FileMode.Create, FileAccess.Write))
                        Kopyala(veri, h, b.Boyutlar[i], ref yapilan, hepsi, adim, yanit);
            s.Vtler.Add(new Vt { Id = eski?.Id ?? s.Vtler.Max(v => v.Id) + 1, Ad = ad, Dosyalar = dosyalar, Kurtarma = b.Kurtarma, Uyumluluk = b.Uyumluluk, Collation = b.Collation });
            s.Kaydet();
            long sayfa = (hepsi + 8191) / 8192;
            yanit.Mesaj(false, 4035, 1, 0, "Processed " + sayfa + " pages for database '" + ad + "', file '" + dosyalar[0].Mantiksal + "' on file 1.", Environment.MachineName);
            yanit.Mesaj(false, 3014, 1, 0, "RESTORE DATABASE successfully processed " + sayfa + " pages.", Environment.MachineName);
        }
    }
}
