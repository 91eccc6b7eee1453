/*
 * Builds a fixed-size modal form that collects a data file path, an optional log file path and a
 * database name for attaching, and exposes them through Mdf, Ldf and Ad for the caller to read
 * after the dialog returns OK. Picking a data file with the first browse button fills the name
 * from the file name when the name box is empty, and tries to fill the log box from a matching
 * .ldf in the same folder. The Ekle button carries DialogResult.OK, but its click handler resets
 * the result to None when the data file or the name is empty, which keeps the form open.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace TalriVia.SqlYonetici
{
    /// <summary>
    /// MDF dosyalarından veritabanı ekleme (attach) — FOR ATTACH ile log dosyası olmadan da çalışır.
    /// </summary>
    internal sealed class EkleDialog : Form
    {
        private TextBox _txtMdf = new TextBox { Left = 12, Top = 32, Width = 440 };
        private TextBox _txtLdf = new TextBox { Left = 12, Top = 84, Width = 440 };
        private TextBox _txtAd = new TextBox { Left = 12, Top = 136, Width = 300 };

        /// <summary>
        /// Each property reads its box on every call and trims surrounding spaces, so an empty box
        /// yields an empty string rather than null.
        /// </summary>
        public string Mdf
        {
            get { return _txtMdf.Text.Trim(); }
        }

        public string Ldf
        {
            get { return _txtLdf.Text.Trim(); }
        }

        public string Ad
        {
            get { return _txtAd.Text.Trim(); }
        }

        public EkleDialog(SunucuBilgi sunucu, bool yerel)
        {
            SuspendLayout();
            Text = "MDF Ekle (Attach)";
            ClientSize = new System.Drawing.Size(544, 196);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            Font = new System.Drawing.Font("Segoe UI", 9F);

            // klasor stays null unless the caller marks the server as local and its default data
            // path exists on this machine, in which case both browse dialogs start in that folder;
            // the ?? "" turns a missing path into an empty string, for which Directory.Exists
            // returns false.
            string klasor = yerel && Directory.Exists(sunucu.VarsayilanVeriYolu ?? "") ? sunucu.VarsayilanVeriYolu : null;

            Button gozatMdf = new Button { Text = "Gözat...", Left = 456, Top = 30, Width = 76, Height = 25 };
            Button gozatLdf = new Button { Text = "Gözat...", Left = 456, Top = 82, Width = 76, Height = 25 };
            gozatMdf.Click += (s, e) =>
            {
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Veri dosyası (*.mdf)|*.mdf|Tüm dosyalar|*.*", InitialDirectory = klasor })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        _txtMdf.Text = dlg.FileName;
                        // The name is filled only when its box is empty, so a name the user
                        // already typed survives picking another file; for example, picking
                        // C:\Data\Sales.mdf with an empty name box sets the name to Sales.
                        if (string.IsNullOrEmpty(Ad))
                        {
                            _txtAd.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
                        }

                        // aynı adlı .ldf varsa otomatik doldur
                        string kandidat = Path.Combine(Path.GetDirectoryName(dlg.FileName), Path.GetFileNameWithoutExtension(dlg.FileName) + "_log.ldf");
                        // The conventional log name is tried first: for Sales.mdf that is
                        // Sales_log.ldf in the same folder.
                        if (File.Exists(kandidat))
                        {
                            _txtLdf.Text = kandidat;
                        }
                        else
                        {
                            // Otherwise every .ldf whose name starts with the data file's base
                            // name is searched, for example Sales*.ldf matching Sales_1.ldf; the
                            // box is set only when exactly one file matches, and with none or
                            // several matches it keeps its previous content.
                            string[] ldfler = Directory.GetFiles(Path.GetDirectoryName(dlg.FileName), Path.GetFileNameWithoutExtension(dlg.FileName) + "*.ldf");
                            if (ldfler.Length == 1)
                            {
                                _txtLdf.Text = ldfler[0];
                            }
                        }
                    }
                }
            };
            gozatLdf.Click += (s, e) =>
            {
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Log dosyası (*.ldf)|*.ldf|Tüm dosyalar|*.*", InitialDirectory = klasor })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        _txtLdf.Text = dlg.FileName;
                    }
                }
            };

            Button tamam = new Button { Text = "Ekle", Left = 372, Top = 160, Width = 80, DialogResult = DialogResult.OK };
            // Setting DialogResult back to None cancels the close that the button's own
            // DialogResult would cause, so the user can correct the inputs; an empty log path is
            // accepted because it means the log is rebuilt.
            tamam.Click += (s, e) =>
            {
                if (Mdf.Length == 0 || Ad.Length == 0)
                {
                    MessageBox.Show(this, "MDF dosyası ve veritabanı adı gerekli.");
                    DialogResult = DialogResult.None;
                }
            };
            Button iptal = new Button { Text = "İptal", Left = 456, Top = 160, Width = 76, DialogResult = DialogResult.Cancel };

            Controls.AddRange(new Control[]
            {
                new Label { Text = "Veri dosyası (.mdf):", Left = 12, Top = 12, AutoSize = true },
                _txtMdf,
                gozatMdf,
                new Label { Text = "Log dosyası (.ldf) — boş bırakılırsa yeniden oluşturulur:", Left = 12, Top = 64, AutoSize = true },
                _txtLdf,
                gozatLdf,
                new Label { Text = "Veritabanı adı:", Left = 12, Top = 116, AutoSize = true },
                _txtAd,
                tamam,
                iptal,
            });
            AnaForm.DpiOlcekle(this);

            ResumeLayout(true);
            // With these set, Enter runs the same validating click as the Ekle button, and Esc
            // closes the form with Cancel.
            AcceptButton = tamam;
            CancelButton = iptal;
        }
    }
}
