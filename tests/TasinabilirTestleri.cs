/*
 * Round-trips the sample database through a .sqlpak file with pak-al and pak-yukle, checking the
 * archive's table list, row count, schema entries and sequence position. It then checks that
 * restoring onto an existing database is refused and that a cancelled backup throws.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace TalriVia.SqlYonetici.Tests
{
    // The portable backup (.sqlpak) and its restore, through Komut and TasinabilirYedek.
    [Collection("sunucu")]
    public class TasinabilirTestleri
    {
        readonly StandIn _s;

        public TasinabilirTestleri(StandIn s) { _s = s; }

        /// <summary>
        /// Joins the name and text of every schema/ entry in name order, so two archives compare
        /// equal when their schema scripts match, whatever order the zip stores them in.
        /// </summary>
        static string Sema(string pak) =>
            string.Concat(ZipFile.OpenRead(pak).Entries.Where(e => e.FullName.StartsWith("schema/")).OrderBy(e => e.FullName)
                .Select(e => { using (var r = new StreamReader(e.Open())) return e.FullName + "\n" + r.ReadToEnd(); }));

        [Fact]
        public void PakAlVeYukle()
        {
            _s.OrnekVt("Pak1");
            // An empty table is added so the archive must carry a table that has columns and no
            // rows.
            SqlIslemleri.Sorgula(_s.Baglanti(), "Pak1", "CREATE TABLE dbo.Bos (Id int NOT NULL)", m => { }, out _);
            // The sequence has issued its start value: the restored one must go on after it.
            SqlIslemleri.Sorgula(_s.Baglanti(), "Pak1", "SELECT NEXT VALUE FOR satis.FaturaNo", m => { }, out _);
            string pak = Path.Combine(_s.Klasor, "Pak1.sqlpak");
            Assert.Equal(0, Komut.Calistir(_s.Arg("pak-al", "Pak1", pak)));

            var bilgi = TasinabilirYedek.Oku(pak);
            Assert.Equal("Pak1", bilgi.Veritabani);
            // Bos is among the three tables; each Tablolar entry's Item1 is its zip entry name and
            // Item3 its table name, as used below.
            Assert.Equal(3, bilgi.Tablolar.Count);
            Assert.Equal(4, bilgi.ToplamSatir);
            // The empty table's entry: its columns, and no row.
            using (var zip = ZipFile.OpenRead(pak))
            using (var okuyucu = new PakVeriOkuyucu(zip.GetEntry(bilgi.Tablolar.Single(t => t.Item3 == "Bos").Item1).Open()))
            {
                Assert.Equal("Id", okuyucu.GetName(0));
                Assert.False(okuyucu.Read());
            }

            Assert.Equal(0, Komut.Calistir(_s.Arg("pak-yukle", pak, "Pak1Geri")));
            Assert.Equal(_s.Icerik("Pak1"), _s.Icerik("Pak1Geri"));
            string pak2 = Path.Combine(_s.Klasor, "Pak1Geri.sqlpak");
            Assert.Equal(0, Komut.Calistir(_s.Arg("pak-al", "Pak1Geri", pak2)));
            // Backing up the restored copy and comparing its schema entries shows the restore
            // rebuilt the same objects.
            Assert.Equal(Sema(pak), Sema(pak2));
            Assert.Equal(1001, SqlIslemleri.Sorgula(_s.Baglanti(), "Pak1Geri", "SELECT NEXT VALUE FOR satis.FaturaNo", m => { }, out _).Tables[0].Rows[0][0]);
        }

        [Fact]
        public void VarOlanHedefVeIptal()
        {
            _s.OrnekVt("Pak2");
            string pak = Path.Combine(_s.Klasor, "Pak2.sqlpak");
            Assert.Equal(0, Komut.Calistir(_s.Arg("pak-al", "Pak2", pak)));
            // Restoring onto Pak2, which already exists, is refused when the flag is false.
            var ex = Assert.Throws<Exception>(() => TasinabilirYedek.Yukle(_s.Baglanti(), pak, "Pak2", false, m => { }, y => { }, CancellationToken.None));
            Assert.Contains("zaten var", ex.Message);
            SqlIslemleri.Sorgula(_s.Baglanti(), "Pak2", "DELETE FROM satis.Siparis", m => { }, out _);
            Assert.Equal(0, Komut.Calistir(_s.Arg("pak-yukle", pak, "Pak2", "-uzerine")));
            // After the earlier delete the rows are back: the text holds a line starting with 105
            // that is not its first line.
            Assert.Contains("\n105|", _s.Icerik("Pak2"));

            // A cancelled backup stops and leaves no partial file behind.
            string iptal = Path.Combine(_s.Klasor, "Iptal.sqlpak");
            // A token that is already cancelled must make Al throw OperationCanceledException or a
            // subclass of it.
            Assert.ThrowsAny<OperationCanceledException>(() => TasinabilirYedek.Al(_s.Baglanti(), "Pak2", iptal, m => { }, new CancellationToken(true)));
            Assert.False(File.Exists(iptal));
        }
    }
}
