/*
 * Checks rules that need no database server: argument handling, the version check before a
 * restore, telling a local server from a remote one, file name cleaning, column type text and
 * reading the packed data format. Each test builds its own inputs and shares no state with the
 * others.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace TalriVia.SqlYonetici.Tests
{
    // Rules the jobs rest on, tried without a server.
    public class KuralTestleri
    {
        /// <summary>
        /// Exit code 2 is what the caller sees when only a switch is given and no command follows
        /// it.
        /// </summary>
        [Fact]
        public void KomutEksikseKullanimVeCikisKodu2()
        {
            // A switch alone is no command: usage, before any connection is tried.
            Assert.Equal(2, Komut.Calistir(new[] { "-S", "localhost" }));
        }

        /// <summary>
        /// The backup header's version 957 is above the server's 904, so the restore is refused;
        /// the unreachable server name shows that the check needs no connection.
        /// </summary>
        [Fact]
        public void DahaYeniSunucununYedegiDogalYuklenmez()
        {
            // The check runs before any connection, and points to the portable backup.
            var ex = Assert.Throws<Exception>(() => SqlIslemleri.YedekYukle(new Baglanti { Sunucu = "yok" }, new SunucuBilgi { Surum = "15.0.2000.5", VtSurumu = 904 },
                "x.bak", new YedekBasligi { VtSurumu = 957 }, "Hedef", false, m => { }));
            // This ties the test to the message wording, so renaming that option in the message
            // breaks it.
            Assert.Contains("Taşınabilir Yedek", ex.Message);
        }

        [Fact]
        public void SunucuYerelMi()
        {
            // Empty, dot, "(local)", loopback, a ".\" instance, a port after a comma, the machine
            // name and a different letter case all count as local; passing s as the message names
            // the input that failed.
            foreach (var s in new[] { "", ".", "(local)", "localhost", "127.0.0.1", @".\SQLEXPRESS", "LOCALHOST,1433", Environment.MachineName })
                Assert.True(new Baglanti { Sunucu = s }.Yerel, s);
            Assert.False(new Baglanti { Sunucu = @"sunucu2\SQLEXPRESS" }.Yerel);
        }

        [Fact]
        public void GuvenliDosyaAdiGecersizKarakterleriDegistirir()
        {
            // The slash is not allowed in a file name and becomes an underscore.
            Assert.Equal("Satis_A", SqlIslemleri.GuvenliDosyaAdi("Satis/A"));
            // Turkish letters and spaces are valid, so they pass through unchanged.
            Assert.Equal("Şükrü Çağlar", SqlIslemleri.GuvenliDosyaAdi("Şükrü Çağlar"));
        }

        [Fact]
        public void TipMetniUzunlukVeHassasiyet()
        {
            // A length of 100 gives nvarchar(50), because each character takes two bytes.
            Assert.Equal("nvarchar(50)", SemaYazici.TipMetni("nvarchar", "sys", 100, 0, 0, false));
            Assert.Equal("varbinary(MAX)", SemaYazici.TipMetni("varbinary", "sys", -1, 0, 0, false));
            // Decimal shows precision and scale and ignores the stored length of 9.
            Assert.Equal("decimal(18,2)", SemaYazici.TipMetni("decimal", "sys", 9, 18, 2, false));
            Assert.Equal("datetime2(3)", SemaYazici.TipMetni("datetime2", "sys", 7, 23, 3, false));
            // The timestamp type is written out as rowversion.
            Assert.Equal("rowversion", SemaYazici.TipMetni("timestamp", "sys", 8, 0, 0, false));
            // With the last flag set, the type is written as a bracketed name qualified by its
            // schema, with no length.
            Assert.Equal("[dbo].[Kod]", SemaYazici.TipMetni("Kod", "dbo", 40, 0, 0, true));
        }

        [Fact]
        public void PakVeriOkuyucuKolonsuzVeSatirliGirdi()
        {
            // An entry as VeriYaz writes it: marker, columns, rows led by 1, end byte 0; with no
            // columns, only the end byte.
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                // The entry is the marker, a column count of 0 and the end byte.
                w.Write(0x31445041); w.Write(0); w.Write((byte)0);
            }
            using (var r = new PakVeriOkuyucu(new MemoryStream(ms.ToArray())))
            {
                Assert.Equal(0, r.FieldCount);
                Assert.False(r.Read());
            }

            ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                // The column names follow the count as length-prefixed strings.
                w.Write(0x31445041); w.Write(2); w.Write("Id"); w.Write("Ad");
                // A row is led by 1, and each value by a tag byte: 2 before the int 7, 1 before
                // the string.
                w.Write((byte)1); w.Write((byte)2); w.Write(7); w.Write((byte)1); w.Write("İpek");
                // Tag 0 carries no payload, so the Ad column of the second row reads as DBNull.
                w.Write((byte)1); w.Write((byte)2); w.Write(8); w.Write((byte)0);
                w.Write((byte)0);
            }
            using (var r = new PakVeriOkuyucu(new MemoryStream(ms.ToArray())))
            {
                Assert.True(r.Read());
                Assert.Equal(7, r.GetValue(0));
                // The lookup "ad" finds the column "Ad", so GetOrdinal ignores case.
                Assert.Equal("İpek", r.GetValue(r.GetOrdinal("ad")));
                Assert.True(r.Read());
                Assert.True(r.IsDBNull(1));
                Assert.False(r.Read());
            }
        }
    }
}
