/*
 * Exports a SQL Server database into one ZIP package and restores such a package into a new
 * database. The package holds seven schema scripts, one binary data entry per table, and a
 * key=value manifest. Export opens a single connection, has SemaYazici produce the scripts and the
 * table list, streams each table through DegerYaz with a type tag before every value, and writes
 * the manifest last so it can carry each table's row count. Restore parses the manifest with Oku,
 * recreates the target database from master, runs the pre-data scripts strictly, bulk-loads each
 * data entry in manifest order through PakVeriOkuyucu and SqlBulkCopy, then runs the post-data
 * scripts leniently. The tag constants are the byte contract shared by DegerYaz and DegerOku.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace TalriVia.SqlYonetici
{
    /// <summary>
    /// BCP olmadan "taşınabilir yedek": .sqlpak dosyası (ZIP) içinde şema betikleri
    /// + veri (ikili akış). Geri yükleme SqlBulkCopy ile yapılır; hedef sunucuya istemci araç gerekmez.
    /// </summary>
    public static class TasinabilirYedek
    {
        /// <summary>
        /// Oku treats a ZIP without this entry as not being a package. Because AlIc writes it after
        /// all table data, the manifest is the last entry in the archive.
        /// </summary>
        private const string Manifest = "manifest.txt";
        /// <summary>
        /// Parsed manifest returned by Oku. The Tablolar tuple order is entry name, schema, table
        /// and row count, the same order as the Tablo= lines built in AlIc.
        /// </summary>
        public sealed class PakBilgi
        {
            public string Veritabani; public string Tarih; public string KaynakSurum;
            public string Collation; public string Kurtarma; public int Uyumluluk;
            public List<Tuple<string,string,string,long>> Tablolar = new List<Tuple<string,string,string,long>>(); // dosya, şema, tablo, satır
            /// <summary>
            /// Recomputed on every read. For tables with 1,000 and 3,000 rows it gives 4,000, which
            /// Yukle uses as the progress denominator.
            /// </summary>
            public long ToplamSatir { get { return Tablolar.Sum(t => t.Item4); } }
        }
        // Veriden önce ve veriden sonra çalıştırılan şema betikleri.
        private static readonly string[] SemaDosyalari = { "schema/01_schemas.sql", "schema/02_types.sql", "schema/03_tables.sql" };
        /// <summary>
        /// These entry names must match the ones MetinYaz writes in AlIc. Yukle runs them after the
        /// data in non-strict mode, so a failing statement is logged but does not stop the restore.
        /// </summary>
        private static readonly string[] SonrasiDosyalari = { "schema/04_indexes.sql", "schema/05_check.sql", "schema/06_fk.sql", "schema/07_modules.sql" };

        /// <summary>
        /// Every value in a data entry is preceded by one of these bytes. TNull (0) doubles as the
        /// end-of-table byte, opposite the row marker 1. Changing any number makes existing
        /// packages unreadable.
        /// </summary>
        private const byte TNull = 0, TString = 1, TInt32 = 2, TInt64 = 3, TInt16 = 4, TByte = 5, TBool = 6,
            TDecimal = 7, TDouble = 8, TSingle = 9, TDateTime = 10, TDateTimeOffset = 11, TTimeSpan = 12,
            TGuid = 13, TBytes = 14, TChar = 15;

        /// <summary>
        /// Forward to the SqlIslemleri helpers of the same names. Q wraps every schema, table,
        /// column and database name that is placed into SQL text in this class.
        /// </summary>
        private static string Q(string ad) { return SqlIslemleri.Q(ad); }
        private static string S(string m) { return SqlIslemleri.S(m); }

        /// <summary>
        /// On any failure, including cancellation, the partially written file is deleted and the
        /// original exception is rethrown. A failed delete is swallowed so it cannot hide that
        /// exception. By this point AlIc's using blocks have already closed the file stream.
        /// </summary>
        public static void Al(Baglanti b, string vt, string dosya, Action<string> log, CancellationToken iptal)
        {
            try { AlIc(b, vt, dosya, log, iptal); }
            catch { try { if (File.Exists(dosya)) File.Delete(dosya); } catch { } throw; }
        }

        /// <summary>
        /// A ZipArchive in Create mode writes entries one after another, and only one entry may be
        /// open at a time. For that reason each entry stream is closed before the next CreateEntry.
        /// The manifest is collected in a StringBuilder and written last, because row counts are
        /// only known after each table has been streamed.
        /// </summary>
        private static void AlIc(Baglanti b, string vt, string dosya, Action<string> log, CancellationToken iptal)
        {
            using (var c = b.Ac(vt))
            using (var fs = new FileStream(dosya, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, false, Encoding.UTF8))
            {
                // Yukle is called before Tablolar or any script method is used.
                var semalar = new SemaYazici(c, log);
                log("Şema betikleniyor...");
                semalar.Yukle();

                var man = new StringBuilder();
                man.AppendLine("Format=TalriViaSqlPak/1");
                man.AppendLine("Veritabani=" + vt);
                man.AppendLine("Tarih=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Skaler turns NULL or a missing row into "", which produces lines such as
                // "Uyumluluk=". Oku then stores an empty string, and for Uyumluluk the failed
                // TryParse leaves 0, so Yukle skips setting compatibility.
                man.AppendLine("KaynakSurum=" + Skaler(c, "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50))"));
                man.AppendLine("Collation=" + Skaler(c, "SELECT CAST(DATABASEPROPERTYEX(DB_NAME(),'Collation') AS nvarchar(200))"));
                man.AppendLine("Uyumluluk=" + Skaler(c, "SELECT CAST(compatibility_level AS nvarchar(10)) FROM sys.databases WHERE name = DB_NAME()"));
                man.AppendLine("Kurtarma=" + Skaler(c, "SELECT recovery_model_desc FROM sys.databases WHERE name = DB_NAME()"));
                man.AppendLine("TabloSayisi=" + semalar.Tablolar.Count);

                MetinYaz(zip, "schema/01_schemas.sql", semalar.Semalar());
                MetinYaz(zip, "schema/02_types.sql", semalar.TiplerVeSekanslar());
                MetinYaz(zip, "schema/03_tables.sql", semalar.TabloBetikleri());
                MetinYaz(zip, "schema/04_indexes.sql", semalar.Indeksler());
                MetinYaz(zip, "schema/05_check.sql", semalar.CheckKisitlari());
                MetinYaz(zip, "schema/06_fk.sql", semalar.YabanciAnahtarlar());
                MetinYaz(zip, "schema/07_modules.sql", semalar.Moduller());

                long toplam = 0;
                int n = 0;
                // Entry names are numbered from 1, for example data/00001.bin. Restore takes the
                // name from the manifest, so it does not depend on this numbering. Cancellation is
                // checked here between tables and also inside VeriYaz.
                foreach (var t in semalar.Tablolar)
                {
                    iptal.ThrowIfCancellationRequested();
                    n++;
                    string dosyaAdi = "data/" + n.ToString("D5") + ".bin";
                    long satir;
                    // The entry stream is disposed before the loop creates the next entry, which
                    // Create mode requires.
                    using (Stream s = zip.CreateEntry(dosyaAdi, CompressionLevel.Optimal).Open())
                        satir = VeriYaz(c, t, s, log, iptal);
                    toplam += satir;
                    man.AppendLine("Tablo=" + dosyaAdi + "|" + t.Sema + "|" + t.Ad + "|" + satir);
                    log("  " + t.Sema + "." + t.Ad + ": " + satir.ToString("N0") + " satır");
                }
                // Written only after every table, since it needs each table's row count.
                MetinYaz(zip, Manifest, man.ToString());
                log("Taşınabilir yedek tamamlandı: " + semalar.Tablolar.Count + " tablo, " + toplam.ToString("N0") + " satır → " + dosya);
            }
            // Runs after the using blocks have closed the archive, so the length includes the ZIP
            // central directory. For example, 5,242,880 bytes prints as 5.0 MB.
            log("Dosya boyutu: " + (new FileInfo(dosya).Length / 1024d / 1024d).ToString("N1") + " MB");
        }

        /// <summary>
        /// Invariant culture keeps numbers free of culture-specific separators. A NULL result or no
        /// row yields an empty string instead of null.
        /// </summary>
        private static string Skaler(SqlConnection c, string sql)
        {
            using (var k = new SqlCommand(sql, c))
            {
                object o = k.ExecuteScalar();
                return o == null || o == DBNull.Value ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// UTF8Encoding(true) writes a byte order mark. Oku and BetikOku open their readers with
        /// encoding detection on, so the mark is consumed rather than read as text.
        /// </summary>
        private static void MetinYaz(ZipArchive zip, string ad, string metin)
        {
            using (Stream s = zip.CreateEntry(ad, CompressionLevel.Optimal).Open())
            using (var w = new StreamWriter(s, new UTF8Encoding(true))) w.Write(metin);
        }

        /// <summary>Bir tabloyu seri satırlar halinde akıtır (hesaplanan ve timestamp/rowversion kolonları atlanır).</summary>
        private static long VeriYaz(SqlConnection c, TabloBilgi t, Stream s, Action<string> log, CancellationToken iptal)
        {
            // The entry layout is a four-byte marker, the column count, and each column name as a
            // length-prefixed string. It is followed, for each row, by byte 1 and one tagged value
            // per column, and ends with byte 0. The return value is the number of rows written.
            var kol = t.Kolonlar.Where(k => !k.Hesaplanan && k.Tip != "timestamp" && k.Tip != "rowversion").ToList();
            // leaveOpen is true, so disposing the writer flushes it but leaves the entry stream
            // for the caller's using block to close.
            using (var w = new BinaryWriter(s, Encoding.UTF8, true))
            {
                w.Write(0x31445041); // "APD1"
                w.Write(kol.Count);
                foreach (var k in kol) w.Write(k.Ad);
                // With no columns left, a SELECT would have an empty list. Only the header and the
                // terminator are written, and Yukle skips such entries through FieldCount == 0.
                if (kol.Count == 0) { w.Write(TNull); return 0; }
                // CLR user-defined type columns are cast to varbinary(max) so the reader returns
                // byte[], and they travel with the TBytes tag.
                string sel = string.Join(", ", kol.Select(k => k.ClrTip ? ("CAST(" + Q(k.Ad) + " AS varbinary(max))") : Q(k.Ad)));
                long n = 0;
                bool uyardi = false;
                using (var k2 = new SqlCommand("SELECT " + sel + " FROM " + Q(t.Sema) + "." + Q(t.Ad), c))
                {
                    // A timeout of 0 means no time limit, which large tables need.
                    k2.CommandTimeout = 0;
                    // SequentialAccess streams large values instead of buffering the whole row. It
                    // requires columns to be read left to right, which the inner loop does,
                    // calling IsDBNull and then GetValue once per column.
                    using (var r = k2.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
                    {
                        while (r.Read())
                        {
                            // Checks cancellation every 1,024 rows: when n is 0, 1024, 2048 and so
                            // on.
                            if ((n & 0x3FF) == 0) iptal.ThrowIfCancellationRequested();
                            w.Write((byte)1); // satır markeri (1 → satır, 0 → son)
                            for (int i = 0; i < kol.Count; i++)
                            {
                                if (r.IsDBNull(i)) { w.Write(TNull); continue; }
                                object v = r.GetValue(i);
                                // A value of a type DegerYaz does not handle is written as TString
                                // using its invariant text, so it comes back as a string. Only the
                                // first such column in each table is logged.
                                if (!DegerYaz(w, v))
                                {
                                    if (!uyardi) { log("  Uyarı: " + t.Ad + "." + kol[i].Ad + " tipi (" + v.GetType().Name + ") metne çevrildi."); uyardi = true; }
                                    w.Write(TString); // yeniden okunurken string olarak gelir
                                    w.Write(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                                }
                            }
                            n++;
                        }
                    }
                }
                // End-of-rows byte, matching the 1 written before each row.
                w.Write(TNull);
                return n;
            }
        }

        /// <summary>
        /// Writes the tag and then the payload, returning true. If no branch matches it writes
        /// nothing and returns false, so VeriYaz can write its text fallback. Strings use
        /// BinaryWriter's length-prefixed UTF-8 form. Each branch here must have a DegerOku case
        /// that reads the same bytes.
        /// </summary>
        private static bool DegerYaz(BinaryWriter w, object v)
        {
            string s = v as string;
            if (s != null) { w.Write(TString); w.Write(s); return true; }
            if (v is int) { w.Write(TInt32); w.Write((int)v); return true; }
            if (v is long) { w.Write(TInt64); w.Write((long)v); return true; }
            if (v is short) { w.Write(TInt16); w.Write((short)v); return true; }
            if (v is byte) { w.Write(TByte); w.Write((byte)v); return true; }
            if (v is bool) { w.Write(TBool); w.Write((bool)v); return true; }
            // GetBits returns four ints: the low, middle and high parts of the value, then a flags
            // word holding scale and sign. For 1.5m these are 15, 0, 0 and 65536 (scale 1).
            // DegerOku rebuilds the decimal from the same four.
            if (v is decimal) { w.Write(TDecimal); foreach (int p in decimal.GetBits((decimal)v)) w.Write(p); return true; }
            if (v is double) { w.Write(TDouble); w.Write((double)v); return true; }
            if (v is float) { w.Write(TSingle); w.Write((float)v); return true; }
            // Only the ticks are stored, so the DateTime rebuilt in DegerOku has an unspecified
            // Kind.
            if (v is DateTime) { w.Write(TDateTime); w.Write(((DateTime)v).Ticks); return true; }
            // Ticks are the clock time, and the offset is stored as whole minutes in an Int16. For
            // example, +03:00 is stored as 180.
            if (v is DateTimeOffset) { DateTimeOffset d = (DateTimeOffset)v; w.Write(TDateTimeOffset); w.Write(d.Ticks); w.Write((short)d.Offset.TotalMinutes); return true; }
            if (v is TimeSpan) { w.Write(TTimeSpan); w.Write(((TimeSpan)v).Ticks); return true; }
            // A Guid is always 16 bytes, so no length is written, and DegerOku reads exactly 16.
            if (v is Guid) { w.Write(TGuid); w.Write(((Guid)v).ToByteArray()); return true; }
            byte[] b = v as byte[];
            // An Int32 length comes first so DegerOku knows how many bytes to read.
            if (b != null) { w.Write(TBytes); w.Write(b.Length); w.Write(b); return true; }
            if (v is char) { w.Write(TChar); w.Write((char)v); return true; }
            char[] cd = v as char[];
            // A char[] is written as TString, so it reads back as a string, not as an array.
            if (cd != null) { w.Write(TString); w.Write(new string(cd)); return true; }
            return false;
        }

        /// <summary>
        /// Reads one value written by DegerYaz. An unknown tag stops reading the stream instead of
        /// skipping it.
        /// </summary>
        internal static object DegerOku(BinaryReader r)
        {
            // Each case reads exactly the bytes its DegerYaz branch wrote, in the same order. A
            // mismatch would shift every later value in the stream. TNull returns DBNull.Value,
            // which is how data readers represent NULL.
            byte etiket = r.ReadByte();
            switch (etiket)
            {
                case TNull: return DBNull.Value;
                case TString: return r.ReadString();
                case TInt32: return r.ReadInt32();
                case TInt64: return r.ReadInt64();
                case TInt16: return r.ReadInt16();
                case TByte: return r.ReadByte();
                case TBool: return r.ReadBoolean();
                // The decimal constructor takes the same four ints that decimal.GetBits produced.
                case TDecimal: return new decimal(new[] { r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32() });
                case TDouble: return r.ReadDouble();
                case TSingle: return r.ReadSingle();
                case TDateTime: return new DateTime(r.ReadInt64());
                // Reads the ticks and then the Int16 minute offset, in the order DegerYaz wrote
                // them.
                case TDateTimeOffset: { long tk = r.ReadInt64(); short off = r.ReadInt16(); return new DateTimeOffset(tk, TimeSpan.FromMinutes(off)); }
                case TTimeSpan: return new TimeSpan(r.ReadInt64());
                case TGuid: return new Guid(r.ReadBytes(16));
                case TBytes: { int len = r.ReadInt32(); return r.ReadBytes(len); }
                case TChar: return r.ReadChar();
                default: throw new InvalidDataException("Bilinmeyen veri etiketi: " + etiket);
            }
        }

        /// <summary>
        /// Opens only the manifest entry. Each line is split at its first '=', so values may
        /// contain '='. Lines without '=' and unknown keys are skipped. If the Format line is
        /// absent, no format check happens.
        /// </summary>
        public static PakBilgi Oku(string dosya)
        {
            using (var zip = ZipFile.OpenRead(dosya))
            {
                var e = zip.GetEntry(Manifest);
                if (e == null) throw new Exception("Geçerli bir .sqlpak dosyası değil (manifest yok).");
                var o = new PakBilgi();
                using (var r = new StreamReader(e.Open(), Encoding.UTF8, true))
                {
                    string satir;
                    while ((satir = r.ReadLine()) != null)
                    {
                        int i = satir.IndexOf('=');
                        if (i < 0) continue;
                        string anahtar = satir.Substring(0, i);
                        string deger = satir.Substring(i + 1);
                        switch (anahtar)
                        {
                            // Only the "TalriViaSqlPak/" prefix is checked; the part after the
                            // slash is not compared.
                            case "Format": if (!deger.StartsWith("TalriViaSqlPak/")) throw new Exception("Desteklenmeyen format: " + deger); break;
                            case "Veritabani": o.Veritabani = deger; break;
                            case "Tarih": o.Tarih = deger; break;
                            case "KaynakSurum": o.KaynakSurum = deger; break;
                            case "Collation": o.Collation = deger; break;
                            case "Kurtarma": o.Kurtarma = deger; break;
                            // On a parse failure the out parameter becomes 0, which Yukle reads as
                            // "do not set compatibility".
                            case "Uyumluluk": int.TryParse(deger, out o.Uyumluluk); break;
                            case "Tablo":
                                // The parts are entry name, schema, table and row count, as AlIc
                                // wrote them. A line with fewer than four parts or a non-numeric
                                // count throws.
                                var p = deger.Split('|');
                                o.Tablolar.Add(Tuple.Create(p[0], p[1], p[2], long.Parse(p[3])));
                                break;
                        }
                    }
                }
                return o;
            }
        }

        /// <summary>
        /// Order of work: parse the manifest, drop and recreate the database from master, set
        /// SIMPLE recovery, create the schema, load the data, add indexes, constraints and modules,
        /// then restore the recorded recovery model. Progress is reported as a percentage through
        /// yuzde.
        /// </summary>
        public static void Yukle(Baglanti b, string dosya, string hedefVt, bool uzerineYaz, Action<string> log, Action<int> yuzde, CancellationToken iptal)
        {
            var bilgi = Oku(dosya);
            // The collation is concatenated into CREATE DATABASE, so any value that GuvenliAd
            // rejects is discarded and the server default is used instead.
            if (!GuvenliAd(bilgi.Collation)) bilgi.Collation = null;
            using (var m = b.Ac("master"))
            {
                // An existing target is dropped only when uzerineYaz is set. A failure to switch
                // it to single-user is ignored, and DROP is attempted anyway.
                if (SqlIslemleri.VtVar(m, hedefVt))
                {
                    if (!uzerineYaz) throw new Exception("'" + hedefVt + "' zaten var. Üzerine yazmak için seçeneği işaretleyin.");
                    log("'" + hedefVt + "' siliniyor; açık bağlantılar kesiliyor...");
                    SqlIslemleri.BaglantilariKes(m, hedefVt, log);
                    try { SqlIslemleri.Calistir(m, "ALTER DATABASE " + Q(hedefVt) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE"); } catch { }
                    SqlIslemleri.Calistir(m, "DROP DATABASE " + Q(hedefVt));
                }
                log("Veritabanı oluşturuluyor: " + hedefVt + (string.IsNullOrEmpty(bilgi.Collation) ? "" : " (" + bilgi.Collation + ")"));
                try
                {
                    // If CREATE with COLLATE raises a SqlException, it is retried without COLLATE.
                    SqlIslemleri.Calistir(m, "CREATE DATABASE " + Q(hedefVt) + (string.IsNullOrEmpty(bilgi.Collation) ? "" : " COLLATE " + bilgi.Collation));
                }
                catch (SqlException ex)
                {
                    log("  Collation ile oluşturulamadı (" + ex.Message.Trim() + "); sunucu varsayılanıyla deneniyor.");
                    SqlIslemleri.Calistir(m, "CREATE DATABASE " + Q(hedefVt));
                }
                SqlIslemleri.Calistir(m, "ALTER DATABASE " + Q(hedefVt) + " SET RECOVERY SIMPLE");
                // 0 means the manifest had no usable level. A level the server rejects is logged
                // and the default is kept.
                if (bilgi.Uyumluluk > 0)
                    try { SqlIslemleri.Calistir(m, "ALTER DATABASE " + Q(hedefVt) + " SET COMPATIBILITY_LEVEL = " + bilgi.Uyumluluk); }
                    catch (SqlException) { log("  Uyumluluk seviyesi " + bilgi.Uyumluluk + " bu sunucuda yok; sunucu varsayılanı kullanılıyor."); }
            }

            using (var zip = ZipFile.OpenRead(dosya))
            using (var c = b.Ac(hedefVt))
            {
                // 1) Şema
                foreach (string sd in SemaDosyalari)
                {
                    log("Şema: " + sd.Substring(sd.IndexOf('_') + 1));
                    // Strict mode: if any part still fails after all retry passes, the restore
                    // stops before any data is loaded.
                    int hata = BetikCalistir(c, BetikOku(zip, sd), log, true);
                    if (hata > 0) throw new Exception(sd + " betiğinde " + hata + " hata; yükleme durduruldu (günlüğe bakın).");
                }
                // 2) Veri — sıraya göre, SqlBulkCopy ile
                long toplam = Math.Max(1, bilgi.ToplamSatir), kopyalanan = 0;
                log("Veri yükleniyor: " + bilgi.Tablolar.Count + " tablo, " + bilgi.ToplamSatir.ToString("N0") + " satır");
                foreach (var t in bilgi.Tablolar)
                {
                    iptal.ThrowIfCancellationRequested();
                    var girdi = zip.GetEntry(t.Item1);
                    // A missing entry is skipped without adding its row count, so the progress
                    // percentage stays below its share.
                    if (girdi == null) { log("  Eksik veri girdisi: " + t.Item1); continue; }
                    using (var s = girdi.Open())
                    using (var veri = new PakVeriOkuyucu(s))
                    {
                        // Tables exported with no columns carry no rows.
                        if (veri.FieldCount == 0) continue;
                        // Only columns that exist in the target, matched case-insensitively, are
                        // mapped. The rest are logged and left out.
                        var hedefKolon = TabloKolonlari(c, t.Item2, t.Item3);
                        // KeepIdentity keeps the source identity values, KeepNulls stores NULL
                        // rather than column defaults, and TableLock takes a table lock. The null
                        // argument means no external transaction.
                        using (var bc = new SqlBulkCopy(c, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.TableLock | SqlBulkCopyOptions.KeepNulls, null))
                        {
                            bc.DestinationTableName = Q(t.Item2) + "." + Q(t.Item3);
                            bc.BulkCopyTimeout = 0;
                            bc.BatchSize = 5000;
                            // Lets SqlBulkCopy pull rows from the reader as it goes, instead of
                            // reading them all first.
                            bc.EnableStreaming = true;
                            for (int i = 0; i < veri.FieldCount; i++)
                            {
                                string ad = veri.GetName(i);
                                if (hedefKolon.Contains(ad)) bc.ColumnMappings.Add(ad, ad);
                                else log("  Uyarı: " + t.Item3 + "." + ad + " hedef tabloda yok, atlandı.");
                            }
                            // Captures the rows finished before this table so the handler can
                            // report overall progress. For example, with toplam 100,000, once
                            // 40,000 and RowsCopied 20,000, it reports 60.
                            long once = kopyalanan;
                            bc.NotifyAfter = 20000;
                            bc.SqlRowsCopied += delegate(object snd, SqlRowsCopiedEventArgs ev)
                            {
                                yuzde((int)(((once + ev.RowsCopied) * 100) / toplam));
                                // Setting Abort makes WriteToServer throw, and the catch below
                                // wraps that exception together with the table name.
                                if (iptal.IsCancellationRequested) ev.Abort = true;
                            };
                            try { bc.WriteToServer(veri); }
                            catch (Exception ex) { throw new Exception(t.Item2 + "." + t.Item3 + " yüklenirken hata: " + ex.Message, ex); }
                        }
                        // Adds the manifest's count, not the number of rows actually copied.
                        kopyalanan += t.Item4;
                        yuzde((int)((kopyalanan * 100) / toplam));
                    }
                    log("  " + t.Item2 + "." + t.Item3 + ": " + t.Item4.ToString("N0") + " satır");
                }
                // 3) İndeksler, kısıtlar ve modüller veriden sonra.
                foreach (string sd in SonrasiDosyalari)
                {
                    iptal.ThrowIfCancellationRequested();
                    log("Şema: " + sd.Substring(sd.IndexOf('_') + 1));
                    // Non-strict: parts that still fail are logged by BetikCalistir, and the
                    // returned count is not checked.
                    BetikCalistir(c, BetikOku(zip, sd), log, false);
                }
                // The recorded model is applied only if it is a plain word other than SIMPLE. Any
                // failure here is ignored.
                if (!string.IsNullOrEmpty(bilgi.Kurtarma) && bilgi.Kurtarma != "SIMPLE" && GuvenliAd(bilgi.Kurtarma))
                    try { SqlIslemleri.Calistir(c, "ALTER DATABASE " + Q(hedefVt) + " SET RECOVERY " + bilgi.Kurtarma); } catch { }
            }
            yuzde(100);
            log("Taşınabilir yedek yüklendi: " + hedefVt);
        }

        private static bool GuvenliAd(string s)
        {
            // An empty or null value fails. "Turkish_CI_AS" passes, while "Latin1 General" fails
            // on the space. char.IsLetterOrDigit also accepts non-ASCII letters and digits.
            return !string.IsNullOrEmpty(s) && s.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
        }

        private static HashSet<string> TabloKolonlari(SqlConnection c, string sema, string tablo)
        {
            var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // system_type_id 189 is timestamp/rowversion. Together with is_computed, this mirrors
            // the columns VeriYaz leaves out. If the table is missing, OBJECT_ID gives NULL and
            // the set is empty.
            using (var k = new SqlCommand("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@t) AND is_computed = 0 AND system_type_id <> 189", c))
            {
                k.Parameters.AddWithValue("@t", Q(sema) + "." + Q(tablo));
                using (var x = k.ExecuteReader())
                    while (x.Read()) r.Add(x.GetString(0));
            }
            return r;
        }

        /// <summary>Betiği GO satırlarından parçalara ayırır; tek satırlık SET komutları
        /// bir sonraki parçayla birlikte çalıştırılmak üzere ona eklenir.</summary>
        private static List<Parca> BetikOku(ZipArchive zip, string ad)
        {
            // A missing entry yields an empty list, so the caller runs nothing for that script.
            var liste = new List<Parca>();
            var e = zip.GetEntry(ad);
            if (e == null) return liste;
            string tum;
            using (var r = new StreamReader(e.Open(), Encoding.UTF8, true)) tum = r.ReadToEnd();
            var ayar = new List<string>();
            var g = new StringBuilder();
            foreach (string satir0 in tum.Split('\n'))
            {
                string satir = satir0.TrimEnd('\r');
                // A separator counts only when the trimmed line is exactly GO, in any letter case.
                if (satir.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    string t = g.ToString().Trim();
                    g.Clear();
                    if (t.Length == 0) continue;
                    // A one-line batch such as "SET ANSI_NULLS ON" is held back and attached to
                    // the next real batch, so it runs on every attempt of that batch.
                    if (t.StartsWith("SET ", StringComparison.OrdinalIgnoreCase) && !t.Contains("\n"))
                    {
                        ayar.Add(t); // bir sonraki gerçek parçaya aktar
                        continue;
                    }
                    liste.Add(new Parca { Ayarlar = ayar, Govde = t });
                    // A new list is started so each part owns its own settings.
                    ayar = new List<string>();
                }
                else g.AppendLine(satir);
            }
            string son = g.ToString().Trim();
            // Keeps a final batch that has no trailing GO.
            if (son.Length > 0) liste.Add(new Parca { Ayarlar = ayar, Govde = son });
            return liste;
        }

        /// <summary>Döngüsel çalıştırıcı: bağımlılık sırası sorunlarını çözmek için bekleyen parçalar arasında döner.</summary>
        private static int BetikCalistir(SqlConnection c, List<Parca> parcalar, Action<string> log, bool katiMod)
        {
            // Each pass tries every pending part, and the ones that fail are retried in the next
            // pass. For example, if view A uses view B listed after it, A fails in pass 1 while B
            // succeeds, and A succeeds in pass 2. The loop ends when all parts succeed or a pass
            // runs none of them. It returns how many parts never ran.
            var bekleyen = new List<Parca>(parcalar);
            var hatalar = new Dictionary<Parca, string>();
            while (bekleyen.Count > 0)
            {
                var sonraki = new List<Parca>();
                // Cleared each pass, so the messages logged at the end come from the final pass.
                // Every part still pending at that point has an entry.
                hatalar.Clear();
                foreach (var p in bekleyen)
                {
                    try
                    {
                        foreach (string a in p.Ayarlar) SqlIslemleri.Calistir(c, a);
                        SqlIslemleri.Calistir(c, p.Govde);
                    }
                    catch (SqlException ex)
                    {
                        // In non-strict mode, a constraint that the existing data violates (errors
                        // 547 or 548) is added WITH NOCHECK instead. If that attempt also fails,
                        // its error replaces the first, and the part is queued for retry.
                        if (!katiMod && p.Govde.Contains(" WITH CHECK ADD CONSTRAINT "))
                        {
                            // Kısıt mevcut veriyle çakışıyor (547/548): doğrulamasız (WITH NOCHECK) ekle.
                            if (ex.Number == 547 || ex.Number == 548)
                            {
                                try
                                {
                                    SqlIslemleri.Calistir(c, p.Govde.Replace(" WITH CHECK ADD CONSTRAINT ", " WITH NOCHECK ADD CONSTRAINT "));
                                    log("  Kısıt mevcut veriyle doğrulanamadı, NOCHECK eklendi: " + p.Ozet);
                                    continue;
                                }
                                catch (SqlException ex2) { ex = ex2; }
                            }
                        }
                        sonraki.Add(p);
                        hatalar[p] = ex.Message;
                    }
                }
                // The parts that failed in this pass are the same parts that were pending, so
                // nothing can change in a later pass.
                if (sonraki.Count == bekleyen.Count) break; // ilerleme yok
                bekleyen = sonraki;
            }
            foreach (var p in bekleyen)
                log("  HATA: " + hatalar[p].Trim() + "\n       → " + p.Ozet);
            return bekleyen.Count;
        }

        /// <summary>
        /// One GO-separated batch. Instances are dictionary keys by reference, so two batches with
        /// identical text stay separate.
        /// </summary>
        private sealed class Parca
        {
            /// <summary>
            /// The first 90 characters of the trimmed body, with line breaks replaced by spaces and
            /// an ellipsis added when the body is longer; used only in log lines.
            /// </summary>
            public string Ozet { get { string t = Govde.Trim(); return (t.Length > 90 ? t.Substring(0, 90) : t).Replace("\r", " ").Replace("\n", " ") + (t.Length > 90 ? "…" : ""); } }
            public List<string> Ayarlar = new List<string>();
            public string Govde;
        }
    }
}
