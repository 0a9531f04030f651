using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DalmeRo.Core;
using DalmeRo.UI;
using Newtonsoft.Json.Linq;

namespace DalmeRo.Reports
{
    /// <summary>Was ein Bericht braucht: Einstellungen, Projekt (oder keins), Zeitangaben.</summary>
    public class ReportContext
    {
        public Settings Settings { get; private set; }
        public Project Project { get; private set; }
        /// <summary>"datetime", "date" oder "none".</summary>
        public string TimeMode { get; set; }
        public DateTime Created { get; private set; }

        public ReportContext(Settings settings, Project project)
        {
            Settings = settings;
            Project = project;
            TimeMode = settings.ExportTimeMode;
            Created = DateTime.Now;
        }

        public string Customer { get { return Project != null ? Util.FirstNonEmpty(Project.Customer, Project.Name) : "Netzwerk"; } }

        public IEnumerable<Device> Devices { get { return Project != null ? Project.Devices : new List<Device>(); } }

        /// <summary>Zeitangabe im Bericht nach TimeMode; null bei "none".</summary>
        public string TimeText { get { return TimeMode == "none" ? null : Created.ToString(TimeMode == "date" ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm"); } }

        public string BaseFileName(string ext, bool withTimestamp)
        {
            var name = Util.SafeFileName(Settings.ReportTitle + " - " + Customer);
            if (withTimestamp) name += "_" + Created.ToString("yyyy-MM-dd_HHmm");
            return name + "." + ext;
        }
    }

    public static class HtmlReport
    {
        public static string Build(ReportContext ctx)
        {
            var s = ctx.Settings;
            var accent = Theme.Parse(s.BrandColor, Logo.DefaultAccent);
            var accent2 = Theme.Parse(s.BrandColor2, Logo.DefaultAccent);
            string head = Theme.ToHex(Theme.Parse(s.HeaderColor, Logo.DefaultDeep)), acc = Theme.ToHex(accent), acc2 = Theme.ToHex(accent2);
            var meta = string.Join(" · ", new[] { s.CompanyName, s.Technician, ctx.TimeText == null ? null : "Stand: " + ctx.TimeText }.Where(t => !string.IsNullOrWhiteSpace(t)));

            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html lang=\"de\"><head><meta charset=\"utf-8\"><title>").Append(E(s.ReportTitle + " – " + ctx.Customer)).Append("</title><style>\n")
              .Append("@page{size:A4 ").Append(s.PdfLandscape ? "landscape" : "portrait").Append(";margin:12mm 12mm 16mm;")
              .Append("@bottom-left{content:\"").Append(Brand.DefaultFooter).Append("\";font:7pt sans-serif;color:#64748b}")
              .Append("@bottom-right{content:\"Seite \" counter(page) \" von \" counter(pages);font:7pt sans-serif;color:#64748b}}\n")
              .Append("*{-webkit-print-color-adjust:exact;print-color-adjust:exact}body{font:10pt 'Segoe UI',sans-serif;color:#0f172a;margin:0}")
              .Append("header{background:linear-gradient(90deg,").Append(head).Append(',').Append(acc2).Append(");color:#fff;padding:18px 24px;display:flex;gap:18px;align-items:center}")
              .Append("header img{height:56px}h1{margin:0 0 4px;font-size:18pt}.meta{opacity:.85}main{padding:16px 24px}")
              .Append("table{border-collapse:collapse;width:100%}th{background:").Append(acc).Append(";color:#fff;text-align:left}th,td{padding:5px 8px;border-bottom:1px solid #e2e8f0}")
              .Append("#filter{margin:0 0 10px;padding:6px;width:300px}footer{padding:8px 24px;color:#64748b;white-space:pre-line}a{color:").Append(acc).Append("}@media print{#filter{display:none}}\n")
              .Append("</style></head><body>\n<header><img alt=\"Logo\" src=\"").Append(LogoUri(s, accent, accent2)).Append("\"><div><h1>").Append(E(s.ReportTitle)).Append("</h1>")
              .Append("<div class=\"meta\">Kunde: ").Append(E(ctx.Customer)).Append(ctx.Project != null ? " · Projekt: " + E(ctx.Project.Name) : "").Append("</div>")
              .Append("<div class=\"meta\">").Append(E(meta)).Append("</div></div></header>\n<main><input id=\"filter\" placeholder=\"Filter …\">")
              .Append("<table id=\"devices\"><thead><tr><th>IP</th><th>Name</th><th>MAC</th><th>Hersteller</th><th>Ports</th></tr></thead><tbody>\n");
            foreach (var d in ctx.Devices)
                sb.Append("<tr><td>").Append(E(d.Ip)).Append("</td><td>").Append(E(d.Name)).Append("</td><td>").Append(E(d.Mac))
                  .Append("</td><td>").Append(E(d.Vendor)).Append("</td><td>").Append(string.Join(", ", d.Ports)).Append("</td></tr>\n");
            sb.Append("</tbody></table><p>").Append(ctx.Devices.Count()).Append(" Geräte</p></main>\n<footer>").Append(E(s.ReportFooter))
              .Append("\n<a href=\"").Append(Brand.Website).Append("\">").Append(Brand.Website.Replace("https://", "")).Append("</a></footer>\n")
              .Append("<script>document.getElementById('filter').oninput=function(){var q=this.value.toLowerCase();")
              .Append("document.querySelectorAll('#devices tbody tr').forEach(function(r){r.style.display=r.textContent.toLowerCase().indexOf(q)<0?'none':''})}</script>\n</body></html>\n");
            return sb.ToString();
        }

        private static string E(string text) { return WebUtility.HtmlEncode(text ?? ""); }

        /// <summary>Eigenes Logo (unter 1 MB) oder das Programm-Logo als data-URI.</summary>
        private static string LogoUri(Settings s, System.Drawing.Color c1, System.Drawing.Color c2)
        {
            try
            {
                if (!string.IsNullOrEmpty(s.LogoPath) && File.Exists(s.LogoPath) && new FileInfo(s.LogoPath).Length < 1024 * 1024)
                {
                    var ext = Path.GetExtension(s.LogoPath).TrimStart('.').ToLowerInvariant();
                    return "data:image/" + (ext == "jpg" ? "jpeg" : ext) + ";base64," + Convert.ToBase64String(File.ReadAllBytes(s.LogoPath));
                }
            }
            catch (IOException) { }
            using (var bmp = Logo.Draw(128, c2, c1))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }
        }
    }

