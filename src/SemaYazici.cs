/*
 * Reads the catalog of the database on an open connection and turns it into T-SQL scripts that
 * recreate its schemas, alias and table types, sequences, tables, keys, defaults, indexes, checks,
 * foreign keys and modules, each statement followed by GO. Yukle must run first: it fills the
 * table map keyed by object_id, and every later method that writes ALTER TABLE or CREATE INDEX
 * resolves table names through that map and silently drops rows whose table it does not hold. Each
 * public method returns its own script string and opens its readers one after another on the same
 * connection. Indexes of unsupported kinds and encrypted modules are not scripted but reported
 * through the log callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TalriVia.SqlYonetici
{
    /// <summary>Açık veritabanının yapısını okuyup yeniden kuran betikleri üretir.</summary>
    public sealed class SemaYazici
    {
        /// <summary>
        /// Supplied by the caller and already open on the database to script; this class never
        /// closes or disposes it.
        /// </summary>
        private readonly SqlConnection _c;
        private readonly Action<string> _log;
        /// <summary>
        /// Database default collation, read by Yukle; KolonTanimi writes COLLATE only for columns
        /// whose collation differs from it.
        /// </summary>
        private string _vtCollation;
        /// <summary>
        /// Keyed by object_id so catalog rows from the later queries can be matched back to a
        /// loaded table.
        /// </summary>
        private readonly Dictionary<int, TabloBilgi> _tablolar = new Dictionary<int, TabloBilgi>();

        public SemaYazici(SqlConnection c, Action<string> log)
        {
            _c = c;
            _log = log;
        }

        /// <summary>
        /// Builds a new list on every read, ordered by schema then table name, so TabloBetikleri
        /// emits tables in that order.
        /// </summary>
        public List<TabloBilgi> Tablolar => _tablolar.Values.OrderBy(t => t.Sema).ThenBy(t => t.Ad).ToList();

        private static string Q(string ad) => SqlIslemleri.Q(ad);

        private static string S(string m) => SqlIslemleri.S(m);

        /// <summary>
        /// Turns a database NULL into a C# null instead of throwing as GetString would.
        /// </summary>
        private static string Str(IDataRecord r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

        /// <summary>
        /// CommandTimeout 0 lets catalog queries run without a time limit. The returned reader must
        /// be disposed before the next query, because an open reader blocks other commands on the
        /// connection unless multiple active result sets are enabled.
        /// </summary>
        private SqlDataReader Oku(string sql) => new SqlCommand(sql, _c) { CommandTimeout = 0 }.ExecuteReader();

        /// <summary>Tabloları ve kolonlarını okur.</summary>
        public void Yukle()
        {
            // The collation is read before the columns so KolonTanimi can compare against it
            // later.
            using (var komut = new SqlCommand("SELECT CAST(DATABASEPROPERTYEX(DB_NAME(),'Collation') AS nvarchar(200))", _c))
            {
                _vtCollation = Convert.ToString(komut.ExecuteScalar());
            }
            // One row per column of every user table, ordered so that each table's columns arrive
            // in column_id order; identity and computed details come through left joins and are
            // NULL for ordinary columns.
            using (var r = Oku(@"
SELECT t.object_id, s.name, t.name, c.name, tp.name, SCHEMA_NAME(tp.schema_id), c.max_length, c.precision, c.scale, c.is_nullable,
       c.is_identity, ic.seed_value, ic.increment_value, c.is_computed, cc.definition, ISNULL(cc.is_persisted, 0), c.collation_name,
       tp.is_user_defined, tp.is_assembly_type, c.is_rowguidcol
FROM sys.tables t
JOIN sys.schemas s ON s.schema_id = t.schema_id
JOIN sys.columns c ON c.object_id = t.object_id
JOIN sys.types tp ON tp.user_type_id = c.user_type_id
LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id
LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
WHERE t.type = 'U' AND t.is_ms_shipped = 0
ORDER BY s.name, t.name, c.column_id"))
            {
                while (r.Read())
                {
                    int id = r.GetInt32(0);
                    TabloBilgi tablo;
                    // The first row of a table creates its entry; later rows for the same
                    // object_id only append columns.
                    if (!_tablolar.TryGetValue(id, out tablo))
                    {
                        tablo = new TabloBilgi { ObjectId = id, Sema = r.GetString(1), Ad = r.GetString(2) };
                        _tablolar[id] = tablo;
                    }
                    // max_length is in bytes and -1 for MAX, which TipMetni relies on. Identity
                    // seed and increment arrive as sql_variant, hence Convert.ToInt64, and fall
                    // back to 1 for columns that are not identity.
                    tablo.Kolonlar.Add(new KolonBilgi
                    {
                        Ad = r.GetString(3),
                        Tip = r.GetString(4),
                        TipSemasi = r.GetString(5),
                        MaxUzunluk = r.GetInt16(6),
                        Hassasiyet = r.GetByte(7),
                        Olcek = r.GetByte(8),
                        Null = r.GetBoolean(9),
                        Identity = r.GetBoolean(10),
                        IdentityBaslangic = r.IsDBNull(11) ? 1L : Convert.ToInt64(r.GetValue(11), CultureInfo.InvariantCulture),
                        IdentityArtis = r.IsDBNull(12) ? 1L : Convert.ToInt64(r.GetValue(12), CultureInfo.InvariantCulture),
                        Hesaplanan = r.GetBoolean(13),
                        HesaplamaTanimi = Str(r, 14),
                        Kalici = r.GetBoolean(15),
                        Collation = Str(r, 16),
                        KullaniciTipi = r.GetBoolean(17),
                        ClrTip = r.GetBoolean(18),
                        RowGuid = r.GetBoolean(19)
                    });
                }
            }
        }

        /// <summary>
        /// Shortcut that takes every argument of the main overload from a loaded column.
        /// </summary>
        public static string TipMetni(KolonBilgi k) =>
            TipMetni(k.Tip, k.TipSemasi, k.MaxUzunluk, k.Hassasiyet, k.Olcek, k.KullaniciTipi);

        /// <summary>Kolon tipini uzunluk/hassasiyet ekleriyle T-SQL metnine çevirir.</summary>
        public static string TipMetni(string tip, string sema, short maxUzunluk, byte hassasiyet, byte olcek, bool kullaniciTipi)
        {
            // Alias and table types are written only as their schema-qualified name, with no size
            // suffix.
            if (kullaniciTipi)
                return Q(sema) + "." + Q(tip);

            switch (tip)
            {
                case "varchar":
                case "char":
                case "varbinary":
                case "binary":
                    return tip + "(" + (maxUzunluk == -1 ? "MAX" : maxUzunluk.ToString()) + ")";
                case "nvarchar":
                case "nchar":
                    // Unicode types store two bytes per character, so a max_length of 100 becomes
                    // nvarchar(50).
                    return tip + "(" + (maxUzunluk == -1 ? "MAX" : (maxUzunluk / 2).ToString()) + ")";
                case "decimal":
                case "numeric":
                    // e.g. precision 18 and scale 2 give decimal(18,2).
                    return tip + "(" + hassasiyet + "," + olcek + ")";
                case "time":
                case "datetime2":
                case "datetimeoffset":
                    // For these types scale holds the fractional-seconds digits, so a scale of 7
                    // gives datetime2(7).
                    return tip + "(" + olcek + ")";
                case "timestamp":
                    // The catalog names this type timestamp; the script writes its rowversion
                    // synonym.
                    return "rowversion";
                default:
                    // Types such as int, bit or uniqueidentifier take no length suffix.
                    return tip;
            }
        }

        /// <summary>
        /// Computed columns get only their expression, plus PERSISTED and, only when persisted, NOT
        /// NULL. Other columns get type, collation, identity, ROWGUIDCOL and nullability in that
        /// order. For example, an identity int column with seed 1 and increment 1 ends in "int
        /// IDENTITY(1,1) NOT NULL".
        /// </summary>
        private string KolonTanimi(KolonBilgi k)
        {
            var sb = new StringBuilder(Q(k.Ad)).Append(' ');
            if (k.Hesaplanan)
            {
                sb.Append("AS ").Append(k.HesaplamaTanimi);
                if (k.Kalici)
                {
                    sb.Append(" PERSISTED");
                    if (!k.Null)
                        sb.Append(" NOT NULL");
                }
                return sb.ToString();
            }
            sb.Append(TipMetni(k));
            // The comparison ignores case, and columns of user-defined types never get a COLLATE
            // clause.
            if (k.Collation != null && !string.Equals(k.Collation, _vtCollation, StringComparison.OrdinalIgnoreCase) && !k.KullaniciTipi)
                sb.Append(" COLLATE ").Append(k.Collation);
            if (k.Identity)
                sb.Append(" IDENTITY(").Append(k.IdentityBaslangic).Append(',').Append(k.IdentityArtis).Append(')');
            if (k.RowGuid)
                sb.Append(" ROWGUIDCOL");
            sb.Append(k.Null ? " NULL" : " NOT NULL");
            return sb.ToString();
        }

        /// <summary>Kullanıcı şemaları.</summary>
        public string Semalar()
        {
            var sb = new StringBuilder();
            // The range leaves out the built-in schemas, which sit below 5, and the fixed database
            // role schemas, which start at 16384.
            using (var r = Oku("SELECT name FROM sys.schemas WHERE schema_id BETWEEN 5 AND 16383 ORDER BY name"))
            {
                while (r.Read())
                {
                    // CREATE SCHEMA must be the only statement in its batch, so it runs through
                    // EXEC behind the existence check. Single quotes are doubled because the name
                    // sits inside an N'...' literal. An existing schema is left alone, so the
                    // script can run again.
                    sb.Append("IF SCHEMA_ID(").Append(S(r.GetString(0))).Append(") IS NULL EXEC(N'CREATE SCHEMA ")
                      .Append(Q(r.GetString(0)).Replace("'", "''")).AppendLine("')").AppendLine("GO");
                }
            }
            return sb.ToString();
        }

        /// <summary>Takma ad tipleri, tablo tipleri ve sekanslar.</summary>
        public string TiplerVeSekanslar()
        {
            var sb = new StringBuilder();
            // Each alias type is joined to its base system type; TipMetni is called with
            // kullaniciTipi false, so the base type gets its size suffix, e.g. "FROM nvarchar(20)
            // NOT NULL".
            using (var r = Oku(@"
SELECT SCHEMA_NAME(t.schema_id), t.name, bt.name, t.max_length, t.precision, t.scale, t.is_nullable
FROM sys.types t JOIN sys.types bt ON bt.user_type_id = t.system_type_id
WHERE t.is_user_defined = 1 AND t.is_table_type = 0 AND t.is_assembly_type = 0 ORDER BY t.name"))
            {
                while (r.Read())
                {
                    sb.Append("CREATE TYPE ").Append(Q(r.GetString(0))).Append('.').Append(Q(r.GetString(1)))
                      .Append(" FROM ").Append(TipMetni(r.GetString(2), null, r.GetInt16(3), r.GetByte(4), r.GetByte(5), false))
                      .AppendLine(r.GetBoolean(6) ? " NULL" : " NOT NULL").AppendLine("GO");
                }
            }

            // Groups table-type columns by the type's table object id; each entry holds schema,
            // name, and the column definitions in column order.
            var tabloTipleri = new Dictionary<int, Tuple<string, string, List<string>>>();
            using (var r = Oku(@"
SELECT tt.type_table_object_id, SCHEMA_NAME(tt.schema_id), tt.name, c.name, tp.name, SCHEMA_NAME(tp.schema_id), c.max_length, c.precision, c.scale, c.is_nullable, tp.is_user_defined
FROM sys.table_types tt JOIN sys.columns c ON c.object_id = tt.type_table_object_id JOIN sys.types tp ON tp.user_type_id = c.user_type_id
ORDER BY tt.name, c.column_id"))
            {
                while (r.Read())
                {
                    Tuple<string, string, List<string>> tt;
                    if (!tabloTipleri.TryGetValue(r.GetInt32(0), out tt))
                    {
                        tt = Tuple.Create(r.GetString(1), r.GetString(2), new List<string>());
                        tabloTipleri[r.GetInt32(0)] = tt;
                    }
                    // Columns of a table type may themselves use user-defined types, so the
                    // user-type flag is passed on here.
                    tt.Item3.Add(Q(r.GetString(3)) + " " +
                                 TipMetni(r.GetString(4), r.GetString(5), r.GetInt16(6), r.GetByte(7), r.GetByte(8), r.GetBoolean(10)) +
                                 (r.GetBoolean(9) ? " NULL" : " NOT NULL"));
                }
            }
            foreach (var tt in tabloTipleri.Values)
            {
                sb.Append("CREATE TYPE ").Append(Q(tt.Item1)).Append('.').Append(Q(tt.Item2))
                  .Append(" AS TABLE (").Append(string.Join(", ", tt.Item3)).AppendLine(")").AppendLine("GO");
            }

            // current_value is the last value issued, or the start value while none is. Only
            // last_used_value (SQL Server 2017 and later) tells the two apart; on older servers a
            // current_value past start_value shows that one was issued.
            string verilen = int.Parse(_c.ServerVersion.Split('.')[0]) >= 14 ? "q.last_used_value" : "NULLIF(q.current_value, q.start_value)";
            using (var r = Oku(@"
SELECT SCHEMA_NAME(q.schema_id), q.name, TYPE_NAME(q.user_type_id), q.current_value, q.increment, q.minimum_value, q.maximum_value, q.is_cycling, " + verilen + @"
FROM sys.sequences q ORDER BY q.name"))
            {
                while (r.Read())
                {
                    // START WITH takes the value the sequence would issue next, so the recreated
                    // one repeats none that is in use. Past a bound a cycling sequence goes on from
                    // the other bound; an exhausted one keeps current_value, as START WITH must lie
                    // within them. Invariant culture keeps numbers free of locale formatting.
                    decimal simdi = Convert.ToDecimal(r.GetValue(3)), artis = Convert.ToDecimal(r.GetValue(4));
                    decimal alt = Convert.ToDecimal(r.GetValue(5)), ust = Convert.ToDecimal(r.GetValue(6));
                    // A sequence whose last value was 10 and increment 5 restarts at 15; when none
                    // has been issued, the current value, which is then the start value, is
                    // reused.
                    decimal sonraki = r.IsDBNull(8) ? simdi : simdi + artis;
                    // e.g. an ascending sequence with maximum 100 at 100 and increment 5 gets 105.
                    // That is out of range, so it restarts at the minimum if it cycles and stays
                    // at 100 if it does not.
                    if (sonraki < alt || sonraki > ust)
                        sonraki = !r.GetBoolean(7) ? simdi : artis > 0 ? alt : ust;
                    sb.Append("CREATE SEQUENCE ").Append(Q(r.GetString(0))).Append('.').Append(Q(r.GetString(1)))
                      .Append(" AS ").Append(r.GetString(2))
                      .Append(" START WITH ").Append(sonraki.ToString(CultureInfo.InvariantCulture))
                      .Append(" INCREMENT BY ").Append(Convert.ToString(r.GetValue(4), CultureInfo.InvariantCulture))
                      .Append(" MINVALUE ").Append(Convert.ToString(r.GetValue(5), CultureInfo.InvariantCulture))
                      .Append(" MAXVALUE ").Append(Convert.ToString(r.GetValue(6), CultureInfo.InvariantCulture))
                      .AppendLine(r.GetBoolean(7) ? " CYCLE" : " NO CYCLE").AppendLine("GO");
                }
            }
            return sb.ToString();
        }

        /// <summary>Tablolar, birincil/benzersiz anahtarlar ve varsayılan değerler.</summary>
        public string TabloBetikleri()
        {
            // Writes every loaded table first, then primary and unique keys, then defaults.
            // Foreign keys come from YabanciAnahtarlar, so the tables can be created in any order.
            var sb = new StringBuilder();
            foreach (var t in Tablolar)
            {
                sb.Append("CREATE TABLE ").Append(t.TamAd).AppendLine(" (");
                // One column definition per line, indented and separated by commas.
                sb.AppendLine("    " + string.Join(",\r\n    ", t.Kolonlar.Select(KolonTanimi)));
                sb.AppendLine(")").AppendLine("GO");
            }

            // Rows are grouped per constraint under the key "object_id|name". sira records the
            // order in which constraints first appear, so the output follows the query's ordering
            // rather than dictionary order.
            var kisitlar = new Dictionary<string, Tuple<TabloBilgi, string, string, List<string>>>();
            var sira = new List<string>();
            // kc.type DESC puts each table's UQ constraints before its PK. key_ordinal > 0 drops
            // included columns.
            using (var r = Oku(@"
SELECT kc.parent_object_id, kc.name, kc.type, i.type, c.name, ic.is_descending_key
FROM sys.key_constraints kc
JOIN sys.indexes i ON i.object_id = kc.parent_object_id AND i.index_id = kc.unique_index_id
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal > 0
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
ORDER BY kc.parent_object_id, kc.type DESC, kc.name, ic.key_ordinal"))
            {
                while (r.Read())
                {
                    TabloBilgi tablo;
                    // Key constraints on tables that Yukle did not load are skipped.
                    if (!_tablolar.TryGetValue(r.GetInt32(0), out tablo))
                        continue;
                    string anahtar = r.GetInt32(0) + "|" + r.GetString(1);
                    Tuple<TabloBilgi, string, string, List<string>> kisit;
                    if (!kisitlar.TryGetValue(anahtar, out kisit))
                    {
                        // Index type 1 is clustered, and any other type is written NONCLUSTERED,
                        // e.g. "PRIMARY KEY CLUSTERED".
                        kisit = Tuple.Create(tablo, r.GetString(1),
                            (r.GetString(2) == "PK" ? "PRIMARY KEY" : "UNIQUE") + (r.GetByte(3) == 1 ? " CLUSTERED" : " NONCLUSTERED"),
                            new List<string>());
                        kisitlar[anahtar] = kisit;
                        sira.Add(anahtar);
                    }
                    // Each key column carries its sort direction, e.g. a descending column is
                    // written with " DESC".
                    kisit.Item4.Add(Q(r.GetString(4)) + (r.GetBoolean(5) ? " DESC" : " ASC"));
                }
            }
            foreach (var anahtar in sira)
            {
                var kisit = kisitlar[anahtar];
                sb.Append("ALTER TABLE ").Append(kisit.Item1.TamAd).Append(" ADD CONSTRAINT ").Append(Q(kisit.Item2))
                  .Append(' ').Append(kisit.Item3).Append(" (").Append(string.Join(", ", kisit.Item4)).AppendLine(")").AppendLine("GO");
            }

            // One row per default constraint, written with its stored definition text. Defaults on
            // tables that were not loaded are dropped.
            using (var r = Oku(@"
SELECT dc.parent_object_id, c.name, dc.name, dc.definition
FROM sys.default_constraints dc JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
ORDER BY dc.parent_object_id, c.column_id"))
            {
                while (r.Read())
                {
                    TabloBilgi tablo;
                    if (_tablolar.TryGetValue(r.GetInt32(0), out tablo))
                    {
                        sb.Append("ALTER TABLE ").Append(tablo.TamAd).Append(" ADD CONSTRAINT ").Append(Q(r.GetString(2)))
                          .Append(" DEFAULT ").Append(r.GetString(3)).Append(" FOR ").AppendLine(Q(r.GetString(1))).AppendLine("GO");
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>Kümeli ve kümesiz indeksler; diğer indeks türleri günlüğe yazılıp atlanır.</summary>
        public string Indeksler()
        {
            var sb = new StringBuilder();
            var atlananlar = new List<string>();
            // Only clustered and nonclustered rowstore indexes that do not back a primary key or
            // unique constraint; those are already written by TabloBetikleri. Ordering by
            // is_included_column places the key columns, in key order, before the included ones
            // within each index.
            using (var r = Oku(@"
SELECT i.object_id, i.name, i.type, i.is_unique, i.has_filter, i.filter_definition, ic.is_included_column, ic.is_descending_key, c.name, i.index_id
FROM sys.indexes i
JOIN sys.tables t ON t.object_id = i.object_id AND t.type = 'U' AND t.is_ms_shipped = 0
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE i.index_id > 0 AND i.is_primary_key = 0 AND i.is_unique_constraint = 0 AND i.is_hypothetical = 0 AND i.type IN (1, 2)
ORDER BY i.object_id, i.index_id, ic.is_included_column, ic.key_ordinal, ic.index_column_id"))
            {
                // State of the index being assembled; onceki holds the "object_id|index_id" key of
                // the current group.
                string onceki = null;
                TabloBilgi t = null;
                string ad = null;
                string filtre = null;
                bool kume = false;
                bool benzersiz = false;
                var anahtarlar = new List<string>();
                var dahil = new List<string>();

                // Writes out the index gathered so far. ad is still null before the first row, so
                // the first call writes nothing.
                Action yaz = () =>
                {
                    if (ad == null)
                        return;
                    sb.Append("CREATE ").Append(benzersiz ? "UNIQUE " : "").Append(kume ? "CLUSTERED" : "NONCLUSTERED")
                      .Append(" INDEX ").Append(Q(ad)).Append(" ON ").Append(t.TamAd)
                      .Append(" (").Append(string.Join(", ", anahtarlar)).Append(')');
                    if (dahil.Count > 0)
                        sb.Append(" INCLUDE (").Append(string.Join(", ", dahil)).Append(')');
                    if (filtre != null)
                        sb.Append(" WHERE ").Append(filtre);
                    sb.AppendLine().AppendLine("GO");
                };

                while (r.Read())
                {
                    TabloBilgi tablo;
                    if (!_tablolar.TryGetValue(r.GetInt32(0), out tablo))
                        continue;
                    // index_id is unique only within a table, so the object id is part of the
                    // group key.
                    string anahtar = r.GetInt32(0) + "|" + r.GetInt32(9);
                    if (anahtar != onceki)
                    {
                        yaz();
                        onceki = anahtar;
                        t = tablo;
                        ad = r.GetString(1);
                        kume = r.GetByte(2) == 1;
                        benzersiz = r.GetBoolean(3);
                        filtre = r.GetBoolean(4) ? Str(r, 5) : null;
                        anahtarlar = new List<string>();
                        dahil = new List<string>();
                    }
                    // Included columns carry no sort direction; key columns always get ASC or
                    // DESC.
                    if (r.GetBoolean(6))
                        dahil.Add(Q(r.GetString(8)));
                    else
                        anahtarlar.Add(Q(r.GetString(8)) + (r.GetBoolean(7) ? " DESC" : " ASC"));
                }
                // The loop writes an index only when the next one starts, so the last index is
                // written here.
                yaz();
            }

            // Lists every other index type on user tables, e.g. XML, spatial or columnstore, so
            // that each one can be reported as skipped.
            using (var r = Oku(@"
SELECT OBJECT_SCHEMA_NAME(i.object_id), OBJECT_NAME(i.object_id), i.name, i.type_desc
FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id
WHERE i.index_id > 0 AND i.type NOT IN (1, 2) AND t.is_ms_shipped = 0"))
            {
                while (r.Read())
                    atlananlar.Add(r.GetString(0) + "." + r.GetString(1) + "." + Str(r, 2) + " (" + Str(r, 3) + ")");
            }
            // Warnings are written only after the reader is closed, so the callback may itself use
            // the connection.
            foreach (var s in atlananlar)
                _log("  Uyarı: desteklenmeyen indeks atlandı: " + s);
            return sb.ToString();
        }

        /// <summary>CHECK kısıtları.</summary>
        public string CheckKisitlari()
        {
            var sb = new StringBuilder();
            using (var r = Oku("SELECT parent_object_id, name, definition, is_not_trusted, is_disabled FROM sys.check_constraints ORDER BY parent_object_id, name"))
            {
                while (r.Read())
                {
                    TabloBilgi tablo;
                    if (!_tablolar.TryGetValue(r.GetInt32(0), out tablo))
                        continue;
                    // A constraint that is untrusted or disabled is added WITH NOCHECK so that
                    // existing rows are not validated against it.
                    sb.Append("ALTER TABLE ").Append(tablo.TamAd)
                      .Append(r.GetBoolean(3) || r.GetBoolean(4) ? " WITH NOCHECK ADD CONSTRAINT " : " WITH CHECK ADD CONSTRAINT ")
                      .Append(Q(r.GetString(1))).Append(" CHECK ").AppendLine(r.GetString(2)).AppendLine("GO");
                    // A disabled constraint gets a second statement that disables it again after
                    // it has been created.
                    if (r.GetBoolean(4))
                        sb.Append("ALTER TABLE ").Append(tablo.TamAd).Append(" NOCHECK CONSTRAINT ").AppendLine(Q(r.GetString(1))).AppendLine("GO");
                }
            }
            return sb.ToString();
        }

        /// <summary>Yabancı anahtarlar.</summary>
        public string YabanciAnahtarlar()
        {
            var sb = new StringBuilder();
            // One row per column pair, grouped by constraint object_id; ordering by
            // constraint_column_id keeps each parent column lined up with its referenced column.
            using (var r = Oku(@"
SELECT fk.object_id, fk.name, fk.parent_object_id, fk.referenced_object_id, fk.delete_referential_action_desc, fk.update_referential_action_desc,
       fk.is_not_trusted, fk.is_disabled, pc.name, rc.name
FROM sys.foreign_keys fk
JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id
JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id
ORDER BY fk.parent_object_id, fk.name, fkc.constraint_column_id"))
            {
                int onceki = 0;
                string ad = null;
                string sil = null;
                string guncelle = null;
                bool guvensiz = false;
                bool kapali = false;
                TabloBilgi p = null;
                TabloBilgi rf = null;
                var pk = new List<string>();
                var rk = new List<string>();

                Action yaz = () =>
                {
                    // Skipped when either the referencing or the referenced table is not in the
                    // map.
                    if (ad == null || p == null || rf == null)
                        return;
                    sb.Append("ALTER TABLE ").Append(p.TamAd)
                      .Append(guvensiz || kapali ? " WITH NOCHECK ADD CONSTRAINT " : " WITH CHECK ADD CONSTRAINT ")
                      .Append(Q(ad)).Append(" FOREIGN KEY (").Append(string.Join(", ", pk))
                      .Append(") REFERENCES ").Append(rf.TamAd).Append(" (").Append(string.Join(", ", rk)).Append(')');
                    // Action names such as "SET_NULL" become "SET NULL". NO_ACTION is left out
                    // because it is the default.
                    if (sil != "NO_ACTION")
                        sb.Append(" ON DELETE ").Append(sil.Replace('_', ' '));
                    if (guncelle != "NO_ACTION")
                        sb.Append(" ON UPDATE ").Append(guncelle.Replace('_', ' '));
                    sb.AppendLine().AppendLine("GO");
                    // As with CHECK constraints, a disabled foreign key is created and then
                    // disabled again.
                    if (kapali)
                        sb.Append("ALTER TABLE ").Append(p.TamAd).Append(" NOCHECK CONSTRAINT ").AppendLine(Q(ad)).AppendLine("GO");
                };

                while (r.Read())
                {
                    if (r.GetInt32(0) != onceki)
                    {
                        yaz();
                        onceki = r.GetInt32(0);
                        ad = r.GetString(1);
                        // A failed lookup sets p or rf to null, which makes yaz skip the
                        // constraint.
                        _tablolar.TryGetValue(r.GetInt32(2), out p);
                        _tablolar.TryGetValue(r.GetInt32(3), out rf);
                        sil = r.GetString(4);
                        guncelle = r.GetString(5);
                        guvensiz = r.GetBoolean(6);
                        kapali = r.GetBoolean(7);
                        pk = new List<string>();
                        rk = new List<string>();
                    }
                    pk.Add(Q(r.GetString(8)));
                    rk.Add(Q(r.GetString(9)));
                }
                yaz();
            }
            return sb.ToString();
        }

        /// <summary>Fonksiyonlar, görünümler, yordamlar ve tetikleyiciler; şifreli olanlar atlanır.</summary>
        public string Moduller()
        {
            var sb = new StringBuilder();
            // Functions come first, then views, procedures and triggers, with each kind ordered by
            // name.
            using (var r = Oku(@"
SELECT SCHEMA_NAME(o.schema_id), o.name, o.type, m.definition, m.uses_ansi_nulls, m.uses_quoted_identifier,
       ISNULL(tr.is_disabled, 0), OBJECT_SCHEMA_NAME(tr.parent_id), OBJECT_NAME(tr.parent_id)
FROM sys.sql_modules m
JOIN sys.objects o ON o.object_id = m.object_id
LEFT JOIN sys.triggers tr ON tr.object_id = o.object_id
WHERE o.is_ms_shipped = 0 AND o.type IN ('V', 'P', 'FN', 'IF', 'TF', 'TR')
ORDER BY CASE o.type WHEN 'FN' THEN 0 WHEN 'IF' THEN 0 WHEN 'TF' THEN 0 WHEN 'V' THEN 1 WHEN 'P' THEN 2 ELSE 3 END, o.name"))
            {
                while (r.Read())
                {
                    // The definition column is NULL for modules created WITH ENCRYPTION, so there
                    // is no text to script.
                    string tanim = Str(r, 3);
                    if (tanim == null)
                    {
                        _log("  Uyarı: şifreli nesne atlandı: " + r.GetString(0) + "." + r.GetString(1));
                        continue;
                    }
                    // ANSI_NULLS and QUOTED_IDENTIFIER are fixed when a module is created, so each
                    // is set in its own batch before the definition, recreating the module with
                    // its original settings.
                    sb.Append("SET ANSI_NULLS ").AppendLine(r.GetBoolean(4) ? "ON" : "OFF").AppendLine("GO");
                    sb.Append("SET QUOTED_IDENTIFIER ").AppendLine(r.GetBoolean(5) ? "ON" : "OFF").AppendLine("GO");
                    // The stored definition is the full CREATE statement; only trailing whitespace
                    // is removed before the GO.
                    sb.AppendLine(tanim.TrimEnd()).AppendLine("GO");
                    // Parent names are NULL for non-trigger modules because of the left join, and
                    // for triggers without a parent object, so only disabled object triggers get a
                    // DISABLE TRIGGER statement.
                    if (r.GetBoolean(6) && !r.IsDBNull(7))
                    {
                        sb.Append("DISABLE TRIGGER ").Append(Q(r.GetString(0))).Append('.').Append(Q(r.GetString(1)))
                          .Append(" ON ").Append(Q(r.GetString(7))).Append('.').AppendLine(Q(r.GetString(8))).AppendLine("GO");
                    }
                }
            }
            return sb.ToString();
        }
    }
}
