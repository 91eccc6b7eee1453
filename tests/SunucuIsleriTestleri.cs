/*
 * Exercises the server jobs of connecting, listing, creating, deleting, detaching, attaching and
 * killing sessions, both through SqlIslemleri directly and through Komut.Calistir as the command
 * line calls it. All tests share one StandIn server, so each works on a database name no other
 * test uses. The tests expect Komut.Calistir to return 0 on success, 1 when the server refuses the
 * job and 2 for a missing argument or an unknown command.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace TalriVia.SqlYonetici.Tests
{
    // The jobs of connecting and managing databases, through Komut and SqlIslemleri as the
    // program calls them, against the SQL Server stand-in.
    [Collection("sunucu")]
    public class SunucuIsleriTestleri
    {
        readonly StandIn _s;
        readonly Baglanti _b;
        /// <summary>
        /// Log callback that discards its messages, passed where the tests ignore progress.
        /// </summary>
        static void Yok(string m) { }

        public SunucuIsleriTestleri(StandIn s)
        {
            _s = s;
            _b = s.Baglanti();
        }

        [Fact]
        public void BaglanSunucuBilgisi()
        {
            var bilgi = SqlIslemleri.SunucuBilgisi(_b);
            Assert.Equal(Environment.MachineName, bilgi.Makine);
            Assert.Equal(16, bilgi.Major);
            // The data path is compared without its trailing slash, and the backup path is
            // expected to equal it.
            Assert.Equal(_s.Klasor, bilgi.VarsayilanVeriYolu.TrimEnd('/'));
            Assert.Equal(bilgi.VarsayilanVeriYolu, bilgi.VarsayilanYedekYolu);
        }

        [Fact]
        public void YanlisParolaGirisHatasi()
        {
            var b = _s.Baglanti();
            b.Parola = "yanlis";
            Assert.Equal(18456, Assert.Throws<SqlException>(() => SqlIslemleri.SunucuBilgisi(b)).Number);
            // The command line reports the same failed login as exit code 1 rather than by
            // throwing.
            Assert.Equal(1, Komut.Calistir(new[] { "liste", "-S", _s.Sunucu, "-U", "sa", "-P", "yanlis" }));
        }

        [Fact]
        public void ListeVeYeniVeritabani()
        {
            SqlIslemleri.Olustur(_b, "Liste1", Yok);
            Assert.True(File.Exists(Path.Combine(_s.Klasor, "Liste1.mdf")) && File.Exists(Path.Combine(_s.Klasor, "Liste1_log.ldf")));
            // The lower-case liste1 still counts as existing, so database names are matched
            // without regard to case.
            Assert.Contains("zaten var", Assert.Throws<Exception>(() => SqlIslemleri.Olustur(_b, "liste1", Yok)).Message);

            var vt = SqlIslemleri.Veritabanlari(_b, false).Single(v => v.Ad == "Liste1");
            Assert.Equal("ONLINE", vt.Durum);
            Assert.Equal(160, vt.Uyumluluk);
            Assert.Equal("FULL", vt.Kurtarma);
            // Passing false leaves out the system databases; passing true includes master, model,
            // msdb and tempdb.
            Assert.DoesNotContain(SqlIslemleri.Veritabanlari(_b, false), v => v.Ad == "master");
            var hepsi = SqlIslemleri.Veritabanlari(_b, true).Select(v => v.Ad).ToList();
            foreach (var sistem in new[] { "master", "model", "msdb", "tempdb" }) Assert.Contains(sistem, hepsi);
            Assert.Equal(0, Komut.Calistir(_s.Arg("liste")));
        }

        [Fact]
        public void Sil()
        {
            SqlIslemleri.Olustur(_b, "IsSil", Yok);
            Assert.Equal(0, Komut.Calistir(_s.Arg("sil", "IsSil")));
            Assert.False(File.Exists(Path.Combine(_s.Klasor, "IsSil.mdf")));
            Assert.DoesNotContain(SqlIslemleri.Veritabanlari(_b, false), v => v.Ad == "IsSil");
            // Deleting a database that no longer exists fails with exit code 1.
            Assert.Equal(1, Komut.Calistir(_s.Arg("sil", "IsSil")));
        }

        [Fact]
        public void AyirVeEkle()
        {
            SqlIslemleri.Olustur(_b, "IsAyir", Yok);
            string mdf = Path.Combine(_s.Klasor, "IsAyir.mdf");
            Assert.Equal(0, Komut.Calistir(_s.Arg("ayir", "IsAyir")));
            Assert.True(File.Exists(mdf));
            Assert.DoesNotContain(SqlIslemleri.Veritabanlari(_b, false), v => v.Ad == "IsAyir");

            // Attaches under a new name with both files; VtDosyalari is expected to list the data
            // file and then the log file.
            Assert.Equal(0, Komut.Calistir(_s.Arg("ekle", "IsEklendi", mdf, Path.Combine(_s.Klasor, "IsAyir_log.ldf"))));
            Assert.Equal(new[] { mdf, Path.Combine(_s.Klasor, "IsAyir_log.ldf") }, SqlIslemleri.VtDosyalari(_b, "IsEklendi"));

            // Without a log file the log is rebuilt; a missing file is error 5120 with the hint.
            Assert.Equal(0, Komut.Calistir(_s.Arg("ayir", "IsEklendi")));
            Assert.Equal(0, Komut.Calistir(_s.Arg("ekle", "IsAyir", mdf)));
            // A null log path is the single-file attach, tried here on a data file that does not
            // exist.
            var ex = Assert.Throws<Exception>(() => SqlIslemleri.Ekle(_b, "IsYok", Path.Combine(_s.Klasor, "yok.mdf"), null, Yok));
            Assert.Contains("yok.mdf", ex.Message);
            Assert.Contains("hizmet hesabı", ex.Message);
        }

        [Fact]
        public void BaglantilariKes()
        {
            SqlIslemleri.Olustur(_b, "IsKes", Yok);
            using (var acik = _b.Ac("IsKes"))
            {
                Assert.Equal(0, Komut.Calistir(_s.Arg("kes", "IsKes")));
                // The session opened before kes has been killed, so any command on it fails.
                Assert.ThrowsAny<Exception>(() => new SqlCommand("SELECT 1", acik).ExecuteScalar());
            }
            // Opened on master after the IsKes session was disposed; the test expects
            // BaglantilariKes to return 0 here.
            using (var c = _b.Ac("master"))
                Assert.Equal(0, SqlIslemleri.BaglantilariKes(c, "IsKes", null));
        }

        [Fact]
        public void EksikArgumanKullanim()
        {
            // bak-al without its file argument is a usage error.
            Assert.Equal(2, Komut.Calistir(_s.Arg("bak-al", "vt")));
            Assert.Equal(2, Komut.Calistir(_s.Arg("bilinmeyen")));
        }
    }
}
