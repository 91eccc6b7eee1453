/*
 * Runs the program without a window. Calistir attaches to the console of the launching process or
 * creates a new one, then parses the arguments into connection settings held in b, an overwrite
 * flag and a list of positional words, and dispatches on the first word to the matching
 * SqlIslemleri or TasinabilirYedek call. All progress messages pass through gunlukKomut, which
 * prefixes the local time and writes to a standard-output writer that flushes after each write.
 * The exit code is 2 when there are no words, when the command is unknown, or when a required
 * argument is missing, and 1 when any exception escapes. Server information is read before
 * dispatch, so a failed connection ends every command, including an unknown one, with 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace TalriVia.SqlYonetici
{
    /// <summary>
    /// Gözsüz (komut satırı) çalışma modu — kurulum/bakım otomasyonu için.
    ///   TalriVia_SqlYonetici.exe liste [-S sunucu]
    ///   TalriVia_SqlYonetici.exe bak-al vt dosya [-S sunucu]
    ///   TalriVia_SqlYonetici.exe bak-yukle dosya hedefVt [-uzerine] [-S sunucu]
    ///   TalriVia_SqlYonetici.exe pak-al vt dosya [-S sunucu]
    ///   TalriVia_SqlYonetici.exe pak-yukle dosya hedefVt [-uzerine] [-S sunucu]
    ///   TalriVia_SqlYonetici.exe ekle ad dosya.mdf [dosya.ldf] [-S sunucu] | ayir vt | sil vt | kes vt
    /// Kimlik: -U kullanıcı -P parola verilmezse Windows kimliği ile bağlanır.
    /// Çıktı/hata konsola yazılır; çıkış kodu: 0 başarı, 1 hata, 2 kullanım.
    /// </summary>
    internal static class Komut
    {
        /// <summary>
        /// AttachConsole(-1) targets the console of the parent process.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        public static int Calistir(string[] args)
        {
            // WinExe: dışarıda STDOUT'u olan cmd'den çağrılırsa konsola bağla
            if (!AttachConsole(-1))
            {
                // When there is no parent console, for example when the program is started from a
                // shortcut, a new console window is created so the output is still visible.
                AllocConsole();
            }

            // AutoFlush makes each write appear at once, which the progress line redrawn with
            // carriage returns relies on.
            StreamWriter cikti = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            Action<string> gunlukKomut = m => cikti.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + m);
            try
            {
                Baglanti b = new Baglanti();
                List<string> kalan = new List<string>();
                bool uzerine = false;
                // Options may appear anywhere among the positional words. -S, -U and -P are
                // matched case-sensitively and take their value only when another argument
                // follows; otherwise the flag itself is added to kalan, so a trailing -S becomes
                // an extra positional word. Only -U switches off Windows authentication, while
                // -uzerine is matched in any case.
                for (int i = 0; i < args.Length; i++)
                {
                    string a = args[i];
                    if (a == "-S" && i + 1 < args.Length)
                    {
                        b.Sunucu = args[++i];
                    }
                    else if (a == "-U" && i + 1 < args.Length)
                    {
                        b.WindowsKimlik = false;
                        b.Kullanici = args[++i];
                    }
                    else if (a == "-P" && i + 1 < args.Length)
                    {
                        b.Parola = args[++i];
                    }
                    else if (a.Equals("-uzerine", StringComparison.OrdinalIgnoreCase))
                    {
                        uzerine = true;
                    }
                    else
                    {
                        kalan.Add(a);
                    }
                }

                // With no positional word, usage is printed before any connection is attempted.
                if (kalan.Count == 0)
                {
                    Kullanim(cikti);
                    return 2;
                }

                // The command word is matched in any case. P(n) returns the nth positional word or
                // null, with P(0) being the command itself, so P(2) == null means fewer than two
                // arguments follow the command.
                string cmd = kalan[0].ToLowerInvariant();
                Func<int, string> P = n => kalan.Count > n ? kalan[n] : null;   // parametre yoksa null

                SunucuBilgi sunucu = SqlIslemleri.SunucuBilgisi(b);
                gunlukKomut("Sunucu: " + b.Sunucu + " · " + sunucu);
                switch (cmd)
                {
                    case "liste":
                        foreach (VeritabaniBilgi vt in SqlIslemleri.Veritabanlari(b, false))
                        {
                            cikti.WriteLine(
                                vt.Ad.PadRight(40) + vt.Durum.PadRight(10) +
                                vt.BoyutMb.ToString("N1").PadLeft(10) + " MB  " + vt.Kurtarma.PadRight(8) + vt.Uyumluluk);
                        }

                        return 0;

                    case "bak-al":
                        {
                            // Because positional words fill in order, checking P(2) here and in
                            // the other two-argument commands also guarantees that P(1) is
                            // present.
                            if (P(2) == null)
                            {
                                Kullanim(cikti);
                                return 2;
                            }

                            // A relative path is expanded against this process's working directory
                            // before it is passed on; false requests a normal backup rather than a
                            // copy-only one.
                            SqlIslemleri.YedekAl(b, P(1), Path.GetFullPath(P(2)), false, gunlukKomut);
                            return 0;
                        }
                    case "bak-yukle":
                        {
                            if (P(2) == null)
                            {
                                Kullanim(cikti);
                                return 2;
                            }

                            string dosya = Path.GetFullPath(P(1));
                            // The header is read first because YedekYukle checks its database
                            // version and builds its file moves from the header's file list.
                            YedekBasligi baslik = SqlIslemleri.YedekBasligiOku(b, dosya);
                            gunlukKomut("Yedek: " + baslik.VeritabaniAdi + " · " + baslik.SurumMetni + " · " + baslik.Tarih);
                            SqlIslemleri.YedekYukle(b, sunucu, dosya, baslik, P(2), uzerine, gunlukKomut);
                            return 0;
                        }
                    case "pak-al":
                        {
                            if (P(2) == null)
                            {
                                Kullanim(cikti);
                                return 2;
                            }

                            TasinabilirYedek.Al(b, P(1), Path.GetFullPath(P(2)), gunlukKomut, System.Threading.CancellationToken.None);
                            return 0;
                        }
                    case "pak-yukle":
                        {
                            if (P(2) == null)
                            {
                                Kullanim(cikti);
                                return 2;
                            }

                            // Progress is redrawn only when it enters a new block of ten percent.
                            // Integer division truncates toward zero, so -1/10 is 0 like any value
                            // below ten and that first block is not drawn; for example 0, 5, 12
                            // prints only 12.
                            int son = -1;
                            TasinabilirYedek.Yukle(
                                b, Path.GetFullPath(P(1)), P(2), uzerine, gunlukKomut,
                                y => { if (y / 10 != son / 10) { son = y; cikti.Write("\r  %" + y + "   "); } },
                                System.Threading.CancellationToken.None);
                            // The progress writes end without a newline, so one is written after
                            // Yukle returns to keep later output on its own line.
                            cikti.WriteLine();
                            return 0;
                        }
                    case "ekle":
                        {
                            if (P(2) == null)
                            {
                                Kullanim(cikti);
                                return 2;
                            }

                            // The optional log file is the third argument after the command; when
                            // it is absent, null is passed and Ekle rebuilds the log.
                            SqlIslemleri.Ekle(b, P(1), Path.GetFullPath(P(2)), P(3) == null ? null : Path.GetFullPath(P(3)), gunlukKomut);
                            return 0;
                        }
                    case "ayir":
                        {
                            // ayir, sil and kes each need only the database name.
                            if (P(1) == null)
                            {
                                Kullanim(cikti);
                                return 2;
                            }

                            SqlIslemleri.Ayir(b, P(1), gunlukKomut);
                            return 0;
                        }
                    case "sil":
                        {
                            if (P(1) == null)
                            {
                                Kullanim(cikti);
                                return 2;
                            }

                            SqlIslemleri.Sil(b, P(1), gunlukKomut);
                            return 0;
                        }
                    case "kes":
                        {
                            if (P(1) == null)
                            {
                                Kullanim(cikti);
                                return 2;
                            }

                            // This overload opens its own connection and logs how many sessions
                            // were ended.
                            SqlIslemleri.BaglantilariKes(b, P(1), gunlukKomut);
                            return 0;
                        }
                    default:
                        Kullanim(cikti);
                        return 2;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is printed, then the process exits with 1.
                cikti.WriteLine("HATA: " + ex.Message);
                return 1;
            }
        }

        private static void Kullanim(TextWriter w)
        {
            w.WriteLine("TalriVia SQL Yönetici — komut satırı");
            w.WriteLine("  liste | bak-al vt dosya | bak-yukle dosya hedefVt [-uzerine] | pak-al vt dosya | pak-yukle dosya hedefVt [-uzerine]");
            w.WriteLine("  ekle ad dosya.mdf [dosya.ldf] | ayir vt | sil vt | kes vt");
            w.WriteLine("  ortak: -S sunucu  -U kullanıcı -P parola   (verilmezse localhost, Windows kimliği)");
        }
    }
}
