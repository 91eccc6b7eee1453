/*
 * Builds and runs the main window: a connection strip, a database list with a column of action
 * buttons, a query editor with result tabs, and a log with a progress bar. Slow steps run on a
 * worker through Task.Run, and results are shown back on the UI thread. Log and Yuzde re-post
 * themselves with BeginInvoke, so workers can call them directly. The field _iptal doubles as the
 * busy flag: connecting, running a query and each Calistir operation return early if it is set,
 * set it while working, and clear it when done. DugmeleriGuncelle reads _iptal and _sunucu to
 * decide which buttons are enabled, and the settings copied into _b at connect time are read by
 * every later operation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Windows.Forms;

namespace TalriVia.SqlYonetici
{
    /// <summary>Tek pencere: üstte sunucu/kimlik bağlantı şeridi, sekmeler altında Veritabanları / Sorgu, altta günlük ve ilerleme.</summary>
    public sealed class AnaForm : Form
    {
        #region Nesneler

        /// <summary>
        /// Holds the connection settings copied from the top strip in BaglanAsync; every worker
        /// call reads it, and it is rewritten only after BaglanAsync has checked that no operation
        /// holds _iptal.
        /// </summary>
        readonly Baglanti _b = new Baglanti();
        /// <summary>
        /// Server info from the last successful connect; null means not connected, which keeps all
        /// action buttons disabled and turns list refresh and query into no-ops.
        /// </summary>
        SunucuBilgi _sunucu;

        readonly ComboBox _cmbSunucu = new ComboBox { Width = 220 };
        readonly RadioButton _rbWin = new RadioButton { Text = "Windows", Checked = true, AutoSize = true };
        readonly RadioButton _rbSql = new RadioButton { Text = "SQL", AutoSize = true };
        readonly TextBox _txtKullanici = new TextBox { Width = 110, Text = "sa", Enabled = false };
        readonly TextBox _txtParola = new TextBox { Width = 110, UseSystemPasswordChar = true, Enabled = false };
        readonly Button _btnBaglan = new Button { Text = "Bağlan", Width = 90, Height = 27 };
        readonly Label _lblSunucu = new Label { AutoSize = true, ForeColor = Color.DimGray };

        readonly CheckBox _chkSistem = new CheckBox { Text = "Sistem VT'leri", AutoSize = true };
        readonly TabControl _sekmeler = new TabControl { Dock = DockStyle.Fill };

        readonly ListView _liste = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, GridLines = true };
        readonly FlowLayoutPanel _islemler = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 236, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8, 2, 0, 0) };

        readonly TextBox _txtSorgu = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsTab = true, ScrollBars = ScrollBars.Both, Font = new Font("Consolas", 10F), WordWrap = false };
        readonly TabControl _sonuclar = new TabControl { Dock = DockStyle.Fill };
        readonly Label _lblSorguVt = new Label { AutoSize = true, Padding = new Padding(6, 7, 6, 0) };
        readonly ComboBox _cmbSorguVt = new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };

        readonly TextBox _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9F), BackColor = Color.White };
        readonly ProgressBar _ilerleme = new ProgressBar { Dock = DockStyle.Fill, Height = 18 };
        readonly Button _btnIptal = new Button { Text = "İptal", Width = 80, Enabled = false, Dock = DockStyle.Right };

        /// <summary>
        /// Every action button made by IslemDugmesi, in creation order; DugmeleriGuncelle walks
        /// this list and reads each button's Tag as its needs-a-selected-database flag.
        /// </summary>
        readonly List<Button> _dugmeler = new List<Button>();
        /// <summary>
        /// Non-null while a connect, a query or a Calistir operation runs; its token is what the
        /// İptal button cancels.
        /// </summary>
        CancellationTokenSource _iptal;

        #endregion

        public AnaForm()
        {
            SuspendLayout();
            Text = "TalriVia SQL Yönetici";
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(1040, 680);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            // Icon lookup failures are swallowed, so a missing or unreadable icon does not stop
            // the window from opening.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Controls are built and scaled between SuspendLayout and ResumeLayout, so layout is
            // computed once with the final sizes.
            Kur();
            DpiOlcekle(this);
            ResumeLayout(true);

            // Yerel örnekleri öner; gerçek bağlantıyı ekran açıldıktan sonra kur.
            foreach (string c in SqlIslemleri.YerelOrnekler()) _cmbSunucu.Items.Add(c);
            // The default server is the first local instance returned, or localhost when none were
            // listed.
            _cmbSunucu.Text = _cmbSunucu.Items.Count > 0 ? (string)_cmbSunucu.Items[0] : "localhost";
            Shown += async delegate { await BaglanAsync(); };
        }

        /// <summary>
        /// Builds the three areas and wires their events; it runs once from the constructor and
        /// ends with DugmeleriGuncelle, so the buttons start disabled until a connection exists.
        /// </summary>
        void Kur()
        {
            // ---- üst şerit ----
            var ust = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6, 6, 6, 4),
                WrapContents = true,
            };
            ust.Controls.Add(Etiket("Sunucu:"));
            ust.Controls.Add(_cmbSunucu);
            ust.Controls.Add(Etiket("   Kimlik:"));
            ust.Controls.Add(_rbWin);
            ust.Controls.Add(_rbSql);
            ust.Controls.Add(Etiket("Kullanıcı:"));
            ust.Controls.Add(_txtKullanici);
            ust.Controls.Add(Etiket("Parola:"));
            ust.Controls.Add(_txtParola);
            ust.Controls.Add(_btnBaglan);
            ust.Controls.Add(_chkSistem);
            // Breaks the flow after the checkbox, so the server info label starts on its own row
            // below the inputs.
            ust.SetFlowBreak(_chkSistem, true);
            _lblSunucu.Margin = new Padding(3, 4, 3, 0);
            ust.Controls.Add(_lblSunucu);

            // User name and password are editable only with SQL authentication.
            _rbSql.CheckedChanged += delegate { _txtKullanici.Enabled = _txtParola.Enabled = _rbSql.Checked; };
            _btnBaglan.Click += async delegate { await BaglanAsync(); };
            // Enter in the server box or the password box connects; SuppressKeyPress keeps the key
            // from also reaching the control.
            _cmbSunucu.KeyDown += async (object s, KeyEventArgs e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await BaglanAsync(); } };
            _txtParola.KeyDown += async (object s, KeyEventArgs e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await BaglanAsync(); } };
            // Toggling system databases reloads the list, since the flag is passed to the list
            // query.
            _chkSistem.CheckedChanged += async delegate { await ListeyiYenileAsync(); };

            // ---- Veritabanları sekmesi ----
            foreach (string hd in new[] { "Veritabanı|260", "Durum|80", "Boyut (MB)|100", "Kurtarma|90", "Uyumluluk|85", "Collation|200" })
            {
                // Each column spec is name|width; for example "Boyut (MB)|100" gives a 100-pixel
                // column, right-aligned because its name starts with Boyut.
                string[] p = hd.Split('|');
                _liste.Columns.Add(p[0], int.Parse(p[1]), p[0].StartsWith("Boyut") ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            }
            _liste.SelectedIndexChanged += delegate { DugmeleriGuncelle(); };
            // Double-clicking a database switches to the query tab, whose SelectedIndexChanged
            // handler then picks that database in the query combo.
            _liste.DoubleClick += delegate { if (SeciliVt != null) _sekmeler.SelectedIndex = 1; };

            var vtSekme = new TabPage("Veritabanları");
            vtSekme.Controls.Add(_liste);
            // The Fill list is added before the right-docked button panel, so it takes only the
            // width the panel leaves.
            vtSekme.Controls.Add(_islemler);

            // The third argument is true only for actions on the selected database (both backups,
            // detach, kill connections, delete); refresh, both loads, attach and create work
            // without a selection.
            IslemDugmesi("Yenile", async delegate { await ListeyiYenileAsync(); }, false);
            // IslemAyrac only adds extra top margin to the next button, leaving a visual gap
            // between groups.
            IslemAyrac();
            IslemDugmesi("Yedek Al (.bak)", YedekAl, true);
            IslemDugmesi("Yedek Yükle (.bak)", YedekYukle, false);
            IslemAyrac();
            IslemDugmesi("Taşınabilir Yedek Al (.sqlpak)", TasinabilirAl, true);
            IslemDugmesi("Taşınabilir Yedek Yükle", TasinabilirYukle, false);
            IslemAyrac();
            IslemDugmesi("MDF Ekle (Attach)", Ekle, false);
            IslemDugmesi("Ayır (Detach)", Ayir, true);
            IslemDugmesi("Bağlantıları Kes", BaglantilariKes, true);
            IslemAyrac();
            IslemDugmesi("Yeni Veritabanı", Olustur, false);
            IslemDugmesi("Sil", Sil, true);

            _islemler.Controls.Add(new Label
            {
                AutoSize = false,
                Width = 212,
                Height = 130,
                ForeColor = Color.DimGray,
                Margin = new Padding(0, 12, 0, 0),
                Text = "Eski sürümden yeni sürüme: .bak yeterli.\n\nYeni sürümden eski sürüme SQL Server .bak kabul etmez; kaynakta \"Taşınabilir Yedek Al\", hedefte \"Taşınabilir Yedek Yükle\" kullanın.",
            });

            // ---- Sorgu sekmesi ----
            var sorguSekme = new TabPage("Sorgu");
            var sorguBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4, 2, 4, 0) };
            var calistir = new Button { Text = "Çalıştır (F5)", Width = 110, Height = 27 };
            calistir.Click += async delegate { await SorguCalistirAsync(); };
            sorguBar.Controls.Add(Etiket("Veritabanı:"));
            sorguBar.Controls.Add(_cmbSorguVt);
            sorguBar.Controls.Add(calistir);
            sorguBar.Controls.Add(_lblSorguVt);

            _txtSorgu.KeyDown += async (object s, KeyEventArgs e) =>
            {
                // F5 runs the selected text, or the whole editor when nothing is selected.
                if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; await SorguCalistirAsync(); }
                // Ctrl+A is handled here to select the whole editor text and is suppressed so it
                // goes no further.
                if (e.Control && e.KeyCode == Keys.A) { _txtSorgu.SelectAll(); e.SuppressKeyPress = true; }
            };

            // Editor above, result tabs below; the splitter starts 180 pixels from the top.
            var bolum = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 180 };
            bolum.Panel1.Controls.Add(_txtSorgu);
            bolum.Panel2.Controls.Add(_sonuclar);
            sorguSekme.Controls.Add(bolum);
            // The Fill split area is added before the top bar, so the bar docks first and the
            // split takes the rest.
            sorguSekme.Controls.Add(sorguBar);
            _txtSorgu.Text = "SELECT TOP 100 * FROM sys.tables";

            _sekmeler.TabPages.Add(vtSekme);
            _sekmeler.TabPages.Add(sorguSekme);
            _sekmeler.SelectedIndexChanged += delegate
            {
                // Opening the query tab while a database is selected makes that database the query
                // target.
                if (_sekmeler.SelectedIndex == 1 && SeciliVt != null) _cmbSorguVt.SelectedItem = SeciliVt;
            };

            // ---- alt: günlük + ilerleme ----
            var alt = new Panel { Dock = DockStyle.Bottom, Height = 190, Padding = new Padding(6) };
            var durum = new Panel { Dock = DockStyle.Top, Height = 24 };
            durum.Controls.Add(_ilerleme);
            durum.Controls.Add(_btnIptal);
            // Cancel only signals the token and logs at once; the operation ends when its worker
            // reacts to the token or finishes.
            _btnIptal.Click += delegate { if (_iptal != null) _iptal.Cancel(); Log("İptal istendi..."); };
            alt.Controls.Add(_log);
            alt.Controls.Add(durum);

            var orta = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 4, 6, 0) };
            orta.Controls.Add(_sekmeler);

            // Docking order: the Fill panel goes in first, then the bottom and top bars, so the
            // tabs get the space between them.
            Controls.Add(orta);
            Controls.Add(alt);
            Controls.Add(ust);
            DugmeleriGuncelle();
        }

        /// <summary>
        /// Labels get 6 pixels of top padding so their text lines up with the taller inputs beside
        /// them.
        /// </summary>
        static Label Etiket(string m)
        {
            return new Label { Text = m, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        }

        /// <summary>
        /// Declares the layout as designed at 96 DPI with DPI scaling, so WinForms scales the
        /// controls to the screen's DPI; used for the main form and for Sor's prompt.
        /// </summary>
        internal static void DpiOlcekle(Form f)
        {
            f.AutoScaleMode = AutoScaleMode.Dpi;
            f.AutoScaleDimensions = new SizeF(96, 96);
        }

        /// <summary>
        /// Set by IslemAyrac and consumed by the next IslemDugmesi call, which gives that button a
        /// 10-pixel top margin instead of 2.
        /// </summary>
        bool _ayracBekliyor;

        /// <summary>
        /// Creates one action button whose Tag stores vtGerekir for DugmeleriGuncelle and whose
        /// click awaits the given operation; buttons stack top-down in call order.
        /// </summary>
        void IslemDugmesi(string metin, Func<Task> tik, bool vtGerekir)
        {
            var b = new Button
            {
                Text = metin,
                Width = 212,
                Height = 30,
                Margin = new Padding(0, _ayracBekliyor ? 10 : 2, 0, 2),
                TextAlign = ContentAlignment.MiddleLeft,
                Tag = vtGerekir,
            };
            _ayracBekliyor = false;
            b.Click += async delegate { await tik(); };
            _islemler.Controls.Add(b);
            _dugmeler.Add(b);
        }

        void IslemAyrac()
        {
            _ayracBekliyor = true;
        }

        /// <summary>
        /// Enables an action button only when connected, idle and, if its Tag is true, a database
        /// is selected. For example, when connected and idle with no selection, Yenile is on and
        /// Sil is off. While busy, every action button and Bağlan are off.
        /// </summary>
        void DugmeleriGuncelle()
        {
            bool bagli = _sunucu != null;
            bool mesgul = _iptal != null;
            foreach (Button b in _dugmeler)
                b.Enabled = bagli && !mesgul && (!(bool)b.Tag || SeciliVt != null);
            _btnBaglan.Enabled = !mesgul;
        }

        /// <summary>
        /// Text of the first column of the selected row, or null when nothing is selected;
        /// MultiSelect is off, so there is at most one.
        /// </summary>
        string SeciliVt
        {
            get { return _liste.SelectedItems.Count > 0 ? _liste.SelectedItems[0].Text : null; }
        }

        #region Günlük ve ilerleme

        /// <summary>
        /// Appends a timestamped line to the log; when called from a worker thread it re-posts
        /// itself to the UI thread and returns.
        /// </summary>
        void Log(string m)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), m); return; }
            // Yedek/geri yükleme "99 percent processed" satırlarını uzun tutmayalım: %25 adımlı göster.
            Match y = Regex.Match(m, @"(\d+) percent");
            // A line containing "N percent" drives the progress bar. For example, 37 moves the bar
            // to 37 without logging, while 0, 25, 50, 75 and 100 are also logged. A number too
            // large for int fails TryParse, leaves pct at 0, and the line is logged.
            if (y.Success)
            {
                int pct;
                if (int.TryParse(y.Groups[1].Value, out pct)) _ilerleme.Value = Math.Min(100, pct);
                if (pct % 25 != 0) return;
            }
            _log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine);
        }

        /// <summary>
        /// Sets the progress bar from any thread, clamped to 0..100: -5 shows 0 and 140 shows 100;
        /// it is passed to the portable restore as its progress callback.
        /// </summary>
        void Yuzde(int y)
        {
            if (InvokeRequired) { BeginInvoke(new Action<int>(Yuzde), y); return; }
            _ilerleme.Value = Math.Max(0, Math.Min(100, y));
        }

        /// <summary>Zamanlı bir işlemi arka planda çalıştırır; bitince (isteğe bağlı) listeyi yeniler.</summary>
        async Task Calistir(string baslik, Action<Action<string>, CancellationToken> is_, bool listeYenile = true)
        {
            // Returns without running anything if another operation holds _iptal, so a click
            // during a busy period is dropped.
            if (_iptal != null) return;
            // From here until the finally block, _iptal marks the form as busy, and
            // DugmeleriGuncelle disables every action button and Bağlan.
            _iptal = new CancellationTokenSource();
            CancellationToken token = _iptal.Token;
            _btnIptal.Enabled = true;
            _ilerleme.Value = 0;
            DugmeleriGuncelle();
            UseWaitCursor = true;
            Log("── " + baslik + " ──");
            var sw = Stopwatch.StartNew();
            try
            {
                // The worker gets Log as its message sink plus the token; the token given to
                // Task.Run itself only cancels a task that has not started yet.
                await Task.Run(delegate { is_(Log, token); }, token);
                // On normal completion the bar is forced to 100, even if the worker reported no
                // percentages.
                Yuzde(100);
                Log(baslik + " bitti (" + sw.Elapsed.TotalSeconds.ToString("N1") + " sn).");
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation thrown by the worker, or by Task.Run when the token was
                // cancelled before it started.
                Log(baslik + " iptal edildi.");
            }
            catch (Exception ex)
            {
                // Any other failure is logged and shown in a dialog, and it is not rethrown.
                Log("HATA: " + ex.Message);
                MessageBox.Show(this, ex.Message, baslik, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
                // Cleared in finally, so the form returns to idle after success, cancellation or
                // error.
                _iptal.Dispose();
                _iptal = null;
                _btnIptal.Enabled = false;
                DugmeleriGuncelle();
            }
            // The refresh runs after _iptal is cleared; operations that change the set of
            // databases pass true, while backups and kill connections pass false.
            if (listeYenile) await ListeyiYenileAsync();
        }

        #endregion

        #region Bağlantı ve liste

        /// <summary>
        /// Copies the strip values into _b, fetches server info on a worker, and on success loads
        /// the database list. On failure _sunucu stays null, so actions stay disabled until a later
        /// attempt succeeds.
        /// </summary>
        async Task BaglanAsync()
        {
            if (_iptal != null) return;
            // The attempt holds _iptal like an operation, so a second Bağlan or Enter can't rewrite
            // the settings that this attempt's worker reads, nor finish after it.
            _iptal = new CancellationTokenSource();
            _b.Sunucu = _cmbSunucu.Text.Trim();
            _b.WindowsKimlik = _rbWin.Checked;
            _b.Kullanici = _txtKullanici.Text.Trim();
            _b.Parola = _txtParola.Text;
            // Clearing _sunucu and the list first keeps the previous server's rows and enabled
            // actions out of the way while connecting.
            _sunucu = null;
            _lblSunucu.Text = "Bağlanıyor...";
            _liste.Items.Clear();
            DugmeleriGuncelle();
            try
            {
                _sunucu = await Task.Run(delegate { return SqlIslemleri.SunucuBilgisi(_b); });
                // For a remote server, a note is added that file paths refer to the server's disk.
                _lblSunucu.Text = _sunucu + (_b.Yerel ? "" : "   (uzak sunucu: dosya yolları sunucu diskine göredir)");
                Log("Bağlandı: " + _b.Sunucu + " · " + _sunucu);
                await ListeyiYenileAsync();
            }
            catch (Exception ex)
            {
                _lblSunucu.Text = "Bağlanamadı.";
                Log("Bağlantı hatası: " + ex.Message);
                MessageBox.Show(this, ex.Message, "Bağlanamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // The catch takes any exception from the attempt, so these lines run after both
            // success and failure.
            _iptal.Dispose();
            _iptal = null;
            DugmeleriGuncelle();
        }

        /// <summary>
        /// Reloads the database list and the query-target combo, and keeps the previously selected
        /// database selected if it still exists. It does nothing when not connected. Errors are
        /// only logged, and the old rows stay in place.
        /// </summary>
        async Task ListeyiYenileAsync()
        {
            if (_sunucu == null) return;
            string secili = SeciliVt;
            try
            {
                // The checkbox is read on the UI thread before the worker starts, since the worker
                // must not touch controls.
                bool sistem = _chkSistem.Checked;
                List<VeritabaniBilgi> l = await Task.Run(delegate { return SqlIslemleri.Veritabanlari(_b, sistem); });
                _liste.BeginUpdate();
                _liste.Items.Clear();
                _cmbSorguVt.Items.Clear();
                // master is always the first query target, and the loop skips it so it is not
                // listed twice.
                _cmbSorguVt.Items.Add("master");
                foreach (VeritabaniBilgi v in l)
                {
                    var it = new ListViewItem(new[] { v.Ad, v.Durum, v.BoyutMb.ToString("N1"), v.Kurtarma, v.Uyumluluk.ToString(), v.Collation });
                    // Databases whose state is not ONLINE are shown in red.
                    if (v.Durum != "ONLINE") it.ForeColor = Color.Firebrick;
                    _liste.Items.Add(it);
                    if (v.Ad != "master") _cmbSorguVt.Items.Add(v.Ad);
                    // Reselects by name: if a database was selected before the refresh and still
                    // exists, its new row is selected.
                    if (v.Ad == secili) it.Selected = true;
                }
                _liste.EndUpdate();
                // Clearing the items resets the combo's selection, so after a refresh the query
                // target falls back to the first entry, master.
                if (_cmbSorguVt.SelectedIndex < 0 && _cmbSorguVt.Items.Count > 0) _cmbSorguVt.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                Log("Liste alınamadı: " + ex.Message);
            }
            DugmeleriGuncelle();
        }

        #endregion

        #region Yedek al / yükle

        /// <summary>
        /// Starting folder for the backup dialogs, which reads _sunucu and is therefore only valid
        /// while connected. It uses the server's default backup folder when the server is local and
        /// that folder exists; otherwise it uses the user's Documents folder.
        /// </summary>
        string YedekKlasoru
        {
            get
            {
                // A remote server's path refers to that server's disk, so it is used only when the
                // server is local.
                if (_b.Yerel && !string.IsNullOrEmpty(_sunucu.VarsayilanYedekYolu) && Directory.Exists(_sunucu.VarsayilanYedekYolu))
                    return _sunucu.VarsayilanYedekYolu;
                return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
        }

        /// <summary>
        /// Asks for a .bak path, then backs up the selected database on a worker, without a list
        /// refresh. Cancelling the dialog returns a completed task and changes nothing.
        /// </summary>
        Task YedekAl()
        {
            string vt = SeciliVt;
            using (var f = new SaveFileDialog())
            {
                f.Title = "Yedek Al";
                f.Filter = "SQL yedek (*.bak)|*.bak";
                // The suggested name is the database name, an underscore and a yyyyMMdd_HHmm
                // stamp.
                f.FileName = vt + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".bak";
                f.InitialDirectory = YedekKlasoru;
                f.OverwritePrompt = true;
                if (f.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
                // The path and database name are captured in locals before the dialog is disposed
                // and the worker starts.
                string dosya = f.FileName;
                return Calistir("Yedek al: " + vt, delegate(Action<string> log, CancellationToken t) { SqlIslemleri.YedekAl(_b, vt, dosya, false, log); }, false);
            }
        }

        Task YedekYukle()
        {
            using (var d = new YukleDialog(this, "Yedek Yükle (.bak)", "SQL yedek (*.bak)|*.bak|Tüm dosyalar|*.*", YedekKlasoru, _sunucu, VtAdlari(),
                    delegate(string dosya)
                    {
                        // Runs when the dialog asks about a chosen file; it returns a tuple of the
                        // database name stored in the backup, a summary text and the header
                        // object.
                        YedekBasligi baslik = SqlIslemleri.YedekBasligiOku(_b, dosya);
                        // Compares the backup's internal version with the server's; a higher value
                        // appends a warning that this server cannot restore it natively.
                        string uyari = baslik.VtSurumu > _sunucu.VtSurumu
                            ? "\r\n\r\n⚠ Bu yedek daha yeni bir SQL Server'dan; bu sunucuya doğal yüklenemez. Taşınabilir yedek kullanın."
                            : "";
                        return new Tuple<string, string, object>(baslik.VeritabaniAdi, "Veritabanı: " + baslik.VeritabaniAdi + "\r\nSunucu: " + baslik.SunucuAdi + "\r\nTarih: " + baslik.Tarih.ToString("dd.MM.yyyy HH:mm") + "\r\nSürüm: " + baslik.SurumMetni + " (iç " + baslik.VtSurumu + ", uyumluluk " + baslik.UyumlulukSeviyesi + ")\r\nDosyalar: " + string.Join(", ", baslik.Dosyalar.Select(delegate(YedekDosyasi x) { return x.MantiksalAd + " [" + x.Tur + "]"; })) + uyari, baslik);
                    }))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
                string dosya = d.Dosya, hedef = d.HedefVt;
                bool uzerine = d.UzerineYaz;
                // The header object is read back from d.Ek and handed to the restore, together
                // with the target name and overwrite choice.
                var baslik = (YedekBasligi)d.Ek;
                // The list is refreshed afterwards, since the restore may add or replace a
                // database.
                return Calistir("Yedek yükle: " + hedef, delegate(Action<string> log, CancellationToken t) { SqlIslemleri.YedekYukle(_b, _sunucu, dosya, baslik, hedef, uzerine, log); }, true);
            }
        }

        /// <summary>
        /// Same flow as YedekAl, but it writes a .sqlpak file through TasinabilirYedek and hands it
        /// the cancellation token.
        /// </summary>
        Task TasinabilirAl()
        {
            string vt = SeciliVt;
            using (var f = new SaveFileDialog())
            {
                f.Title = "Taşınabilir Yedek Al";
                f.Filter = "Taşınabilir SQL yedeği (*.sqlpak)|*.sqlpak";
                f.FileName = vt + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".sqlpak";
                f.InitialDirectory = YedekKlasoru;
                f.OverwritePrompt = true;
                if (f.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
                string dosya = f.FileName;
                return Calistir("Taşınabilir yedek al: " + vt, delegate(Action<string> log, CancellationToken t) { TasinabilirYedek.Al(_b, vt, dosya, log, t); }, false);
            }
        }

        Task TasinabilirYukle()
        {
            using (var d = new YukleDialog(this, "Taşınabilir Yedek Yükle (.sqlpak)", "Taşınabilir SQL yedeği (*.sqlpak)|*.sqlpak|Tüm dosyalar|*.*", YedekKlasoru, _sunucu, VtAdlari(),
                    delegate(string dosya)
                    {
                        // Reads the .sqlpak header to show the database, source version,
                        // collation, and table and row counts.
                        TasinabilirYedek.PakBilgi p = TasinabilirYedek.Oku(dosya);
                        return new Tuple<string, string, object>(p.Veritabani, "Veritabanı: " + p.Veritabani + "\r\nTarih: " + p.Tarih + "\r\nKaynak SQL Server: " + p.KaynakSurum + " (uyumluluk " + p.Uyumluluk + ")\r\nCollation: " + p.Collation + "\r\nTablolar: " + p.Tablolar.Count + " · Satır: " + p.ToplamSatir.ToString("N0") + "\r\n\r\nHer SQL Server sürümüne yüklenebilir (yeni → eski dahil).", p);
                    }))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
                string dosya = d.Dosya, hedef = d.HedefVt;
                bool uzerine = d.UzerineYaz;
                // The portable restore also gets Yuzde as its progress callback and the token.
                return Calistir("Taşınabilir yedek yükle: " + hedef, delegate(Action<string> log, CancellationToken t) { TasinabilirYedek.Yukle(_b, dosya, hedef, uzerine, log, Yuzde, t); }, true);
            }
        }

        Task Ekle()
        {
            // The attach dialog is told the server info and whether the server is local; its name
            // and file paths are captured before it is disposed.
            using (var d = new EkleDialog(_sunucu, _b.Yerel))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
                string ad = d.Ad, mdf = d.Mdf, ldf = d.Ldf;
                return Calistir("MDF ekle: " + ad, delegate(Action<string> log, CancellationToken t) { SqlIslemleri.Ekle(_b, ad, mdf, ldf, log); }, true);
            }
        }

        Task Ayir()
        {
            string vt = SeciliVt;
            // No is the default button, so pressing Enter declines the detach.
            if (MessageBox.Show(this, "'" + vt + "' sunucudan ayrılacak (dosyalar diskte kalır). Açık bağlantılar kesilir.\n\nDevam edilsin mi?", "Ayır", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return Task.CompletedTask;
            return Calistir("Ayır: " + vt, delegate(Action<string> log, CancellationToken t) { SqlIslemleri.Ayir(_b, vt, log); });
        }

        Task BaglantilariKes()
        {
            string vt = SeciliVt;
            // Runs with no confirmation and no list refresh, since the set of databases does not
            // change.
            return Calistir("Bağlantıları kes: " + vt, delegate(Action<string> log, CancellationToken t) { SqlIslemleri.BaglantilariKes(_b, vt, log); }, false);
        }

        Task Olustur()
        {
            string ad = Sor("Yeni Veritabanı", "Veritabanı adı:", "");
            // Blank or cancelled input does nothing; the name is trimmed before the database is
            // created.
            if (string.IsNullOrWhiteSpace(ad)) return Task.CompletedTask;
            return Calistir("Oluştur: " + ad, delegate(Action<string> log, CancellationToken t) { SqlIslemleri.Olustur(_b, ad.Trim(), log); });
        }

        Task Sil()
        {
            string vt = SeciliVt;
            // Yanlışlıkla silmeyi zorlaştıran ad teyidi.
            string ad = Sor("Veritabanını Sil", "'" + vt + "' KALICI olarak silinecek (dosyalar dahil). Onaylamak için adını yazın:", "");
            // null means the prompt was cancelled.
            if (ad == null) return Task.CompletedTask;
            // The match ignores surrounding spaces and letter case; for example, " satis "
            // confirms Satis.
            if (!string.Equals(ad.Trim(), vt, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Ad eşleşmedi, silinmedi.", "Sil");
                return Task.CompletedTask;
            }
            return Calistir("Sil: " + vt, delegate(Action<string> log, CancellationToken t) { SqlIslemleri.Sil(_b, vt, log); });
        }

        List<string> VtAdlari()
        {
            // Names of the rows currently in the list, passed to the load dialogs.
            return _liste.Items.Cast<ListViewItem>().Select(delegate(ListViewItem i) { return i.Text; }).ToList();
        }

        /// <summary>
        /// Modal text prompt built on the fly: it returns the entered text on Tamam or Enter, and
        /// null on İptal, Escape or closing the window.
        /// </summary>
        string Sor(string baslik, string etiket, string varsayilan)
        {
            using (var f = new Form())
            {
                f.Text = baslik;
                f.ClientSize = new Size(404, 112);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.Font = Font;
                var l = new Label { Text = etiket, Left = 12, Top = 12, Width = 380, Height = 34 };
                var t = new TextBox { Left = 12, Top = 50, Width = 380, Text = varsayilan };
                var tamam = new Button { Text = "Tamam", Left = 232, Top = 80, Width = 80, DialogResult = DialogResult.OK };
                var iptal = new Button { Text = "İptal", Left = 316, Top = 80, Width = 76, DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { l, t, tamam, iptal });
                DpiOlcekle(f);
                f.AcceptButton = tamam;
                f.CancelButton = iptal;
                return f.ShowDialog(this) == DialogResult.OK ? t.Text : null;
            }
        }

        #endregion

        #region Sorgu

        /// <summary>
        /// Runs the editor's SQL against the chosen database on a worker and rebuilds the result
        /// tabs: one grid tab per returned table, then a messages tab, or an error tab if the call
        /// throws. It returns at once when not connected or while any operation is busy.
        /// </summary>
        async Task SorguCalistirAsync()
        {
            if (_sunucu == null || _iptal != null) return;
            // Falls back to master when the combo has no selection.
            string vt = (string)_cmbSorguVt.SelectedItem ?? "master";
            string sql = _txtSorgu.SelectionLength > 0 ? _txtSorgu.SelectedText : _txtSorgu.Text;
            if (string.IsNullOrWhiteSpace(sql)) return;

            // The old pages are disposed with their grids and text boxes; Clear alone only detaches
            // them.
            var eskiler = _sonuclar.TabPages.Cast<TabPage>().ToList();
            _sonuclar.TabPages.Clear();
            foreach (TabPage p in eskiler) p.Dispose();
            // Collects server messages; the callback may run on the worker thread, so each add is
            // locked.
            var mesajlar = new List<string>();
            var sw = Stopwatch.StartNew();
            UseWaitCursor = true;
            // The query holds _iptal while it runs, so a second F5 or another operation waits for
            // it instead of running beside it and mixing its result tabs in.
            _iptal = new CancellationTokenSource();
            DugmeleriGuncelle();
            try
            {
                // Filled through the out parameter inside the worker, and read only after the
                // await, once the worker has finished.
                int etkilenen = 0;
                DataSet ds = await Task.Run(delegate
                {
                    return SqlIslemleri.Sorgula(_b, vt, sql, delegate(string m) { lock (mesajlar) mesajlar.Add(m); }, out etkilenen);
                });

                int n = 0;
                foreach (DataTable tb in ds.Tables)
                {
                    n++;
                    // Each tab title shows its index and row count; for example, the second table
                    // with 15 rows becomes "Sonuç 2 (15)".
                    var tab = new TabPage("Sonuç " + n + " (" + tb.Rows.Count + ")");
                    var grid = new DataGridView
                    {
                        Dock = DockStyle.Fill,
                        ReadOnly = true,
                        AllowUserToAddRows = false,
                        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                        DataSource = tb,
                        RowHeadersWidth = 28,
                    };
                    tab.Controls.Add(grid);
                    _sonuclar.TabPages.Add(tab);
                }
                var msgTab = new TabPage("Mesajlar");
                var txt = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Font = new Font("Consolas", 9F) };
                // The affected-row count appears only when no table came back; the elapsed time is
                // measured from before the worker started.
                txt.Text = string.Join(Environment.NewLine, mesajlar)
                    + Environment.NewLine + (ds.Tables.Count == 0 ? "(" + etkilenen + " satır etkilendi)" : "")
                    + Environment.NewLine + "Süre: " + sw.Elapsed.TotalMilliseconds.ToString("N0") + " ms";
                msgTab.Controls.Add(txt);
                _sonuclar.TabPages.Add(msgTab);
                // With no result grids, the messages tab is brought to the front.
                if (ds.Tables.Count == 0) _sonuclar.SelectedTab = msgTab;
                // The label reports the first table's row count, or the affected count when no
                // table was returned.
                _lblSorguVt.Text = ds.Tables.Count > 0 ? ds.Tables[0].Rows.Count + " satır" : etkilenen + " satır etkilendi";
            }
            catch (Exception ex)
            {
                var hata = new TabPage("Hata");
                hata.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, Text = ex.Message, ForeColor = Color.Firebrick, Font = new Font("Consolas", 9F) });
                _sonuclar.TabPages.Add(hata);
                // Errors get their own tab instead of a dialog, and the earlier results were
                // already removed.
                _lblSorguVt.Text = "Hata";
            }
            finally
            {
                UseWaitCursor = false;
                // Releasing _iptal in finally lets the next query or operation start after success
                // or failure alike.
                _iptal.Dispose();
                _iptal = null;
                DugmeleriGuncelle();
            }
        }

        #endregion
    }
}