    /// <summary>Bestandsliste für Excel: UTF-8 mit BOM, Semikolon getrennt.</summary>
    public static class CsvExporter
    {
        public static byte[] Build(ReportContext ctx)
        {
            var sb = new StringBuilder("IP;Name;MAC;Hersteller;Ports\r\n");
            foreach (var d in ctx.Devices)
                sb.Append(string.Join(";", new[] { d.Ip, d.Name, d.Mac, d.Vendor, string.Join(", ", d.Ports) }.Select(Field))).Append("\r\n");
            var utf8 = new UTF8Encoding(true);
            return utf8.GetPreamble().Concat(utf8.GetBytes(sb.ToString())).ToArray();
        }

        private static string Field(string v)
        {
            v = v ?? "";
            return v.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        }
    }

    public static class JsonReport
    {
        public static string Build(ReportContext ctx)
        {
            var o = new JObject { ["Title"] = ctx.Settings.ReportTitle, ["Customer"] = ctx.Customer, ["Project"] = ctx.Project != null ? ctx.Project.Name : "" };
            if (ctx.TimeMode != "none") o["Created"] = ctx.Created.ToString(ctx.TimeMode == "date" ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss");
            o["Devices"] = JArray.FromObject(ctx.Devices);
            return o.ToString();
        }
    }

    /// <summary>PDF über einen Chromium-Browser im Headless-Modus (Edge, Chrome, Chromium), der den HTML-Bericht druckt.</summary>
    public static class PdfExporter
    {
        private static readonly Lazy<string> browser = new Lazy<string>(FindBrowser);

        public static bool IsAvailable { get { return browser.Value != null; } }

        private static string FindBrowser()
        {
            var candidates = new List<string>();
            foreach (var root in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }.Select(Environment.GetFolderPath).Where(p => p.Length > 0))
            {
                candidates.Add(Path.Combine(root, @"Microsoft\Edge\Application\msedge.exe"));
                candidates.Add(Path.Combine(root, @"Google\Chrome\Application\chrome.exe"));
            }
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(p => p.Length > 0))
                foreach (var name in new[] { "chromium", "google-chrome", "msedge.exe", "chrome.exe" })
                    candidates.Add(Path.Combine(dir, name));
            return candidates.FirstOrDefault(File.Exists);
        }

        public static byte[] Build(ReportContext ctx)
        {
            if (!IsAvailable) throw new InvalidOperationException("Kein Browser (Edge, Chrome oder Chromium) für die PDF-Erstellung gefunden.");
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nx-pdf-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                string html = Path.Combine(dir, "report.html"), pdf = Path.Combine(dir, "report.pdf");
                File.WriteAllText(html, HtmlReport.Build(ctx), new UTF8Encoding(false));
                var psi = new ProcessStartInfo(browser.Value, "--headless --no-sandbox --disable-gpu --disable-background-networking --no-first-run --no-pdf-header-footer"
                    + " --user-data-dir=\"" + Path.Combine(dir, "profile") + "\" --print-to-pdf=\"" + pdf + "\" \"" + new Uri(html).AbsoluteUri + "\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
                using (var p = Process.Start(psi))
                {
                    var err = p.StandardError.ReadToEndAsync();
                    p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("Der Browser hat das PDF nicht rechtzeitig erstellt."); }
                    if (!File.Exists(pdf)) throw new InvalidOperationException("PDF-Erstellung fehlgeschlagen: " + err.Result.Trim());
                    return File.ReadAllBytes(pdf);
                }
            }
            finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
        }
    }
}
