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

    /// <summary>A database's own catalog: name → (columns, and for a view its SELECT over the tables).</summary>
    public static readonly Dictionary<string, (string Kolonlar, string Gorunum)> VtGorunumleri = new(StringComparer.OrdinalIgnoreCase)
    {
        ["schemas"] = ("name sysname, schema_id int, principal_id int", null),
        ["objects"] = (Nesne, null),
        ["tables"] = (Nesne, "type = 'U'"),
        ["views"] = (Nesne, "type = 'V'"),
        ["procedures"] = (Nesne, "type = 'P'"),
        ["columns"] = ("object_id int, name sysname, column_id int, system_type_id tinyint, user_type_id int, max_length smallint, precision tinyint, scale tinyint, collation_name sysname, is_nullable bit, is_rowguidcol bit, is_identity bit, is_computed bit", null),
        ["types"] = (Tip, null),
        ["table_types"] = (Tip, "is_table_type = 1"),
        ["identity_columns"] = ("object_id int, name sysname, column_id int, seed_value bigint, increment_value bigint, last_value bigint", null),
        ["computed_columns"] = ("object_id int, name sysname, column_id int, definition nvarchar(max), is_persisted bit", null),
        ["key_constraints"] = ("name sysname, object_id int, schema_id int, parent_object_id int, type char(2), type_desc nvarchar(60), unique_index_id int", null),
        ["indexes"] = ("object_id int, name sysname, index_id int, type tinyint, type_desc nvarchar(60), is_unique bit, is_primary_key bit, is_unique_constraint bit, has_filter bit, filter_definition nvarchar(max), is_hypothetical bit", null),
        ["index_columns"] = ("object_id int, index_id int, index_column_id int, column_id int, key_ordinal tinyint, is_descending_key bit, is_included_column bit", null),
        ["default_constraints"] = ("name sysname, object_id int, schema_id int, parent_object_id int, type char(2), parent_column_id int, definition nvarchar(max)", null),
        ["check_constraints"] = ("name sysname, object_id int, schema_id int, parent_object_id int, type char(2), definition nvarchar(max), is_disabled bit, is_not_trusted bit", null),
        ["foreign_keys"] = ("name sysname, object_id int, schema_id int, parent_object_id int, type char(2), referenced_object_id int, is_disabled bit, is_not_trusted bit, delete_referential_action_desc nvarchar(60), update_referential_action_desc nvarchar(60)", null),
        ["foreign_key_columns"] = ("constraint_object_id int, constraint_column_id int, parent_object_id int, parent_column_id int, referenced_object_id int, referenced_column_id int", null),
        ["sql_modules"] = ("object_id int, definition nvarchar(max), uses_ansi_nulls bit, uses_quoted_identifier bit", null),
        ["triggers"] = ("name sysname, object_id int, parent_id int, type char(2), is_disabled bit", null),
        ["sequences"] = ("name sysname, object_id int, schema_id int, type char(2), user_type_id int, start_value bigint, increment bigint, minimum_value bigint, maximum_value bigint, is_cycling bit, current_value bigint, last_used_value bigint", null),
    };

    const string Nesne = "name sysname, object_id int, principal_id int, schema_id int, parent_object_id int, type char(2), type_desc nvarchar(60), create_date datetime, modify_date datetime, is_ms_shipped bit";
    const string Tip = "name sysname, system_type_id tinyint, user_type_id int, schema_id int, principal_id int, max_length smallint, precision tinyint, scale tinyint, collation_name sysname, is_nullable bit, is_user_defined bit, is_assembly_type bit, is_table_type bit, type_table_object_id int";

    /// <summary>System types: name, system_type_id (= user_type_id), max_length, precision, scale.</summary>
    public static readonly (string Ad, int Id, int Uzunluk, int Hassasiyet, int Olcek)[] SistemTipleri =
    {
        ("image", 34, 16, 0, 0), ("text", 35, 16, 0, 0), ("uniqueidentifier", 36, 16, 0, 0), ("date", 40, 3, 10, 0), ("time", 41, 5, 16, 7),
        ("datetime2", 42, 8, 27, 7), ("datetimeoffset", 43, 10, 34, 7), ("tinyint", 48, 1, 3, 0), ("smallint", 52, 2, 5, 0), ("int", 56, 4, 10, 0),
        ("smalldatetime", 58, 4, 16, 0), ("real", 59, 4, 24, 0), ("money", 60, 8, 19, 4), ("datetime", 61, 8, 23, 3), ("float", 62, 8, 53, 0),
        ("sql_variant", 98, 8016, 0, 0), ("ntext", 99, 16, 0, 0), ("bit", 104, 1, 1, 0), ("decimal", 106, 17, 38, 38), ("numeric", 108, 17, 38, 38),
        ("smallmoney", 122, 4, 10, 4), ("bigint", 127, 8, 19, 0), ("varbinary", 165, 8000, 0, 0), ("varchar", 167, 8000, 0, 0), ("binary", 173, 8000, 0, 0),
        ("char", 175, 8000, 0, 0), ("timestamp", 189, 8, 0, 0), ("nvarchar", 231, 8000, 0, 0), ("nchar", 239, 8000, 0, 0), ("xml", 241, -1, 0, 0)
    };

    public static int SistemTipId(string ad) => SistemTipleri.First(x => x.Ad == ad).Id;

    public static List<Kolon> Kolonlar(string tanim) => System.Text.RegularExpressions.Regex.Split(tanim, @",(?![^(]*\))").Select(p =>
    {
        var s = p.Trim();
        int i = s.IndexOf(' ');
        return new Kolon { Ad = s[..i], Tip = SqlTip.Coz(s[(i + 1)..]) };
    }).ToList();

    /// <summary>
    /// Text columns get SQLite's NOCASE, which folds only ASCII letters, whereas SQL Server's
    /// SQL_Latin1_General_CP1_CI_AS also ignores case for accented Latin letters and sorts by its
    /// own rules.
    /// </summary>
    static string TabloTanimi(string ad, List<Kolon> kolonlar, bool gecici) =>
        "CREATE " + (gecici ? "TEMP " : "") + "TABLE IF NOT EXISTS " + Yurutucu.Tirnak(ad) + " (" +
        string.Join(", ", kolonlar.Select(k => Yurutucu.Tirnak(k.Ad) + " " + k.Tip.Yakinlik + (k.Tip.Metin ? " COLLATE NOCASE" : ""))) + ")";

    /// <summary>Sets up a new or attached data file: the catalog, the system types and schemas, and the table of the database's own settings.</summary>
    public static void Kur(SqliteConnection c)
    {
        if (Skaler(c, "SELECT count(*) FROM sqlite_master WHERE name = 'sys.$ozellik'", null) is long n && n > 0) return;
        Calistir(c, "CREATE TABLE \"sys.$ozellik\" (ad TEXT PRIMARY KEY, deger TEXT)");
        foreach (var (ad, (kolonlar, gorunum)) in VtGorunumleri)
            Calistir(c, gorunum == null ? TabloTanimi("sys." + ad, Kolonlar(kolonlar), false)
                : "CREATE VIEW \"sys." + ad + "\" AS SELECT * FROM \"sys." + (gorunum.StartsWith("type") ? "objects" : "types") + "\" WHERE " + gorunum);
        // Only these four schemas are created, and principal 1 owns each of them. SQL Server also
        // has the fixed database-role schemas such as db_owner, and gives guest,
        // INFORMATION_SCHEMA and sys principals 2, 3 and 4.
        foreach (var (ad, id) in new[] { ("dbo", 1), ("guest", 2), ("INFORMATION_SCHEMA", 3), ("sys", 4) })
            Ekle(c, "sys.schemas", ("name", ad), ("schema_id", id), ("principal_id", 1));
        // Character types take the server collation even in a database created with another
        // collation, whereas SQL Server's sys.types shows the database's collation for them.
        foreach (var t in SistemTipleri)
            Ekle(c, "sys.types", ("name", t.Ad), ("system_type_id", t.Id), ("user_type_id", t.Id), ("schema_id", 4), ("max_length", t.Uzunluk), ("precision", t.Hassasiyet),
                ("scale", t.Olcek), ("collation_name", t.Id is 35 or 99 or 167 or 175 or 231 or 239 ? Sunucu.Collation : null), ("is_nullable", 1), ("is_user_defined", 0), ("is_assembly_type", 0), ("is_table_type", 0));
        Ekle(c, "sys.types", ("name", "sysname"), ("system_type_id", 231), ("user_type_id", 256), ("schema_id", 4), ("max_length", 256), ("precision", 0), ("scale", 0),
            ("collation_name", Sunucu.Collation), ("is_nullable", 0), ("is_user_defined", 0), ("is_assembly_type", 0), ("is_table_type", 0));
    }

    public static void Ekle(SqliteConnection c, string tablo, params (string Ad, object Deger)[] d)
    {
        using var k = new SqliteCommand("INSERT INTO " + Yurutucu.Tirnak(tablo) + " (" + string.Join(", ", d.Select(x => Yurutucu.Tirnak(x.Ad))) + ") VALUES (" +
            string.Join(", ", d.Select((_, i) => "@p" + i)) + ")", c);
        for (int i = 0; i < d.Length; i++) k.Parameters.AddWithValue("@p" + i, d[i].Deger ?? DBNull.Value);
        k.ExecuteNonQuery();
    }

    public static object Skaler(SqliteConnection c, string sql, params object[] p)
    {
        using var k = new SqliteCommand(sql, c);
        for (int i = 0; p != null && i < p.Length; i++) k.Parameters.AddWithValue("@p" + i, p[i] ?? DBNull.Value);
        var v = k.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    /// <summary>Splits a name such as [satis].[Siparis] into its schema (dbo when absent) and its name.</summary>
    public static (string Sema, string Ad) AdCoz(string tam)
    {
        var parcalar = new List<string>();
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < tam.Length; i++)
        {
            char ch = tam[i];
            if (ch == '[') { int j = i + 1; for (; j < tam.Length; j++) { if (tam[j] == ']') { if (j + 1 < tam.Length && tam[j + 1] == ']') { sb.Append(']'); j++; } else break; } else sb.Append(tam[j]); } i = j; }
            else if (ch == '.') { parcalar.Add(sb.ToString()); sb.Clear(); }
            else if (ch != '"') sb.Append(ch);
        }
        parcalar.Add(sb.ToString());
        return (parcalar.Count > 1 ? parcalar[^2] : "dbo", parcalar[^1]);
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

    public static void Calistir(SqliteConnection c, string sql)
    {
        using var k = new SqliteCommand(sql, c);
        k.ExecuteNonQuery();
    }

    /// <summary>A new SQLite connection of a session: the server views and the T-SQL functions.</summary>
    public static void Baglandi(Oturum o, SqliteConnection c)
    {
        // These temporary tables hold only the columns listed in SunucuGorunumleri, a subset of
        // SQL Server's, so a query naming any other column of sys.databases, sys.master_files or
        // sys.dm_exec_sessions fails here but works on SQL Server.
        foreach (var (ad, tanim) in SunucuGorunumleri) Calistir(c, TabloTanimi("sys." + ad, Kolonlar(tanim), true));
        var s = o.Sunucu;
        // Every property comes back as text, whereas SQL Server returns sql_variant and holds an
        // int for EngineEdition.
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
        // Any database part of the name is dropped, the lookup stays in the current database's
        // catalog and only one argument is taken; SQL Server resolves a three-part name in the
        // named database.
        c.CreateFunction("tsql_object_id", (string ad) =>
        {
            var (sema, n) = AdCoz(ad ?? "");
            return Skaler(c, "SELECT o.object_id FROM \"sys.objects\" o JOIN \"sys.schemas\" s ON s.schema_id = o.schema_id WHERE s.name = @p0 AND o.name = @p1", sema, n);
        });
        c.CreateFunction("tsql_object_name", (long? id) => (string)Skaler(c, "SELECT name FROM \"sys.objects\" WHERE object_id = @p0", id));
        c.CreateFunction("tsql_object_schema_name", (long? id) => (string)Skaler(c, "SELECT s.name FROM \"sys.objects\" o JOIN \"sys.schemas\" s ON s.schema_id = o.schema_id WHERE o.object_id = @p0", id));
        c.CreateFunction("tsql_schema_name", (long? id) => (string)Skaler(c, "SELECT name FROM \"sys.schemas\" WHERE schema_id = @p0", id ?? 1));
        c.CreateFunction("tsql_schema_id", (string ad) => Skaler(c, "SELECT schema_id FROM \"sys.schemas\" WHERE name = @p0", ad ?? "dbo"));
        c.CreateFunction("tsql_type_name", (long? id) => (string)Skaler(c, "SELECT name FROM \"sys.types\" WHERE user_type_id = @p0", id));
        // NEXT VALUE FOR: the value after the last one issued (at first the start value), or past a
        // bound the other bound of a cycling sequence; sys.sequences keeps it as issued.
        c.CreateFunction("tsql_next_value", (long id) =>
        {
            var q = Yurutucu.Sorgula(c, "SELECT current_value, last_used_value, increment, minimum_value, maximum_value, is_cycling FROM \"sys.sequences\" WHERE object_id = @p0", id)[0];
            long artis = (long)q[2], deger = q[1] == null ? (long)q[0] : (long)q[0] + artis;
            if (deger < (long)q[3] || deger > (long)q[4])
                deger = (long)q[5] == 1 ? (artis > 0 ? (long)q[3] : (long)q[4]) : throw new SqlHatasi(11728, "The sequence object has reached its minimum or maximum value. Restart the sequence object to allow new values to be generated.");
            Skaler(c, "UPDATE \"sys.sequences\" SET current_value = @p0, last_used_value = @p0 WHERE object_id = @p1", deger, id);
            return deger;
        }, false);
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
            // Every state other than ONLINE is reported as 6, which SQL Server uses only for
            // OFFLINE (RESTORING is 1, for instance). Any access other than MULTI_USER gives 1,
            // though SQL Server gives RESTRICTED_USER 2. is_read_only is always 0.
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
            // Only client sessions are listed, so every row has is_user_process 1; SQL Server also
            // lists its own system sessions, with is_user_process 0.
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
