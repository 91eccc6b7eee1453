/*
 * A modal form for choosing a backup file, showing what the caller's reader extracts from it, and
 * choosing the target database name. The reader oku receives the path and returns a suggested
 * name, a summary text and an extra object; the extra object is kept in Ek so the caller need not
 * read the file again. The OK button is enabled only when Ek is set, a target name is given, and
 * the name is either not among the existing databases or overwrite is checked. The file browser
 * opens as soon as the form is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TalriVia.SqlYonetici
{
    /// <summary>
    /// Yedek dosyası seçme + meta okuma + hedef veritabanı adı (yeni veya mevcut üzerine).
    /// </summary>
    internal sealed class YukleDialog : Form
    {
        private readonly Func<string, Tuple<string, string, object>> _oku; // dosya → (önerilen ad, özet, ek)
        private readonly Form _sahip;
        private readonly string _filtre, _klasor;
        /// <summary>
        /// The names of existing databases, loaded into the combo box and used, without regard to
        /// case, to decide whether the target already exists.
        /// </summary>
        private readonly List<string> _mevcut;
        private TextBox _txtDosya = new TextBox { Left = 12, Top = 32, Width = 440 };
        private TextBox _txtBilgi = new TextBox
        {
            Left = 12,
            Top = 64,
            Width = 520,
            Height = 120,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = System.Drawing.SystemColors.Control,
        };
        private ComboBox _cmbHedef = new ComboBox { Left = 12, Top = 212, Width = 300 };
        private CheckBox _chkUzerine = new CheckBox { Left = 12, Top = 244, Width = 520, Text = "Varsa üzerine yaz (açık bağlantılar kesilir, mevcut veri silinir)", AutoSize = true };
        /// <summary>
        /// Starts disabled; HedefKontrol is the only place that enables it.
        /// </summary>
        private Button _ok = new Button { Text = "Yükle", Left = 372, Top = 280, Width = 80, DialogResult = DialogResult.OK, Enabled = false };

        public string Dosya
        {
            get { return _txtDosya.Text.Trim(); }
        }

        public string HedefVt
        {
            get { return _cmbHedef.Text.Trim(); }
        }

        public bool UzerineYaz
        {
            get { return _chkUzerine.Checked; }
        }

        /// <summary>Oku() çağrısının ek çıktısı — Yükle akışında yeniden okutmamak için.</summary>
        public object Ek { get; private set; }

        public YukleDialog(Form sahip, string baslik, string filtre, string klasor, SunucuBilgi sunucu, List<string> mevcut, Func<string, Tuple<string, string, object>> oku)
        {
            _sahip = sahip;
            _filtre = filtre;
            _klasor = klasor;
            _mevcut = mevcut;
            _oku = oku;
            SuspendLayout();
            Text = baslik;
            ClientSize = new System.Drawing.Size(544, 316);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            Font = sahip.Font;

            Button gozat = new Button { Text = "Gözat...", Left = 456, Top = 30, Width = 76, Height = 25 };
            gozat.Click += (s, e) => Gozat();
            Button iptal = new Button { Text = "İptal", Left = 456, Top = 280, Width = 76, DialogResult = DialogResult.Cancel };

            foreach (string m in mevcut)
            {
                _cmbHedef.Items.Add(m);
            }

            // Any change to the target name or to the overwrite box recomputes the OK button's
            // state.
            _cmbHedef.TextChanged += (s, e) => HedefKontrol();
            _chkUzerine.CheckedChanged += (s, e) => HedefKontrol();
            // Editing the path drops the header of the file read before, so Yükle waits until the
            // new file is read on leaving the box.
            _txtDosya.TextChanged += (s, e) =>
            {
                Ek = null;
                HedefKontrol();
            };
            // Leaving the path box reads the header only when the file exists and nothing has been
            // read for the current text, so leaving the box after a browse does not read the file
            // twice.
            _txtDosya.Leave += (s, e) =>
            {
                if (System.IO.File.Exists(Dosya) && Ek == null)
                {
                    BasligiOku();
                }
            };

            Controls.AddRange(new Control[]
            {
                new Label { Text = "Yedek dosyası (sunucunun erişebildiği yol):", Left = 12, Top = 12, AutoSize = true },
                _txtDosya, gozat, _txtBilgi,
                new Label { Text = "Hedef veritabanı adı:", Left = 12, Top = 192, AutoSize = true },
                _cmbHedef, _chkUzerine, _ok, iptal,
            });
            AnaForm.DpiOlcekle(this);
            ResumeLayout(true);
            AcceptButton = _ok;
            CancelButton = iptal;

            // Browsing starts as soon as the form appears; cancelling the browser leaves the form
            // open with an empty path.
            Shown += (s, e) => Gozat();
        }

        private void Gozat()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Title = Text, Filter = _filtre, InitialDirectory = _klasor, CheckFileExists = true })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Setting the path first fires TextChanged, which clears Ek; BasligiOku then sets
                // it again.
                _txtDosya.Text = dlg.FileName;
                BasligiOku();
            }
        }

        private void BasligiOku()
        {
            // Ek and the OK button are cleared before the call, so if oku throws, the dialog
            // cannot be accepted and the error text replaces the summary. The suggested name is
            // applied only when the target box is empty, which keeps a name the user already
            // chose.
            Ek = null;
            _ok.Enabled = false;
            _txtBilgi.Text = "Okunuyor...";
            try
            {
                Tuple<string, string, object> sonuc = _oku(Dosya);
                _txtBilgi.Text = sonuc.Item2;
                Ek = sonuc.Item3;
                if (string.IsNullOrEmpty(_cmbHedef.Text))
                {
                    _cmbHedef.Text = sonuc.Item1;
                }

                HedefKontrol();
            }
            catch (Exception ex)
            {
                _txtBilgi.Text = "Okunamadı: " + ex.Message;
            }
        }

        private void HedefKontrol()
        {
            // For example, if mevcut contains Sales and the user types sales, the overwrite box
            // turns red, the button reads Üzerine Yükle, and it stays disabled until the box is
            // checked.
            bool varMi = _mevcut.Any(m => string.Equals(m, HedefVt, StringComparison.OrdinalIgnoreCase));
            _chkUzerine.ForeColor = varMi && !_chkUzerine.Checked
                ? System.Drawing.Color.Firebrick
                : System.Drawing.SystemColors.ControlText;
            _ok.Enabled = Ek != null && HedefVt.Length > 0 && (!varMi || _chkUzerine.Checked);
            _ok.Text = varMi ? "Üzerine Yükle" : "Yükle";
        }
    }
}
