/*
 * Backs the sample database up to a .bak, reads its header and restores it under new names, then
 * checks that restoring onto an existing database needs -uzerine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TalriVia.SqlYonetici.Tests
{
    // Full backup to .bak and restore from it, through Komut and SqlIslemleri.
    [Collection("sunucu")]
    public class YedekTestleri
    {
        readonly StandIn _s;

        public YedekTestleri(StandIn s) { _s = s; }

        [Fact]
        public void BakAlVeYukle()
        {
            _s.OrnekVt("Bak1");
            string dosya = Path.Combine(_s.Klasor, "Bak1.bak");
            var gunluk = new List<string>();
            // The log callback collects every message so the test can look for the progress lines.
            SqlIslemleri.YedekAl(_s.Baglanti(), "Bak1", dosya, false, gunluk.Add);
            Assert.Contains(gunluk, m => m.Contains("percent processed"));

            var baslik = SqlIslemleri.YedekBasligiOku(_s.Baglanti(), dosya);
            Assert.Equal("Bak1", baslik.VeritabaniAdi);
            // The header lists one data file and one log file, in that order.
            Assert.Equal(new[] { "D", "L" }, baslik.Dosyalar.ConvertAll(d => d.Tur));

            Assert.Equal(0, Komut.Calistir(_s.Arg("bak-yukle", dosya, "Bak1Geri")));
            Assert.Equal(_s.Icerik("Bak1"), _s.Icerik("Bak1Geri"));
            // Restored files are placed in the server's data folder and renamed after the target
            // database.
            Assert.Equal(new[] { Path.Combine(_s.Klasor, "Bak1Geri.mdf"), Path.Combine(_s.Klasor, "Bak1Geri_log.ldf") }, SqlIslemleri.VtDosyalari(_s.Baglanti(), "Bak1Geri"));

            // A file already on this disk counts as taken: the next free name is chosen.
            File.WriteAllText(Path.Combine(_s.Klasor, "Bak1Ucu.mdf"), "");
            Assert.Equal(0, Komut.Calistir(_s.Arg("bak-yukle", dosya, "Bak1Ucu")));
            Assert.Equal(Path.Combine(_s.Klasor, "Bak1Ucu_2.mdf"), SqlIslemleri.VtDosyalari(_s.Baglanti(), "Bak1Ucu")[0]);
        }

        [Fact]
        public void VarOlanHedefUzerineYazilmadanYuklenmez()
        {
            _s.OrnekVt("Bak2");
            string dosya = Path.Combine(_s.Klasor, "Bak2.bak");
            Assert.Equal(0, Komut.Calistir(_s.Arg("bak-al", "Bak2", dosya)));
            SqlIslemleri.Sorgula(_s.Baglanti(), "Bak2", "DELETE FROM satis.Siparis", m => { }, out _);

            var sunucu = SqlIslemleri.SunucuBilgisi(_s.Baglanti());
            // The header is read first and passed in; with false as the flag the restore onto the
            // existing Bak2 fails.
            var ex = Assert.Throws<Exception>(() => SqlIslemleri.YedekYukle(_s.Baglanti(), sunucu, dosya, SqlIslemleri.YedekBasligiOku(_s.Baglanti(), dosya), "Bak2", false, m => { }));
            Assert.Contains("zaten var", ex.Message);
            // The command line turns the same refusal into exit code 1.
            Assert.Equal(1, Komut.Calistir(_s.Arg("bak-yukle", dosya, "Bak2")));

            Assert.Equal(0, Komut.Calistir(_s.Arg("bak-yukle", dosya, "Bak2", "-uzerine")));
            // Overwriting brings back the deleted satis.Siparis rows: a line starting with 105
            // appears after the first line.
            Assert.Contains("\n105|", _s.Icerik("Bak2"));
            // A file that is not a backup cannot be read.
            Assert.ThrowsAny<Exception>(() => SqlIslemleri.YedekBasligiOku(_s.Baglanti(), Path.Combine(_s.Klasor, "Bak2.mdf")));
        }
    }
}
