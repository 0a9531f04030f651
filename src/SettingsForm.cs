/*
 * Builds the tabbed settings dialog and copies the edited values back into a Settings object. The
 * constructor builds every tab, and each Build method creates its input controls, stores them in
 * fields and fills them from the settings. Nothing is written back while the user edits.
 * ValidateAndApply, the override of the dialog's apply step, first checks the port list, the host
 * URL and the three colours. Only if all pass does it copy every field into the settings,
 * normalize them and save them. The host tab's test button checks the connection with a temporary
 * Settings object, so a test never changes the stored settings.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace DalmeRo.UI
{
    public class SettingsForm : NxDialog
    {
        /// <summary>
        /// The settings object passed in. Every tab reads its starting values from it, and only
        /// ValidateAndApply writes to it.
        /// </summary>
        private readonly Settings s;
        private NumericUpDown pingTimeout, pingRetries, maxParallel, deepParallel, tcpTimeout, maxSnapshots;
        private TextBox ports, snmpCommunity;
        private CheckBox useArp, tcpFallback, resolveDns, netBios, portScan, httpProbe, shares, hiddenShares, ssdp, snmp;
        private TextBox company, technician, reportTitle, brandColor, headerColor, brandColor2, logoPath, footer;
        private TextBox smtpHost, smtpUser, smtpPw, mailFrom, mailTo;
        private NumericUpDown smtpPort;
        private CheckBox startTls, clearSmtpPw;
        private TextBox hostUrl, hostToken, hostPin, sshUser;
        private CheckBox clearToken;
        private Label hostStatus;

        /// <summary>
        /// Each Build call must run here, before any click handler or ValidateAndApply, because
        /// they assign the control fields those later steps read.
        /// </summary>
        public SettingsForm(Settings settings) : base("Einstellungen", 700, 640)
        {
            s = settings;
            var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(Theme.S(12), Theme.S(5)) };
            tabs.TabPages.Add(Page("Scan", BuildScan()));
            tabs.TabPages.Add(Page("Branding & Bericht", BuildBranding()));
            tabs.TabPages.Add(Page("E-Mail", BuildMail()));
            tabs.TabPages.Add(Page("TELLETRA-Host", BuildHost()));
            tabs.TabPages.Add(Page("System", BuildSystem()));
            Controls.Add(tabs);
            // With Dock = Fill, WinForms lays out the front-most control last. Bringing the tabs
            // forward lets them take only the space the other docked controls leave.
            tabs.BringToFront();
            AddOkCancel("Speichern");
        }

        /// <summary>
        /// Wraps one tab's content in a page that uses the theme's surface colour.
        /// </summary>
        private static TabPage Page(string title, Control content)
        {
            var p = new TabPage(title) { BackColor = Theme.Surface };
            p.Controls.Add(content);
            return p;
        }

        // ---------------- tabs ----------------

        private Control BuildScan()
        {
            var g = new FormGrid(220);
            g.Section("Erreichbarkeit");
            pingTimeout = g.Num("Ping-Timeout (ms)", s.PingTimeout, 100, 10000);
            pingRetries = g.Num("Ping-Wiederholungen", s.PingRetries, 0, 5);
            useArp = g.Check("ARP im lokalen Subnetz (findet auch Geräte ohne Ping-Antwort)", s.UseArp);
            tcpFallback = g.Check("TCP-Prüfung für entfernte Netze (Ports 80/443/445/22/3389)", s.TcpFallback);

            g.Section("Leistung");
            maxParallel = g.Num("Parallele Adressen", s.MaxParallel, 1, 1024);
            deepParallel = g.Num("Parallele Detail-Scans", s.DeepParallel, 1, 256);

            g.Section("Details");
            resolveDns = g.Check("DNS-Namen auflösen", s.ResolveDns);
            netBios = g.Check("NetBIOS-Namen und Arbeitsgruppe abfragen", s.NetBios);
            portScan = g.Check("Port-Scan", s.PortScan);
            ports = g.Text("Ports", s.Ports);
            // The text is only checked in ValidateAndApply through ScanOptions.ParsePorts. An
            // invalid list stops saving there.
            g.Note("Kommagetrennt, Bereiche mit Bindestrich (z. B. 22,80,443,8000-8010). Maximal 1024 Ports.");
            tcpTimeout = g.Num("Port-Timeout (ms)", s.TcpTimeout, 100, 10000);
            httpProbe = g.Check("Web-Oberflächen und TLS-Zertifikate erkennen", s.HttpProbe);
            shares = g.Check("Freigaben (SMB) auflisten", s.Shares);
            hiddenShares = g.Check("Versteckte Freigaben ($) anzeigen", s.ShowHiddenShares);
            ssdp = g.Check("UPnP/SSDP-Geräteerkennung", s.Ssdp);
            snmp = g.Check("SNMP-Systeminformationen abfragen", s.Snmp);
            snmpCommunity = g.Text("SNMP-Community", s.SnmpCommunity);

            g.Section("Projekte");
            maxSnapshots = g.Num("Gespeicherte Scans je Projekt", s.MaxSnapshots, 1, 1000);

            var reset = Theme.SecondaryButton("Standard-Ports");
            // Only replaces the text box content. The list is parsed and saved only when the
            // dialog is confirmed.
            reset.Click += (a, b) => ports.Text = "21,22,23,25,53,80,88,110,135,139,143,389,443,445,515,554,631,1433,3306,3389,4899,5060,5900,5985,8006,8080,8443,9100";
            g.Row("", reset);
            return g.Panel;
        }

        private Control BuildBranding()
        {
            var g = new FormGrid(170);
            g.Section("Firma");
            company = g.Text("Firmenname", s.CompanyName);
            technician = g.Text("Techniker / Ersteller", s.Technician);

            g.Section("Erscheinungsbild");
            brandColor = new TextBox { Text = s.BrandColor, Width = Theme.S(100) };
            var pick1 = Theme.SecondaryButton("Farbe wählen …");
            pick1.Click += (a, b) => PickColor(brandColor);
            g.Row("Akzentfarbe", brandColor, pick1);

            headerColor = new TextBox { Text = s.HeaderColor, Width = Theme.S(100) };
            var pick2 = Theme.SecondaryButton("Farbe wählen …");
            pick2.Click += (a, b) => PickColor(headerColor);
            g.Row("Kopfzeilenfarbe", headerColor, pick2);

            brandColor2 = new TextBox { Text = s.BrandColor2, Width = Theme.S(100) };
            var pick3 = Theme.SecondaryButton("Farbe wählen …");
            pick3.Click += (a, b) => PickColor(brandColor2);
            g.Row("Zweitfarbe (Verlauf)", brandColor2, pick3);

            var preset = Theme.SecondaryButton("Milevan-Standard");
            // The lambda uses logoPath and footer, which are assigned further down. This works
            // because the fields are read at click time, after the whole tab has been built.
            preset.Click += (a, b) =>
            {
                company.Text = "Milevan GmbH";
                brandColor.Text = "#215458"; headerColor.Text = "#173F42"; brandColor2.Text = "#2B6B6F";
                logoPath.Text = ""; footer.Text = Brand.DefaultFooter;
            };

            logoPath = new TextBox { Text = s.LogoPath, Width = Theme.S(300) };
            var browse = Theme.SecondaryButton("Durchsuchen …");
            browse.Click += (a, b) =>
            {
                using (var d = new OpenFileDialog { Filter = "Bilder (*.png;*.jpg;*.gif)|*.png;*.jpg;*.jpeg;*.gif" })
                    if (d.ShowDialog(this) == DialogResult.OK) logoPath.Text = d.FileName;
            };
            g.Row("Eigenes Logo", logoPath, browse);
            // Theme.Init loads a logo only if the file is under 4 MB. The 1 MB report limit in
            // this note is not applied in this file.
            g.Note("Leer lassen für das Milevan-Logo. Ein eigenes Logo erscheint in der Kopfzeile und im HTML-Bericht (PNG/JPG, max. 1 MB für Berichte).");

            g.Section("Bericht");
            reportTitle = g.Text("Berichtstitel", s.ReportTitle);
            footer = g.Multi("Fußzeile", s.ReportFooter, 60);
            g.Row("", preset);
            return g.Panel;
        }

        /// <summary>
        /// Opens the colour picker at the box's current colour, or at the accent colour if the text
        /// is not valid #RRGGBB. The choice is written back as #RRGGBB without alpha.
        /// </summary>
        private void PickColor(TextBox tb)
        {
            using (var d = new ColorDialog { Color = Theme.Parse(tb.Text, Theme.Accent), FullOpen = true })
                if (d.ShowDialog(this) == DialogResult.OK) tb.Text = Theme.ToHex(d.Color);
        }

        private Control BuildMail()
        {
            var g = new FormGrid(170);
            g.Section("SMTP-Server");
            smtpHost = g.Text("Server", s.SmtpHost);
            smtpPort = g.Num("Port", s.SmtpPort, 1, 65535);
            startTls = g.Check("STARTTLS verwenden (empfohlen, Port 587)", s.SmtpStartTls);
            smtpUser = g.Text("Benutzer", s.SmtpUser);
            // The password box always starts empty, so the stored password is never shown. An
            // empty box on save keeps the stored value.
            smtpPw = g.Password("Passwort");
            clearSmtpPw = g.Check("Gespeichertes Passwort entfernen", false);
            // The note is chosen once, when the tab is built, from whether a stored password is
            // non-empty.
            g.Note(string.IsNullOrEmpty(s.SmtpPassword) ? "Kein Passwort gespeichert." : "Ein Passwort ist gespeichert (leer lassen = beibehalten). Es wird per Windows-DPAPI an Ihr Benutzerkonto gebunden verschlüsselt.");

            g.Section("Adressen");
            mailFrom = g.Text("Absender", s.MailFrom);
            mailTo = g.Text("Standard-Empfänger", s.MailTo);
            return g.Panel;
        }

        private Control BuildHost()
        {
            var g = new FormGrid(170);
            g.Section("Upload zum TELLETRA-Host");
            hostUrl = g.Text("Host-Adresse", s.HostUrl);
            g.Note("z. B. https://doku.ihre-firma.de – nur HTTPS (HTTP ausschließlich für http://localhost-Tests).");
            hostToken = g.Password("API-Token");
            clearToken = g.Check("Gespeicherten Token entfernen", false);
            g.Note(string.IsNullOrEmpty(s.HostToken) ? "Kein Token gespeichert." : "Ein Token ist gespeichert (leer lassen = beibehalten).");
            hostPin = g.Text("Zertifikat-Pin (SHA-256)", s.HostPinSha256);
            g.Note("Optional: SHA-256-Fingerabdruck des Server-Zertifikats. Wenn gesetzt, wird ausschließlich genau dieses Zertifikat akzeptiert (auch selbstsigniert).");

            var test = Theme.SecondaryButton("Verbindung testen");
            hostStatus = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(Theme.S(8), Theme.S(9), 0, 0) };
            // Shows "Teste …" in grey while the request runs, then the result in the online
            // colour. Any exception's message is shown in the missing colour.
            test.Click += async (a, b) =>
            {
                try
                {
                    // A fresh Settings holds the URL, pin and token as currently typed, plus the
                    // stored client ID, so the saved settings stay untouched until the user
                    // confirms.
                    var tmp = new Settings();
                    tmp.HostUrl = hostUrl.Text.Trim();
                    tmp.HostPinSha256 = hostPin.Text.Trim();
                    tmp.ClientId = s.ClientId;
                    // Test verwendet den frisch eingegebenen Token (noch nicht verschlüsselt gespeichert)
                    tmp.HostToken = hostToken.Text.Length > 0 ? Crypto.Protect(hostToken.Text) : s.HostToken;
                    hostStatus.ForeColor = Theme.Muted; hostStatus.Text = "Teste …";
                    hostStatus.Text = "OK: " + await Transfer.TestHostAsync(tmp);
                    hostStatus.ForeColor = Theme.Online;
                }
                catch (Exception ex)
                {
                    hostStatus.Text = ex.Message;
                    hostStatus.ForeColor = Theme.Missing;
                }
            };
            g.Row("", test, hostStatus);

            g.Section("Client");
            var cid = g.Text("Client-ID", s.ClientId);
            cid.ReadOnly = true;

            g.Section("Fernzugriff");
            sshUser = g.Text("Standard-SSH-Benutzer", s.SshUser);
            return g.Panel;
        }

        private Control BuildSystem()
        {
            var g = new FormGrid(170);
            g.Section("Programm");
            // Installed takes priority over portable. Otherwise the profile-folder mode is shown.
            var mode = g.Text("Modus", AppInfo.IsInstalled ? "Installiert" : (AppInfo.IsPortable ? "Portabel" : "Benutzerprofil"));
            mode.ReadOnly = true;
            var dir = g.Text("Datenordner", AppInfo.DataDir);
            dir.ReadOnly = true;
            var open = Theme.SecondaryButton("Öffnen");
            // The path is wrapped in quotes so a data folder with spaces reaches Explorer as one
            // argument.
            open.Click += (a, b) => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppInfo.DataDir + "\"") { UseShellExecute = true });
            g.Row("", open);
            g.Note("Portabler Modus: Liegt neben der EXE ein Ordner „TELLETRA-Data“ (bzw. ist der Ordner beschreibbar), werden alle Daten dort gespeichert – ideal für USB-Sticks. Installiert: Daten unter %APPDATA%\\TELLETRA-Tools\\IP-Scanner.");

            g.Section("Herstellerdatenbank");
            // The count uses thousands separators from the current culture. The suffix appears
            // only when the full database is not loaded.
            var ouiInfo = g.Text("Einträge", OuiDb.Count.ToString("N0") + (OuiDb.HasFullDatabase ? "" : " (nur Basisliste)"));
            ouiInfo.ReadOnly = true;
            g.Note("Aktualisierung über Extras → Herstellerdatenbank aktualisieren, oder oui.csv/mam.csv/oui36.csv von standards-oui.ieee.org manuell in den Datenordner legen.");
            return g.Panel;
        }

        // ---------------- apply ----------------

        protected override bool ValidateAndApply()
        {
            // All checks run before any assignment, so a rejected dialog leaves the settings
            // object unchanged.
            string perr;
            // Only the error output is used here. The parsed list is discarded, and the raw
            // trimmed text is stored further down.
            ScanOptions.ParsePorts(ports.Text, out perr);
            if (perr != null) { Warn(perr); return false; }
            if (!string.IsNullOrWhiteSpace(hostUrl.Text))
            {
                Uri u;
                if (!Uri.TryCreate(hostUrl.Text.Trim(), UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttps && !(u.IsLoopback && u.Scheme == Uri.UriSchemeHttp)))
                { Warn("Die Host-Adresse muss mit https:// beginnen."); return false; }
            }
            // Parse falls back to Color.Empty for anything that is not # plus six hex digits, so
            // "#1A2B3C" passes but "#ABC" or "1A2B3C" fail.
            if (Theme.Parse(brandColor.Text, Color.Empty) == Color.Empty || Theme.Parse(headerColor.Text, Color.Empty) == Color.Empty || Theme.Parse(brandColor2.Text, Color.Empty) == Color.Empty)
            { Warn("Farben bitte im Format #RRGGBB angeben."); return false; }

            // The decimal values of the numeric controls are cast to int.
            s.PingTimeout = (int)pingTimeout.Value;
            s.PingRetries = (int)pingRetries.Value;
            s.MaxParallel = (int)maxParallel.Value;
            s.DeepParallel = (int)deepParallel.Value;
            s.TcpTimeout = (int)tcpTimeout.Value;
            s.MaxSnapshots = (int)maxSnapshots.Value;
            s.Ports = ports.Text.Trim();
            s.UseArp = useArp.Checked; s.TcpFallback = tcpFallback.Checked; s.ResolveDns = resolveDns.Checked;
            s.NetBios = netBios.Checked; s.PortScan = portScan.Checked; s.HttpProbe = httpProbe.Checked;
            s.Shares = shares.Checked; s.ShowHiddenShares = hiddenShares.Checked; s.Ssdp = ssdp.Checked; s.Snmp = snmp.Checked;
            s.SnmpCommunity = snmpCommunity.Text;

            s.CompanyName = company.Text.Trim();
            s.Technician = technician.Text.Trim();
            // A blank or whitespace-only title is replaced by the default title.
            s.ReportTitle = string.IsNullOrWhiteSpace(reportTitle.Text) ? "Netzwerk-Dokumentation" : reportTitle.Text.Trim();
            s.BrandColor = brandColor.Text.Trim(); s.HeaderColor = headerColor.Text.Trim(); s.BrandColor2 = brandColor2.Text.Trim();
            s.LogoPath = logoPath.Text.Trim();
            s.ReportFooter = footer.Text;

            s.SmtpHost = smtpHost.Text.Trim();
            s.SmtpPort = (int)smtpPort.Value;
            s.SmtpStartTls = startTls.Checked;
            s.SmtpUser = smtpUser.Text.Trim();
            // Clearing wins over a newly typed password. An empty box with clearing unchecked
            // keeps the stored password.
            if (clearSmtpPw.Checked) s.SmtpPassword = "";
            else if (smtpPw.Text.Length > 0) s.SetSmtpPassword(smtpPw.Text);
            s.MailFrom = mailFrom.Text.Trim();
            s.MailTo = mailTo.Text.Trim();

            s.HostUrl = hostUrl.Text.Trim();
            // Same rule as for the SMTP password: clearing wins, a new entry goes through
            // SetHostToken, and empty keeps the stored token.
            if (clearToken.Checked) s.HostToken = "";
            else if (hostToken.Text.Length > 0) s.SetHostToken(hostToken.Text);
            s.HostPinSha256 = hostPin.Text.Trim();
            s.SshUser = sshUser.Text.Trim();
            // Normalize runs after every field is set and before Save, so whatever it changes is
            // what gets written.
            s.Normalize();
            s.Save();
            return true;
        }
    }
}
