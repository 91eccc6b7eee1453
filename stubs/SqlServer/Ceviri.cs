// Stand-in for Microsoft SQL Server (stubs/SqlServer): turns T-SQL queries and expressions, as
// ScriptDom parsed them, into SQLite SQL, and works out the SQL type of every result column.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace TalriVia.SqlServerStandin;

sealed class Kolon
{
    public string Ad;
    public SqlTip Tip;
    public bool Null = true;
    public bool Identity;
}

/// <summary>A table source in a FROM clause: the alias it has in SQLite and the names it answers to.</summary>
sealed class Kaynak
{
    public string Takma;
    public string[] Adlar;
    public List<Kolon> Kolonlar;
}

sealed class Kapsam
{
    public readonly List<Kaynak> Kaynaklar = new();
    public Kapsam Ust;
}

sealed class Ceviri
{
    readonly Yurutucu _y;
    int _sayac;

    public Ceviri(Yurutucu y) { _y = y; }

    public static string Metin(string s) => "'" + s.Replace("'", "''") + "'";

    public string Sorgu(QueryExpression q, Kapsam ust, out List<Kolon> kolonlar)
    {
        switch (q)
        {
            case QuerySpecification qs:
                return Secim(qs, ust, out kolonlar);
            case QueryParenthesisExpression p:
                return "SELECT * FROM (" + Sorgu(p.QueryExpression, ust, out kolonlar) + ")" + Sirala(p.OrderByClause, null, kolonlar) + Sinir(null, p.OffsetClause);
            case BinaryQueryExpression b:
                {
                    string a = Sorgu(b.FirstQueryExpression, ust, out kolonlar), c = Sorgu(b.SecondQueryExpression, ust, out _);
                    string op = b.BinaryQueryExpressionType switch
                    {
                        BinaryQueryExpressionType.Union => b.All ? "UNION ALL" : "UNION",
                        BinaryQueryExpressionType.Except => "EXCEPT",
                        _ => "INTERSECT"
                    };
                    return "SELECT * FROM (" + a + ") " + op + " SELECT * FROM (" + c + ")" + Sirala(b.OrderByClause, null, kolonlar);
                }
        }
        throw Desteklenmiyor(q);
    }

