// Stand-in for Microsoft SQL Server (stubs/SqlServer): statements on a database's objects and
// rows. Each object is recorded in the database's catalog (the sys tables in its SQLite file);
// tables and views become SQLite ones, keys and checks are recorded but not enforced.
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace TalriVia.SqlServerStandin;

sealed class Tanim
{
    readonly Yurutucu _y;
    readonly Oturum _o;
    readonly SqliteConnection _c;
    readonly string _metin;

    public Tanim(Yurutucu y, Oturum o, string metin)
    {
        _y = y;
        _o = o;
        _c = o.Baglanti;
        _metin = metin;
    }

    object Skaler(string sql, params object[] p) => Katalog.Skaler(_c, sql, p);

    void Ekle(string tablo, params (string, object)[] d) => Katalog.Ekle(_c, "sys." + tablo, d);

    /// <summary>A definition as the catalog keeps it: outer parentheses dropped, then one pair put back.</summary>
    public static string Tanimi(TSqlFragment f)
    {
        while (f is ParenthesisExpression p) f = p.Expression;
        while (f is BooleanParenthesisExpression b) f = b.Expression;
        new Sql160ScriptGenerator().GenerateScript(f, out var s);
        return "(" + s + ")";
    }

    public int SemaId(string ad) => Convert.ToInt32(Skaler("SELECT schema_id FROM \"sys.schemas\" WHERE name = @p0", ad ?? "dbo")
        ?? throw new SqlHatasi(2760, "The specified schema name \"" + ad + "\" either does not exist or you do not have permission to use it."));

    int YeniNesne(string ad, int sema, int ust, string tur, string aciklama)
    {
        if (Skaler("SELECT 1 FROM \"sys.objects\" WHERE schema_id = @p0 AND name = @p1", sema, ad) != null)
            throw new SqlHatasi(2714, "There is already an object named '" + ad + "' in the database.");
        // Object ids here run in sequence from 1001, one past the highest recorded; SQL Server
        // does not hand out object ids in sequence, so nothing should count on these values
        // matching a real server's.
        int id = Convert.ToInt32(Skaler("SELECT coalesce(max(object_id), 1000) + 1 FROM \"sys.objects\""));
        string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Ekle("objects", ("name", ad), ("object_id", id), ("schema_id", sema), ("parent_object_id", ust), ("type", tur), ("type_desc", aciklama),
            ("create_date", simdi), ("modify_date", simdi), ("is_ms_shipped", 0));
        return id;
    }

    (int Id, int Sema) Nesne(SchemaObjectName n, string turler)
    {
        int sema = SemaId(n.SchemaIdentifier?.Value);
        var id = Skaler("SELECT object_id FROM \"sys.objects\" WHERE schema_id = @p0 AND name = @p1 AND instr(@p2, type) > 0", sema, n.BaseIdentifier.Value, turler);
        if (id == null) throw new SqlHatasi(208, "Invalid object name '" + string.Join(".", n.Identifiers.Select(i => i.Value)) + "'.");
        return (Convert.ToInt32(id), sema);
    }

    int KolonId(int tablo, string ad) => Convert.ToInt32(Skaler("SELECT column_id FROM \"sys.columns\" WHERE object_id = @p0 AND name = @p1", tablo, ad)
        ?? throw new SqlHatasi(1911, "Column name '" + ad + "' does not exist in the target table or view."));

