using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace DalmeRo
{
    /// <summary>Firmenangaben für Berichte (Milevan-Standard).</summary>
    public static class Brand
    {
        public const string Website = "https://www.milevan.example";
        public const string DefaultFooter = "Milevan GmbH · Musterstraße 1 · 12345 Musterstadt · www.milevan.example · support@milevan.example";
    }

    /// <summary>
    /// Alle Einstellungen des Programms; gespeichert als settings.xml im Datenordner.
    /// SmtpPassword und HostToken stehen nur in geschützter Form (Crypto.Protect) darin.
    /// </summary>
    public class Settings
    {
        // Scan
        public int PingTimeout { get; set; } = 1000;
        public int PingRetries { get; set; } = 1;
        public bool UseArp { get; set; } = true;
        public bool TcpFallback { get; set; } = true;
        public int MaxParallel { get; set; } = 128;
        public int DeepParallel { get; set; } = 16;
        public bool ResolveDns { get; set; } = true;
        public bool NetBios { get; set; } = true;
        public bool PortScan { get; set; } = true;
        public string Ports { get; set; } = "21,22,23,25,53,80,88,110,135,139,143,389,443,445,515,554,631,1433,3306,3389,4899,5060,5900,5985,8006,8080,8443,9100";
        public int TcpTimeout { get; set; } = 800;
        public bool HttpProbe { get; set; } = true;
        public bool Shares { get; set; } = true;
        public bool ShowHiddenShares { get; set; }
        public bool Ssdp { get; set; } = true;
        public bool Snmp { get; set; }
        public string SnmpCommunity { get; set; } = "public";
        public int MaxSnapshots { get; set; } = 20;

        // Branding & Bericht
        public string CompanyName { get; set; } = "Milevan GmbH";
        public string Technician { get; set; } = "";
        public string ReportTitle { get; set; } = "Netzwerk-Dokumentation";
        public string BrandColor { get; set; } = "#215458";
        public string HeaderColor { get; set; } = "#173F42";
        public string BrandColor2 { get; set; } = "#2B6B6F";
        public string LogoPath { get; set; } = "";
        public string ReportFooter { get; set; } = Brand.DefaultFooter;

        // E-Mail
        public string SmtpHost { get; set; } = "";
        public int SmtpPort { get; set; } = 587;
        public bool SmtpStartTls { get; set; } = true;
        public string SmtpUser { get; set; } = "";
        public string SmtpPassword { get; set; } = "";
        public string MailFrom { get; set; } = "";
        public string MailTo { get; set; } = "";

        // TELLETRA-Host
        public string HostUrl { get; set; } = "";
        public string HostToken { get; set; } = "";
        public string HostPinSha256 { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string SshUser { get; set; } = "";

        // Export
        public string ExportTimeMode { get; set; } = "datetime";
        public bool ExportTimestampInFileName { get; set; } = true;
        public bool PdfLandscape { get; set; } = true;
        public bool OpenAfterExport { get; set; } = true;

        public static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.xml"); } }

        /// <summary>Lädt die gespeicherten Einstellungen (Standardwerte, wenn keine Datei da ist).</summary>
        public static Settings Load()
        {
            Settings s = null;
            try
            {
                if (File.Exists(FilePath))
                    using (var f = File.OpenRead(FilePath)) s = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(f);
            }
            catch (Exception ex) { AppInfo.Log("Einstellungen: " + ex.Message); }
            s = s ?? new Settings();
            bool newId = string.IsNullOrEmpty(s.ClientId);
            s.Normalize();
            if (newId) s.Save();
            return s;
        }

        public void Save()
        {
            using (var f = File.Create(FilePath)) new XmlSerializer(typeof(Settings)).Serialize(f, this);
        }

        /// <summary>Bringt die Werte in die Bereiche, die der Einstellungsdialog erlaubt.</summary>
        public void Normalize()
        {
            PingTimeout = Clamp(PingTimeout, 100, 10000);
            PingRetries = Clamp(PingRetries, 0, 5);
            MaxParallel = Clamp(MaxParallel, 1, 1024);
            DeepParallel = Clamp(DeepParallel, 1, 256);
            TcpTimeout = Clamp(TcpTimeout, 100, 10000);
            MaxSnapshots = Clamp(MaxSnapshots, 1, 1000);
            SmtpPort = Clamp(SmtpPort, 1, 65535);
            if (ExportTimeMode != "date" && ExportTimeMode != "none") ExportTimeMode = "datetime";
            if (string.IsNullOrEmpty(ClientId)) ClientId = Guid.NewGuid().ToString();
        }

        private static int Clamp(int v, int min, int max) { return Math.Max(min, Math.Min(max, v)); }

        public void SetSmtpPassword(string plain) { SmtpPassword = Crypto.Protect(plain); }
        public void SetHostToken(string plain) { HostToken = Crypto.Protect(plain); }
    }

    public static class Crypto
    {
        private const int Iterations = 100000;

        /// <summary>Base64 der DPAPI-Verschlüsselung, an das Benutzerkonto gebunden.</summary>
        public static string Protect(string plain)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Passwort-Verschlüsselung (.nxenc, Sende-Konfiguration) im Format von
        /// „openssl enc -aes-256-cbc -pbkdf2 -iter 100000 -md sha256“: "Salted__", 8 Byte Salz, AES-256-CBC;
        /// Schlüssel und IV = PBKDF2-HMAC-SHA256(Passwort, Salz, 100000) → 32 + 16 Byte.
        /// </summary>
        public static byte[] Encrypt(byte[] data, string password)
        {
            var salt = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            byte[] keyIv;
            using (var kdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256)) keyIv = kdf.GetBytes(48);
            using (var aes = Aes.Create())
            using (var ms = new MemoryStream())
            {
                aes.Key = keyIv.Take(32).ToArray();
                aes.IV = keyIv.Skip(32).ToArray();
                ms.Write(Encoding.ASCII.GetBytes("Salted__"), 0, 8);
                ms.Write(salt, 0, salt.Length);
                using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write)) cs.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }
    }

    public static class AppInfo
    {
        private static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Ein Ordner „TELLETRA-Data“ neben der EXE macht das Programm portabel.</summary>
        public static readonly bool IsPortable = Directory.Exists(Path.Combine(ExeDir, "TELLETRA-Data"));

        public static readonly bool IsInstalled = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Any(p => p.Length > 0 && ExeDir.StartsWith(p, StringComparison.OrdinalIgnoreCase));

        public static readonly string DataDir = Directory.CreateDirectory(IsPortable ? Path.Combine(ExeDir, "TELLETRA-Data")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TELLETRA-Tools", "IP-Scanner")).FullName;

        public static void Log(string text)
        {
            try { File.AppendAllText(Path.Combine(DataDir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine); }
            catch { }
        }
    }

    /// <summary>Herstellerdatenbank (MAC-Präfixe): Basisliste plus IEEE-Dateien im Datenordner.</summary>
    public static class OuiDb
    {
        // Cisco, Apple, AVM, QNAP, VMware, Synology, Microsoft, Philips, Google, Intel, Parallels, VMware, Realtek, VirtualBox, Raspberry Pi (2)
        private const string Basic = "00000C 000393 00040E 00089B 000C29 001132 00155D 001788 001A11 001B21 001C42 005056 00E04C 080027 B827EB DCA632";
        private static readonly Lazy<HashSet<string>> entries = new Lazy<HashSet<string>>(Read);

        public static int Count { get { return entries.Value.Count; } }
        public static bool HasFullDatabase { get; private set; }

        private static HashSet<string> Read()
        {
            var set = new HashSet<string>(Basic.Split(' '));
            foreach (var name in new[] { "oui.csv", "mam.csv", "oui36.csv" })
            {
                var path = Path.Combine(AppInfo.DataDir, name);
                if (!File.Exists(path)) continue;
                HasFullDatabase = true;
                // Spalten: Registry, Assignment, Organization Name, …
                foreach (var line in File.ReadLines(path).Skip(1))
                {
                    var cols = line.Split(new[] { ',' }, 3);
                    if (cols.Length == 3 && cols[1].Length > 0) set.Add(cols[1].Trim().ToUpperInvariant());
                }
            }
            return set;
        }
    }

    public static class ScanOptions
    {
        /// <summary>Liest „22,80,443,8000-8010“; error ist null, wenn alles gültig ist.</summary>
        public static List<int> ParsePorts(string text, out string error)
        {
            error = null;
            var ports = new SortedSet<int>();
            foreach (var raw in (text ?? "").Split(','))
            {
                var part = raw.Trim();
                if (part.Length == 0) continue;
                var ends = part.Split('-');
                int from, to;
                if (ends.Length > 2 || !int.TryParse(ends[0], out from) || !int.TryParse(ends[ends.Length - 1], out to))
                    error = "Ungültige Port-Angabe: „" + part + "“.";
                else if (from < 1 || to > 65535)
                    error = "Port außerhalb von 1–65535: „" + part + "“.";
                else if (to < from)
                    error = "Port-Bereich „" + part + "“: Das Ende liegt vor dem Anfang.";
                else
                    for (int p = from; p <= to && ports.Count <= 1024; p++) ports.Add(p);
                if (error == null && ports.Count > 1024) error = "Maximal 1024 Ports.";
                if (error != null) return null;
            }
            return ports.ToList();
        }
    }
}
