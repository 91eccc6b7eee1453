// Stand-in for Microsoft SQL Server (stubs/SqlServer): the TDS layer, packets, tokens, and the
// SQL types as they go over the wire.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace TalriVia.SqlServerStandin;

/// <summary>A SQL type as SQL Server declares it; Uzunluk is max_length in bytes, -1 for max.</summary>
sealed class SqlTip
{
    public string Ad;
    public int Uzunluk;
    public byte Hassasiyet;
    public byte Olcek;
    public string Collation;
    /// <summary>A fixed-length wire type (INT4 and the like): its values carry no length byte.</summary>
    public bool Sabit;

    public static readonly SqlTip Int = Coz("int"), BigInt = Coz("bigint"), SmallInt = Coz("smallint"),
        TinyInt = Coz("tinyint"), Bit = Coz("bit"), Float = Coz("float"), SysName = Coz("nvarchar(128)"),
        NVarCharMax = Coz("nvarchar(max)");

    public bool Metin => Ad is "nvarchar" or "nchar" or "varchar" or "char";
    public bool Unicode => Ad is "nvarchar" or "nchar";
    public bool Ikili => Ad is "varbinary" or "binary";
    public bool Tamsayi => Ad is "int" or "bigint" or "smallint" or "tinyint";
    public bool Ondalik => Ad is "decimal" or "numeric";
    public bool Kayan => Ad is "float" or "real";
    public bool Tarihsel => Ad is "date" or "time" or "datetime" or "datetime2" or "datetimeoffset";

    /// <summary>Parses a declaration such as nvarchar(100), decimal(18,2), datetime2(3) or varbinary(max).</summary>
    public static SqlTip Coz(string metin)
    {
        metin = metin.Trim().ToLowerInvariant().Replace(" ", "");
        string ad = metin, arg = null;
        int p = metin.IndexOf('(');
        if (p > 0) { ad = metin[..p]; arg = metin[(p + 1)..].TrimEnd(')'); }
        return Yap(ad, arg?.Split(','));
    }