    public bool Calistir(TSqlStatement d)
    {
        switch (d)
        {
            case CreateSchemaStatement s:
                if (Skaler("SELECT 1 FROM \"sys.schemas\" WHERE name = @p0", s.Name.Value) != null)
                    throw new SqlHatasi(2714, "There is already an object named '" + s.Name.Value + "' in the database.");
                Ekle("schemas", ("name", s.Name.Value), ("schema_id", Math.Max(5, Convert.ToInt32(Skaler("SELECT max(schema_id) + 1 FROM \"sys.schemas\" WHERE schema_id < 16384")))), ("principal_id", 1));
                return true;
            case CreateTypeUddtStatement u:
                {
                    var t = _y.TipCoz(u.DataType);
                    Tip(u.Name, t, u.NullableConstraint?.Nullable ?? true, false, 0);
                    return true;
                }
            case CreateTypeTableStatement tt:
                {
                    int sema = SemaId(tt.Name.SchemaIdentifier?.Value);
                    int nesne = YeniNesne("TT_" + tt.Name.BaseIdentifier.Value + "_" + Guid.NewGuid().ToString("N")[..8], sema, 0, "TT", "TYPE_TABLE");
                    Tip(tt.Name, null, false, true, nesne);
                    Kolonlar(nesne, tt.Definition.ColumnDefinitions);
                    return true;
                }
            case CreateSequenceStatement q:
                {
                    int sema = SemaId(q.Name.SchemaIdentifier?.Value);
                    var tip = q.SequenceOptions.OfType<DataTypeSequenceOption>().Select(x => _y.TipCoz(x.DataType)).FirstOrDefault() ?? SqlTip.BigInt;
                    long Secenek(SequenceOptionKind k, long v) => q.SequenceOptions.OfType<ScalarExpressionSequenceOption>().Where(x => x.OptionKind == k).Select(x => Convert.ToInt64(_y.Skaler(x.OptionValue, out _))).DefaultIfEmpty(v).First();
                    long alt = Secenek(SequenceOptionKind.MinValue, tip.Ad switch { "int" => int.MinValue, "smallint" => short.MinValue, "tinyint" => 0, _ => long.MinValue });
                    long ust = Secenek(SequenceOptionKind.MaxValue, tip.Ad switch { "int" => int.MaxValue, "smallint" => short.MaxValue, "tinyint" => 255, _ => long.MaxValue });
                    long bas = Secenek(SequenceOptionKind.Start, alt);
                    int id = YeniNesne(q.Name.BaseIdentifier.Value, sema, 0, "SO", "SEQUENCE_OBJECT");
                    Ekle("sequences", ("name", q.Name.BaseIdentifier.Value), ("object_id", id), ("schema_id", sema), ("type", "SO"), ("user_type_id", Katalog.SistemTipId(tip.Ad)),
                        ("start_value", bas), ("increment", Secenek(SequenceOptionKind.Increment, 1)), ("minimum_value", alt), ("maximum_value", ust),
                        ("is_cycling", q.SequenceOptions.Any(x => x.OptionKind == SequenceOptionKind.Cycle && !x.NoValue) ? 1 : 0), ("current_value", bas));
                    return true;
                }
            case CreateTableStatement t:
                TabloOlustur(t);
                return true;
            case AlterTableAddTableElementStatement a:
                {
                    var (id, sema) = Nesne(a.SchemaObjectName, "U");
                    foreach (var k in a.Definition.TableConstraints) Kisit(id, sema, k, null, a.ExistingRowsCheckEnforcement == ConstraintEnforcement.NoCheck);
                    // ALTER TABLE ... ADD with column definitions is refused here, though SQL
                    // Server accepts it; any constraints in the same statement have already been
                    // recorded by the time the refusal is thrown.
                    if (a.Definition.ColumnDefinitions.Count > 0) throw Ceviri.Desteklenmiyor(a);
                    return true;
                }
            case AlterTableConstraintModificationStatement m:
                {
                    var (id, _) = Nesne(m.SchemaObjectName, "U");
                    int kapali = m.ConstraintEnforcement == ConstraintEnforcement.NoCheck ? 1 : 0;
                    foreach (var tablo in new[] { "check_constraints", "foreign_keys" })
                        foreach (var ad in m.ConstraintNames)
                            Skaler("UPDATE \"sys." + tablo + "\" SET is_disabled = @p0, is_not_trusted = CASE WHEN @p0 = 1 THEN 1 ELSE is_not_trusted END WHERE parent_object_id = @p1 AND name = @p2", kapali, id, ad.Value);
                    return true;
                }
            case CreateIndexStatement x:
                {
                    var (id, _) = Nesne(x.OnName, "UV");
                    Indeks(id, x.Name.Value, x.Clustered == true, x.Unique, false, false, x.Columns.Select(k => (k.Column.MultiPartIdentifier.Identifiers.Last().Value, k.SortOrder == SortOrder.Descending)).ToList(),
                        x.IncludeColumns.Select(k => k.MultiPartIdentifier.Identifiers.Last().Value).ToList(), x.FilterPredicate == null ? null : Tanimi(x.FilterPredicate));
                    return true;
                }
            case CreateViewStatement v:
                {
                    int sema = SemaId(v.SchemaObjectName.SchemaIdentifier?.Value);
                    string sql = new Ceviri(_y).Sorgu(v.SelectStatement.QueryExpression, null, out var kolonlar);
                    int id = YeniNesne(v.SchemaObjectName.BaseIdentifier.Value, sema, 0, "V", "VIEW");
                    for (int i = 0; i < kolonlar.Count; i++)
                        Kolon(id, i + 1, v.Columns.Count > i ? v.Columns[i].Value : kolonlar[i].Ad, kolonlar[i].Tip, null, kolonlar[i].Null, false, false, false);
                    Katalog.Calistir(_c, "CREATE VIEW " + Yurutucu.Tirnak(sema == 1 ? "dbo." + v.SchemaObjectName.BaseIdentifier.Value : SemaAdi(sema) + "." + v.SchemaObjectName.BaseIdentifier.Value) + " AS " + sql);
                    Modul(id, d);
                    return true;
                }
            case CreateFunctionStatement f:
                // Every function gets the type_desc SQL_FUNCTION here, whereas SQL Server gives
                // SQL_SCALAR_FUNCTION, SQL_INLINE_TABLE_VALUED_FUNCTION or
                // SQL_TABLE_VALUED_FUNCTION to match the FN, IF and TF types chosen on this line.
                Modul(YeniNesne(f.Name.BaseIdentifier.Value, SemaId(f.Name.SchemaIdentifier?.Value), 0,
                    f.ReturnType is ScalarFunctionReturnType ? "FN" : f.ReturnType is SelectFunctionReturnType ? "IF" : "TF", "SQL_FUNCTION"), d);
                return true;
            case CreateProcedureStatement p:
                Modul(YeniNesne(p.ProcedureReference.Name.BaseIdentifier.Value, SemaId(p.ProcedureReference.Name.SchemaIdentifier?.Value), 0, "P", "SQL_STORED_PROCEDURE"), d);
                return true;
            case CreateTriggerStatement tr:
                {
                    var (ust, _) = Nesne(tr.TriggerObject.Name, "UV");
                    int id = YeniNesne(tr.Name.BaseIdentifier.Value, SemaId(tr.Name.SchemaIdentifier?.Value), ust, "TR", "SQL_TRIGGER");
                    Ekle("triggers", ("name", tr.Name.BaseIdentifier.Value), ("object_id", id), ("parent_id", ust), ("type", "TR"), ("is_disabled", 0));
                    Modul(id, d);
                    return true;
                }
            case EnableDisableTriggerStatement e:
                {
                    var (ust, _) = Nesne(e.TriggerObject.Name, "UV");
                    foreach (var ad in e.TriggerNames)
                        Skaler("UPDATE \"sys.triggers\" SET is_disabled = @p0 WHERE parent_id = @p1 AND name = @p2", e.TriggerEnforcement == TriggerEnforcement.Disable ? 1 : 0, ust, ad.BaseIdentifier.Value);
                    return true;
                }
            case DropTableStatement or DropViewStatement:
                foreach (var n in ((DropObjectsStatement)d).Objects)
                {
                    if (((DropObjectsStatement)d).IsIfExists && Skaler("SELECT tsql_object_id(@p0)", string.Join(".", n.Identifiers.Select(i => i.Value))) == null) continue;
                    bool gorunum = d is DropViewStatement;
                    var (id, sema) = Nesne(n, gorunum ? "V" : "U");
                    Katalog.Calistir(_c, "DROP " + (gorunum ? "VIEW " : "TABLE ") + Yurutucu.Tirnak(SemaAdi(sema) + "." + n.BaseIdentifier.Value));
                    // Foreign keys in other tables that point at the dropped table are not looked
                    // for; SQL Server refuses such a DROP TABLE, while this stub drops it and
                    // leaves those keys and their columns in the catalog.
                    Dusur(id);
                }
                return true;
        }
        return false;
    }

