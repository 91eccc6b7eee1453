// Stand-in for Microsoft SQL Server (stubs/SqlServer): one client connection, from PRELOGIN and
// LOGIN7 to its batches, RPCs and bulk loads.
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace TalriVia.SqlServerStandin;

sealed class Oturum
{
    readonly Sunucu _s;
    readonly TcpClient _tcp;
    readonly TdsAkisi _a;
    SqliteConnection _bag;
    Vt _bagVt;
    public short Id;
    public Vt Vt;
    public string Program = "", Makine = "", Kullanici = "";
    public DateTime Giris = DateTime.Now;
    public int SonSatirSayisi;
    public bool FmtOnly, AnsiNulls = true, QuotedIdentifier = true;
    public long? SonKimlik;
    /// <summary>The INSERT BULK that the next bulk-load message fills.</summary>
    public Func<Stream, TdsYanit, long> BekleyenToplu;

    public Oturum(Sunucu s, TcpClient tcp)
    {
        _s = s;
        _tcp = tcp;
        _a = new TdsAkisi(tcp.GetStream());
    }

    public Sunucu Sunucu => _s;

    /// <summary>The SQLite connection of the session's current database, opened on first use.</summary>
    public SqliteConnection Baglanti
    {
        get
        {
            if (_bag == null || _bagVt != Vt)
            {
                _bag?.Dispose();
                _bag = Sunucu.Ac(Vt.Mdf);
                _bagVt = Vt;
                Katalog.Baglandi(this, _bag);
            }
            return _bag;
        }
    }

    /// <summary>Closes the SQLite file, so that the database can be dropped, detached or restored.</summary>
    public void BaglantiyiBirak()
    {
        _bag?.Dispose();
        _bag = null;
    }

    public void Kes()
    {
        // Leaves the session list at once, so the database counts as free before the session's
        // own thread has ended.
        _s.OturumCikar(this);
        try { _tcp.Close(); } catch { }
    }

