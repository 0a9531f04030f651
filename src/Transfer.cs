/*
 * Sends report mail over SMTP and checks the connection to the documentation host, taking every
 * address, port and secret from Settings. Stored secrets go through Crypto.Unprotect only at the
 * moment a credential or header is built. TestHostAsync validates the address and builds one GET
 * request, optionally pinning the server certificate by its SHA-256 fingerprint. It either returns
 * a one-line summary of the JSON answer or throws an InvalidOperationException whose German
 * message names the cause, so callers can show that message to the user as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DalmeRo.Core;
using Newtonsoft.Json.Linq;

namespace DalmeRo
{
    /// <summary>Verbindungen nach außen: E-Mail-Versand und der TELLETRA-Host.</summary>
    public static class Transfer
    {
        /// <summary>
        /// Sends one message to one recipient. Each attachment's bytes are wrapped in a
        /// MemoryStream, and an attachment without a MIME type goes out as
        /// application/octet-stream.
        /// </summary>
        public static async Task SendMailAsync(Settings s, string to, string subject, string body, IEnumerable<Core.Attachment> attachments)
        {
            using (var msg = new MailMessage())
            using (var client = new SmtpClient(s.SmtpHost, s.SmtpPort) { EnableSsl = s.SmtpStartTls })
            {
                msg.From = new MailAddress(Util.FirstNonEmpty(s.MailFrom, s.SmtpUser));
                msg.To.Add(to);
                msg.Subject = subject;
                msg.Body = body;
                // UTF-8 for subject and body keeps the umlauts of the German texts intact.
                msg.SubjectEncoding = msg.BodyEncoding = Encoding.UTF8;
                foreach (var a in attachments)
                    msg.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(a.Data), a.FileName, a.MimeType ?? "application/octet-stream"));
                // Without a user name no credentials are set, and the message is sent
                // unauthenticated.
                if (!string.IsNullOrEmpty(s.SmtpUser))
                    client.Credentials = new NetworkCredential(s.SmtpUser, Crypto.Unprotect(s.SmtpPassword));
                await client.SendMailAsync(msg);
            }
        }

        /// <summary>
        /// Fragt GET {HostUrl}/api/v1/status mit dem Token (Bearer) und der Client-ID ab. Mit Zertifikat-Pin
        /// wird nur genau das Zertifikat mit diesem SHA-256-Fingerabdruck akzeptiert.
        /// </summary>
        public static async Task<string> TestHostAsync(Settings s)
        {
            Uri u;
            // A null HostUrl becomes an empty string, so it ends in the address message rather
            // than a NullReferenceException.
            if (!Uri.TryCreate((s.HostUrl ?? "").Trim(), UriKind.Absolute, out u))
                throw new InvalidOperationException("Keine gültige Host-Adresse angegeben.");
            if (u.Scheme != Uri.UriSchemeHttps && !(u.IsLoopback && u.Scheme == Uri.UriSchemeHttp))
                throw new InvalidOperationException("Die Host-Adresse muss mit https:// beginnen.");

            var req = (HttpWebRequest)WebRequest.Create(u.AbsoluteUri.TrimEnd('/') + "/api/v1/status");
            req.Timeout = 15000;
            req.Headers["Authorization"] = "Bearer " + Crypto.Unprotect(s.HostToken);
            req.Headers["X-Client-Id"] = s.ClientId;
            // Strips separators and normalises case, so a pin such as ab:cd:… compares equal to
            // the uppercase, hyphen-free hex built from BitConverter below.
            var pin = Regex.Replace(s.HostPinSha256 ?? "", "[^0-9A-Fa-f]", "").ToUpperInvariant();
            // Set by the callback and read in the catch block, because a rejected pin surfaces
            // only as a generic WebException.
            bool pinFailed = false;
            req.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
            {
                // Without a pin, the normal chain check decides. With a pin, the policy errors are
                // not consulted and only the hash of the raw certificate counts.
                if (pin.Length == 0) return errors == SslPolicyErrors.None;
                using (var sha = SHA256.Create())
                    pinFailed = BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", "") != pin;
                return !pinFailed;
            };
            try
            {
                using (var resp = await req.GetResponseAsync())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    // Missing keys yield null and concatenate as empty text, so
                    // {"name":"X","version":"1","client":"c"} gives "X 1 – Client c".
                    var answer = JObject.Parse(await reader.ReadToEndAsync());
                    return answer["name"] + " " + answer["version"] + " – Client " + answer["client"];
                }
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                // The checks run in this order. A pin mismatch comes first, since no response
                // exists then. Next, 401 or 403 is reported as a token error, and any other status
                // is reported with its code (e.g. HTTP 500). Then come TLS trust failures, and
                // everything else is reported as unreachable.
                if (pinFailed)
                    throw new InvalidOperationException("Das Server-Zertifikat passt nicht zum Zertifikat-Pin.", ex);
                if (resp != null && (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden))
                    throw new InvalidOperationException("Zugriff verweigert: Der API-Token ist ungültig.", ex);
                if (resp != null)
                    throw new InvalidOperationException("Der Host antwortet mit HTTP " + (int)resp.StatusCode + ".", ex);
                if (ex.Status == WebExceptionStatus.TrustFailure || ex.Status == WebExceptionStatus.SecureChannelFailure)
                    throw new InvalidOperationException("Das Server-Zertifikat ist nicht vertrauenswürdig.", ex);
                throw new InvalidOperationException("Host nicht erreichbar: " + ex.Message, ex);
            }
        }
    }
}