    string SemaAdi(int id) => (string)Skaler("SELECT name FROM \"sys.schemas\" WHERE schema_id = @p0", id);

    void Tip(SchemaObjectName n, SqlTip t, bool bos, bool tablo, int nesne)
    {
        int id = Math.Max(257, Convert.ToInt32(Skaler("SELECT max(user_type_id) + 1 FROM \"sys.types\"")));
        Ekle("types", ("name", n.BaseIdentifier.Value), ("system_type_id", tablo ? 243 : Katalog.SistemTipId(t.Ad)), ("user_type_id", id),
            ("schema_id", SemaId(n.SchemaIdentifier?.Value)), ("max_length", tablo ? -1 : t.Uzunluk), ("precision", t?.Hassasiyet ?? 0), ("scale", t?.Olcek ?? 0),
            ("collation_name", t != null && t.Metin ? _o.Vt.Collation : null), ("is_nullable", bos ? 1 : 0), ("is_user_defined", 1), ("is_assembly_type", 0),
            ("is_table_type", tablo ? 1 : 0), ("type_table_object_id", tablo ? nesne : null));
    }

    void Modul(int id, TSqlStatement d)
    {
        Ekle("sql_modules", ("object_id", id), ("definition", _metin.Substring(d.StartOffset, d.FragmentLength)), ("uses_ansi_nulls", _o.AnsiNulls ? 1 : 0), ("uses_quoted_identifier", _o.QuotedIdentifier ? 1 : 0));
    }