    public void Calis()
    {
        try
        {
            while (true)
            {
                var m = _a.MesajOku();
                if (m == null) break;
                var (tur, veri) = m.Value;
                if (tur == 0x12) { OnGiris(); continue; }
                if (tur == 0x10) { if (!Giris7(veri)) break; continue; }
                if (tur == 0x06) { var y0 = new TdsYanit(); y0.Bitti(0x20, 0, 0); _a.Gonder(4, y0.Baytlar()); continue; }
                var y = new TdsYanit();
                lock (_s.Kilit)
                {
                    if (Vt == null) break;
                    var r = new BinaryReader(new MemoryStream(veri), Encoding.Unicode);
                    if (tur == 0x01) { Basliklar(r); new Yurutucu(this, y, null, 0xFD).Calistir(Encoding.Unicode.GetString(veri, (int)r.BaseStream.Position, veri.Length - (int)r.BaseStream.Position)); }
                    else if (tur == 0x03) { Basliklar(r); Rpc(r, y); }
                    else if (tur == 0x07) Toplu(r, y);
                    else y.Mesaj(true, 4002, 1, 16, "The incoming tabular data stream (TDS) protocol stream is incorrect.", "");
                }
                _a.Gonder(4, y.Baytlar());
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            _s.OturumCikar(this);
            lock (_s.Kilit) BaglantiyiBirak();
            Kes();
        }
    }

    static void Basliklar(BinaryReader r)
    {
        // ALL_HEADERS: its total length, the transaction descriptor and the like; none is used.
        int uzunluk = r.ReadInt32();
        r.BaseStream.Position += uzunluk - 4;
    }

    void OnGiris()
    {
        // VERSION, ENCRYPTION = NOT_SUP, INSTOPT, THREADID, MARS = off.
        var g = new MemoryStream();
        // ENCRYPTION is answered NOT_SUP and MARS off, so no TLS handshake follows and LOGIN7
        // arrives unwrapped. SQL Server answers OFF or ON, wraps at least the login in TLS and
        // supports MARS.
        byte[][] veriler = { new byte[] { 16, 0, 0x10, 0x27, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int ofset = veriler.Length * 5 + 1;
        for (int i = 0; i < veriler.Length; i++)
        {
            g.WriteByte((byte)i);
            g.WriteByte((byte)(ofset >> 8)); g.WriteByte((byte)ofset);
            g.WriteByte(0); g.WriteByte((byte)veriler[i].Length);
            ofset += veriler[i].Length;
        }
        g.WriteByte(0xFF);
        foreach (var v in veriler) g.Write(v);
        _a.Gonder(4, g.ToArray());
    }

    bool Giris7(byte[] v)
    {
        string Metin(int konum) => Encoding.Unicode.GetString(v, BitConverter.ToUInt16(v, konum), BitConverter.ToUInt16(v, konum + 2) * 2);
        int paket = BitConverter.ToInt32(v, 8);
        Makine = Metin(36);
        Kullanici = Metin(40);
        // The password's bytes are sent with their halves swapped and XORed with 0xA5.
        var p = new byte[BitConverter.ToUInt16(v, 46) * 2];
        Array.Copy(v, BitConverter.ToUInt16(v, 44), p, 0, p.Length);
        for (int i = 0; i < p.Length; i++) { byte b = (byte)(p[i] ^ 0xA5); p[i] = (byte)((b << 4) | (b >> 4)); }
        string parola = Encoding.Unicode.GetString(p);
        Program = Metin(48);
        string vtAdi = Metin(68);
        var y = new TdsYanit();
        Vt vt;
        lock (_s.Kilit) vt = _s.Bul(vtAdi.Length == 0 ? "master" : vtAdi);
        // Only the sa login, with the password given at start-up, is accepted, and its name is
        // compared without case; SQL Server also accepts other SQL logins and Windows
        // authentication.
        if (!string.Equals(Kullanici, "sa", StringComparison.OrdinalIgnoreCase) || parola != _s.SaParola)
        {
            y.Mesaj(true, 18456, 1, 14, "Login failed for user '" + Kullanici + "'.", Environment.MachineName);
            y.Bitti(0x02, 0, 0);
            _a.Gonder(4, y.Baytlar());
            return false;
        }
        if (vt == null || vt.Durum != "ONLINE")
        {
            y.Mesaj(true, 4060, 1, 11, "Cannot open database \"" + vtAdi + "\" requested by the login. The login failed.", Environment.MachineName);
            y.Mesaj(true, 18456, 1, 14, "Login failed for user '" + Kullanici + "'.", Environment.MachineName);
            y.Bitti(0x02, 0, 0);
            _a.Gonder(4, y.Baytlar());
            return false;
        }
        Vt = vt;
        Id = _s.OturumEkle(this);
        y.Ortam(1, vt.Ad, "master");
        y.Mesaj(false, 5701, 2, 0, "Changed database context to '" + vt.Ad + "'.", Environment.MachineName);
        // Collation (type 7) carries bytes, not text.
        y.W.Write((byte)0xE3); y.W.Write((ushort)8); y.W.Write((byte)7); y.W.Write((byte)5);
        y.W.Write(new SqlTip { Ad = "varchar" }.CollationBaytlari); y.W.Write((byte)0);
        y.W.Write((byte)0xAD);
        var ack = new MemoryStream();
        var w = new BinaryWriter(ack);
        w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 });
        TdsYanit.BVarchar(w, "Microsoft SQL Server");
        w.Write(new byte[] { 16, 0, 0x10, 0x27 });
        y.W.Write((ushort)ack.Length); y.W.Write(ack.ToArray());
        int boyut = paket is >= 512 and <= 32767 ? paket : 4096;
        y.Ortam(4, boyut.ToString(), "4096");
        y.Bitti(0, 0, 0);
        _a.Gonder(4, y.Baytlar());
        _a.PaketBoyutu = boyut;
        return true;
    }

    void Rpc(BinaryReader r, TdsYanit y)
    {
        ushort n = r.ReadUInt16();
        // Of the well-known procedure ids only 10 is recognised; SQL Server also takes others,
        // such as 11 for sp_prepare, 12 for sp_execute and 13 for sp_prepexec, which here become
        // "?".
        string ad = n == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(n * 2));
        r.ReadUInt16();
        var parametreler = new List<(string Ad, SqlTip Tip, object Deger)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string pAd = TdsOkur.BVarchar(r);
            r.ReadByte();
            var t = TdsOkur.TipOku(r);
            parametreler.Add((pAd, t, TdsOkur.DegerOku(r, t)));
        }
        // Parameters sent without a name are dropped, whereas SQL Server's sp_executesql binds
        // unnamed values by position to the declared parameters.
        var yurutucu = new Yurutucu(this, y, parametreler.Skip(2).Where(p => p.Ad.Length > 0).ToDictionary(p => p.Ad, p => (p.Tip, p.Deger), StringComparer.OrdinalIgnoreCase), 0xFF);
        string kisa = ad.Split('.').Last().Trim('[', ']').ToLowerInvariant();
        if (kisa == "sp_executesql") yurutucu.Calistir((string)parametreler[0].Deger);
        else yurutucu.Yordam(kisa, parametreler);
        y.W.Write((byte)0x79); y.W.Write(y.HataVar ? 1 : 0);
        y.Bitti((ushort)(y.HataVar ? 0x02 : 0), 0, 0, 0xFE);
    }

    void Toplu(BinaryReader r, TdsYanit y)
    {
        if (BekleyenToplu == null)
        {
            y.Mesaj(true, 4804, 1, 16, "While reading current row from host, a premature end-of-message was encountered.", "");
            y.Bitti(0x02, 0, 0);
            return;
        }
        var is_ = BekleyenToplu;
        BekleyenToplu = null;
        try
        {
            long n = is_(r.BaseStream, y);
            y.Bitti(0x10, 0xC3, n);
        }
        catch (Exception e)
        {
            y.Mesaj(true, (e as SqlHatasi)?.No ?? 4815, 1, 16, e.Message, Environment.MachineName);
            y.Bitti(0x02, 0, 0);
        }
    }
}