    public static SqlTip Yap(string ad, string[] arg)
    {
        string a0 = arg != null && arg.Length > 0 ? arg[0] : null;
        int Sayi(string s, int v) => s == null ? v : s == "max" ? -1 : int.Parse(s, CultureInfo.InvariantCulture);
        switch (ad)
        {
            case "sysname": return new SqlTip { Ad = "nvarchar", Uzunluk = 256 };
            case "nvarchar": case "nchar": { int n = Sayi(a0, ad == "nchar" ? 1 : 1); return new SqlTip { Ad = ad, Uzunluk = n < 0 ? -1 : n * 2 }; }
            case "varchar": case "char": case "varbinary": case "binary": return new SqlTip { Ad = ad, Uzunluk = Sayi(a0, 1) };
            // ntext and xml become plain nvarchar(max) here, and text and image below become
            // varchar(max) and varbinary(max), so a column's declared type does not survive into
            // the catalog; SQL Server keeps each of these as its own type.
            case "ntext": case "xml": return new SqlTip { Ad = "nvarchar", Uzunluk = -1 };
            case "text": return new SqlTip { Ad = "varchar", Uzunluk = -1 };
            case "image": return new SqlTip { Ad = "varbinary", Uzunluk = -1 };
            case "decimal": case "numeric":
                {
                    byte h = (byte)Sayi(a0, 18), o = (byte)Sayi(arg != null && arg.Length > 1 ? arg[1] : null, 0);
                    return new SqlTip { Ad = ad, Hassasiyet = h, Olcek = o, Uzunluk = OndalikUzunluk(h) };
                }
            // money and smallmoney come back as decimal(19,4) and decimal(10,4); SQL Server keeps
            // money (8 bytes) and smallmoney (4 bytes) as their own types, which have their own
            // wire formats.
            case "money": return new SqlTip { Ad = "decimal", Hassasiyet = 19, Olcek = 4, Uzunluk = 9 };
            case "smallmoney": return new SqlTip { Ad = "decimal", Hassasiyet = 10, Olcek = 4, Uzunluk = 9 };
            case "int": return new SqlTip { Ad = ad, Uzunluk = 4, Hassasiyet = 10 };
            case "bigint": return new SqlTip { Ad = ad, Uzunluk = 8, Hassasiyet = 19 };
            case "smallint": return new SqlTip { Ad = ad, Uzunluk = 2, Hassasiyet = 5 };
            case "tinyint": return new SqlTip { Ad = ad, Uzunluk = 1, Hassasiyet = 3 };
            case "bit": return new SqlTip { Ad = ad, Uzunluk = 1, Hassasiyet = 1 };
            case "float": return new SqlTip { Ad = a0 != null && Sayi(a0, 53) <= 24 ? "real" : "float", Uzunluk = a0 != null && Sayi(a0, 53) <= 24 ? 4 : 8, Hassasiyet = 53 };
            case "real": return new SqlTip { Ad = ad, Uzunluk = 4, Hassasiyet = 24 };
            // smalldatetime is widened to datetime here; in SQL Server it stays its own 4-byte
            // type, rounded to the minute.
            case "datetime": case "smalldatetime": return new SqlTip { Ad = "datetime", Uzunluk = 8, Hassasiyet = 23, Olcek = 3 };
            case "date": return new SqlTip { Ad = ad, Uzunluk = 3, Hassasiyet = 10 };
            case "time": case "datetime2": case "datetimeoffset":
                {
                    byte o = (byte)Sayi(a0, 7);
                    return new SqlTip { Ad = ad, Olcek = o, Uzunluk = ad == "time" ? 5 : ad == "datetime2" ? 8 : 10, Hassasiyet = (byte)((ad == "time" ? 8 : ad == "datetime2" ? 19 : 26) + o + (o > 0 ? 1 : 0)) };
                }
            case "uniqueidentifier": return new SqlTip { Ad = ad, Uzunluk = 16 };
            // timestamp and rowversion become plain binary(8), so nothing fills or bumps the value
            // when a row changes, as SQL Server does for a rowversion column.
            case "timestamp": case "rowversion": return new SqlTip { Ad = "binary", Uzunluk = 8 };
            // sql_variant is treated as nvarchar text here, so each value's own base type is lost;
            // SQL Server keeps that type with every sql_variant value.
            case "sql_variant": return new SqlTip { Ad = "nvarchar", Uzunluk = 8000 };
            // An unknown type name gives varbinary(max) here, where SQL Server raises an error
            // saying it cannot find the data type.
            default: return new SqlTip { Ad = "varbinary", Uzunluk = -1 };
        }
    }

    /// <summary>A column's type from the catalog: the system type's name with max_length, precision and scale.</summary>
    public static SqlTip Katalogdan(string ad, int uzunluk, int hassasiyet, int olcek, string collation)
    {
        var t = ad switch
        {
            "nvarchar" or "nchar" => Coz(ad + "(" + (uzunluk < 0 ? "max" : (uzunluk / 2).ToString()) + ")"),
            "varchar" or "char" or "varbinary" or "binary" => Coz(ad + "(" + (uzunluk < 0 ? "max" : uzunluk.ToString()) + ")"),
            "decimal" or "numeric" => Coz(ad + "(" + hassasiyet + "," + olcek + ")"),
            "time" or "datetime2" or "datetimeoffset" => Coz(ad + "(" + olcek + ")"),
            _ => Coz(ad)
        };
        t.Collation = collation;
        return t;
    }

    static int OndalikUzunluk(int h) => h <= 9 ? 5 : h <= 19 ? 9 : h <= 28 ? 13 : 17;

    public override string ToString() => Ad switch
    {
        "nvarchar" or "nchar" => Ad + "(" + (Uzunluk < 0 ? "max" : (Uzunluk / 2).ToString()) + ")",
        "varchar" or "char" or "varbinary" or "binary" => Ad + "(" + (Uzunluk < 0 ? "max" : Uzunluk.ToString()) + ")",
        "decimal" or "numeric" => Ad + "(" + Hassasiyet + "," + Olcek + ")",
        "time" or "datetime2" or "datetimeoffset" => Ad + "(" + Olcek + ")",
        _ => Ad
    };

    /// <summary>The SQLite affinity that a column of this type is stored with.</summary>
    public string Yakinlik => Tamsayi || Ad == "bit" ? "INTEGER" : Ondalik || Kayan ? "REAL" : Ikili ? "BLOB" : "TEXT";

