using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace DalmeRo.Core
{
    public class Device
    {
        public string Ip { get; set; } = "";
        public string Name { get; set; } = "";
        public string Mac { get; set; } = "";
        public string Vendor { get; set; } = "";
        public List<int> Ports { get; set; } = new List<int>();
    }

    public class Project
    {
        public string Name { get; set; } = "";
        public string Customer { get; set; } = "";
        public List<Device> Devices { get; set; } = new List<Device>();
    }

    /// <summary>Projektdateien (JSON) laden und verschlüsselt exportieren.</summary>
    public static class ProjectStore
    {
        public static Project Load(string path)
        {
            return JsonConvert.DeserializeObject<Project>(File.ReadAllText(path, Encoding.UTF8)) ?? new Project();
        }

        /// <summary>Das Projekt wie in seiner Datei, mit dem Passwort verschlüsselt (.nxenc, siehe Crypto.Encrypt).</summary>
        public static byte[] ExportEncrypted(Project project, string password)
        {
            return Crypto.Encrypt(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(project, Formatting.Indented)), password);
        }
    }

    /// <summary>Sende-Konfiguration (E-Mail, Host) zur Weitergabe; nicht gewählte Teile bleiben leer (null).</summary>
    public class SendConfig
    {
        public string SmtpHost, SmtpUser, SmtpPassword, MailFrom, MailTo;
        public int? SmtpPort;
        public bool? SmtpStartTls;
        public string HostUrl, HostPinSha256, HostToken;

        public static SendConfig FromSettings(Settings s, bool mail, bool host, bool secrets)
        {
            var c = new SendConfig();
            if (mail)
            {
                c.SmtpHost = s.SmtpHost; c.SmtpPort = s.SmtpPort; c.SmtpStartTls = s.SmtpStartTls;
                c.SmtpUser = s.SmtpUser; c.MailFrom = s.MailFrom; c.MailTo = s.MailTo;
                if (secrets) c.SmtpPassword = Crypto.Unprotect(s.SmtpPassword);
            }
            if (host)
            {
                c.HostUrl = s.HostUrl; c.HostPinSha256 = s.HostPinSha256;
                if (secrets) c.HostToken = Crypto.Unprotect(s.HostToken);
            }
            return c;
        }

        /// <summary>JSON, mit dem Passwort verschlüsselt wie ein .nxenc-Paket.</summary>
        public byte[] Encrypt(string password)
        {
            var json = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return Crypto.Encrypt(Encoding.UTF8.GetBytes(json), password);
        }
    }

    public class Attachment
    {
        public string FileName { get; set; }
        public byte[] Data { get; set; }
        public string MimeType { get; set; }
    }

    public static class Util
    {
        public static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        }

        /// <summary>Ersetzt die Zeichen, die ein (Windows-)Dateiname nicht enthalten darf.</summary>
        public static string SafeFileName(string name)
        {
            var sb = new StringBuilder();
            foreach (var ch in name ?? "") sb.Append(ch < 32 || "\\/:*?\"<>|".IndexOf(ch) >= 0 ? '_' : ch);
            return sb.ToString().Trim();
        }
    }
}
