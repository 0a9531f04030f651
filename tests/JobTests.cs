/*
 * Integration tests drive the program's dialogs, exporters, mail and host code against a real
 * environment. It consists of demo.json next to the test assembly, a local host on ports 8765
 * (http) and 8766 (https), an SMTP server on 2525 that delivers into the maildir named by
 * NX_MAILDIR, and openssl and mono on the path. Dialogs are filled by writing their private
 * controls through reflection and checked by invoking ValidateAndApply. The Test* subclasses
 * capture warnings instead of showing message boxes. Parallel execution is off because several
 * tests read and write the shared settings file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalmeRo;
using DalmeRo.Core;
using DalmeRo.Reports;
using DalmeRo.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalmeRo.Tests
{
    // Die Dialoge mit abgefangener Warnung statt MessageBox
    class TestSettingsForm : SettingsForm { public string Warned; public TestSettingsForm(Settings s) : base(s) { } protected override void Warn(string t) { Warned = t; } }
    class TestMailDialog : MailDialog { public string Warned; public TestMailDialog(Settings s, ReportContext c) : base(s, c) { } protected override void Warn(string t) { Warned = t; } }
    class TestSendConfigDialog : SendConfigDialog { public string Warned; public TestSendConfigDialog(Settings s) : base(s) { } protected override void Warn(string t) { Warned = t; } }

    /// <summary>
    /// Each test builds its own Settings or loads the saved ones. Host and mail tests depend on the
    /// NX_HOST_TOKEN, NX_HOST_PIN and NX_MAILDIR environment variables.
    /// </summary>
    public class JobTests
    {
        static readonly string Demo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demo.json");
        static readonly string Token = Environment.GetEnvironmentVariable("NX_HOST_TOKEN");

        /// <summary>
        /// xUnit creates a new instance per test, so every test starts from the theme of default
        /// Settings.
        /// </summary>
        public JobTests() { Theme.Init(new Settings()); }

        /// <summary>
        /// Walks up the base types because Type.GetField does not return private fields declared on
        /// a base class, and the controls live in the dialog classes rather than the Test*
        /// subclasses. It throws MissingFieldException if no type in the chain has the field.
        /// </summary>
        static T F<T>(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        /// <summary>
        /// Calls the non-public ValidateAndApply directly, so validation and saving run without the
        /// dialog ever being shown.
        /// </summary>
        static bool Apply(NxDialog d) { return (bool)typeof(NxDialog).GetMethod("ValidateAndApply", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, null); }

        /// <summary>Zeigt den Dialog modal, startet die Aktion, schließt Meldungsfenster und endet mit done() oder nach 90 s.</summary>
        static DialogResult RunModal(Form d, Action start, Func<bool> done)
        {
            // A fixed 90 s deadline keeps a dialog that never finishes from blocking the test run.
            var deadline = DateTime.Now.AddSeconds(90);
            bool started = false;
            using (var t = new Timer { Interval = 300 })
            {
                t.Tick += (a, b) =>
                {
                    // The first tick only starts the action, so it runs once ShowDialog's message
                    // loop is pumping. Later ticks come every 300 ms.
                    if (!started) { started = true; start(); return; }
                    // Closes every other visible form, such as message boxes, which would
                    // otherwise block the modal loop.
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != d && f.Visible).ToList()) f.Close();
                    if (done() || DateTime.Now > deadline) d.Close();
                };
                t.Start();
                // Closing the form from the timer without a result set makes ShowDialog return
                // Cancel. An OK result therefore means the dialog closed itself.
                return d.ShowDialog();
            }
        }

        /// <summary>
        /// Decrypts with openssl enc using AES-256-CBC, PBKDF2 with 100000 iterations and SHA-256,
        /// so the program's encrypted output must use exactly these parameters. Standard output is
        /// read to the end before WaitForExit, then exit code 0 is asserted.
        /// </summary>
        static string OpenSsl(byte[] data, string password)
        {
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, data);
            var p = Process.Start(new ProcessStartInfo("openssl", "enc -d -aes-256-cbc -pbkdf2 -iter 100000 -md sha256 -in " + file + " -pass pass:" + password)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return text;
        }

        /// <summary>
        /// The fixed ClientId "client-42" is what the host tests look for in the returned summary.
        /// The token from NX_HOST_TOKEN is stored through SetHostToken, as the program would store
        /// it.
        /// </summary>
        static Settings Host(string url, string pin)
        {
            var s = new Settings { HostUrl = url, HostPinSha256 = pin, ClientId = "client-42" };
            s.SetHostToken(Token);
            return s;
        }

        /// <summary>
        /// Starts the built program under mono with demo.json. The test passes if the process is
        /// still running after 8 s, and then kills it.
        /// </summary>
        [Fact]
        public void Start_opens_the_main_window_with_a_project_file()
        {
            var exe = typeof(Program).Assembly.Location;
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + Demo + "\"") { UseShellExecute = false }))
            {
                Assert.False(p.WaitForExit(8000), "Das Programm hat sich beendet.");
                p.Kill();
            }
        }

        /// <summary>
        /// Secrets typed into the form must not appear in the saved file as plain text, yet must
        /// decrypt back after reloading. The clear checkboxes must empty both secrets.
        /// </summary>
        [Fact]
        public void Settings_are_saved_and_reloaded_with_protected_secrets()
        {
            var s = Settings.Load();
            using (var d = new TestSettingsForm(s))
            {
                F<TextBox>(d, "ports").Text = "22,80,8000-8010";
                F<TextBox>(d, "headerColor").Text = "#112233";
                F<TextBox>(d, "smtpPw").Text = "smtp-geheim";
                F<TextBox>(d, "hostToken").Text = "token-geheim";
                F<NumericUpDown>(d, "smtpPort").Value = 2525;
                F<TextBox>(d, "sshUser").Text = "admin";
                Assert.True(Apply(d), d.Warned);
            }
            var xml = File.ReadAllText(Settings.FilePath);
            Assert.DoesNotContain("geheim", xml);
            var back = Settings.Load();
            Assert.Equal(new object[] { "22,80,8000-8010", "#112233", 2525, "admin", s.ClientId },
                         new object[] { back.Ports, back.HeaderColor, back.SmtpPort, back.SshUser, back.ClientId });
            Assert.Equal("smtp-geheim", Crypto.Unprotect(back.SmtpPassword));
            Assert.Equal("token-geheim", Crypto.Unprotect(back.HostToken));
            Theme.Init(back);
            // The colour is compared through ToArgb, so #112233 must map to exactly 0x11, 0x22,
            // 0x33.
            Assert.Equal(System.Drawing.Color.FromArgb(0x11, 0x22, 0x33).ToArgb(), Theme.Header.ToArgb());

            using (var d = new TestSettingsForm(back))
            {
                F<CheckBox>(d, "clearSmtpPw").Checked = F<CheckBox>(d, "clearToken").Checked = true;
                Assert.True(Apply(d));
            }
            // The concatenation is empty only if both saved secrets are empty.
            Assert.Equal("", Settings.Load().SmtpPassword + Settings.Load().HostToken);
        }

        [Fact]
        public void Settings_with_bad_input_warn_and_save_nothing()
        {
            var s = Settings.Load();
            var before = File.ReadAllText(Settings.FilePath);
            // Covers non-numeric ports, a port above 65535, a reversed range, the range 1-1025,
            // plain http to a non-loopback host and a five-digit colour. Each must warn, and the
            // file must stay byte-for-byte unchanged.
            foreach (var bad in new[] { "ports=22,abc", "ports=70000", "ports=90-80", "ports=1-1025", "hostUrl=http://doku.example.com", "brandColor=#12345" })
                using (var d = new TestSettingsForm(s))
                {
                    // The limit of two parts keeps any further '=' inside the value.
                    var kv = bad.Split(new[] { '=' }, 2);
                    F<TextBox>(d, kv[0]).Text = kv[1];
                    Assert.False(Apply(d), bad);
                    Assert.NotNull(d.Warned);
                }
            Assert.Equal(before, File.ReadAllText(Settings.FilePath));
            string err;
            // 22, 80 and the eleven ports 8000 to 8010 make 13. The repeated 80 is not counted
            // again.
            Assert.Equal(13, ScanOptions.ParsePorts("22, 80,8000-8010,80", out err).Count);
        }

        [Fact]
        public void About_shows_the_vendor_database_from_the_data_folder()
        {
            // The full vendor database from the data folder must hold exactly 18 entries, and the
            // About form must name both the count and the folder.
            Assert.True(OuiDb.HasFullDatabase);
            Assert.Equal(18, OuiDb.Count);
            using (var d = new AboutForm(new Settings()))
                Assert.Contains(d.Controls.OfType<Label>(), l => l.Text.Contains("Herstellerdatenbank: 18 Einträge") && l.Text.Contains(AppInfo.DataDir));
        }

        [Fact]
        public async Task Host_test_accepts_the_right_token_and_pin_only()
        {
            // The plain http server on 8765 accepts the right token. A wrong token gives the
            // API-Token message, port 1 gives the unreachable message, and a non-loopback http
            // address gives the https message.
            Assert.Contains("client-42", await Transfer.TestHostAsync(Host("http://127.0.0.1:8765", "")));
            var bad = Host("http://127.0.0.1:8765", "");
            bad.SetHostToken("falsch");
            Assert.Contains("API-Token", (await Assert.ThrowsAsync<InvalidOperationException>(() => Transfer.TestHostAsync(bad))).Message);
            Assert.Contains("nicht erreichbar", (await Assert.ThrowsAsync<InvalidOperationException>(() => Transfer.TestHostAsync(Host("http://127.0.0.1:1", "")))).Message);
            Assert.Contains("https://", (await Assert.ThrowsAsync<InvalidOperationException>(() => Transfer.TestHostAsync(Host("http://doku.example.com", "")))).Message);

            var pin = Environment.GetEnvironmentVariable("NX_HOST_PIN");
            // The pin is lowercased to show that normalisation accepts any case. Sixty-four 'A's
            // form a valid-looking but wrong fingerprint, and leaving the pin out on 8766 makes
            // the normal chain check reject the certificate.
            Assert.Contains("client-42", await Transfer.TestHostAsync(Host("https://127.0.0.1:8766", pin.ToLowerInvariant())));
            Assert.Contains("Pin", (await Assert.ThrowsAsync<InvalidOperationException>(() => Transfer.TestHostAsync(Host("https://127.0.0.1:8766", new string('A', 64))))).Message);
            Assert.Contains("vertrauenswürdig", (await Assert.ThrowsAsync<InvalidOperationException>(() => Transfer.TestHostAsync(Host("https://127.0.0.1:8766", "")))).Message);
        }

        /// <summary>
        /// Choosing no time mode and no stamp in the export dialog must keep dates out of file
        /// names and reports. Setting TimeMode to "date" must then add them back.
        /// </summary>
        [Fact]
        public void Export_follows_the_chosen_time_mode_and_file_name()
        {
            var s = new Settings();
            using (var d = new ExportDialog(s, "html"))
            {
                F<RadioButton>(d, "rNone").Checked = true;
                F<CheckBox>(d, "stamp").Checked = false;
                Assert.True(Apply(d));
            }
            var ctx = new ReportContext(s, ProjectStore.Load(Demo));
            var date = DateTime.Now.ToString("dd.MM.yyyy");
            // The file name comes from the project in demo.json and keeps its semicolon.
            Assert.Equal("Netzwerk-Dokumentation - Dr. Beispiel; Söhne.csv", ctx.BaseFileName("csv", s.ExportTimestampInFileName));

            var html = HtmlReport.Build(ctx);
            Assert.Contains("<td>Drucker &quot;Flur&quot;</td>", html);
            Assert.DoesNotContain(date, html);
            Assert.DoesNotContain("Created", JsonReport.Build(ctx));

            var csv = CsvExporter.Build(ctx);
            var lines = Encoding.UTF8.GetString(csv).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // The CSV starts with the UTF-8 byte order mark 0xEF and has a header plus three
            // device lines. Inner quotes are doubled, while HTML escapes them as &quot;.
            Assert.Equal(new object[] { 0xEF, 4, "\uFEFFIP;Name;MAC;Hersteller;Ports", "192.0.2.20;\"Drucker \"\"Flur\"\"\";00:00:0C:00:00:03;Cisco;9100" },
                         new object[] { (int)csv[0], lines.Length, lines[0], lines[3] });

            ctx.TimeMode = "date";
            Assert.Contains("Stand: " + date, HtmlReport.Build(ctx));
            Assert.Contains("\"Created\": \"" + DateTime.Now.ToString("yyyy-MM-dd") + "\"", JsonReport.Build(ctx));
        }

        [Fact]
        public void Pdf_is_printed_in_the_chosen_orientation()
        {
            Assert.True(PdfExporter.IsAvailable);
            var s = new Settings { PdfLandscape = false };
            var pdf = Encoding.ASCII.GetString(PdfExporter.Build(new ReportContext(s, ProjectStore.Load(Demo))));
            Assert.StartsWith("%PDF", pdf);
            // 594 or 595 by 841 or 842 points is A4 in portrait. The pattern allows either
            // rounding.
            Assert.Matches(@"/MediaBox \[0 0 59[45]\.\d+ 84[12]\.\d+\]", pdf);
        }

        /// <summary>
        /// Snapshots the maildir first so the one new file can be found afterwards. Since done
        /// never returns true, an OK result proves the dialog sent the mail and closed itself.
        /// </summary>
        [Fact]
        public void Mail_with_all_five_attachments_arrives()
        {
            var box = Path.Combine(Environment.GetEnvironmentVariable("NX_MAILDIR"), "new");
            var s = new Settings { SmtpHost = "127.0.0.1", SmtpPort = 2525, SmtpStartTls = false, MailFrom = "technik@milevan.example" };
            var known = Directory.GetFiles(box);
            using (var d = new TestMailDialog(s, new ReportContext(s, ProjectStore.Load(Demo))))
            {
                F<TextBox>(d, "to").Text = "kunde@example.com";
                foreach (var c in new[] { "pdf", "html", "csv", "json", "enc" }) F<CheckBox>(d, c).Checked = true;
                F<TextBox>(d, "pw1").Text = F<TextBox>(d, "pw2").Text = "geheim12";
                Assert.Equal(DialogResult.OK, RunModal(d, () => d.OkButton.PerformClick(), () => false));
            }
            // The dialog must remember the recipient in the settings.
            Assert.Equal("kunde@example.com", s.MailTo);
            var mail = File.ReadAllText(Directory.GetFiles(box).Except(known).Single());
            foreach (var type in new[] { "application/pdf", "text/html", "text/csv", "application/json", "application/octet-stream" })
                Assert.Contains("content-type: " + type, mail.ToLowerInvariant());
        }

        [Fact]
        public void Mail_dialog_warns_and_reports_a_failed_server()
        {
            // Nothing listens on port 1, so sending must fail. First a missing recipient must
            // warn, then the short package password "kurz" must warn.
            var s = new Settings { SmtpHost = "127.0.0.1", SmtpPort = 1, SmtpStartTls = false, MailFrom = "technik@milevan.example" };
            using (var d = new TestMailDialog(s, new ReportContext(s, ProjectStore.Load(Demo))))
            {
                Assert.False(Apply(d));
                Assert.Equal("Bitte einen Empfänger angeben.", d.Warned);
                F<TextBox>(d, "to").Text = "kunde@example.com";
                F<CheckBox>(d, "enc").Checked = true;
                F<TextBox>(d, "pw1").Text = F<TextBox>(d, "pw2").Text = "kurz";
                Apply(d);
                Assert.StartsWith("Paket-Passwort", d.Warned);

                F<CheckBox>(d, "enc").Checked = F<CheckBox>(d, "pdf").Checked = false;
                var status = F<Label>(d, "status");
                // The test finishes once the status label shows an error. RunModal's close then
                // yields Cancel, and the OK button must be enabled again for a retry.
                Assert.Equal(DialogResult.Cancel, RunModal(d, () => d.OkButton.PerformClick(), () => status.Text.StartsWith("Fehler: ")));
                Assert.True(d.OkButton.Enabled);
            }
        }

        [Fact]
        public void Encrypted_project_package_decrypts_with_openssl()
        {
            // The demo project holds three devices, and all three must survive the encrypted
            // export.
            var json = OpenSsl(ProjectStore.ExportEncrypted(ProjectStore.Load(Demo), "geheim12"), "geheim12");
            Assert.Equal(3, Newtonsoft.Json.JsonConvert.DeserializeObject<Project>(json).Devices.Count);
        }

        [Fact]
        public void Send_configuration_holds_only_the_chosen_parts()
        {
            // With neither part chosen, the dialog must warn. With both parts chosen, the
            // decrypted package must contain every value, including both secrets in plain text.
            var s = new Settings { SmtpHost = "smtp.example.com", MailTo = "kunde@example.com", HostUrl = "https://doku.example.com", HostPinSha256 = "AB:CD" };
            s.SetSmtpPassword("smtp-geheim");
            s.SetHostToken("token-geheim");
            using (var d = new TestSendConfigDialog(s))
            {
                F<CheckBox>(d, "mail").Checked = F<CheckBox>(d, "host").Checked = false;
                Assert.False(Apply(d));
                Assert.NotNull(d.Warned);
                F<CheckBox>(d, "mail").Checked = F<CheckBox>(d, "host").Checked = true;
                F<TextBox>(d, "pw1").Text = F<TextBox>(d, "pw2").Text = "passwort1";
                Assert.True(Apply(d));
                var all = OpenSsl(d.Config.Encrypt(d.Password), "passwort1");
                foreach (var v in new[] { "smtp.example.com", "kunde@example.com", "https://doku.example.com", "AB:CD", "smtp-geheim", "token-geheim" }) Assert.Contains(v, all);
            }
            // With only the first flag set, the host fields and the SMTP password must stay null.
            var mailOnly = SendConfig.FromSettings(s, true, false, false);
            Assert.Null(mailOnly.HostUrl ?? mailOnly.HostPinSha256 ?? mailOnly.HostToken ?? mailOnly.SmtpPassword);
        }
    }
}