    // A varchar's bytes follow its collation's code page: 1254 for Turkish, 1252 otherwise.
    public byte[] CollationBaytlari => Collation != null && Collation.StartsWith("Turkish", StringComparison.OrdinalIgnoreCase)
        ? new byte[] { 0x1F, 0x04, 0xD0, 0x00, 0x00 } : new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public Encoding Kodlama => Unicode ? Encoding.Unicode : Encoding.GetEncoding(CollationBaytlari[0] == 0x1F ? 1254 : 1252);
}

/// <summary>Reads one TDS message (its packets joined) and writes replies split into packets.</summary>
sealed class TdsAkisi
{
    readonly Stream _s;
    public int PaketBoyutu = 4096;

    public TdsAkisi(Stream s) { _s = s; }

    public (byte Tur, byte[] Veri)? MesajOku()
    {
        var veri = new MemoryStream();
        var baslik = new byte[8];
        while (true)
        {
            if (!TamOku(baslik)) return null;
            int uzunluk = BinaryPrimitives.ReadUInt16BigEndian(baslik.AsSpan(2));
            var govde = new byte[uzunluk - 8];
            if (!TamOku(govde)) return null;
            veri.Write(govde);
            if ((baslik[1] & 0x01) != 0) return (baslik[0], veri.ToArray());
        }
    }

    bool TamOku(byte[] b)
    {
        int n = 0;
        while (n < b.Length)
        {
            int k = _s.Read(b, n, b.Length - n);
            if (k <= 0) return false;
            n += k;
        }
        return true;
    }

    public void Gonder(byte tur, byte[] veri)
    {
        int parca = PaketBoyutu - 8, i = 0;
        byte no = 1;
        do
        {
            int n = Math.Min(parca, veri.Length - i);
            var p = new byte[n + 8];
            p[0] = tur;
            p[1] = (byte)(i + n >= veri.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
            p[6] = no++;
            Array.Copy(veri, i, p, 8, n);
            _s.Write(p);
            i += n;
        } while (i < veri.Length);
        _s.Flush();
    }
}

/// <summary>Builds the tokens of one reply.</summary>
sealed class TdsYanit
{
    public readonly MemoryStream Akis = new();
    public readonly BinaryWriter W;
    public bool HataVar;

    public TdsYanit() { W = new BinaryWriter(Akis, Encoding.Unicode); }

    public static void BVarchar(BinaryWriter w, string s) { s ??= ""; w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
    public static void UsVarchar(BinaryWriter w, string s) { s ??= ""; w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    public void Ortam(byte tur, string yeni, string eski)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write(tur); BVarchar(w, yeni); BVarchar(w, eski);
        W.Write((byte)0xE3); W.Write((ushort)m.Length); W.Write(m.ToArray());
    }

    public void Mesaj(bool hata, int no, byte durum, byte sinif, string metin, string sunucu)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        // The message always carries an empty procedure name and line number 1; SQL Server sends
        // the procedure and the actual line in the batch where the message arose.
        w.Write(no); w.Write(durum); w.Write(sinif); UsVarchar(w, metin); BVarchar(w, sunucu); BVarchar(w, ""); w.Write(1);
        W.Write((byte)(hata ? 0xAA : 0xAB)); W.Write((ushort)m.Length); W.Write(m.ToArray());
        if (hata) HataVar = true;
    }

    public void Bitti(ushort durum, ushort komut, long satir, byte token = 0xFD)
    {
        W.Write(token); W.Write(durum); W.Write(komut); W.Write(satir);
    }

    public void Kolonlar(IReadOnlyList<Kolon> kolonlar)
    {
        W.Write((byte)0x81);
        W.Write((ushort)kolonlar.Count);
        foreach (var k in kolonlar)
        {
            W.Write(0);
            W.Write((ushort)(k.Null ? 0x09 : 0x08 | (k.Identity ? 0x10 : 0)));
            TipYaz(W, k.Tip, Sabit(k));
            BVarchar(W, k.Ad);
        }
    }

    public void Satir(IReadOnlyList<Kolon> kolonlar, object[] degerler)
    {
        W.Write((byte)0xD1);
        for (int i = 0; i < kolonlar.Count; i++) DegerYaz(W, kolonlar[i].Tip, degerler[i], Sabit(kolonlar[i]));
    }