    string Secim(QuerySpecification qs, Kapsam ust, out List<Kolon> kolonlar)
    {
        var k = new Kapsam { Ust = ust };
        string kaynak = qs.FromClause == null ? "" : " FROM " + string.Join(", ", qs.FromClause.TableReferences.Select(t => Tablo(t, k)));
        kolonlar = new List<Kolon>();
        var ogeler = new List<string>();
        foreach (var e in qs.SelectElements)
        {
            if (e is SelectStarExpression y)
            {
                string nitelik = y.Qualifier == null ? null : string.Join(".", y.Qualifier.Identifiers.Select(i => i.Value));
                var kaynaklar = k.Kaynaklar.Where(x => nitelik == null || x.Adlar.Contains(nitelik, StringComparer.OrdinalIgnoreCase)).ToList();
                // A bare * with no FROM raises 4104 with an empty name here, unlike SQL Server,
                // which reports error 263.
                if (kaynaklar.Count == 0) throw new SqlHatasi(4104, "The multi-part identifier \"" + nitelik + "\" could not be bound.");
                foreach (var x in kaynaklar)
                    foreach (var kol in x.Kolonlar)
                    {
                        ogeler.Add(x.Takma + "." + Yurutucu.Tirnak(kol.Ad) + " AS " + Yurutucu.Tirnak(kol.Ad));
                        kolonlar.Add(kol);
                    }
            }
            else if (e is SelectScalarExpression s)
            {
                string sql = Ifade(s.Expression, k, out var tip);
                string ad = s.ColumnName?.Value ?? (s.Expression is ColumnReferenceExpression c && c.MultiPartIdentifier != null ? c.MultiPartIdentifier.Identifiers.Last().Value : "");
                var kaynakKolon = s.Expression is ColumnReferenceExpression cr ? KolonBul(cr, k, out _) : null;
                ogeler.Add(sql + " AS " + Yurutucu.Tirnak(ad.Length > 0 ? ad : "c" + ogeler.Count));
                kolonlar.Add(new Kolon { Ad = ad, Tip = tip, Null = kaynakKolon?.Null ?? true, Identity = kaynakKolon?.Identity ?? false });
            }
            else throw Desteklenmiyor(e);
        }
        string sql2 = "SELECT " + (qs.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + string.Join(", ", ogeler) + kaynak;
        if (qs.WhereClause != null) sql2 += " WHERE " + Kosul(qs.WhereClause.SearchCondition, k);
        if (qs.GroupByClause != null)
            sql2 += " GROUP BY " + string.Join(", ", qs.GroupByClause.GroupingSpecifications.Select(g =>
                g is ExpressionGroupingSpecification eg ? Ifade(eg.Expression, k, out _) : throw Desteklenmiyor(g)));
        if (qs.HavingClause != null) sql2 += " HAVING " + Kosul(qs.HavingClause.SearchCondition, k);
        return sql2 + Sirala(qs.OrderByClause, k, kolonlar) + Sinir(qs.TopRowFilter, qs.OffsetClause, k);
    }

    string Sirala(OrderByClause o, Kapsam k, List<Kolon> kolonlar)
    {
        if (o == null) return "";
        return " ORDER BY " + string.Join(", ", o.OrderByElements.Select(e =>
        {
            string sql;
            // A single name is first a select-list alias, as in SQL Server; a number is a position.
            if (e.Expression is ColumnReferenceExpression c && c.MultiPartIdentifier?.Count == 1 &&
                kolonlar.Any(x => string.Equals(x.Ad, c.MultiPartIdentifier[0].Value, StringComparison.OrdinalIgnoreCase)))
                sql = Yurutucu.Tirnak(c.MultiPartIdentifier[0].Value);
            else if (e.Expression is IntegerLiteral i) sql = i.Value;
            else if (k == null) throw Desteklenmiyor(e);
            else sql = Ifade(e.Expression, k, out _);
            return sql + (e.SortOrder == SortOrder.Descending ? " DESC" : "");
        }));
    }

    string Sinir(TopRowFilter top, OffsetClause ofset, Kapsam k = null)
    {
        // Only the count of TOP is read: TOP ... PERCENT and WITH TIES are not applied here,
        // unlike SQL Server.
        if (top != null) return " LIMIT " + Ifade(top.Expression, k ?? new Kapsam(), out _);
        if (ofset != null) return " LIMIT " + Ifade(ofset.FetchExpression, k ?? new Kapsam(), out _) + " OFFSET " + Ifade(ofset.OffsetExpression, k ?? new Kapsam(), out _);
        return "";
    }

    /// <summary>A table reference of a FROM clause; its sources are added to the scope.</summary>
    public string Tablo(TableReference t, Kapsam k)
    {
        switch (t)
        {
            case NamedTableReference n:
                {
                    var (sqlite, kolonlar) = _y.TabloCoz(n.SchemaObject);
                    string takma = "t" + ++_sayac;
                    var adlar = n.Alias != null ? new[] { n.Alias.Value } : new[] { n.SchemaObject.BaseIdentifier.Value, (n.SchemaObject.SchemaIdentifier?.Value ?? "dbo") + "." + n.SchemaObject.BaseIdentifier.Value };
                    k.Kaynaklar.Add(new Kaynak { Takma = takma, Adlar = adlar, Kolonlar = kolonlar });
                    return sqlite + " AS " + takma;
                }
            case QualifiedJoin j:
                {
                    string a = Tablo(j.FirstTableReference, k), b = Tablo(j.SecondTableReference, k);
                    string tur = j.QualifiedJoinType switch
                    {
                        QualifiedJoinType.LeftOuter => " LEFT JOIN ",
                        QualifiedJoinType.RightOuter => " RIGHT JOIN ",
                        QualifiedJoinType.FullOuter => " FULL JOIN ",
                        _ => " JOIN "
                    };
                    return a + tur + b + " ON " + Kosul(j.SearchCondition, k);
                }
            case UnqualifiedJoin u when u.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin:
                return Tablo(u.FirstTableReference, k) + " CROSS JOIN " + Tablo(u.SecondTableReference, k);
            case JoinParenthesisTableReference p:
                return "(" + Tablo(p.Join, k) + ")";
            case QueryDerivedTable d:
                {
                    string sql = Sorgu(d.QueryExpression, k.Ust, out var kolonlar);
                    if (d.Columns.Count > 0)
                        kolonlar = kolonlar.Select((x, i) => new Kolon { Ad = d.Columns[i].Value, Tip = x.Tip, Null = x.Null }).ToList();
                    string takma = "t" + ++_sayac;
                    k.Kaynaklar.Add(new Kaynak { Takma = takma, Adlar = new[] { d.Alias.Value }, Kolonlar = kolonlar });
                    return "(SELECT " + string.Join(", ", kolonlar.Select((x, i) => "column" + (i + 1) + " AS " + Yurutucu.Tirnak(x.Ad))) + " FROM (VALUES(" + string.Join(",", kolonlar.Select(_ => "NULL")) + ") WHERE 0 UNION ALL " + sql + ") AS " + takma;
                }
        }
        throw Desteklenmiyor(t);
    }

    Kolon KolonBul(ColumnReferenceExpression c, Kapsam k, out string sql)
    {
        var parcalar = c.MultiPartIdentifier.Identifiers.Select(i => i.Value).ToList();
        string ad = parcalar[^1];
        string nitelik = parcalar.Count > 1 ? string.Join(".", parcalar.Take(parcalar.Count - 1).TakeLast(2)) : null;
        for (var x = k; x != null; x = x.Ust)
        {
            var bulunan = new List<(Kaynak, Kolon)>();
            foreach (var kay in x.Kaynaklar)
            {
                if (nitelik != null && !kay.Adlar.Contains(nitelik, StringComparer.OrdinalIgnoreCase)) continue;
                var kol = kay.Kolonlar.FirstOrDefault(y => string.Equals(y.Ad, ad, StringComparison.OrdinalIgnoreCase));
                if (kol != null) bulunan.Add((kay, kol));
            }
            if (bulunan.Count > 1) throw new SqlHatasi(209, "Ambiguous column name '" + ad + "'.");
            if (bulunan.Count == 1)
            {
                sql = (bulunan[0].Item1.Takma == null ? "" : bulunan[0].Item1.Takma + ".") + Yurutucu.Tirnak(bulunan[0].Item2.Ad);
                return bulunan[0].Item2;
            }
        }
        sql = null;
        return null;
    }

    public string Ifade(ScalarExpression e, Kapsam k, out SqlTip t)
    {
        switch (e)
        {
            case ColumnReferenceExpression c:
                {
                    var kol = KolonBul(c, k, out var sql);
                    if (kol == null)
                    {
                        string tam = string.Join(".", c.MultiPartIdentifier.Identifiers.Select(i => i.Value));
                        throw c.MultiPartIdentifier.Count > 1
                            ? new SqlHatasi(4104, "The multi-part identifier \"" + tam + "\" could not be bound.")
                            : new SqlHatasi(207, "Invalid column name '" + tam + "'.");
                    }
                    t = kol.Tip;
                    return sql;
                }
            case IntegerLiteral i:
                // An integer literal outside int range is typed numeric(19,0) whatever its digit
                // count, unlike SQL Server, which gives it just the precision its digits need,
                // e.g. numeric(10,0) for 3000000000.
                t = long.TryParse(i.Value, out var l) && l is >= int.MinValue and <= int.MaxValue ? SqlTip.Int : SqlTip.Coz("numeric(19,0)");
                return i.Value;
            case NumericLiteral n:
                {
                    string v = n.Value.TrimStart('+');
                    int nokta = v.IndexOf('.');
                    int olcek = nokta < 0 ? 0 : v.Length - nokta - 1, basamak = v.Replace(".", "").TrimStart('-', '0').Length;
                    t = SqlTip.Coz("numeric(" + Math.Max(olcek, Math.Max(1, basamak)) + "," + olcek + ")");
                    return v;
                }
            case RealLiteral r: t = SqlTip.Float; return r.Value;
            case MoneyLiteral m: t = SqlTip.Coz("money"); return m.Value.TrimStart('$');
            case StringLiteral s:
                t = SqlTip.Coz((s.IsNational ? "nvarchar(" : "varchar(") + Math.Max(1, s.Value.Length) + ")");
                return Metin(s.Value);
            case BinaryLiteral b:
                {
                    string hex = b.Value[2..];
                    if (hex.Length % 2 == 1) hex = "0" + hex;
                    t = SqlTip.Coz("varbinary(" + Math.Max(1, hex.Length / 2) + ")");
                    return "X'" + hex + "'";
                }
            case NullLiteral: t = SqlTip.Int; return "NULL";
            case VariableReference v:
                t = _y.DegiskenTipi(v.Name);
                return v.Name;
            case GlobalVariableExpression g:
                return _y.GenelDegisken(g.Name, out t);
            case ParenthesisExpression p:
                return "(" + Ifade(p.Expression, k, out t) + ")";
            case UnaryExpression u:
                {
                    string x = Ifade(u.Expression, k, out t);
                    return u.UnaryExpressionType switch { UnaryExpressionType.Negative => "(-" + x + ")", UnaryExpressionType.BitwiseNot => "(~" + x + ")", _ => x };
                }
            case BinaryExpression b:
                {
                    string a = Ifade(b.FirstExpression, k, out var ta), c = Ifade(b.SecondExpression, k, out var tc);
                    if (b.BinaryExpressionType == BinaryExpressionType.Add && (ta.Metin || tc.Metin))
                    {
                        t = SqlTip.Coz((ta.Unicode || tc.Unicode ? "nvarchar" : "varchar") + "(" + (ta.Uzunluk < 0 || tc.Uzunluk < 0 || ta.Uzunluk + tc.Uzunluk > 8000 ? "max" : ((ta.Uzunluk + tc.Uzunluk) / (ta.Unicode || tc.Unicode ? 2 : 1)).ToString()) + ")");
                        return "(" + a + " || " + c + ")";
                    }
                    t = Aritmetik(ta, tc, b.BinaryExpressionType);
                    string op = b.BinaryExpressionType switch
                    {
                        BinaryExpressionType.Add => "+", BinaryExpressionType.Subtract => "-", BinaryExpressionType.Multiply => "*",
                        BinaryExpressionType.Divide => "/", BinaryExpressionType.Modulo => "%", BinaryExpressionType.BitwiseAnd => "&",
                        BinaryExpressionType.BitwiseOr => "|", _ => null
                    };
                    if (op == null) return "((" + a + " | " + c + ") - (" + a + " & " + c + "))";
                    // Integer division stays integer in both; a decimal one must not be.
                    if (op == "/" && !(ta.Tamsayi && tc.Tamsayi)) a = "CAST(" + a + " AS REAL)";
                    // A division with a decimal side runs here in floating point after the CAST to
                    // REAL, unlike SQL Server, whose decimal division is exact in the precision
                    // and scale Aritmetik works out.
                    return "(" + a + " " + op + " " + c + ")";
                }
            case CastCall cc: return Donustur(Ifade(cc.Parameter, k, out var tk), tk, t = _y.TipCoz(cc.DataType));
            case ConvertCall cv: return Donustur(Ifade(cv.Parameter, k, out var tv), tv, t = _y.TipCoz(cv.DataType));
            // TRY_CAST and TRY_CONVERT share CAST's translation, so a failed conversion does not
            // give NULL as in SQL Server; SQLite's CAST of non-numeric text to INTEGER or REAL
            // gives 0.
            case TryCastCall tcc: return Donustur(Ifade(tcc.Parameter, k, out var tt), tt, t = _y.TipCoz(tcc.DataType));
            case TryConvertCall tcv: return Donustur(Ifade(tcv.Parameter, k, out var tw), tw, t = _y.TipCoz(tcv.DataType));
            case SearchedCaseExpression sc:
                {
                    SqlTip ilk = null;
                    var parcalar = sc.WhenClauses.Select(w => " WHEN " + Kosul(w.WhenExpression, k) + " THEN " + Ilk(Ifade(w.ThenExpression, k, out var x), x, w.ThenExpression, ref ilk)).ToList();
                    string son = sc.ElseExpression == null ? "" : " ELSE " + Ilk(Ifade(sc.ElseExpression, k, out var y), y, sc.ElseExpression, ref ilk);
                    t = ilk ?? SqlTip.Int;
                    return "(CASE" + string.Concat(parcalar) + son + " END)";
                }
            case SimpleCaseExpression sc:
                {
                    SqlTip ilk = null;
                    string giris = Ifade(sc.InputExpression, k, out _);
                    var parcalar = sc.WhenClauses.Select(w => " WHEN " + Ifade(w.WhenExpression, k, out _) + " THEN " + Ilk(Ifade(w.ThenExpression, k, out var x), x, w.ThenExpression, ref ilk)).ToList();
                    string son = sc.ElseExpression == null ? "" : " ELSE " + Ilk(Ifade(sc.ElseExpression, k, out var y), y, sc.ElseExpression, ref ilk);
                    t = ilk ?? SqlTip.Int;
                    return "(CASE " + giris + string.Concat(parcalar) + son + " END)";
                }
            case IIfCall ii:
                {
                    SqlTip ilk = null;
                    string a = Ilk(Ifade(ii.ThenExpression, k, out var x), x, ii.ThenExpression, ref ilk), b = Ilk(Ifade(ii.ElseExpression, k, out var y), y, ii.ElseExpression, ref ilk);
                    t = ilk ?? SqlTip.Int;
                    return "(CASE WHEN " + Kosul(ii.Predicate, k) + " THEN " + a + " ELSE " + b + " END)";
                }
            case CoalesceExpression co:
                {
                    SqlTip ilk = null;
                    var l2 = co.Expressions.Select(x => Ilk(Ifade(x, k, out var y), y, x, ref ilk)).ToList();
                    t = ilk ?? SqlTip.Int;
                    return "coalesce(" + string.Join(", ", l2) + ")";
                }
            case NullIfExpression ni:
                return "nullif(" + Ifade(ni.FirstExpression, k, out t) + ", " + Ifade(ni.SecondExpression, k, out _) + ")";
            case ScalarSubquery sq:
                {
                    string sql = Sorgu(sq.QueryExpression, k, out var kolonlar);
                    t = kolonlar[0].Tip;
                    return "(" + sql + ")";
                }
            case LeftFunctionCall lf:
                return "substr(" + Ifade(lf.Parameters[0], k, out t) + ", 1, " + Ifade(lf.Parameters[1], k, out _) + ")";
            case RightFunctionCall rf:
                {
                    string x = Ifade(rf.Parameters[0], k, out t), n = Ifade(rf.Parameters[1], k, out _);
                    return "(CASE WHEN " + n + " >= length(" + x + ") THEN " + x + " ELSE substr(" + x + ", -" + n + ") END)";
                }
            case ParameterlessCall pc:
                switch (pc.ParameterlessCallType)
                {
                    case ParameterlessCallType.CurrentTimestamp: t = SqlTip.Coz("datetime"); return "tsql_simdi('datetime')";
                    // SYSTEM_USER gives the fixed text 'sa' and each other parameterless call here
                    // gives 'dbo', unlike SQL Server, which returns the session's actual login or
                    // database user.
                    default: t = SqlTip.SysName; return pc.ParameterlessCallType == ParameterlessCallType.SystemUser ? "'sa'" : "'dbo'";
                }
            case NextValueForExpression nv:
                return _y.SiradakiDeger(nv.SequenceName, out t);
            case FunctionCall f:
                return Islev(f, k, out t);
        }
        throw Desteklenmiyor(e);
    }

    // The type of a CASE or COALESCE is its first branch that is not a bare NULL.
    static string Ilk(string sql, SqlTip t, ScalarExpression e, ref SqlTip ilk)
    {
        if (ilk == null && e is not NullLiteral) ilk = t;
        return sql;
    }

    static int Sira(SqlTip t) => t.Ad switch
    {
        "float" => 9, "real" => 8, "decimal" or "numeric" or "money" => 7, "bigint" => 6, "int" => 5, "smallint" => 4, "tinyint" => 3, "bit" => 2, _ => 1
    };

    static (int, int) HassasiyetOlcek(SqlTip t) => t.Ad switch
    {
        "bigint" => (19, 0), "int" => (10, 0), "smallint" => (5, 0), "tinyint" => (3, 0), "bit" => (1, 0), _ => (t.Hassasiyet, t.Olcek)
    };

    /// <summary>The result type of arithmetic, by SQL Server's precedence and decimal rules.</summary>
    static SqlTip Aritmetik(SqlTip a, SqlTip b, BinaryExpressionType op)
    {
        if (Sira(a) <= 1 && Sira(b) <= 1) return SqlTip.Int;
        var ust = Sira(a) >= Sira(b) ? a : b;
        if (!ust.Ondalik && ust.Ad != "money") return ust.Ad == "bit" ? SqlTip.Int : ust;
        var (p1, s1) = HassasiyetOlcek(a);
        var (p2, s2) = HassasiyetOlcek(b);
        int p, s;
        switch (op)
        {
            case BinaryExpressionType.Multiply: p = p1 + p2 + 1; s = s1 + s2; break;
            case BinaryExpressionType.Divide: s = Math.Max(6, s1 + p2 + 1); p = p1 - s1 + s2 + s; break;
            default: s = Math.Max(s1, s2); p = Math.Max(p1 - s1, p2 - s2) + s + 1; break;
        }
        if (p > 38) { s = Math.Max(Math.Min(s, 6), s - (p - 38)); p = 38; }
        return SqlTip.Coz("decimal(" + p + "," + s + ")");
    }

    /// <summary>CAST/CONVERT: SQLite's own conversion where it matches, and the target type for the result.</summary>
    public static string Donustur(string sql, SqlTip kaynak, SqlTip hedef)
    {
        if (hedef.Tamsayi) return "CAST(" + sql + " AS INTEGER)";
        if (hedef.Ad == "bit") return "(CASE WHEN " + sql + " IS NULL THEN NULL WHEN " + sql + " IN ('true','TRUE','True') THEN 1 WHEN CAST(" + sql + " AS REAL) <> 0 THEN 1 ELSE 0 END)";
        // The result is a floating-point REAL rounded to the target scale, unlike SQL Server,
        // which holds a decimal exactly, so high precisions lose digits here.
        if (hedef.Ondalik) return "round(CAST(" + sql + " AS REAL), " + hedef.Olcek + ")";
        if (hedef.Kayan) return "CAST(" + sql + " AS REAL)";
        // A float converted to text keeps SQLite's form, so 1.0 becomes '1.0', unlike SQL Server's
        // default style, which gives '1'.
        if (hedef.Metin)
            return kaynak.Ondalik ? "printf('%." + kaynak.Olcek + "f', " + sql + ")" : kaynak.Metin || kaynak.Tarihsel ? sql : "CAST(" + sql + " AS TEXT)";
        if (hedef.Ikili) return "CAST(" + sql + " AS BLOB)";
        if (hedef.Ad == "date") return "substr(" + sql + ", 1, 10)";
        if (hedef.Ad == "uniqueidentifier") return "upper(" + sql + ")";
        return sql;
    }

    string Islev(FunctionCall f, Kapsam k, out SqlTip t)
    {
        string ad = f.FunctionName.Value.ToUpperInvariant();
        var p = f.Parameters;
        var tipler = new List<SqlTip>();
        var a = p.Select(x =>
        {
            if (x is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard }) { tipler.Add(SqlTip.Int); return "*"; }
            string s = Ifade(x, k, out var tx);
            tipler.Add(tx);
            return s;
        }).ToList();
        string Arg(int i) => i < a.Count ? a[i] : "NULL";
        string ayri = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        switch (ad)
        {
            case "COUNT": case "COUNT_BIG":
                t = ad == "COUNT" ? SqlTip.Int : SqlTip.BigInt;
                return "count(" + ayri + a[0] + ")";
            case "SUM": case "AVG":
                t = tipler[0].Ondalik || tipler[0].Ad == "money" ? SqlTip.Coz("decimal(38," + tipler[0].Olcek + ")") : tipler[0].Kayan ? SqlTip.Float : tipler[0].Ad == "bigint" ? SqlTip.BigInt : SqlTip.Int;
                return ad == "SUM" ? "sum(" + ayri + a[0] + ")" : t.Tamsayi ? "CAST(avg(" + ayri + a[0] + ") AS INTEGER)" : "avg(" + ayri + a[0] + ")";
            case "MIN": case "MAX": t = tipler[0]; return ad.ToLowerInvariant() + "(" + a[0] + ")";
            case "ISNULL": t = p[0] is NullLiteral ? tipler[1] : tipler[0]; return "ifnull(" + a[0] + ", " + a[1] + ")";
            case "SERVERPROPERTY": t = SqlTip.Coz("sql_variant"); return "tsql_serverproperty(" + a[0] + ")";
            case "DATABASEPROPERTYEX": t = SqlTip.Coz("sql_variant"); return "tsql_databasepropertyex(" + a[0] + ", " + a[1] + ")";
            case "DB_ID": t = SqlTip.Int; return "tsql_db_id(" + Arg(0) + ")";
            case "DB_NAME": t = SqlTip.SysName; return "tsql_db_name(" + Arg(0) + ")";
            case "OBJECT_ID": t = SqlTip.Int; return "tsql_object_id(" + a[0] + ")";
            case "OBJECT_NAME": t = SqlTip.SysName; return "tsql_object_name(" + a[0] + ")";
            case "OBJECT_SCHEMA_NAME": t = SqlTip.SysName; return "tsql_object_schema_name(" + a[0] + ")";
            case "SCHEMA_NAME": t = SqlTip.SysName; return "tsql_schema_name(" + Arg(0) + ")";
            case "SCHEMA_ID": t = SqlTip.Int; return "tsql_schema_id(" + Arg(0) + ")";
            case "TYPE_NAME": t = SqlTip.SysName; return "tsql_type_name(" + a[0] + ")";
            case "GETDATE": t = SqlTip.Coz("datetime"); return "tsql_simdi('datetime')";
            case "GETUTCDATE": t = SqlTip.Coz("datetime"); return "tsql_simdi('utc')";
            case "SYSDATETIME": t = SqlTip.Coz("datetime2(7)"); return "tsql_simdi('datetime2')";
            case "SYSUTCDATETIME": t = SqlTip.Coz("datetime2(7)"); return "tsql_simdi('utc')";
            case "SYSDATETIMEOFFSET": t = SqlTip.Coz("datetimeoffset(7)"); return "tsql_simdi('datetimeoffset')";
            case "NEWID": t = SqlTip.Coz("uniqueidentifier"); return "tsql_newid()";
            case "LEN": t = SqlTip.Int; return "length(rtrim(" + a[0] + "))";
            case "DATALENGTH": t = SqlTip.Int; return tipler[0].Unicode ? "(length(" + a[0] + ") * 2)" : "length(CAST(" + a[0] + " AS BLOB))";
            case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "TRIM": t = tipler[0]; return ad.ToLowerInvariant() + "(" + a[0] + ")";
            case "SUBSTRING": t = tipler[0]; return "substr(" + a[0] + ", " + a[1] + ", " + a[2] + ")";
            // SQLite's replace matches case exactly, unlike SQL Server's REPLACE under a
            // case-insensitive default collation, where REPLACE('Abc','a','x') gives 'xbc'.
            case "REPLACE": t = tipler[0]; return "replace(" + a[0] + ", " + a[1] + ", " + a[2] + ")";
            // A third start-position argument is dropped and instr matches case exactly, unlike
            // SQL Server's CHARINDEX, which begins at that position and follows the collation.
            case "CHARINDEX": t = SqlTip.Int; return "instr(" + a[1] + ", " + a[0] + ")";
            case "ABS": t = tipler[0]; return "abs(" + a[0] + ")";
            // A third ROUND argument is ignored, so ROUND(x, n, 1) rounds here where SQL Server
            // truncates.
            case "ROUND": t = tipler[0]; return "round(" + a[0] + ", " + a[1] + ")";
            case "YEAR": case "MONTH": case "DAY":
                t = SqlTip.Int;
                return "CAST(strftime('" + (ad == "YEAR" ? "%Y" : ad == "MONTH" ? "%m" : "%d") + "', " + a[0] + ") AS INTEGER)";
            case "CONCAT": t = SqlTip.NVarCharMax; return "(" + string.Join(" || ", a.Select(x => "coalesce(" + x + ", '')")) + ")";
            // The optional quote-character argument is ignored and input longer than 128
            // characters is still bracketed, unlike SQL Server, which uses that character and
            // returns NULL past 128.
            case "QUOTENAME": t = SqlTip.Coz("nvarchar(258)"); return "('[' || replace(" + a[0] + ", ']', ']]') || ']')";
        }
        throw new SqlHatasi(195, "'" + f.FunctionName.Value + "' is not a recognized built-in function name.");
    }