    void Kolon(int tablo, int no, string ad, SqlTip t, (int UserTypeId, string Collation)? kullanici, bool bos, bool identity, bool hesaplanan, bool rowguid)
    {
        Ekle("columns", ("object_id", tablo), ("name", ad), ("column_id", no), ("system_type_id", Katalog.SistemTipId(t.Ad)),
            ("user_type_id", kullanici?.UserTypeId ?? Katalog.SistemTipId(t.Ad)), ("max_length", t.Uzunluk), ("precision", t.Hassasiyet), ("scale", t.Olcek),
            ("collation_name", t.Metin ? t.Collation ?? kullanici?.Collation ?? _o.Vt.Collation : null), ("is_nullable", bos ? 1 : 0), ("is_rowguidcol", rowguid ? 1 : 0),
            ("is_identity", identity ? 1 : 0), ("is_computed", hesaplanan ? 1 : 0));
    }

    /// <summary>Records the columns of a table or table type; gives back their SQLite declarations.</summary>
    List<string> Kolonlar(int tablo, IList<ColumnDefinition> tanimlar)
    {
        var sqlite = new List<string>();
        var kapsam = new Kapsam();
        var kaynak = new Kaynak { Takma = null, Adlar = Array.Empty<string>(), Kolonlar = new List<Kolon>() };
        kapsam.Kaynaklar.Add(kaynak);
        int no = 0;
        foreach (var k in tanimlar.OrderBy(x => x.ComputedColumnExpression != null))
        {
            no = tanimlar.IndexOf(k) + 1;
            string ad = k.ColumnIdentifier.Value;
            bool? bos = k.Constraints.OfType<NullableConstraintDefinition>().Select(x => (bool?)x.Nullable).FirstOrDefault();
            if (k.ComputedColumnExpression != null)
            {
                string ifade = new Ceviri(_y).Ifade(k.ComputedColumnExpression, kapsam, out var ht);
                Kolon(tablo, no, ad, ht, null, bos ?? true, false, true, false);
                Ekle("computed_columns", ("object_id", tablo), ("name", ad), ("column_id", no), ("definition", Tanimi(k.ComputedColumnExpression)), ("is_persisted", k.IsPersisted ? 1 : 0));
                sqlite.Add(Yurutucu.Tirnak(ad) + " " + ht.Yakinlik + " GENERATED ALWAYS AS (" + ifade + ") STORED");
                continue;
            }
            var t = _y.TipCoz(k.DataType);
            (int, string)? kullanici = null;
            if (k.DataType is UserDataTypeReference u && Skaler("SELECT user_type_id FROM \"sys.types\" WHERE is_user_defined = 1 AND name = @p0 AND schema_id = @p1", u.Name.BaseIdentifier.Value, SemaId(u.Name.SchemaIdentifier?.Value)) is long uid)
            {
                kullanici = ((int)uid, (string)Skaler("SELECT collation_name FROM \"sys.types\" WHERE user_type_id = @p0", uid));
                bos ??= Convert.ToInt64(Skaler("SELECT is_nullable FROM \"sys.types\" WHERE user_type_id = @p0", uid)) == 1;
            }
            if (k.Collation != null) t.Collation = k.Collation.Value;
            bool identity = k.IdentityOptions != null;
            Kolon(tablo, no, ad, t, kullanici, bos ?? !(identity || k.Constraints.OfType<UniqueConstraintDefinition>().Any(x => x.IsPrimaryKey)), identity, false, k.IsRowGuidCol);
            if (identity)
                Ekle("identity_columns", ("object_id", tablo), ("name", ad), ("column_id", no),
                    ("seed_value", k.IdentityOptions.IdentitySeed == null ? 1 : Convert.ToInt64(_y.Skaler(k.IdentityOptions.IdentitySeed, out _))),
                    ("increment_value", k.IdentityOptions.IdentityIncrement == null ? 1 : Convert.ToInt64(_y.Skaler(k.IdentityOptions.IdentityIncrement, out _))), ("last_value", null));
            kaynak.Kolonlar.Add(new Kolon { Ad = ad, Tip = t });
            // Every text column compares without case in SQLite, whatever collation the column
            // declares; SQL Server honours case-sensitive and binary collations, so comparisons
            // under those collations can give different results here.
            sqlite.Add(Yurutucu.Tirnak(ad) + " " + t.Yakinlik + (t.Metin ? " COLLATE NOCASE" : ""));
        }
        return sqlite;
    }