    // A NOT NULL integer, bit, float or datetime column goes out as the fixed-length type, whose
    // values carry no length byte, as SQL Server sends it; the client reads it so.
    static bool Sabit(Kolon k) => !k.Null && (k.Tip.Tamsayi || k.Tip.Kayan || k.Tip.Ad is "bit" or "datetime");

    public static void TipYaz(BinaryWriter w, SqlTip t, bool sabit = false)
    {
        if (sabit)
        {
            w.Write((byte)(t.Ad switch { "tinyint" => 0x30, "smallint" => 0x34, "int" => 0x38, "bigint" => 0x7F, "bit" => 0x32, "real" => 0x3B, "float" => 0x3E, _ => 0x3D }));
            return;
        }
        switch (t.Ad)
        {
            case "int": case "bigint": case "smallint": case "tinyint": w.Write((byte)0x26); w.Write((byte)t.Uzunluk); break;
            case "bit": w.Write((byte)0x68); w.Write((byte)1); break;
            case "float": case "real": w.Write((byte)0x6D); w.Write((byte)t.Uzunluk); break;
            case "decimal": case "numeric": w.Write((byte)(t.Ad == "decimal" ? 0x6A : 0x6C)); w.Write((byte)17); w.Write(t.Hassasiyet); w.Write(t.Olcek); break;
            case "datetime": w.Write((byte)0x6F); w.Write((byte)8); break;
            case "date": w.Write((byte)0x28); break;
            case "time": w.Write((byte)0x29); w.Write(t.Olcek); break;
            case "datetime2": w.Write((byte)0x2A); w.Write(t.Olcek); break;
            case "datetimeoffset": w.Write((byte)0x2B); w.Write(t.Olcek); break;
            case "uniqueidentifier": w.Write((byte)0x24); w.Write((byte)16); break;
            default:
                w.Write((byte)(t.Ad switch { "nvarchar" => 0xE7, "nchar" => 0xEF, "varchar" => 0xA7, "char" => 0xAF, "binary" => 0xAD, _ => 0xA5 }));
                w.Write((ushort)(t.Uzunluk < 0 ? 0xFFFF : t.Uzunluk));
                if (t.Metin) w.Write(t.CollationBaytlari);
                break;
        }
    }