    public string Kosul(BooleanExpression b, Kapsam k)
    {
        switch (b)
        {
            case BooleanComparisonExpression c:
                {
                    // COLLATE NOCASE folds only ASCII letters and trailing spaces still count,
                    // unlike SQL Server's default collation, where 'a' = 'A ' is true.
                    string a = Ifade(c.FirstExpression, k, out var ta), d = Ifade(c.SecondExpression, k, out var td);
                    string op = c.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
                        BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=", _ => "<>"
                    };
                    // Text compares without case, as under the server's default collation.
                    return "(" + a + " " + op + " " + d + (ta.Metin || td.Metin ? " COLLATE NOCASE" : "") + ")";
                }
            case BooleanBinaryExpression bb:
                return "(" + Kosul(bb.FirstExpression, k) + (bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + Kosul(bb.SecondExpression, k) + ")";
            case BooleanNotExpression n: return "(NOT " + Kosul(n.Expression, k) + ")";
            case BooleanParenthesisExpression p: return "(" + Kosul(p.Expression, k) + ")";
            case BooleanIsNullExpression i: return "(" + Ifade(i.Expression, k, out _) + (i.IsNot ? " IS NOT NULL)" : " IS NULL)");
            case InPredicate ip:
                {
                    string x = Ifade(ip.Expression, k, out var tx);
                    string liste = ip.Subquery != null ? Sorgu(ip.Subquery.QueryExpression, k, out _) : string.Join(", ", ip.Values.Select(v => Ifade(v, k, out _)));
                    return "(" + x + (tx.Metin ? " COLLATE NOCASE" : "") + (ip.NotDefined ? " NOT IN (" : " IN (") + liste + "))";
                }
            case LikePredicate lp:
                // SQLite's LIKE knows only % and _, so a [a-z] set in the pattern matches
                // literally here, unlike SQL Server.
                return "(" + Ifade(lp.FirstExpression, k, out _) + (lp.NotDefined ? " NOT LIKE " : " LIKE ") + Ifade(lp.SecondExpression, k, out _) +
                       (lp.EscapeExpression != null ? " ESCAPE " + Ifade(lp.EscapeExpression, k, out _) : "") + ")";
            case BooleanTernaryExpression bt:
                return "(" + Ifade(bt.FirstExpression, k, out _) + (bt.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? " NOT BETWEEN " : " BETWEEN ") +
                       Ifade(bt.SecondExpression, k, out _) + " AND " + Ifade(bt.ThirdExpression, k, out _) + ")";
            case ExistsPredicate ep: return "EXISTS (" + Sorgu(ep.Subquery.QueryExpression, k, out _) + ")";
        }
        throw Desteklenmiyor(b);
    }

    /// <summary>
    /// A construct with no translation here, such as CROSS APPLY, raises error 102 even where SQL
    /// Server would run it.
    /// </summary>
    public static SqlHatasi Desteklenmiyor(TSqlFragment f) =>
        new(102, "Incorrect syntax near '" + (f.FirstTokenIndex >= 0 && f.ScriptTokenStream != null ? f.ScriptTokenStream[f.FirstTokenIndex].Text : f.GetType().Name) + "' (the SQL Server stand-in does not run " + f.GetType().Name + ").");
}
