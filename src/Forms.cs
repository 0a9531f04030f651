/*
 * Four modal dialogs collect user choices for mailing a report, exporting a report, exporting the
 * send configuration, and showing program information. Each one lays out its controls in the
 * constructor with a FormGrid or fixed positions, then adds its buttons through the NxDialog base.
 * Input is checked in a ValidateAndApply override, where returning false keeps the dialog open.
 * MailDialog builds attachments from the ReportContext, creates the PDF and the encrypted project
 * on background tasks, sends them through Transfer and closes itself on success. ExportDialog
 * writes its choices straight into Settings and saves them, while SendConfigDialog exposes Config
 * and Password for the caller to read after OK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalmeRo.Core;
using DalmeRo.Reports;

namespace DalmeRo.UI
{
    // ==================================================================================
    //  E-Mail-Versand
    // ==================================================================================
    public class MailDialog : NxDialog
    {
        /// <summary>
        /// Shared settings object: MailTo is written back after a successful send, and
        /// ExportTimestampInFileName decides whether attachment names carry a date.
        /// </summary>
        private readonly Settings settings;
        /// <summary>
        /// Send overwrites TimeMode on this context, so the caller's context keeps the mode chosen
        /// here after the dialog closes.
        /// </summary>
        private readonly ReportContext ctx;
        private readonly TextBox to, subject, body, pw1, pw2;
        private readonly CheckBox pdf, html, csv, json, enc;
        private readonly ComboBox timeMode;
        private readonly Label status;

        public MailDialog(Settings s, ReportContext c) : base("Bericht per E-Mail senden", 620, 640)
        {
            settings = s;
            ctx = c;
            // The customer part of the subject prefers the project's Customer and falls back to
            // its Name through FirstNonEmpty. Without a project it uses the fixed word "Netzwerk".
            var customer = c.Project != null ? Util.FirstNonEmpty(c.Project.Customer, c.Project.Name) : "Netzwerk";

            var f = new FormGrid(150);
            f.Section("Nachricht");
            to = f.Text("Empfänger", s.MailTo);
            // The subject is the report title, customer and today's date in day.month.year form,
            // joined by en dashes.
            subject = f.Text("Betreff", s.ReportTitle + " – " + customer + " – " + DateTime.Now.ToString("dd.MM.yyyy"));
            body = f.Multi("Text",
                "Guten Tag,\r\n\r\nanbei die aktuelle Netzwerk-Dokumentation.\r\n\r\nMit freundlichen Grüßen\r\n" + Signature(s), 130);

            f.Section("Anhänge");
            // PDF is checked and enabled only when the exporter is available. HTML below is
            // checked by default exactly when PDF is not, so one report format is preselected
            // either way.
            pdf = f.Check("PDF-Bericht", PdfExporter.IsAvailable);
            pdf.Enabled = PdfExporter.IsAvailable;
            html = f.Check("HTML-Bericht (interaktiv)", !PdfExporter.IsAvailable);
            csv = f.Check("CSV-Bestandsliste (Excel)", true);
            json = f.Check("JSON (maschinenlesbar)", false);
            enc = f.Check("Komplettes Projekt verschlüsselt (.nxenc)", false);
            // The encrypted package needs a project, so the option is disabled for a context
            // without one.
            enc.Enabled = c.Project != null;
            timeMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(200) };
            timeMode.Items.AddRange(new object[] { "Datum und Uhrzeit", "Nur Datum", "Keine" });
            // Maps "date" to 1 and "none" to 2. Any other value, including null, maps to 0. Send
            // applies the reverse mapping.
            timeMode.SelectedIndex = c.TimeMode == "date" ? 1 : c.TimeMode == "none" ? 2 : 0;
            f.Add("Zeitangaben", timeMode).Anchor = AnchorStyles.Left;
            pw1 = f.Password("Paket-Passwort");
            pw2 = f.Password("Wiederholen");
            f.Note("Hinweis: E-Mail-Anhänge sind unterwegs u. U. nicht Ende-zu-Ende geschützt. Für sensible Daten das verschlüsselte Paket verwenden und das Passwort auf anderem Weg übermitteln.");
            status = f.Note("");

            // Both password boxes start disabled, and the handler below enables them only while
            // the encryption box is checked.
            pw1.Enabled = pw2.Enabled = false;
            enc.CheckedChanged += (sender, e) => { pw1.Enabled = pw2.Enabled = enc.Checked; };

            Controls.Add(f.Panel);
            f.Panel.BringToFront();
            AddOkCancel("Senden");
        }

        /// <summary>
        /// The technician line is added only when it is non-blank. The company name is always
        /// appended, even if empty. A fixed contact block follows only when the company name equals
        /// one specific value.
        /// </summary>
        private static string Signature(Settings s)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(s.Technician)) sb.Append(s.Technician).Append("\r\n");
            sb.Append(s.CompanyName);
            if (s.CompanyName == "Milevan GmbH")
                sb.Append("\r\nMusterstraße 1\r\n12345 Musterstadt\r\nwww.milevan.example · support@milevan.example");
            return sb.ToString();
        }

        /// <summary>
        /// Validation and sending happen inside Send, which runs asynchronously. Returning false
        /// here leaves closing to Send once the mail has gone out.
        /// </summary>
        protected override bool ValidateAndApply()
        {
            Send();
            return false; // bleibt offen, solange gesendet wird
        }

        private async void Send()
        {
            // Both checks run before any attachment is built. The password rule applies only when
            // the encrypted package is selected.
            if (String.IsNullOrWhiteSpace(to.Text)) { Warn("Bitte einen Empfänger angeben."); return; }
            if (enc.Checked && (pw1.Text.Length < 8 || pw1.Text != pw2.Text))
            { Warn("Paket-Passwort: mindestens 8 Zeichen, beide Eingaben müssen übereinstimmen."); return; }
            // Reverse of the constructor mapping: index 1 gives "date", index 2 gives "none",
            // anything else gives "datetime".
            ctx.TimeMode = timeMode.SelectedIndex == 1 ? "date" : timeMode.SelectedIndex == 2 ? "none" : "datetime";
            bool ts = settings.ExportTimestampInFileName;

            // HTML, CSV and JSON are built synchronously on the UI thread before the try block.
            // Only the steps from the try onward report errors in the status label.
            var atts = new List<Attachment>();
            // Passing false gives UTF-8 without a byte-order mark for the HTML and JSON
            // attachments.
            var utf8 = new UTF8Encoding(false);
            if (html.Checked)
                atts.Add(new Attachment { FileName = ctx.BaseFileName("html", ts),
                    Data = utf8.GetBytes(HtmlReport.Build(ctx)), MimeType = "text/html" });
            if (csv.Checked)
                atts.Add(new Attachment { FileName = ctx.BaseFileName("csv", ts),
                    Data = CsvExporter.Build(ctx), MimeType = "text/csv" });
            if (json.Checked)
                atts.Add(new Attachment { FileName = ctx.BaseFileName("json", ts),
                    Data = utf8.GetBytes(JsonReport.Build(ctx)), MimeType = "application/json" });

            try
            {
                // OK stays disabled while the awaits run, so a second click cannot start a
                // parallel send. Only the catch path enables it again.
                OkButton.Enabled = false;
                status.ForeColor = Theme.Muted;
                status.Text = "Wird gesendet …";

                if (pdf.Checked)
                {
                    status.Text = "PDF wird erstellt …";
                    // PDF generation runs on a worker thread so the dialog keeps repainting. The
                    // status text is switched before and after it.
                    var pdfData = await Task.Run(() => PdfExporter.Build(ctx));
                    // Inserting at index 0 puts the PDF first, ahead of any HTML, CSV or JSON
                    // attachment that was already added.
                    atts.Insert(0, new Attachment { FileName = ctx.BaseFileName("pdf", ts),
                        Data = pdfData, MimeType = "application/pdf" });
                    status.Text = "Wird gesendet …";
                }
                if (enc.Checked && ctx.Project != null)
                {
                    // The password and project are copied into locals on the UI thread, so the
                    // background lambda never reads the text box from a worker thread.
                    var pw = pw1.Text; var p = ctx.Project;
                    var blob = await Task.Run(() => ProjectStore.ExportEncrypted(p, pw));
                    // The package name comes from the project name passed through SafeFileName
                    // plus ".nxenc". No MIME type is set for it.
                    atts.Add(new Attachment { FileName = Util.SafeFileName(p.Name) + ".nxenc", Data = blob });
                }

                // The recipient is trimmed, while the subject and body are sent exactly as typed.
                await Transfer.SendMailAsync(settings, to.Text.Trim(), subject.Text, body.Text, atts);
                // The recipient is stored only after a successful send and becomes the prefilled
                // default the next time the dialog opens.
                settings.MailTo = to.Text.Trim();
                MessageBox.Show(this, "E-Mail wurde gesendet.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                AppInfo.Log("Mail: " + ex);
                status.ForeColor = Theme.Missing;
                // The inner exception's message is preferred when one exists, so a wrapped error
                // shows its underlying cause.
                status.Text = "Fehler: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                OkButton.Enabled = true;
            }
        }
    }

    // ==================================================================================
    //  Über
    // ==================================================================================
    public class AboutForm : NxDialog
    {
        /// <summary>
        /// Controls are placed at fixed coordinates scaled by Theme.S. The logo sits at the left
        /// margin, and the title texts start to the right of it.
        /// </summary>
        public AboutForm(Settings s) : base("Über NX IP-Scanner", 560, 520)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            int x = Theme.S(24), y = Theme.S(24);

            var logo = new PictureBox
            {
                Image = Logo.Draw(Theme.S(72), Theme.Accent2, Theme.Accent),
                SizeMode = PictureBoxSizeMode.AutoSize,
                Location = new Point(x, y)
            };
            var title = new Label
            {
                Text = "NX IP-Scanner",
                Font = Theme.Title,
                AutoSize = true,
                Location = new Point(Theme.S(112), Theme.S(26))
            };
            var subtitle = new Label
            {
                Text = "Version 1.0.0  ·  Teil der NX-Tools",
                ForeColor = Theme.Muted,
                AutoSize = true,
                Location = new Point(Theme.S(114), Theme.S(62))
            };
            var link = Link("www.dalmero.milevan.example", "https://www.dalmero.milevan.example",
                            Theme.S(114), Theme.S(82));

            var company = new PictureBox
            {
                Image = Logo.RenderWordmark(Theme.S(56), Color.FromArgb(12, 8, 11),
                                            Color.FromArgb(137, 137, 141), true),
                SizeMode = PictureBoxSizeMode.AutoSize,
                Location = new Point(x, Theme.S(124))
            };
            var info = new Label
            {
                Text = "Milevan GmbH\r\nMusterstraße 1\r\n12345 Musterstadt, Deutschland",
                AutoSize = true,
                ForeColor = Theme.Text,
                Location = new Point(Theme.S(240), Theme.S(124))
            };
            var web = Link("www.milevan.example", "https://www.milevan.example", Theme.S(240), Theme.S(178));
            var mail = Link("support@milevan.example", "mailto:support@milevan.example", Theme.S(240), Theme.S(198));

            var sep = new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                Height = 2,
                Width = Theme.S(510),
                Location = new Point(x, Theme.S(232))
            };
            var runtime = new Label
            {
                Text = "Modus: " + (AppInfo.IsInstalled ? "installiert" : AppInfo.IsPortable ? "portabel" : "Benutzerprofil")
                     + "\r\nDatenordner: " + AppInfo.DataDir
                     + "\r\nHerstellerdatenbank: " + OuiDb.Count.ToString("N0") + " Einträge"
                     + "\r\n.NET-Laufzeit: " + Environment.Version
                     + "\r\n\r\nKeine Telemetrie. Verbindungen ins Internet nur auf ausdrücklichen Wunsch (Herstellerdatenbank, E-Mail, Upload zum NX-Host).",
                AutoSize = false,
                Location = new Point(x, Theme.S(246)),
                Size = new Size(Theme.S(510), Theme.S(130)),
                ForeColor = Theme.Muted
            };

            var open = Theme.SecondaryButton("Datenordner öffnen");
            // The data folder path is wrapped in quotes so a path containing spaces reaches
            // Explorer as a single argument.
            open.Click += (sender, e) => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppInfo.DataDir + "\"") { UseShellExecute = true });
            var close = Theme.PrimaryButton("Schließen");
            close.DialogResult = DialogResult.OK;
            Buttons.Controls.Add(close);
            Buttons.Controls.Add(open);
            // The one close button serves as both the Enter and the Escape action and returns OK.
            AcceptButton = close;
            CancelButton = close;

            Controls.AddRange(new Control[] { logo, title, subtitle, link, company, info, web, mail, sep, runtime });
        }

        /// <summary>
        /// Builds a clickable label at a fixed position. A click opens the URL through the shell,
        /// and any failure to launch is swallowed silently.
        /// </summary>
        private static LinkLabel Link(string text, string url, int x, int y)
        {
            var l = new LinkLabel
            {
                Text = text,
                AutoSize = true,
                Location = new Point(x, y),
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.Accent2
            };
            l.LinkClicked += (sender, e) =>
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch { }
            };
            return l;
        }
    }

    // ==================================================================================
    //  Exportoptionen abfragen
    // ==================================================================================
    public class ExportDialog : NxDialog
    {
        private readonly Settings s;
        private readonly string kind;
        private readonly RadioButton rDateTime, rDate, rNone, rLandscape, rPortrait;
        private readonly CheckBox stamp, open;

        /// <summary>
        /// The PDF variant gets a height of 450 instead of 330 to fit the extra page-format
        /// section.
        /// </summary>
        public ExportDialog(Settings settings, string kind) : base(Title(kind), 540, kind == "pdf" ? 450 : 330)
        {
            s = settings;
            this.kind = kind;
            FormBorderStyle = FormBorderStyle.FixedDialog;

            var f = new FormGrid(150);
            f.Section("Zeitangaben");
            // If ExportTimeMode matches none of the three values, no button starts checked.
            // ValidateAndApply then saves "datetime", since that is its fallback.
            rDateTime = new RadioButton { Text = "Datum und Uhrzeit", AutoSize = true, Checked = s.ExportTimeMode == "datetime" };
            rDate = new RadioButton { Text = "Nur Datum", AutoSize = true, Checked = s.ExportTimeMode == "date" };
            rNone = new RadioButton { Text = "Keine", AutoSize = true, Checked = s.ExportTimeMode == "none" };
            f.Row("Im Bericht", rDateTime, rDate, rNone);
            stamp = f.Check("Datum im Dateinamen", s.ExportTimestampInFileName);

            // The orientation buttons exist only for "pdf". For other kinds rLandscape stays null,
            // which ValidateAndApply checks before using it.
            if (kind == "pdf")
            {
                f.Section("Seitenformat");
                rLandscape = new RadioButton { Text = "A4 quer (empfohlen)", AutoSize = true, Checked = s.PdfLandscape };
                rPortrait = new RadioButton { Text = "A4 hoch", AutoSize = true, Checked = !s.PdfLandscape };
                f.Row("Ausrichtung", rLandscape, rPortrait);
                f.Note("Jede Seite erhält eine Fußzeile mit Milevan-Adresse, Website und Seitenzahl. Links bleiben in der PDF anklickbar.");
            }
            // The open-after-export box is created only for "html" and "pdf". For "csv" the field
            // stays null and the setting is left unchanged.
            if (kind == "html" || kind == "pdf")
            {
                open = f.Check("Nach dem Speichern öffnen", s.OpenAfterExport);
            }

            Controls.Add(f.Panel);
            f.Panel.BringToFront();
            AddOkCancel("Weiter …");
            AcceptButton = OkButton;
        }

        private static string Title(string kind)
        {
            switch (kind) { case "pdf": return "PDF-Bericht exportieren";
                            case "csv": return "CSV-Bestandsliste exportieren";
                            // Any kind other than "pdf" or "csv", including "html" and unknown
                            // values, gets the HTML title.
                            default:   return "HTML-Bericht exportieren"; }
        }

        protected override bool ValidateAndApply()
        {
            // Order of precedence: date, then none, otherwise datetime.
            s.ExportTimeMode = rDate.Checked ? "date" : rNone.Checked ? "none" : "datetime";
            s.ExportTimestampInFileName = stamp.Checked;
            if (rLandscape != null) s.PdfLandscape = rLandscape.Checked;
            if (open != null) s.OpenAfterExport = open.Checked;
            // Choices are persisted immediately on OK, before the caller performs the export
            // itself.
            s.Save();
            return true;
        }
    }

    // ==================================================================================
    //  Sende-Konfiguration verschlüsselt exportieren / importieren
    // ==================================================================================
    public class SendConfigDialog : NxDialog
    {
        private readonly Settings s;
        private readonly CheckBox mail, host, secrets;
        private readonly TextBox pw1, pw2;
        public SendConfig Config { get; private set; }
        public string Password { get; private set; }

        public SendConfigDialog(Settings settings) : base("Sende-Konfiguration exportieren", 580, 500)
        {
            s = settings;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            var f = new FormGrid(150);
            f.Section("Inhalt");
            // Each section is preselected only when its matching setting (SMTP host or host URL)
            // is non-blank.
            mail = f.Check("E-Mail (SMTP-Server, Port, Benutzer, Absender, Empfänger)",
                           !String.IsNullOrWhiteSpace(s.SmtpHost));
            host = f.Check("NX-Host (Adresse, Zertifikat-Pin)", !String.IsNullOrWhiteSpace(s.HostUrl));
            // Secrets are included by default and are passed to SendConfig.FromSettings as the
            // third flag.
            secrets = f.Check("SMTP-Passwort und API-Token mitexportieren", true);

            f.Section("Schutz");
            f.Note("Die Datei wird immer mit AES-256 verschlüsselt. Das Passwort bitte getrennt von der Datei weitergeben (mind. 8 Zeichen).");
            pw1 = f.Password("Passwort");
            pw2 = f.Password("Wiederholen");

            Controls.Add(f.Panel);
            f.Panel.BringToFront();
            AddOkCancel("Exportieren …");
        }

        protected override bool ValidateAndApply()
        {
            // An export must contain at least one of the two sections. Returning false keeps the
            // dialog open for correction.
            if (!mail.Checked && !host.Checked) { Warn("Bitte mindestens E-Mail oder NX-Host auswählen."); return false; }
            // Unlike the mail package, the password is always required here, with at least 8
            // characters and both entries matching.
            if (pw1.Text.Length < 8 || pw1.Text != pw2.Text)
            { Warn("Passwort: mindestens 8 Zeichen, beide Eingaben müssen übereinstimmen."); return false; }
            // Config and Password are set only after every check passes. They stay null if the
            // dialog is cancelled or never validated.
            Config = SendConfig.FromSettings(s, mail.Checked, host.Checked, secrets.Checked);
            Password = pw1.Text;
            return true;
        }
    }
}
