// Stand-in for Microsoft SQL Server (stubs/SqlServer): runs one batch or RPC, statement by
// statement, and writes its answer as TDS tokens.
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace TalriVia.SqlServerStandin;

/// <summary>
/// Parses a batch with ScriptDom and runs each statement: queries go to SQLite on the session's
/// connection, while variables, sessions and database commands are handled here, with results,
/// messages and DONE tokens sent through TdsYanit.
/// </summary>
sealed class Yurutucu
{
    readonly Oturum _o;
    readonly Sunucu _s;
    readonly TdsYanit _y;
    readonly Dictionary<string, (SqlTip Tip, object Deger)> _p;
    readonly byte _done;
    readonly HashSet<string> _doldurulacak = new(StringComparer.OrdinalIgnoreCase);
    string _metin;

    public Yurutucu(Oturum o, TdsYanit y, Dictionary<string, (SqlTip, object)> parametreler, byte done)
    {
        _o = o;
        _s = o.Sunucu;
        _y = y;
        _p = parametreler ?? new Dictionary<string, (SqlTip, object)>(StringComparer.OrdinalIgnoreCase);
        _done = done;
    }

    public static string Tirnak(string ad) => "\"" + ad.Replace("\"", "\"\"") + "\"";

    public void Calistir(string sql)
    {
        try
        {
            // Any error ends the rest of the batch, while SQL Server goes on to the next statement
            // after most statement-level errors.
            Parti(sql);
        }
        catch (SqlHatasi h) { _y.Mesaj(true, h.No, 1, h.Sinif, h.Message, Environment.MachineName); }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            // Errors other than SqlHatasi go out as 50000, severity 16, not as SQL Server's own
            // error number.
            _y.Mesaj(true, 50000, 1, 16, e.Message, Environment.MachineName);
        }
        if (_done == 0xFD) _y.Bitti((ushort)(_y.HataVar ? 0x02 : 0), 0, 0);
        else if (_y.HataVar) _y.Bitti(0x02, 0, 0, _done);
    }

    void Parti(string sql)
    {
        // INSERT BULK is the client's own statement (ScriptDom does not take its options): the
        // rows follow in a bulk-load message.
        var toplu = System.Text.RegularExpressions.Regex.Match(sql, @"^\s*insert\s+bulk\s+(.+?)\s*\(", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (toplu.Success)
        {
            var (sema, ad) = Katalog.AdCoz(toplu.Groups[1].Value);
            var (sqlite, kolonlar) = TabloCoz(sema, ad, true);
            // The WITH options of INSERT BULK, such as CHECK_CONSTRAINTS, KEEP_NULLS or
            // FIRE_TRIGGERS, are not read.
            _o.BekleyenToplu = (akis, yanit) => TopluYukle(akis, sqlite, sema + "." + ad, kolonlar);
            Bitti(0);
            return;
        }
        var agac = new TSql160Parser(true).Parse(new StringReader(sql), out var hatalar);
        // Every parse error is reported as 102, with only the first message.
        if (hatalar.Count > 0) throw new SqlHatasi(102, hatalar[0].Message);
        _metin = sql;
        // GO splits batches here, whereas SQL Server rejects GO, which only client tools handle.
        foreach (var parti in ((TSqlScript)agac).Batches)
            foreach (var d in parti.Statements) Deyim(d);
    }

    void Bitti(ushort komut, long? satir = null)
    {
        if (satir != null) _o.SonSatirSayisi = (int)satir.Value;
        _y.Bitti((ushort)(0x01 | (satir != null ? 0x10 : 0)), komut, satir ?? 0, _done);
    }

    void Deyim(TSqlStatement d)
    {
        switch (d)
        {
            case SelectStatement s when s.Into == null:
                {
                    var c = new Ceviri(this);
                    string sql = c.Sorgu(s.QueryExpression, null, out var kolonlar);
                    Sonuc(sql, kolonlar);
                    break;
                }
            case PrintStatement p:
                {
                    object v = Skaler(p.Expression, out _);
                    _y.Mesaj(false, 0, 1, 0, Convert.ToString(v, CultureInfo.InvariantCulture), Environment.MachineName);
                    break;
                }
            case UseStatement u:
                {
                    var vt = _s.BulGerekli(u.DatabaseName.Value);
                    // Only the ENVCHANGE is sent; SQL Server also sends info message 5701 about
                    // the changed database context.
                    _y.Ortam(1, vt.Ad, _o.Vt.Ad);
                    _o.Vt = vt;
                    break;
                }
            case PredicateSetStatement ps:
                // Only FMTONLY, ANSI_NULLS and QUOTED_IDENTIFIER are kept; NOCOUNT and the rest
                // are accepted and ignored, so row counts are still sent, unlike SQL Server.
                if (ps.Options.HasFlag(SetOptions.FmtOnly)) _o.FmtOnly = ps.IsOn;
                if (ps.Options.HasFlag(SetOptions.AnsiNulls)) _o.AnsiNulls = ps.IsOn;
                if (ps.Options.HasFlag(SetOptions.QuotedIdentifier)) _o.QuotedIdentifier = ps.IsOn;
                break;
            case InsertStatement i:
                SatirEkle(i.InsertSpecification);
                break;
            case UpdateStatement u when u.UpdateSpecification.FromClause == null:
                {
                    var c = new Ceviri(this);
                    var k = new Kapsam();
                    string tablo = c.Tablo(u.UpdateSpecification.Target, k);
                    string sql = "UPDATE " + tablo + " SET " + string.Join(", ", u.UpdateSpecification.SetClauses.Select(x => x is AssignmentSetClause a && a.AssignmentKind == AssignmentKind.Equals
                        ? Tirnak(a.Column.MultiPartIdentifier.Identifiers.Last().Value) + " = " + c.Ifade(a.NewValue, k, out _) : throw Ceviri.Desteklenmiyor(x)));
                    if (u.UpdateSpecification.WhereClause != null) sql += " WHERE " + c.Kosul(u.UpdateSpecification.WhereClause.SearchCondition, k);
                    Bitti(0xC5, CalistirSayi(sql));
                    break;
                }
            case DeleteStatement dl when dl.DeleteSpecification.FromClause == null:
                {
                    var c = new Ceviri(this);
                    var k = new Kapsam();
                    string sql = "DELETE FROM " + c.Tablo(dl.DeleteSpecification.Target, k);
                    if (dl.DeleteSpecification.WhereClause != null) sql += " WHERE " + c.Kosul(dl.DeleteSpecification.WhereClause.SearchCondition, k);
                    Bitti(0xC4, CalistirSayi(sql));
                    break;
                }
            // SET ROWCOUNT, SET TRANSACTION ISOLATION LEVEL and the other SET forms here are
            // accepted without effect.
            case SetOnOffStatement or SetRowCountStatement or SetTransactionIsolationLevelStatement:
                break;
            case DeclareVariableStatement dv:
                foreach (var e in dv.Declarations)
                {
                    var t = TipCoz(e.DataType);
                    _p[e.VariableName.Value] = (t, e.Value == null ? null : Degerler.Donustur(Skaler(e.Value, out _), t));
                }
                break;
            case SetVariableStatement sv:
                {
                    var t = DegiskenTipi(sv.Variable.Name);
                    _p[sv.Variable.Name] = (t, Degerler.Donustur(Skaler(sv.Expression, out _), t));
                    break;
                }
            case IfStatement i:
                {
                    var c = new Ceviri(this);
                    object v = Calistir1("SELECT CASE WHEN " + c.Kosul(i.Predicate, new Kapsam()) + " THEN 1 ELSE 0 END");
                    var dal = Convert.ToInt64(v) == 1 ? i.ThenStatement : i.ElseStatement;
                    if (dal != null) Deyim(dal);
                    break;
                }
            case BeginEndBlockStatement b:
                foreach (var x in b.StatementList.Statements) Deyim(x);
                break;
            case ExecuteStatement e:
                Yurut(e.ExecuteSpecification.ExecutableEntity);
                break;
            case CreateDatabaseStatement c:
                VtOlustur(c);
                Bitti(0);
                break;
            case DropDatabaseStatement dd:
                foreach (var ad in dd.Databases) VtSil(ad.Value);
                Bitti(0);
                break;
            case AlterDatabaseSetStatement a:
                VtDegistir(a);
                Bitti(0);
                break;
            case BackupDatabaseStatement bd:
                Yedek.Al(this, _o, _y, bd);
                Bitti(0);
                break;
            case RestoreStatement rs when rs.Kind == RestoreStatementKind.Database:
                Yedek.Yukle(this, _o, _y, rs);
                Bitti(0);
                break;
            case RestoreStatement rs when rs.Kind is RestoreStatementKind.HeaderOnly or RestoreStatementKind.FileListOnly:
                {
                    var (kolonlar, satirlar) = Yedek.Bilgi(this, rs);
                    Gonder(kolonlar, satirlar);
                    break;
                }
            case KillStatement k:
                Kill(Convert.ToInt32(Skaler(k.Parameter, out _)));
                Bitti(0);
                break;
            default:
                if (!DigerDeyim(d)) throw Ceviri.Desteklenmiyor(d);
                break;
        }
    }

    bool DigerDeyim(TSqlStatement d)
    {
        if (!new Tanim(this, _o, _metin).Calistir(d)) return false;
        Bitti(0);
        return true;
    }

    /// <summary>INSERT: each row is made whole here (identity, defaults), then stored with its values in their column types.</summary>
    void SatirEkle(InsertSpecification spec)
    {
        var hedef = (NamedTableReference)spec.Target;
        var (sqlite, kolonlar) = TabloCoz(hedef.SchemaObject);
        var c = _o.Baglanti;
        var id = Katalog.Skaler(c, "SELECT tsql_object_id(@p0)", string.Join(".", hedef.SchemaObject.Identifiers.Select(i => "[" + i.Value + "]")));
        var kimlik = Sorgula(c, "SELECT name, seed_value, increment_value, last_value FROM \"sys.identity_columns\" WHERE object_id = @p0", id).FirstOrDefault();
        var varsayilan = Sorgula(c, "SELECT c.name, d.definition FROM \"sys.default_constraints\" d JOIN \"sys.columns\" c ON c.object_id = d.parent_object_id AND c.column_id = d.parent_column_id WHERE d.parent_object_id = @p0", id)
            .ToDictionary(x => (string)x[0], x => (string)x[1], StringComparer.OrdinalIgnoreCase);
        var hesaplanan = Sorgula(c, "SELECT name FROM \"sys.columns\" WHERE object_id = @p0 AND is_computed = 1", id).Select(x => (string)x[0]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var adlar = spec.Columns.Count > 0 ? spec.Columns.Select(x => x.MultiPartIdentifier.Identifiers.Last().Value).ToList()
            : kolonlar.Where(k => !hesaplanan.Contains(k.Ad) && !k.Identity).Select(k => k.Ad).ToList();
        var satirlar = new List<object[]>();
        object bos = new();
        if (spec.InsertSource is ValuesInsertSource v)
            foreach (var satir in v.RowValues) satirlar.Add(satir.ColumnValues.Select(x => x is DefaultLiteral ? bos : Skaler(x, out _)).ToArray());
        else if (spec.InsertSource is SelectInsertSource s)
        {
            string sql = new Ceviri(this).Sorgu(s.Select, null, out var kaynak);
            using var k = Komut(sql);
            using var r = k.ExecuteReader();
            while (r.Read()) satirlar.Add(Enumerable.Range(0, kaynak.Count).Select(i => Degerler.Donustur(r.IsDBNull(i) ? null : r.GetValue(i), kaynak[i].Tip)).ToArray());
        }
        else throw Ceviri.Desteklenmiyor(spec.InsertSource);
        long? son = kimlik == null ? null : kimlik[3] as long?;
        foreach (var satir in satirlar)
        {
            var deger = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < adlar.Count; i++) if (satir[i] != bos) deger[adlar[i]] = satir[i];
            foreach (var kol in kolonlar.Where(k => !deger.ContainsKey(k.Ad) && !hesaplanan.Contains(k.Ad)))
            {
                if (kol.Identity) deger[kol.Ad] = son = son == null ? (long)kimlik[1] : son + (long)kimlik[2];
                else if (varsayilan.TryGetValue(kol.Ad, out var tanim))
                    deger[kol.Ad] = Skaler(new TSql160Parser(true).ParseExpression(new StringReader(tanim), out _), out _);
            }
            // An explicit value for the identity column is taken without SET IDENTITY_INSERT ON,
            // where SQL Server raises error 544.
            if (kimlik != null && deger.TryGetValue((string)kimlik[0], out var kv) && kv != null)
            {
                long x = Convert.ToInt64(kv);
                son = son == null || ((long)kimlik[2] > 0 ? x > son : x < son) ? x : son;
            }
            var dolu = kolonlar.Where(k => deger.ContainsKey(k.Ad)).ToList();
            using var ek = new SqliteCommand("INSERT INTO " + sqlite + " (" + string.Join(", ", dolu.Select(k => Tirnak(k.Ad))) + ") VALUES (" + string.Join(", ", dolu.Select((_, i) => "@p" + i)) + ")", c);
            for (int i = 0; i < dolu.Count; i++) ek.Parameters.AddWithValue("@p" + i, Degerler.Depola(Degerler.Donustur(deger[dolu[i].Ad], dolu[i].Tip), dolu[i].Tip));
            ek.ExecuteNonQuery();
        }
        if (kimlik != null && satirlar.Count > 0)
        {
            Katalog.Skaler(c, "UPDATE \"sys.identity_columns\" SET last_value = @p0 WHERE object_id = @p1", son, id);
            _o.SonKimlik = son;
        }
        Bitti(0xC3, satirlar.Count);
    }

    /// <summary>The rows of a bulk-load message (COLMETADATA, ROW…, DONE), stored as sent, identity values included.</summary>
    long TopluYukle(Stream akis, string sqlite, string tablo, List<Kolon> kolonlar)
    {
        var r = new BinaryReader(akis, System.Text.Encoding.Unicode);
        if (r.ReadByte() != 0x81) throw new SqlHatasi(4804, "While reading current row from host, a premature end-of-message was encountered.");
        var gelen = new List<(string Ad, SqlTip Tip)>();
        for (int i = r.ReadUInt16(); i > 0; i--)
        {
            r.ReadUInt32();
            r.ReadUInt16();
            var t = TdsOkur.TipOku(r);
            gelen.Add((TdsOkur.BVarchar(r), t));
        }
        var hedef = gelen.Select(g => kolonlar.FirstOrDefault(k => string.Equals(k.Ad, g.Ad, StringComparison.OrdinalIgnoreCase))
            ?? throw new SqlHatasi(207, "Invalid column name '" + g.Ad + "'.")).ToList();
        var c = _o.Baglanti;
        long n = 0;
        long? enBuyuk = null;
        var kimlik = hedef.FirstOrDefault(k => k.Identity);
        using (var tx = c.BeginTransaction())
        {
            while (r.ReadByte() == 0xD1)
            {
                using var ek = new SqliteCommand("INSERT INTO " + sqlite + " (" + string.Join(", ", hedef.Select(k => Tirnak(k.Ad))) + ") VALUES (" + string.Join(", ", hedef.Select((_, i) => "@p" + i)) + ")", c, tx);
                for (int i = 0; i < gelen.Count; i++)
                {
                    object v = Degerler.Donustur(TdsOkur.DegerOku(r, gelen[i].Tip), hedef[i].Tip);
                    if (hedef[i] == kimlik && v != null) enBuyuk = Math.Max(enBuyuk ?? long.MinValue, Convert.ToInt64(v));
                    ek.Parameters.AddWithValue("@p" + i, Degerler.Depola(v, hedef[i].Tip));
                }
                ek.ExecuteNonQuery();
                n++;
            }
            tx.Commit();
        }
        if (enBuyuk != null)
            Katalog.Skaler(c, "UPDATE \"sys.identity_columns\" SET last_value = max(coalesce(last_value, @p0), @p0) WHERE object_id = tsql_object_id(@p1)", enBuyuk, tablo);
        return n;
    }

    public static List<object[]> Sorgula(SqliteConnection c, string sql, params object[] p)
    {
        using var k = new SqliteCommand(sql, c);
        for (int i = 0; i < p.Length; i++) k.Parameters.AddWithValue("@p" + i, p[i] ?? DBNull.Value);
        using var r = k.ExecuteReader();
        var l = new List<object[]>();
        while (r.Read())
        {
            var s = new object[r.FieldCount];
            r.GetValues(s);
            l.Add(s.Select(x => x is DBNull ? null : x).ToArray());
        }
        return l;
    }

    void Yurut(ExecutableEntity e)
    {
        if (e is ExecutableStringList l)
        {
            string metin = string.Concat(l.Strings.Select(s => s is StringLiteral sl ? sl.Value : Convert.ToString(_p[((VariableReference)s).Name].Deger)));
            // The inner batch shares this batch's variables, whereas in SQL Server dynamic SQL
            // neither sees the caller's variables nor leaks its own.
            new Yurutucu(_o, _y, _p, _done).Parti(metin);
            return;
        }
        var p = (ExecutableProcedureReference)e;
        string ad = p.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value.ToLowerInvariant();
        var parametreler = p.Parameters.Select((x, i) => (x.Variable?.Name ?? "@" + i, (SqlTip)null, Skaler(x.ParameterValue, out _))).ToList();
        Yordam(ad, parametreler);
    }

    /// <summary>A system procedure called by RPC or EXEC.</summary>
    public void Yordam(string ad, List<(string Ad, SqlTip Tip, object Deger)> parametreler)
    {
        try
        {
            // Parameters come by name (RPC) or by position (EXEC).
            object P(string n, int i) => parametreler.FirstOrDefault(x => string.Equals(x.Ad, n, StringComparison.OrdinalIgnoreCase)).Deger ?? (i < parametreler.Count ? parametreler[i].Deger : null);
            switch (ad)
            {
                case "sp_detach_db":
                    {
                        var vt = _s.BulGerekli(Convert.ToString(P("@dbname", 0)));
                        if (vt.Id <= 4) throw new SqlHatasi(7940, "System databases master, model, msdb, and tempdb cannot be detached.");
                        if (_s.VtOturumlari(vt).Any()) throw new SqlHatasi(3703, "Cannot detach the database '" + vt.Ad + "' because it is currently in use.");
                        _s.Ayir(vt);
                        break;
                    }
                case "sp_tablecollations_100":
                    {
                        // SqlBulkCopy asks it for the collation of each column of the target, in column order.
                        var (sema, tablo) = Katalog.AdCoz(Convert.ToString(P("@object", 0)));
                        var (_, kolonlar) = TabloCoz(sema, tablo, true);
                        Gonder(Katalog.Kolonlar("colid int, name sysname, tds_collation_100 binary(5), collation_name sysname"),
                            kolonlar.Select((k, i) => new object[] { i + 1, k.Ad, k.Tip.Metin ? k.Tip.CollationBaytlari : null, k.Tip.Metin ? k.Tip.Collation ?? _o.Vt.Collation : null }).ToList());
                        break;
                    }
                default:
                    throw new SqlHatasi(2812, "Could not find stored procedure '" + ad + "'.");
            }
        }
        catch (Exception e) { _y.Mesaj(true, (e as SqlHatasi)?.No ?? 50000, 1, (e as SqlHatasi)?.Sinif ?? 16, e.Message, Environment.MachineName); }
    }

    // ---------- databases ----------

    void VtOlustur(CreateDatabaseStatement c)
    {
        string ad = c.DatabaseName.Value;
        if (c.AttachMode == AttachMode.None)
        {
            _s.Olustur(ad, c.Collation?.Value);
            return;
        }
        var dosyalar = c.FileGroups.SelectMany(g => g.FileDeclarations).Concat(c.LogOn)
            .Select(f => f.Options.OfType<FileNameFileDeclarationOption>().First().OSFileName.Value).ToList();
        _s.Ekle(ad, dosyalar, c.AttachMode != AttachMode.Attach);
    }

    void VtSil(string ad)
    {
        var vt = _s.Bul(ad) ?? throw new SqlHatasi(3701, "Cannot drop the database '" + ad + "', because it does not exist or you do not have permission.");
        if (vt.Id <= 4) throw new SqlHatasi(3708, "Cannot drop the database '" + vt.Ad + "' because it is a system database.");
        if (_s.VtOturumlari(vt).Any()) throw new SqlHatasi(3702, "Cannot drop database \"" + vt.Ad + "\" because it is currently in use.");
        _s.Sil(vt);
    }

    /// <summary>Ends the other sessions in a database, as WITH ROLLBACK IMMEDIATE does.</summary>
    void Kov(Vt vt, bool hemen)
    {
        var digerleri = _s.VtOturumlari(vt).Where(x => x != _o).ToList();
        // Without a termination clause, SQL Server waits for the other sessions to leave; here the
        // change fails at once with 5070.
        if (digerleri.Count > 0 && !hemen)
            throw new SqlHatasi(5070, "Database state cannot be changed while other users are using the database '" + vt.Ad + "'");
        foreach (var x in digerleri) { x.Kes(); x.BaglantiyiBirak(); }
    }

    void VtDegistir(AlterDatabaseSetStatement a)
    {
        var vt = a.UseCurrent ? _o.Vt : _s.BulGerekli(a.DatabaseName.Value);
        // Any termination clause, NO_WAIT and ROLLBACK AFTER included, evicts at once, whereas in
        // SQL Server NO_WAIT fails when others are present and ROLLBACK AFTER waits first.
        bool hemen = a.Termination != null;
        foreach (var s in a.Options)
        {
            switch (s)
            {
                case RecoveryDatabaseOption r:
                    vt.Kurtarma = r.Value switch { RecoveryDatabaseOptionKind.Simple => "SIMPLE", RecoveryDatabaseOptionKind.BulkLogged => "BULK_LOGGED", _ => "FULL" };
                    break;
                case LiteralDatabaseOption u when u.OptionKind == DatabaseOptionKind.CompatibilityLevel:
                    {
                        int n = int.Parse(u.Value.Value);
                        if (n is < 100 or > 160 || n % 10 != 0) throw new SqlHatasi(15048, "Valid values of the database compatibility level are 100, 110, 120, 130, 140, 150, or 160.");
                        vt.Uyumluluk = n;
                        break;
                    }
                default:
                    switch (s.OptionKind)
                    {
                        case DatabaseOptionKind.SingleUser: Kov(vt, hemen); vt.Erisim = "SINGLE_USER"; break;
                        case DatabaseOptionKind.RestrictedUser: vt.Erisim = "RESTRICTED_USER"; break;
                        case DatabaseOptionKind.MultiUser: vt.Erisim = "MULTI_USER"; break;
                        case DatabaseOptionKind.Offline: Kov(vt, hemen); vt.Durum = "OFFLINE"; break;
                        case DatabaseOptionKind.Online: vt.Durum = "ONLINE"; break;
                    }
                    break;
            }
        }
        _s.Kaydet();
    }

    void Kill(int id)
    {
        if (id == _o.Id) throw new SqlHatasi(6104, "Cannot use KILL to kill your own process.");
        Oturum x;
        lock (_s.Oturumlar) x = _s.Oturumlar.FirstOrDefault(o => o.Id == id);
        if (x == null) throw new SqlHatasi(6106, "Process ID " + id + " is not an active process ID.");
        x.Kes();
        x.BaglantiyiBirak();
    }

    // ---------- queries ----------

    /// <summary>Resolves a table or view name to its SQLite name and its typed columns.</summary>
    public (string, List<Kolon>) TabloCoz(SchemaObjectName n) => TabloCoz(n.SchemaIdentifier?.Value ?? "dbo", n.BaseIdentifier.Value, n.SchemaIdentifier != null);

    (string, List<Kolon>) TabloCoz(string sema, string ad, bool semali)
    {
        if (sema.Equals("sys", StringComparison.OrdinalIgnoreCase) && Katalog.SunucuGorunumleri.TryGetValue(ad, out var tanim))
        {
            string tam = "sys." + ad.ToLowerInvariant();
            _doldurulacak.Add(tam);
            return ("temp." + Tirnak(tam), Katalog.Kolonlar(tanim));
        }
        var vtTablo = VtTablosu(sema, ad);
        if (vtTablo.Item1 != null) return vtTablo;
        throw new SqlHatasi(208, "Invalid object name '" + (semali ? sema + "." + ad : ad) + "'.");
    }

    /// <summary>A table or view of the current database, or one of its catalog views.</summary>
    (string, List<Kolon>) VtTablosu(string sema, string ad)
    {
        var c = _o.Baglanti;
        if (sema.Equals("sys", StringComparison.OrdinalIgnoreCase))
            return Katalog.VtGorunumleri.TryGetValue(ad, out var g) ? (Tirnak("sys." + ad.ToLowerInvariant()), Katalog.Kolonlar(g.Kolonlar)) : (null, null);
        var nesne = Sorgula(c, "SELECT o.object_id, s.name, o.name FROM \"sys.objects\" o JOIN \"sys.schemas\" s ON s.schema_id = o.schema_id WHERE s.name = @p0 AND o.name = @p1 AND o.type IN ('U', 'V')", sema, ad).FirstOrDefault();
        if (nesne == null) return (null, null);
        var kolonlar = Sorgula(c, "SELECT c.name, t.name, c.max_length, c.precision, c.scale, c.collation_name, c.is_nullable, c.is_identity FROM \"sys.columns\" c JOIN \"sys.types\" t ON t.user_type_id = c.system_type_id WHERE c.object_id = @p0 ORDER BY c.column_id", nesne[0])
            .Select(x => new Kolon { Ad = (string)x[0], Tip = SqlTip.Katalogdan((string)x[1], Convert.ToInt32(x[2]), Convert.ToInt32(x[3]), Convert.ToInt32(x[4]), (string)x[5]), Null = (long)x[6] == 1, Identity = (long)x[7] == 1 }).ToList();
        return (Tirnak(nesne[1] + "." + nesne[2]), kolonlar);
    }

    /// <summary>NEXT VALUE FOR a sequence of the current database: called for each row, typed as the sequence.</summary>
    public string SiradakiDeger(SchemaObjectName n, out SqlTip t)
    {
        string ad = (n.SchemaIdentifier?.Value ?? "dbo") + "." + n.BaseIdentifier.Value;
        var q = Sorgula(_o.Baglanti, "SELECT q.object_id, t.name FROM \"sys.sequences\" q JOIN \"sys.types\" t ON t.user_type_id = q.user_type_id WHERE q.object_id = tsql_object_id(@p0)", ad).FirstOrDefault()
            ?? throw new SqlHatasi(208, "Invalid object name '" + ad + "'.");
        t = SqlTip.Coz((string)q[1]);
        return "tsql_next_value(" + q[0] + ")";
    }

    public SqlTip DegiskenTipi(string ad)
    {
        if (_p.TryGetValue(ad, out var p)) return p.Tip ?? Degerler.Tipi(p.Deger);
        throw new SqlHatasi(137, "Must declare the scalar variable \"" + ad + "\".");
    }

    public string GenelDegisken(string ad, out SqlTip t)
    {
        switch (ad.ToUpperInvariant())
        {
            case "@@SPID": t = SqlTip.SmallInt; return _o.Id.ToString();
            // @@ERROR and @@TRANCOUNT always give 0, not the last error number or the open
            // transaction count.
            case "@@TRANCOUNT": case "@@ERROR": t = SqlTip.Int; return "0";
            case "@@ROWCOUNT": t = SqlTip.Int; return _o.SonSatirSayisi.ToString();
            case "@@SERVERNAME": t = SqlTip.SysName; return Ceviri.Metin(Environment.MachineName);
            case "@@VERSION": t = SqlTip.Coz("nvarchar(300)"); return Ceviri.Metin("Microsoft SQL Server (" + Sunucu.Surum + ") - TalriVia stand-in, " + Sunucu.Edition);
            case "@@IDENTITY": t = SqlTip.Coz("numeric(38,0)"); return _o.SonKimlik?.ToString() ?? "NULL";
        }
        throw new SqlHatasi(137, "Must declare the scalar variable \"" + ad + "\".");
    }

    public SqlTip TipCoz(DataTypeReference d)
    {
        if (d is SqlDataTypeReference s)
            return SqlTip.Yap(s.SqlDataTypeOption.ToString().ToLowerInvariant(), s.Parameters.Select(p => p is MaxLiteral ? "max" : p.Value).ToArray());
        var u = (UserDataTypeReference)d;
        var t = KullaniciTipi(u.Name);
        return t ?? SqlTip.Yap(u.Name.BaseIdentifier.Value.ToLowerInvariant(), u.Parameters.Select(p => p is MaxLiteral ? "max" : p.Value).ToArray());
    }

    SqlTip KullaniciTipi(SchemaObjectName ad)
    {
        var x = Sorgula(_o.Baglanti, "SELECT b.name, t.max_length, t.precision, t.scale, t.collation_name FROM \"sys.types\" t JOIN \"sys.types\" b ON b.user_type_id = t.system_type_id JOIN \"sys.schemas\" s ON s.schema_id = t.schema_id WHERE t.is_user_defined = 1 AND t.is_table_type = 0 AND t.name = @p0 AND s.name = @p1",
            ad.BaseIdentifier.Value, ad.SchemaIdentifier?.Value ?? "dbo").FirstOrDefault();
        return x == null ? null : SqlTip.Katalogdan((string)x[0], Convert.ToInt32(x[1]), Convert.ToInt32(x[2]), Convert.ToInt32(x[3]), (string)x[4]);
    }

    public object Skaler(ScalarExpression e, out SqlTip t)
    {
        string sql = new Ceviri(this).Ifade(e, new Kapsam(), out t);
        return Degerler.Donustur(Calistir1("SELECT " + sql), t);
    }

    SqliteCommand Komut(string sql)
    {
        var k = new SqliteCommand(sql, _o.Baglanti);
        foreach (var ad in _doldurulacak) Katalog.SunucuGorunumuDoldur(_o, ad);
        _doldurulacak.Clear();
        foreach (var (ad, (tip, deger)) in _p)
            if (sql.Contains(ad, StringComparison.OrdinalIgnoreCase)) k.Parameters.AddWithValue(ad, Degerler.Depola(deger, tip));
        return k;
    }

    object Calistir1(string sql)
    {
        using var k = Komut(sql);
        return k.ExecuteScalar();
    }

    int CalistirSayi(string sql)
    {
        using var k = Komut(sql);
        return k.ExecuteNonQuery();
    }

    /// <summary>Runs a query in SQLite and sends its rows, each value in its column's SQL type.</summary>
    void Sonuc(string sql, List<Kolon> kolonlar)
    {
        var satirlar = new List<object[]>();
        if (!_o.FmtOnly)
        {
            using var k = Komut(sql);
            using var r = k.ExecuteReader();
            while (r.Read())
            {
                var s = new object[kolonlar.Count];
                for (int i = 0; i < s.Length; i++) s[i] = Degerler.Donustur(r.IsDBNull(i) ? null : r.GetValue(i), kolonlar[i].Tip);
                satirlar.Add(s);
            }
        }
        Gonder(kolonlar, satirlar);
    }

    void Gonder(List<Kolon> kolonlar, List<object[]> satirlar)
    {
        _y.Kolonlar(kolonlar);
        foreach (var s in satirlar) _y.Satir(kolonlar, s);
        Bitti(0xC1, satirlar.Count);
    }
}