    void TabloOlustur(CreateTableStatement t)
    {
        var n = t.SchemaObjectName;
        int sema = SemaId(n.SchemaIdentifier?.Value);
        int id = YeniNesne(n.BaseIdentifier.Value, sema, 0, "U", "USER_TABLE");
        var sqlite = Kolonlar(id, t.Definition.ColumnDefinitions);
        Katalog.Calistir(_c, "CREATE TABLE " + Yurutucu.Tirnak(SemaAdi(sema) + "." + n.BaseIdentifier.Value) + " (" + string.Join(", ", sqlite) + ")");
        foreach (var k in t.Definition.ColumnDefinitions)
        {
            foreach (var c in k.Constraints.Where(x => x is not NullableConstraintDefinition)) Kisit(id, sema, c, k.ColumnIdentifier.Value, false);
            if (k.DefaultConstraint != null) Kisit(id, sema, k.DefaultConstraint, k.ColumnIdentifier.Value, false);
        }
        foreach (var c in t.Definition.TableConstraints) Kisit(id, sema, c, null, false);
    }

    /// <summary>A PRIMARY KEY, UNIQUE, DEFAULT, CHECK or FOREIGN KEY constraint, inline (kolon) or on the table.</summary>
    void Kisit(int tablo, int sema, ConstraintDefinition k, string kolon, bool nocheck)
    {
        string ad = k.ConstraintIdentifier?.Value;
        // A generated name is built from the prefix, the schema name, the table's object id and
        // eight random hex digits, so it will not match the form SQL Server uses, which is built
        // from the table's name.
        string Otomatik(string onek) => onek + "__" + SemaAdi(sema) + "_" + tablo + "_" + Guid.NewGuid().ToString("N")[..8];
        switch (k)
        {
            case UniqueConstraintDefinition u:
                {
                    ad ??= Otomatik(u.IsPrimaryKey ? "PK" : "UQ");
                    bool kume = u.Clustered ?? (u.IsPrimaryKey && Skaler("SELECT 1 FROM \"sys.indexes\" WHERE object_id = @p0 AND type = 1", tablo) == null);
                    var kolonlar = u.Columns.Count > 0 ? u.Columns.Select(c => (c.Column.MultiPartIdentifier.Identifiers.Last().Value, c.SortOrder == SortOrder.Descending)).ToList() : new() { (kolon, false) };
                    int no = Indeks(tablo, ad, kume, true, u.IsPrimaryKey, !u.IsPrimaryKey, kolonlar, new(), null);
                    int id = YeniNesne(ad, sema, tablo, u.IsPrimaryKey ? "PK" : "UQ", u.IsPrimaryKey ? "PRIMARY_KEY_CONSTRAINT" : "UNIQUE_CONSTRAINT");
                    Ekle("key_constraints", ("name", ad), ("object_id", id), ("schema_id", sema), ("parent_object_id", tablo), ("type", u.IsPrimaryKey ? "PK" : "UQ"),
                        ("type_desc", u.IsPrimaryKey ? "PRIMARY_KEY_CONSTRAINT" : "UNIQUE_CONSTRAINT"), ("unique_index_id", no));
                    break;
                }
            case DefaultConstraintDefinition d:
                {
                    ad ??= Otomatik("DF");
                    int id = YeniNesne(ad, sema, tablo, "D", "DEFAULT_CONSTRAINT");
                    Ekle("default_constraints", ("name", ad), ("object_id", id), ("schema_id", sema), ("parent_object_id", tablo), ("type", "D"),
                        ("parent_column_id", KolonId(tablo, d.Column?.Value ?? kolon)), ("definition", Tanimi(d.Expression)));
                    break;
                }
            case CheckConstraintDefinition c:
                {
                    ad ??= Otomatik("CK");
                    int id = YeniNesne(ad, sema, tablo, "C", "CHECK_CONSTRAINT");
                    Ekle("check_constraints", ("name", ad), ("object_id", id), ("schema_id", sema), ("parent_object_id", tablo), ("type", "C"),
                        ("definition", Tanimi(c.CheckCondition)), ("is_disabled", 0), ("is_not_trusted", nocheck ? 1 : 0));
                    break;
                }
            case ForeignKeyConstraintDefinition f:
                {
                    ad ??= Otomatik("FK");
                    var (hedef, _) = Nesne(f.ReferenceTableName, "U");
                    var hedefKolonlar = f.ReferencedTableColumns.Select(c => KolonId(hedef, c.Value)).ToList();
                    if (hedefKolonlar.Count == 0)
                        hedefKolonlar = Sutunlar("SELECT ic.column_id FROM \"sys.key_constraints\" kc JOIN \"sys.index_columns\" ic ON ic.object_id = kc.parent_object_id AND ic.index_id = kc.unique_index_id WHERE kc.parent_object_id = @p0 AND kc.type = 'PK' ORDER BY ic.key_ordinal", hedef);
                    int id = YeniNesne(ad, sema, tablo, "F", "FOREIGN_KEY_CONSTRAINT");
                    static string Eylem(DeleteUpdateAction a) => a switch { DeleteUpdateAction.Cascade => "CASCADE", DeleteUpdateAction.SetNull => "SET_NULL", DeleteUpdateAction.SetDefault => "SET_DEFAULT", _ => "NO_ACTION" };
                    Ekle("foreign_keys", ("name", ad), ("object_id", id), ("schema_id", sema), ("parent_object_id", tablo), ("type", "F"), ("referenced_object_id", hedef),
                        ("is_disabled", 0), ("is_not_trusted", nocheck ? 1 : 0), ("delete_referential_action_desc", Eylem(f.DeleteAction)), ("update_referential_action_desc", Eylem(f.UpdateAction)));
                    var kaynak = f.Columns.Count > 0 ? f.Columns.Select(c => c.Value).ToList() : new() { kolon };
                    for (int i = 0; i < kaynak.Count; i++)
                        Ekle("foreign_key_columns", ("constraint_object_id", id), ("constraint_column_id", i + 1), ("parent_object_id", tablo), ("parent_column_id", KolonId(tablo, kaynak[i])),
                            ("referenced_object_id", hedef), ("referenced_column_id", hedefKolonlar[i]));
                    break;
                }
            default:
                throw Ceviri.Desteklenmiyor(k);
        }
    }

