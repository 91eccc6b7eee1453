/*
 * Plain data holders for server status, the databases on a server, and a backup header with the
 * files it contains. No data is loaded here; the only logic is the display text built by ToString
 * and SurumMetni.
 */
using System;

namespace TalriVia.SqlYonetici
{
    /// <summary>Sunucunun genel durumu.</summary>
    public sealed class SunucuBilgi
    {
        public string Surum;
        public string Edition;
        public string Makine;
        public string VarsayilanVeriYolu, VarsayilanLogYolu, VarsayilanYedekYolu;
        public int Major;
        public int VtSurumu;
        /// <summary>
        /// e.g. Major 15 gives "&lt;Makine&gt; · SQL Server 15 (&lt;Surum&gt;) · &lt;Edition&gt;",
        /// with Surum shown in parentheses.
        /// </summary>
        public override string ToString() => Makine + " · SQL Server " + Major + " (" + Surum + ") · " + Edition;
    }

    /// <summary>Sunucudaki tek bir veritabanı.</summary>
    public sealed class VeritabaniBilgi
    {
        public string Ad;
        public string Durum;
        public string Kurtarma;
        public decimal BoyutMb;
        public int Uyumluluk;
        public string Collation;
    }

    /// <summary>Yedek dosyasının başlık bilgileri.</summary>
    public sealed class YedekBasligi
    {
        public string VeritabaniAdi;
        public string SunucuAdi;
        public string Aciklama;
        public DateTime Tarih;
        public int YazilimMajor, YazilimMinor, YazilimBuild;
        public int VtSurumu;
        public int UyumlulukSeviyesi;
        public string Collation;
        public bool Sikistirilmis;
        /// <summary>
        /// Version parts 15, 0 and 2000 give "SQL Server 15.0.2000".
        /// </summary>
        public string SurumMetni => "SQL Server " + YazilimMajor + "." + YazilimMinor + "." + YazilimBuild;
        /// <summary>
        /// Starts empty, so callers can add files without a null check.
        /// </summary>
        public System.Collections.Generic.List<YedekDosyasi> Dosyalar = new System.Collections.Generic.List<YedekDosyasi>();
    }

    /// <summary>Yedek içindeki tek bir dosya.</summary>
    public sealed class YedekDosyasi
    {
        public string MantiksalAd;
        public string FizikselAd;
        public string Tur;
    }
}
