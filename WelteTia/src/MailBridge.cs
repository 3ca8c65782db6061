/*
 * Sends one email over SMTP, reading the server, credentials, recipients, body and an optional
 * attachment from a single JSON request. SendSmtp validates the request, builds a MailMessage and
 * configures an SmtpClient for STARTTLS or plain delivery. It then sends synchronously and returns
 * a fixed JSON success object, turning SMTP failures into InvalidOperationException.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Text.Json;

namespace WelteTia
{
    // SMTP mail sending. Server, credentials and message all arrive
    // with each JSON request.
    public class MailBridge
    {
        /// <summary>
        /// Property names are lowercase to match the JSON keys, since System.Text.Json matches
        /// names case-sensitively by default; a missing key leaves null, zero or false.
        /// </summary>
        private class Request
        {
            public string host { get; set; }
            public int port { get; set; }
            public string security { get; set; }
            public string username { get; set; }
            public string password { get; set; }
            public string from { get; set; }
            public string fromName { get; set; }
            public string[] to { get; set; }
            public string[] cc { get; set; }
            public string[] bcc { get; set; }
            public string subject { get; set; }
            public string body { get; set; }
            public bool isHtml { get; set; }
            public string importance { get; set; }
            public string attachmentName { get; set; }
            public string attachmentBase64 { get; set; }
            public int timeoutSeconds { get; set; }
        }

        public string SendSmtp(string requestJson)
        {
            var request = JsonSerializer.Deserialize<Request>(requestJson)
                ?? throw new ArgumentException("Empty SMTP request.");

            if (string.IsNullOrWhiteSpace(request.host))
                throw new ArgumentException("SMTP server is required.");
            if (string.IsNullOrWhiteSpace(request.from))
                throw new ArgumentException("A From address is required.");
            if (request.to == null || request.to.Length == 0)
                throw new ArgumentException("At least one recipient is required.");

            // Security defaults to STARTTLS and is compared without regard to case, so "STARTTLS",
            // "starttls" and a missing value all select it.
            var mode = (request.security ?? "starttls").ToLowerInvariant();
            if (mode != "starttls" && mode != "none")
                throw new ArgumentException($"Unsupported security \"{request.security}\": use STARTTLS or none.");

            // A port of zero or below picks the default for the mode: 25 for none, 587 for
            // STARTTLS. An explicit 465 is rejected even in mode none.
            var port = request.port > 0 ? request.port : (mode == "none" ? 25 : 587);
            if (port == 465)
                throw new ArgumentException("Port 465 (implicit TLS) isn't supported. Use port 587 with STARTTLS, which almost every provider also offers.");

            // An invalid From, To, Cc or Bcc address throws FormatException during address
            // parsing, before anything is sent. Importance is compared case-sensitively, so only
            // exactly "high" or "low" change the priority. Disposing the message also disposes its
            // attachments and their streams.
            using var message = new MailMessage
            {
                From = string.IsNullOrWhiteSpace(request.fromName)
                    ? new MailAddress(request.from.Trim())
                    : new MailAddress(request.from.Trim(), request.fromName.Trim()),
                Subject = request.subject ?? "",
                SubjectEncoding = Encoding.UTF8,
                Body = request.body ?? "",
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = request.isHtml,
                Priority = request.importance == "high" ? MailPriority.High

                    : request.importance == "low" ? MailPriority.Low : MailPriority.Normal
            };
            foreach (var t in request.to)
                message.To.Add(t.Trim());
            if (request.cc != null)
                foreach (var t in request.cc)
                    message.CC.Add(t.Trim());
            if (request.bcc != null)
                foreach (var t in request.bcc)
                    message.Bcc.Add(t.Trim());

            if (!string.IsNullOrEmpty(request.attachmentBase64))
            {
                // Invalid Base64 throws FormatException; the attachment name becomes "attachment"
                // when blank.
                var bytes = Convert.FromBase64String(request.attachmentBase64);
                message.Attachments.Add(new Attachment(new MemoryStream(bytes),
                    string.IsNullOrWhiteSpace(request.attachmentName) ? "attachment" : request.attachmentName));
            }

            using var client = new SmtpClient(request.host.Trim(), port);
            client.EnableSsl = mode == "starttls";
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            // Timeout is in milliseconds: timeoutSeconds 30 gives 30000, and zero or a negative
            // value falls back to 60000.
            client.Timeout = (request.timeoutSeconds > 0 ? request.timeoutSeconds : 60) * 1000;

            // Authenticate only when a user name is given.
            if (!string.IsNullOrEmpty(request.username))
            {
                client.UseDefaultCredentials = false;
                client.Credentials = new System.Net.NetworkCredential(request.username, request.password ?? "");
            }

            try
            {
                client.Send(message);
            }
            catch (SmtpException smtpEx)
            {
                // When an inner exception is present, its message is appended to the status code
                // and SMTP message to form one error text. The original exception stays attached
                // as the inner exception.
                var detail = smtpEx.InnerException != null ? " " + smtpEx.InnerException.Message : "";

                throw new InvalidOperationException($"SMTP {smtpEx.StatusCode}: {smtpEx.Message}{detail}", smtpEx);

            }
            return "{\"sent\":true}";
        }
    }
}
