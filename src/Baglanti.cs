/*
 * Builds SQL Server connection strings from the public fields, opens connections with them, and
 * tells whether the configured server name points at this machine. Dizgi is the single source of
 * connection settings, and Ac uses it, so any change to timeouts, pooling or encryption there
 * applies to every connection opened here.
 */
using System;
using System.Data.SqlClient;

namespace TalriVia.SqlYonetici
{
    /// <summary>SQL Server bağlantı bilgileri ve bağlantı açma.</summary>
    public sealed class Baglanti
    {
        public string Sunucu = "localhost";
        public bool WindowsKimlik = true;
        public string Kullanici = "sa";
        public string Parola = "";

        /// <summary>Verilen veritabanı için bağlantı dizgesi.</summary>
        public string Dizgi(string vt = "master")
        {
            // Pooling is off, so disposing a connection from Ac really closes it instead of
            // parking it in a pool.
            var b = new SqlConnectionStringBuilder
            {
                DataSource = Sunucu,
                InitialCatalog = vt,
                IntegratedSecurity = WindowsKimlik,
                ApplicationName = "TalriVia SQL Yonetici",
                ConnectTimeout = 15,
                Pooling = false,
                Encrypt = false,
                TrustServerCertificate = true
            };
            // With Windows authentication, Kullanici and Parola are ignored and never written into
            // the string.
            if (!WindowsKimlik)
            {
                b.UserID = Kullanici;
                b.Password = Parola;
            }
            return b.ConnectionString;
        }

        /// <summary>Bağlantıyı açıp döndürür.</summary>
        public SqlConnection Ac(string vt = "master")
        {
            var baglanti = new SqlConnection(Dizgi(vt));
            // Open throws if the server cannot be reached within the timeout; on success the
            // caller owns the open connection and must dispose it.
            baglanti.Open();
            return baglanti;
        }

        /// <summary>Sunucu bu makinede mi.</summary>
        public bool Yerel
        {
            get
            {
                // Only the host part counts: "SRV01\SQLEXPRESS" and "SRV01,1433" both reduce to
                // "srv01" before the comparison.
                var s = Sunucu.Split(new[] { '\\', ',' })[0].Trim().ToLowerInvariant();
                return s == "" || s == "." || s == "(local)" || s == "localhost" || s == "127.0.0.1" ||
                       s == System.Environment.MachineName.ToLowerInvariant();
            }
        }
    }
}