    List<int> Sutunlar(string sql, params object[] p) => Yurutucu.Sorgula(_c, sql, p).Select(x => Convert.ToInt32(x[0])).ToList();

    int Indeks(int tablo, string ad, bool kume, bool benzersiz, bool pk, bool uq, List<(string Ad, bool Azalan)> anahtarlar, List<string> dahil, string filtre)
    {
        int no = kume ? 1 : Math.Max(2, Convert.ToInt32(Skaler("SELECT coalesce(max(index_id), 1) + 1 FROM \"sys.indexes\" WHERE object_id = @p0", tablo)));
        Ekle("indexes", ("object_id", tablo), ("name", ad), ("index_id", no), ("type", kume ? 1 : 2), ("type_desc", kume ? "CLUSTERED" : "NONCLUSTERED"),
            ("is_unique", benzersiz ? 1 : 0), ("is_primary_key", pk ? 1 : 0), ("is_unique_constraint", uq ? 1 : 0), ("has_filter", filtre != null ? 1 : 0),
            ("filter_definition", filtre), ("is_hypothetical", 0));
        int sira = 0;
        foreach (var (kolon, azalan) in anahtarlar)
            Ekle("index_columns", ("object_id", tablo), ("index_id", no), ("index_column_id", ++sira), ("column_id", KolonId(tablo, kolon)), ("key_ordinal", sira), ("is_descending_key", azalan ? 1 : 0), ("is_included_column", 0));
        foreach (var kolon in dahil)
            Ekle("index_columns", ("object_id", tablo), ("index_id", no), ("index_column_id", ++sira), ("column_id", KolonId(tablo, kolon)), ("key_ordinal", 0), ("is_descending_key", 0), ("is_included_column", 1));
        return no;
    }

    /// <summary>Removes a table or view and everything recorded on it.</summary>
    void Dusur(int id)
    {
        var altlar = Sutunlar("SELECT object_id FROM \"sys.objects\" WHERE parent_object_id = @p0", id);
        altlar.Add(id);
        foreach (var x in altlar)
        {
            foreach (var t in new[] { "objects", "columns", "identity_columns", "computed_columns", "key_constraints", "default_constraints", "check_constraints", "foreign_keys", "sql_modules", "triggers", "indexes", "index_columns" })
                Skaler("DELETE FROM \"sys." + t + "\" WHERE object_id = @p0", x);
            Skaler("DELETE FROM \"sys.foreign_key_columns\" WHERE constraint_object_id = @p0", x);
        }
    }
}
