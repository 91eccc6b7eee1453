/*
 * Runs SqlIslemleri.Sorgula against a live server through the "sunucu" collection fixture. It
 * checks the CLR types of returned values, that PRINT messages go to the callback, that each
 * SELECT gets its own table, the row count from an update, and the exception for a missing table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace TalriVia.SqlYonetici.Tests
{
    // The Sorgu tab's job: SqlIslemleri.Sorgula as AnaForm.SorguCalistirAsync calls it.
    [Collection("sunucu")]
    public class SorguTestleri
    {
        /// <summary>
        /// xUnit injects the same fixture instance into every test in the "sunucu" collection.
        /// </summary>
        readonly StandIn _s;

        public SorguTestleri(StandIn s) { _s = s; }

        [Fact]
        public void OrnekVtSorgula()
        {
            DataSet son = null;
            _s.OrnekVt("Sorgu1", ds => son = ds);
            var b = _s.Baglanti();
            var satirlar = son.Tables[0].Rows;
            // The first row must carry long, decimal, short, byte[], DateTime, TimeSpan and double
            // values, compared element by element.
            Assert.Equal(new object[] { "M1", "Şükrü Çağlar", 100L, 12.50m, (short)3, 37.50m, "ilk sipariş: ığüşöç", new byte[] { 1, 2, 0xFF }, new DateTime(2026, 12, 1), new TimeSpan(9, 30, 0), 0.25 }, satirlar[0].ItemArray);
            Assert.Equal(105L, satirlar[1]["Id"]);
            // A NULL column comes back as DBNull.Value, not as null.
            Assert.Equal(DBNull.Value, satirlar[1]["Notlar"]);
            Assert.Equal(new[] { "İpek Güneş|99.99", "Şükrü Çağlar|37.50" }, son.Tables[1].Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1]));

            var mesajlar = new List<string>();
            var ds2 = SqlIslemleri.Sorgula(b, "Sorgu1", "PRINT N'başla'; SELECT Id FROM dbo.Musteri ORDER BY Id; SELECT TOP 100 * FROM sys.tables", mesajlar.Add, out _);
            Assert.Equal(new[] { "başla" }, mesajlar);
            Assert.Equal(new object[] { 1, 2 }, ds2.Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
            // The names are sorted because sys.tables gives no guaranteed order.
            Assert.Equal(new[] { "Musteri", "Siparis" }, ds2.Tables[1].Rows.Cast<DataRow>().Select(r => (string)r["name"]).OrderBy(x => x));

            int etkilenen;
            var ds3 = SqlIslemleri.Sorgula(b, "Sorgu1", "UPDATE dbo.Musteri SET Eposta = 'x@ornek.com'", m => { }, out etkilenen);
            // An UPDATE returns no result set, so the DataSet holds no tables and etkilenen
            // reports the 2 changed rows.
            Assert.Empty(ds3.Tables);
            Assert.Equal(2, etkilenen);
        }

        [Fact]
        public void OlmayanTabloHatasi()
        {
            var ex = Assert.Throws<SqlException>(() => SqlIslemleri.Sorgula(_s.Baglanti(), "master", "SELECT * FROM dbo.Yok", m => { }, out _));
            // SQL Server error 208 is an invalid object name.
            Assert.Equal(208, ex.Number);
            Assert.Contains("dbo.Yok", ex.Message);
        }
    }
}