    /// <summary>Writes a value that is already of the type's .NET kind (see Degerler.Donustur).</summary>
    public static void DegerYaz(BinaryWriter w, SqlTip t, object v, bool sabit = false)
    {
        bool bos = v == null || v is DBNull;
        if (sabit)
        {
            var m = new MemoryStream();
            DegerYaz(new BinaryWriter(m), t, bos ? 0 : v);
            w.Write(m.ToArray(), 1, (int)m.Length - 1);
            return;
        }
        switch (t.Ad)
        {
            case "int": case "bigint": case "smallint": case "tinyint":
                if (bos) { w.Write((byte)0); break; }
                w.Write((byte)t.Uzunluk);
                long l = Convert.ToInt64(v);
                if (t.Uzunluk == 1) w.Write((byte)l); else if (t.Uzunluk == 2) w.Write((short)l); else if (t.Uzunluk == 4) w.Write((int)l); else w.Write(l);
                break;
            case "bit": if (bos) w.Write((byte)0); else { w.Write((byte)1); w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0)); } break;
            case "float": case "real":
                if (bos) { w.Write((byte)0); break; }
                w.Write((byte)t.Uzunluk);
                if (t.Uzunluk == 4) w.Write(Convert.ToSingle(v)); else w.Write(Convert.ToDouble(v));
                break;
            case "decimal": case "numeric":
                {
                    if (bos) { w.Write((byte)0); break; }
                    decimal d = Math.Round(Convert.ToDecimal(v), t.Olcek, MidpointRounding.AwayFromZero);
                    var b = BigInteger.Abs(new BigInteger(d * Ondalik.Us(t.Olcek)));
                    int n = t.Uzunluk - 1;
                    w.Write((byte)(n + 1)); w.Write((byte)(d < 0 ? 0 : 1));
                    var m = new byte[n];
                    b.TryWriteBytes(m, out _, isUnsigned: true);
                    w.Write(m);
                    break;
                }
            case "datetime":
                {
                    if (bos) { w.Write((byte)0); break; }
                    var d = (DateTime)v;
                    w.Write((byte)8); w.Write((d.Date - new DateTime(1900, 1, 1)).Days); w.Write((uint)Math.Round(d.TimeOfDay.Ticks * 3 / 100000.0));
                    break;
                }
            case "date":
                if (bos) { w.Write((byte)0); break; }
                w.Write((byte)3); Gun(w, ((DateTime)v).Date);
                break;
            case "time": case "datetime2": case "datetimeoffset":
                {
                    if (bos) { w.Write((byte)0); break; }
                    int zb = t.Olcek <= 2 ? 3 : t.Olcek <= 4 ? 4 : 5;
                    DateTime an; short ofset = 0;
                    if (v is DateTimeOffset o) { an = o.UtcDateTime; ofset = (short)o.Offset.TotalMinutes; }
                    else if (v is TimeSpan ts) an = new DateTime(ts.Ticks);
                    else an = (DateTime)v;
                    w.Write((byte)(zb + (t.Ad == "time" ? 0 : 3) + (t.Ad == "datetimeoffset" ? 2 : 0)));
                    long birim = an.TimeOfDay.Ticks / (long)Math.Pow(10, 7 - t.Olcek);
                    var zm = new byte[8];
                    BinaryPrimitives.WriteInt64LittleEndian(zm, birim);
                    w.Write(zm, 0, zb);
                    if (t.Ad != "time") Gun(w, an.Date);
                    if (t.Ad == "datetimeoffset") w.Write(ofset);
                    break;
                }
            case "uniqueidentifier":
                if (bos) { w.Write((byte)0); break; }
                w.Write((byte)16); w.Write(((Guid)v).ToByteArray());
                break;
            default:
                {
                    byte[] b = bos ? null : v as byte[] ?? t.Kodlama.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    if (t.Uzunluk >= 0)
                    {
                        if (b == null) { w.Write((ushort)0xFFFF); break; }
                        if (t.Ad is "char" or "nchar" or "binary" && b.Length < t.Uzunluk)
                        {
                            var dolu = new byte[t.Uzunluk];
                            Array.Copy(b, dolu, b.Length);
                            if (t.Metin) for (int i = b.Length; i < dolu.Length; i++) dolu[i] = t.Unicode && (i % 2 == 1) ? (byte)0 : (byte)' ';
                            b = dolu;
                        }
                        w.Write((ushort)b.Length); w.Write(b);
                    }
                    else if (b == null) w.Write(ulong.MaxValue);
                    else
                    {
                        // PLP: total length, one chunk, then the zero terminator.
                        w.Write((ulong)b.Length);
                        if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                        w.Write(0);
                    }
                    break;
                }
        }
    }

    static void Gun(BinaryWriter w, DateTime d)
    {
        int g = (d - DateTime.MinValue).Days;
        w.Write((byte)g); w.Write((byte)(g >> 8)); w.Write((byte)(g >> 16));
    }

    public byte[] Baytlar() { W.Flush(); return Akis.ToArray(); }
}

static class Ondalik
{
    public static decimal Us(int olcek) { decimal r = 1; for (int i = 0; i < olcek; i++) r *= 10; return r; }
}

