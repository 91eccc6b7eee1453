using System.Collections.Generic;

namespace TalriVia.SqlYonetici
{
    public sealed class KolonBilgi
    {
        public string Ad;
        public string Tip;          // tip ailesi (char, nvarchar, decimal, …)
        /// <summary>
        /// The schema of the column's type, for example sys or dbo; TipMetni writes a user type
        /// as this schema and Tip.
        /// </summary>
        public string TipSemasi;    // tipin şeması (sys, dbo, …)
        public string Collation;
        public string HesaplamaTanimi;
        public short MaxUzunluk;
        public byte Hassasiyet;
        public byte Olcek;
        public bool Null;
        public bool Identity;
        public bool Hesaplanan;
        public bool Kalici;
        public bool KullaniciTipi;
        public bool ClrTip;
        public bool RowGuid;
        /// <summary>
        /// Seed and increment default to 1, the same as an identity column declared without them.
        /// </summary>
        public long IdentityBaslangic = 1;
        public long IdentityArtis = 1;
    }

    public sealed class TabloBilgi
    {
        public int ObjectId;
        public string Sema;
        public string Ad;
        public List<KolonBilgi> Kolonlar = new List<KolonBilgi>();

        /// <summary>
        /// Each part is quoted separately, so a dot inside a schema or table name stays inside its
        /// own quoted part.
        /// </summary>
        public string TamAd
        {
            get
            {
                return SqlIslemleri.Q(Sema) + "." + SqlIslemleri.Q(Ad);
            }
        }
    }
}
