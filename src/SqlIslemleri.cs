/*
 * Wraps SQL Server administration tasks on top of ADO.NET. The operations that take a Baglanti
 * open their own connection, to master except Sorgula with a chosen database, then build T-SQL
 * text and run it through Calistir, which forwards server messages such as backup progress to a
 * log callback. Identifiers are embedded through Q as bracketed names and texts and paths through
 * S as Unicode literals, while lookups by name use parameters. Restoring takes two steps:
 * YedekBasligiOku reads the header and file list, and YedekYukle uses that result to reject newer
 * backups and to plan where each file goes. Overwrite, detach and drop first end the other
 * sessions on the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace TalriVia.SqlYonetici
{
    public static class SqlIslemleri
    {
        /// <summary>
        /// Q doubles every closing bracket inside the brackets, so a]b becomes [a]]b]; S doubles
        /// apostrophes inside an N'...' literal, so it's becomes N'it''s', and it turns null into
        /// N''.
        /// </summary>
        public static string Q(string ad) => "[" + ad.Replace("]", "]]") + "]";
        public static string S(string metin) => "N'" + (metin ?? "").Replace("'", "''") + "'";

        /// <summary>
        /// Reads instance names from the 64-bit registry view: the default instance MSSQLSERVER
        /// maps to localhost and a named instance X maps to localhost\X. Any registry error is
        /// swallowed, and an empty result falls back to a single localhost entry, so the list is
        /// never empty.
        /// </summary>
        public static List<string> YerelOrnekler()
        {
            var liste = new List<string>();
            try
            {
                using (var anah = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var adlar = anah.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                {
                    if (adlar != null)
                        foreach (var a in adlar.GetValueNames())
                            liste.Add(a == "MSSQLSERVER" ? "localhost" : @"localhost\" + a);
                }
            }
            catch { }
            if (liste.Count == 0) liste.Add("localhost");
            return liste;
        }

        // ---------- sunucu / veritabanı bilgisi ----------

        public static SunucuBilgi SunucuBilgisi(Baglanti b)
        {
            using (var c = b.Ac("master"))
            using (var k = new SqlCommand(
                "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)), " +
                "CAST(SERVERPROPERTY('Edition') AS nvarchar(100)), " +
                "CAST(SERVERPROPERTY('MachineName') AS nvarchar(100)), " +
                "CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(400)), " +
                "CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(400)), " +
                "CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(400)), " +
                "CAST(DATABASEPROPERTYEX('master','Version') AS int)", c))
            using (var r = k.ExecuteReader())
            {
                // The query returns exactly one row. The three default-path columns may be NULL
                // and then become null.
                r.Read();
                var s = new SunucuBilgi
                {
                    Surum = r.GetString(0), Edition = r.GetString(1), Makine = r.GetString(2),
                    VarsayilanVeriYolu = r.IsDBNull(3) ? null : r.GetString(3),
                    VarsayilanLogYolu = r.IsDBNull(4) ? null : r.GetString(4),
                    VarsayilanYedekYolu = r.IsDBNull(5) ? null : r.GetString(5),
                    VtSurumu = r.GetInt32(6)
                };
                // Major is the first dotted part of ProductVersion, so 15.0.2000.5 gives 15; when
                // that part does not parse, TryParse leaves Major at 0.
                int.TryParse(s.Surum.Split('.')[0], out s.Major);
                // Missing log and backup paths fall back to the data path, so callers need only
                // that one path to be set.
                if (string.IsNullOrEmpty(s.VarsayilanLogYolu)) s.VarsayilanLogYolu = s.VarsayilanVeriYolu;
                if (string.IsNullOrEmpty(s.VarsayilanYedekYolu)) s.VarsayilanYedekYolu = s.VarsayilanVeriYolu;
                return s;
            }
        }

        /// <summary>
        /// Database ids 1 to 4 are skipped unless sistemDahil is true. The size column sums the 8
        /// KB pages of all the database's files, for example 1280 pages × 8 / 1024 = 10.0 MB; it is
        /// rounded to one decimal and becomes 0 when NULL.
        /// </summary>
        public static List<VeritabaniBilgi> Veritabanlari(Baglanti b, bool sistemDahil)
        {
            var liste = new List<VeritabaniBilgi>();
            using (var c = b.Ac("master"))
            using (var k = new SqlCommand(@"
SELECT d.name, d.state_desc, d.recovery_model_desc, d.compatibility_level, d.collation_name,
       (SELECT SUM(CAST(f.size AS bigint)) * 8 / 1024.0 FROM sys.master_files f WHERE f.database_id = d.database_id)
FROM sys.databases d
WHERE (@sistem = 1 OR d.database_id > 4)
ORDER BY d.name", c))
            {
                k.Parameters.AddWithValue("@sistem", sistemDahil ? 1 : 0);
                using (var r = k.ExecuteReader())
                    while (r.Read())
                        liste.Add(new VeritabaniBilgi
                        {
                            Ad = r.GetString(0), Durum = r.GetString(1),
                            Kurtarma = r.IsDBNull(2) ? "" : r.GetString(2),
                            Uyumluluk = r.GetByte(3),
                            Collation = r.IsDBNull(4) ? "" : r.GetString(4),
                            BoyutMb = r.IsDBNull(5) ? 0m : Math.Round(r.GetDecimal(5), 1)
                        });
            }
            return liste;
        }

        /// <summary>
        /// Ordering by type, then file id, puts data files before the log. An unknown name makes
        /// DB_ID NULL, which gives an empty list.
        /// </summary>
        public static List<string> VtDosyalari(Baglanti b, string vt)
        {
            var liste = new List<string>();
            using (var c = b.Ac("master"))
            using (var k = new SqlCommand("SELECT physical_name FROM sys.master_files WHERE database_id = DB_ID(@vt) ORDER BY type, file_id", c))
            {
                k.Parameters.AddWithValue("@vt", vt);
                using (var r = k.ExecuteReader())
                    while (r.Read()) liste.Add(r.GetString(0));
            }
            return liste;
        }

        public static bool VtVar(SqlConnection c, string vt)
        {
            using (var k = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE name = @vt", c))
            {
                k.Parameters.AddWithValue("@vt", vt);
                // COUNT(*) comes back as int, so the cast is exact; the connection must already be
                // open.
                return (int)k.ExecuteScalar() > 0;
            }
        }

        /// <summary>Bir T-SQL partisini çalıştırır; PRINT çıktıları loga gider.</summary>
        public static void Calistir(SqlConnection c, string sql, Action<string> log = null, int zamanAsimi = 0)
        {
            // The message handler is attached only for this call and removed in finally, even when
            // the command throws, so reusing the connection does not duplicate log lines. A
            // zamanAsimi of 0 means no command time limit.
            SqlInfoMessageEventHandler olay = null;
            if (log != null)
            {
                olay = (s, e) => { foreach (SqlError m in e.Errors) log("  " + m.Message); };
                c.InfoMessage += olay;
            }
            try
            {
                using (var k = new SqlCommand(sql, c) { CommandTimeout = zamanAsimi })
                    k.ExecuteNonQuery();
            }
            finally
            {
                if (olay != null) c.InfoMessage -= olay;
            }
        }

        /// <summary>
        /// Session ids are collected before any KILL because the reader has to be closed before the
        /// same connection can run another command; the query excludes the current session. A
        /// failed kill is logged and skipped, so the return value counts only the sessions that
        /// were actually ended.
        /// </summary>
        public static int BaglantilariKes(SqlConnection c, string vt, Action<string> log)
        {
            int sayi = 0;
            var oturumlar = new List<Tuple<short, string>>();
            using (var k = new SqlCommand("SELECT session_id, program_name, host_name FROM sys.dm_exec_sessions WHERE database_id = DB_ID(@vt) AND session_id <> @@SPID", c))
            {
                k.Parameters.AddWithValue("@vt", vt);
                using (var r = k.ExecuteReader())
                    while (r.Read())
                        oturumlar.Add(Tuple.Create(r.GetInt16(0), (r.IsDBNull(1) ? "" : r.GetString(1)) + " @ " + (r.IsDBNull(2) ? "" : r.GetString(2))));
            }
            foreach (var o in oturumlar)
            {
                try
                {
                    Calistir(c, "KILL " + o.Item1);
                    sayi++;
                    if (log != null) log("  Oturum " + o.Item1 + " kesildi: " + o.Item2);
                }
                catch (Exception ex) { if (log != null) log("  Oturum " + o.Item1 + " kesilemedi: " + ex.Message); }
            }
            return sayi;
        }

        /// <summary>
        /// Opens its own master connection and logs the total; log is required here.
        /// </summary>
        public static void BaglantilariKes(Baglanti b, string vt, Action<string> log)
        {
            using (var c = b.Ac("master"))
            {
                int n = BaglantilariKes(c, vt, log);
                log(vt + ": " + n + " bağlantı kesildi.");
            }
        }

        // ---------- yedek al ----------

        public static void YedekAl(Baglanti b, string vt, string dosya, bool kopyaYedek, Action<string> log)
        {
            using (var c = b.Ac("master"))
            {
                // INIT and FORMAT overwrite any existing backup sets and media header in the file,
                // and STATS = 5 makes the server report progress every 5 percent through the log
                // callback.
                string secenekler = "INIT, FORMAT, STATS = 5, NAME = " + S(vt + " tam yedek") + (kopyaYedek ? ", COPY_ONLY" : "");
                string sql = "BACKUP DATABASE " + Q(vt) + " TO DISK = " + S(dosya) + " WITH " + secenekler;
                log("Yedek alınıyor: " + vt + " → " + dosya);
                try
                {
                    // Compression is tried first. On error 1844, or any error message that
                    // mentions COMPRESSION, the same command runs again without it; any other SQL
                    // error propagates.
                    Calistir(c, sql + ", COMPRESSION", log);
                }
                catch (SqlException ex)
                {
                    // bazı sürüm/edition'larda sıkıştırma yok
                    if (ex.Number == 1844 || ex.Message.IndexOf("COMPRESSION", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log("  Bu sürüm/edition sıkıştırmayı desteklemiyor, sıkıştırmasız alınıyor.");
                        Calistir(c, sql, log);
                    }
                    else throw;
                }
                // The size is shown only when the file is visible from this machine, in whole
                // megabytes by integer division, so 5,500,000 bytes shows as 5 MB.
                log("Yedek tamamlandı: " + dosya + (File.Exists(dosya) ? " (" + (new FileInfo(dosya).Length / 1024 / 1024) + " MB)" : ""));
            }
        }

        // ---------- yedeği analiz et ----------

        public static YedekBasligi YedekBasligiOku(Baglanti b, string dosya)
        {
            // Both RESTORE queries share one connection. HEADERONLY fills the summary from its
            // first row only and throws when there is none, while FILELISTONLY adds one entry per
            // database file. Missing or NULL columns keep their defaults through Deger, so a
            // missing finish date becomes DateTime.MinValue, and numeric columns pass through
            // Convert.ToInt32 so the server's integer width does not matter.
            var s = new YedekBasligi();
            using (var c = b.Ac("master"))
            {
                using (var k = new SqlCommand("RESTORE HEADERONLY FROM DISK = @d", c))
                {
                    k.Parameters.AddWithValue("@d", dosya);
                    using (var r = k.ExecuteReader())
                    {
                        if (!r.Read()) throw new Exception("Yedek dosyası okunamadı (boş başlık).");
                        // kolonlar ada göre okunur; olmayan kolon varsayılan değer döner
                        s.VeritabaniAdi = Deger<string>(r, "DatabaseName");
                        s.SunucuAdi = Deger<string>(r, "ServerName");
                        s.Aciklama = Deger<string>(r, "BackupName");
                        s.Tarih = Deger<DateTime>(r, "BackupFinishDate");
                        s.YazilimMajor = Convert.ToInt32(Deger<object>(r, "SoftwareVersionMajor") ?? 0);
                        s.YazilimMinor = Convert.ToInt32(Deger<object>(r, "SoftwareVersionMinor") ?? 0);
                        s.YazilimBuild = Convert.ToInt32(Deger<object>(r, "SoftwareVersionBuild") ?? 0);
                        s.VtSurumu = Convert.ToInt32(Deger<object>(r, "DatabaseVersion") ?? 0);
                        s.UyumlulukSeviyesi = Convert.ToInt32(Deger<object>(r, "CompatibilityLevel") ?? 0);
                        s.Collation = Deger<string>(r, "Collation");
                        s.Sikistirilmis = Convert.ToInt32(Deger<object>(r, "Compressed") ?? 0) == 1;
                    }
                }
                using (var k = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @d", c))
                {
                    k.Parameters.AddWithValue("@d", dosya);
                    using (var r = k.ExecuteReader())
                        while (r.Read())
                            s.Dosyalar.Add(new YedekDosyasi
                            {
                                MantiksalAd = Deger<string>(r, "LogicalName"),
                                FizikselAd = Deger<string>(r, "PhysicalName"),
                                Tur = Deger<string>(r, "Type")
                            });
                }
            }
            return s;
        }

        // Alanı ada göre okur; kolon yoksa ya da NULL ise varsayılan değeri döner.
        static T Deger<T>(IDataRecord r, string kolon)
        {
            int ord;
            try { ord = r.GetOrdinal(kolon); }
            catch (IndexOutOfRangeException) { return default(T); }
            if (r.IsDBNull(ord)) return default(T);
            object ham = r.GetValue(ord);
            return ham is T ? (T)ham : (T)Convert.ChangeType(ham, typeof(T), CultureInfo.InvariantCulture);
        }

        // ---------- yedekten yükle ----------

        public static void YedekYukle(Baglanti b, SunucuBilgi sunucu, string dosya, YedekBasligi baslik, string hedefVt, bool uzerineYaz, Action<string> log)
        {
            // The version check runs before any connection is opened, so a backup from a server
            // with a higher internal database version is refused before anything changes.
            if (baslik.VtSurumu > sunucu.VtSurumu)
                throw new Exception("Bu yedek daha yeni bir SQL Server'dan alınmış (" + baslik.SurumMetni + ", iç sürüm " + baslik.VtSurumu +
                    "). Bu sunucu (" + sunucu.Surum + ", iç sürüm " + sunucu.VtSurumu + ") onu doğal RESTORE ile yükleyemez.\n\n" +
                    "Çözüm: Kaynak sunucuda 'Taşınabilir Yedek Al' ile .sqlpak dosyası oluşturup burada 'Taşınabilir Yedek Yükle' kullanın.");

            using (var c = b.Ac("master"))
            {
                bool varMi = VtVar(c, hedefVt);
                // Without the overwrite flag, an existing target stops the restore before anything
                // changes.
                if (varMi && !uzerineYaz)
                    throw new Exception("'" + hedefVt + "' zaten var. Üzerine yazmak için seçeneği işaretleyin.");

                // diğer veritabanlarının dosyaları — çakışma olmasın
                var kullanilan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // kullanilan holds the physical paths of every other database, compared without
                // regard to case. For a new target, DB_ID is NULL and ISNULL maps it to -1, which
                // matches no database, so every file on the server is included.
                using (var k = new SqlCommand("SELECT physical_name FROM sys.master_files WHERE database_id <> ISNULL(DB_ID(@vt), -1)", c))
                {
                    k.Parameters.AddWithValue("@vt", hedefVt);
                    using (var r = k.ExecuteReader())
                        while (r.Read()) kullanilan.Add(r.GetString(0));
                }
                var hedefVtDosyalari = varMi ? VtDosyalari(b, hedefVt) : new List<string>();

                // MOVE ifadeleri — her dosya sunucunun DATA/LOG klasörüne,
                // hedef veritabanı adına göre sıralı adlandırılır
                var moves = new StringBuilder();
                // Files are named after the target, not the source. The first data file gets .mdf
                // and later ones get .ndf with _2, _3 suffixes; logs get _log, _log2. For example,
                // target Sales with two data files and one log gives Sales.mdf, Sales_2.ndf and
                // Sales_log.ldf. Types F and S get no extension and still count toward the data
                // numbering.
                int logSayac = 0, mdfSayac = 0;
                foreach (var f in baslik.Dosyalar)
                {
                    string klasor = f.Tur == "L" ? sunucu.VarsayilanLogYolu : sunucu.VarsayilanVeriYolu;
                    string uzanti = f.Tur == "L" ? ".ldf" : (mdfSayac == 0 ? ".mdf" : ".ndf");
                    if (f.Tur == "F" || f.Tur == "S") uzanti = ""; // FILESTREAM/FullText klasör öneki

                    if (f.Tur == "L") logSayac++; else mdfSayac++;
                    string soneki = f.Tur == "L" ? (logSayac == 1 ? "_log" : "_log" + logSayac) : (mdfSayac == 1 ? "" : "_" + mdfSayac);
                    string temelAd = GuvenliDosyaAdi(hedefVt) + soneki;
                    string hedef = Path.Combine(klasor, temelAd + uzanti);
                    int sayac = 1;
                    // A path is bumped to _2, _3 and so on while another database uses it, or,
                    // only for a new target on a local server, while a file with that name already
                    // exists on disk. For example, Sales.mdf in use becomes Sales_2.mdf. When
                    // overwriting, the target's own current paths are reused.
                    while (kullanilan.Contains(hedef) || (!hedefVtDosyalari.Contains(hedef, StringComparer.OrdinalIgnoreCase) && !varMi && b.Yerel && File.Exists(hedef)))
                        hedef = Path.Combine(klasor, temelAd + "_" + ++sayac + uzanti);

                    moves.Append(", MOVE " + S(f.MantiksalAd) + " TO " + S(hedef));
                    log("  " + f.MantiksalAd + " → " + hedef);
                }

                // Sessions are ended and the database is taken offline so RESTORE can replace it.
                // If the restore then fails, the catch tries to bring it back online, ignoring any
                // error there, and rethrows the original exception.
                if (varMi)
                {
                    log("'" + hedefVt + "' üzerine yazılacak; açık bağlantılar kesiliyor...");
                    BaglantilariKes(c, hedefVt, log);
                    Calistir(c, "ALTER DATABASE " + Q(hedefVt) + " SET OFFLINE WITH ROLLBACK IMMEDIATE");
                }

                try
                {
                    log("Yükleniyor: " + dosya + " → " + hedefVt);
                    // REPLACE allows the existing database and files to be overwritten, and
                    // RECOVERY leaves the database usable at once; moves starts with a comma, so
                    // it extends the WITH list.
                    Calistir(c, "RESTORE DATABASE " + Q(hedefVt) + " FROM DISK = " + S(dosya) + " WITH REPLACE, RECOVERY, STATS = 5" + moves, log);
                }
                catch
                {
                    if (varMi) { try { Calistir(c, "ALTER DATABASE " + Q(hedefVt) + " SET ONLINE"); } catch { } }
                    throw;
                }

                // Setting MULTI_USER opens the restored database to all users; a failure here does
                // not fail the restore.
                try { Calistir(c, "ALTER DATABASE " + Q(hedefVt) + " SET MULTI_USER"); } catch { }
                log("Yükleme tamamlandı: " + hedefVt);
            }
        }

        /// <summary>
        /// Replaces each character that is not allowed in file names with an underscore, one for
        /// one, so the length stays the same; for example, a:b becomes a_b.
        /// </summary>
        public static string GuvenliDosyaAdi(string ad)
        {
            var gecersiz = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            foreach (char ch in ad) sb.Append(Array.IndexOf(gecersiz, ch) >= 0 ? '_' : ch);
            return sb.ToString();
        }

        // ---------- ekle (attach) ----------

        public static void Ekle(Baglanti b, string ad, string mdf, string ldf, Action<string> log)
        {
            using (var c = b.Ac("master"))
            {
                // An existing name is rejected before any statement runs.
                if (VtVar(c, ad)) throw new Exception("'" + ad + "' adında bir veritabanı zaten var.");

                string dosyalar = "(FILENAME = " + S(mdf) + ")";
                string secenek;
                // With a log path, both files are listed and FOR ATTACH is used; an empty or
                // whitespace-only path switches to FOR ATTACH_REBUILD_LOG with only the data file,
                // and the server then creates a new log.
                if (!string.IsNullOrWhiteSpace(ldf))
                {
                    dosyalar += ", (FILENAME = " + S(ldf) + ")";
                    secenek = "FOR ATTACH";
                }
                else
                {
                    secenek = "FOR ATTACH_REBUILD_LOG";
                    log("  Log dosyası verilmedi; log yeniden oluşturulacak (ATTACH_REBUILD_LOG).");
                }

                log("Ekleniyor: " + mdf + " → " + ad);
                try
                {
                    Calistir(c, "CREATE DATABASE " + Q(ad) + " ON " + dosyalar + " " + secenek, log);
                }
                catch (SqlException ex) when (ex.Number == 5120 || ex.Number == 5123)
                {
                    throw new Exception(ex.Message + "\n\nSQL Server hizmet hesabının bu dosyalara erişim izni yok. Dosyaları sunucunun DATA klasörüne taşıyın veya klasöre hizmet hesabı (NT Service\\MSSQLSERVER / MSSQL$ÖRNEK) için tam yetki verin.");
                }
                log("Eklendi: " + ad);
            }
        }

        // ---------- ayır (detach) ----------

        public static void Ayir(Baglanti b, string vt, Action<string> log)
        {
            using (var c = b.Ac("master"))
            {
                // The file list is read before detaching, because a detached database no longer
                // appears in sys.master_files; it is logged afterwards so the user knows where the
                // files remain.
                var dosyalar = VtDosyalari(b, vt);
                log("Ayrılıyor: " + vt + "; açık bağlantılar kesiliyor...");
                BaglantilariKes(c, vt, log);
                // Single-user mode with rollback immediate also ends sessions that connected after
                // the kill step. skipchecks true makes sp_detach_db skip updating statistics.
                Calistir(c, "ALTER DATABASE " + Q(vt) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE");
                using (var k = new SqlCommand("sp_detach_db", c) { CommandType = CommandType.StoredProcedure })
                {
                    k.Parameters.AddWithValue("@dbname", vt);
                    k.Parameters.AddWithValue("@skipchecks", "true");
                    k.ExecuteNonQuery();
                }
                log("Ayrıldı: " + vt + ". Dosyalar:");
                foreach (var f in dosyalar) log("  " + f);
            }
        }

        // ---------- sil ----------

        public static void Sil(Baglanti b, string vt, Action<string> log)
        {
            using (var c = b.Ac("master"))
            {
                log("Siliniyor: " + vt + "; açık bağlantılar kesiliyor...");
                BaglantilariKes(c, vt, log);
                // A failure to set single-user mode is ignored so the DROP still runs; errors from
                // the DROP itself propagate.
                try { Calistir(c, "ALTER DATABASE " + Q(vt) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE"); } catch { }
                Calistir(c, "DROP DATABASE " + Q(vt));
                log("Silindi: " + vt);
            }
        }

        public static void Olustur(Baglanti b, string ad, Action<string> log)
        {
            using (var c = b.Ac("master"))
            {
                // Creates the database with the server's defaults after checking that the name is
                // free.
                if (VtVar(c, ad)) throw new Exception("'" + ad + "' zaten var.");
                Calistir(c, "CREATE DATABASE " + Q(ad));
                log("Oluşturuldu: " + ad);
            }
        }

        // ---------- seçilen veritabanında sorgu ----------

        public static DataSet Sorgula(Baglanti b, string vt, string sql, Action<string> mesaj, out int etkilenen)
        {
            var ds = new DataSet();
            // An empty vt runs the query against master. The message handler forwards PRINT and
            // other server messages to mesaj for as long as this connection lives.
            using (var c = b.Ac(string.IsNullOrEmpty(vt) ? "master" : vt))
            {
                c.InfoMessage += (s, e) => { foreach (SqlError m in e.Errors) mesaj(m.Message); };
                using (var k = new SqlCommand(sql, c) { CommandTimeout = 0 })
                using (var da = new SqlDataAdapter(k))
                {
                    // Fill counts only the rows it loads, so the statements' own counts give the
                    // affected rows when no result set comes back.
                    int sayi = 0;
                    k.StatementCompleted += (s, e) => sayi += e.RecordCount;
                    etkilenen = da.Fill(ds);
                    // For example, an UPDATE that touches 3 rows returns no table, so etkilenen
                    // becomes 3, while a SELECT of 10 rows gives 10 from Fill.
                    if (ds.Tables.Count == 0) etkilenen = sayi;
                }
            }
            return ds;
        }
    }
}