/// <summary>Reads the TYPE_INFO and values that a client sends (RPC parameters, bulk rows).</summary>
static class TdsOkur
{
    public static string BVarchar(BinaryReader r) => Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));

    public static SqlTip TipOku(BinaryReader r)
    {
        byte id = r.ReadByte();
        switch (id)
        {
            case 0x26: { int n = r.ReadByte(); return SqlTip.Coz(n == 1 ? "tinyint" : n == 2 ? "smallint" : n == 4 ? "int" : "bigint"); }
            case 0x30: return Sabit("tinyint");
            case 0x34: return Sabit("smallint");
            case 0x38: return Sabit("int");
            case 0x7F: return Sabit("bigint");
            case 0x32: return Sabit("bit");
            case 0x68: r.ReadByte(); return SqlTip.Coz("bit");
            case 0x3B: return Sabit("real");
            case 0x3E: return Sabit("float");
            case 0x6D: return SqlTip.Coz(r.ReadByte() == 4 ? "real" : "float");
            case 0x3D: return Sabit("datetime");
            case 0x6F: { int n = r.ReadByte(); return n == 4 ? new SqlTip { Ad = "datetime", Uzunluk = 4 } : SqlTip.Coz("datetime"); }
            case 0x6A: case 0x6C:
                { r.ReadByte(); byte h = r.ReadByte(), o = r.ReadByte(); return SqlTip.Coz((id == 0x6C ? "numeric(" : "decimal(") + h + "," + o + ")"); }
            case 0x28: return SqlTip.Coz("date");
            case 0x29: return SqlTip.Coz("time(" + r.ReadByte() + ")");
            case 0x2A: return SqlTip.Coz("datetime2(" + r.ReadByte() + ")");
            case 0x2B: return SqlTip.Coz("datetimeoffset(" + r.ReadByte() + ")");
            case 0x24: r.ReadByte(); return SqlTip.Coz("uniqueidentifier");
            default:
                {
                    string ad = id switch { 0xE7 => "nvarchar", 0xEF => "nchar", 0xA7 => "varchar", 0xAF => "char", 0xAD => "binary", 0xA5 => "varbinary", _ => throw new InvalidDataException("TDS tipi desteklenmiyor: 0x" + id.ToString("X2")) };
                    int n = r.ReadUInt16();
                    var t = new SqlTip { Ad = ad, Uzunluk = n == 0xFFFF ? -1 : n };
                    if (t.Metin) { var c = r.ReadBytes(5); t.Collation = c[0] == 0x1F && c[1] == 0x04 ? "Turkish_CI_AS" : null; }
                    return t;
                }
        }
    }

    public static object DegerOku(BinaryReader r, SqlTip t)
    {
        if (t.Uzunluk < 0 || t.Metin || t.Ikili)
        {
            byte[] b;
            if (t.Uzunluk < 0)
            {
                ulong top = r.ReadUInt64();
                if (top == ulong.MaxValue) return null;
                var m = new MemoryStream();
                for (int n; (n = r.ReadInt32()) != 0;) m.Write(r.ReadBytes(n));
                b = m.ToArray();
            }
            else
            {
                int n = r.ReadUInt16();
                if (n == 0xFFFF) return null;
                b = r.ReadBytes(n);
            }
            return t.Ikili ? b : t.Kodlama.GetString(b);
        }
        int u = t.Sabit ? t.Uzunluk : r.ReadByte();
        if (u == 0) return null;
        switch (t.Ad)
        {
            case "tinyint": case "smallint": case "int": case "bigint":
                return u == 1 ? r.ReadByte() : u == 2 ? r.ReadInt16() : u == 4 ? r.ReadInt32() : (object)r.ReadInt64();
            case "bit": return r.ReadByte() != 0;
            case "real": case "float": return u == 4 ? r.ReadSingle() : r.ReadDouble();
            case "decimal": case "numeric":
                {
                    bool arti = r.ReadByte() == 1;
                    var b = new BigInteger(r.ReadBytes(u - 1), isUnsigned: true);
                    decimal d = (decimal)b / Ondalik.Us(t.Olcek);
                    return arti ? d : -d;
                }
            case "datetime":
                {
                    if (u == 4) return new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
                    int g = r.ReadInt32(); uint tk = r.ReadUInt32();
                    return new DateTime(1900, 1, 1).AddDays(g).AddTicks((long)Math.Round(tk * 100000.0 / 3));
                }
            case "date": return DateTime.MinValue.AddDays(Gun(r));
            case "uniqueidentifier": return new Guid(r.ReadBytes(16));
            default:
                {
                    int zb = t.Olcek <= 2 ? 3 : t.Olcek <= 4 ? 4 : 5;
                    var zm = new byte[8];
                    r.Read(zm, 0, zb);
                    long tik = BinaryPrimitives.ReadInt64LittleEndian(zm) * (long)Math.Pow(10, 7 - t.Olcek);
                    if (t.Ad == "time") return new TimeSpan(tik);
                    var an = DateTime.MinValue.AddDays(Gun(r)).AddTicks(tik);
                    if (t.Ad == "datetime2") return an;
                    var ofset = TimeSpan.FromMinutes(r.ReadInt16());
                    return new DateTimeOffset(an + ofset, ofset);
                }
        }
    }

    static SqlTip Sabit(string ad) { var t = SqlTip.Coz(ad); t.Sabit = true; return t; }

    static int Gun(BinaryReader r) => r.ReadByte() | r.ReadByte() << 8 | r.ReadByte() << 16;
}