/// <summary>Values between SQLite's storage and the SQL types.</summary>
static class Degerler
{
    static readonly string[] TarihBicimleri = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyyMMdd", "yyyy-MM-dd HH:mm:ss.FFFFFFF zzz" };

    /// <summary>A value read from SQLite (or a parameter) as the .NET kind of the SQL type.</summary>
    public static object Donustur(object v, SqlTip t)
    {
        if (v == null || v is DBNull) return null;
        var ic = CultureInfo.InvariantCulture;
        switch (t.Ad)
        {
            case "int": case "bigint": case "smallint": case "tinyint":
                {
                    long l = v is string s ? long.Parse(s, ic) : v is double d ? (long)d : Convert.ToInt64(v, ic);
                    // Out-of-range values wrap around, where SQL Server raises arithmetic overflow
                    // error 8115.
                    return t.Ad == "int" ? (int)l : t.Ad == "smallint" ? (short)l : t.Ad == "tinyint" ? (byte)l : l;
                }
            case "bit": return v is string b ? b == "1" || b.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(v, ic) != 0;
            case "decimal": case "numeric": return Math.Round(v is string ds ? decimal.Parse(ds, NumberStyles.Float, ic) : Convert.ToDecimal(v, ic), t.Olcek, MidpointRounding.AwayFromZero);
            case "float": return Convert.ToDouble(v, ic);
            case "real": return Convert.ToSingle(v, ic);
            case "date": case "datetime": case "datetime2":
                {
                    var d = v is DateTime dt ? dt : v is DateTimeOffset dto ? dto.DateTime : DateTime.ParseExact(Convert.ToString(v, ic).Trim(), TarihBicimleri, ic, DateTimeStyles.None);
                    return t.Ad == "date" ? d.Date : d;
                }
            case "time":
                {
                    if (v is TimeSpan ts) return ts;
                    if (v is DateTime dt) return dt.TimeOfDay;
                    string s = Convert.ToString(v, ic).Trim();
                    return s.Length > 10 && s[4] == '-' ? DateTime.ParseExact(s, TarihBicimleri, ic).TimeOfDay : TimeSpan.Parse(s, ic);
                }
            case "datetimeoffset":
                return v is DateTimeOffset o ? o : v is DateTime dt2 ? new DateTimeOffset(dt2, TimeSpan.Zero) : DateTimeOffset.Parse(Convert.ToString(v, ic), ic);
            case "uniqueidentifier": return v is Guid g ? g : v is byte[] gb ? new Guid(gb) : Guid.Parse(Convert.ToString(v, ic));
        }
        if (t.Ikili) return v is byte[] by ? by : v is Guid g2 ? g2.ToByteArray() : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, ic));
        return Metin(v);
    }

    public static string Metin(object v) => v switch
    {
        string s => s,
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.'),
        bool b => b ? "1" : "0",
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    /// <summary>A .NET value in the form SQLite keeps it: dates as sortable text, GUIDs as text.</summary>
    public static object Depola(object v, SqlTip t) => v switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString(t?.Ad == "date" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture),
        TimeSpan ts => ts.ToString("hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture),
        Guid g => g.ToString().ToUpperInvariant(),
        decimal m => (double)m,
        bool b => b ? 1 : 0,
        _ => v
    };

    public static SqlTip Tipi(object v) => v switch
    {
        int => SqlTip.Int, long => SqlTip.BigInt, short => SqlTip.SmallInt, byte => SqlTip.TinyInt, bool => SqlTip.Bit,
        double => SqlTip.Float, decimal => SqlTip.Coz("decimal(38,10)"), DateTime => SqlTip.Coz("datetime2(7)"), byte[] => SqlTip.Coz("varbinary(max)"),
        Guid => SqlTip.Coz("uniqueidentifier"), _ => SqlTip.NVarCharMax
    };
}
