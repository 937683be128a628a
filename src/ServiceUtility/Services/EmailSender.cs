/*
 * Builds and sends the project's mails through SmtpClient, taking every setting from the Smtp
 * configuration section. The three public methods all go through Send, which builds an HTML
 * MailMessage from the From setting and delivers it by the configured DeliveryMethod. The pickup
 * directory is created before each send, so a pickup delivery always finds its folder.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using ServiceUtility.Emailer;
using ServiceUtility.IServices;

namespace ServiceUtility.Services
{
    /// <summary>
    /// Sends mail through SmtpClient as the Smtp settings configure it; the shipped settings drop
    /// every mail as an .eml file into the pickup folder.
    /// </summary>
    public class EmailSender : IEmailSender
    {
        private readonly IConfigurationSection _smtp;
        private readonly string _pickupDirectory;

        public EmailSender(IConfiguration configuration, IHostEnvironment env)
        {
            _smtp = configuration.GetSection("Smtp");
            // PickupDirectory is resolved against ContentRootPath; Path.Combine keeps an absolute
            // setting as it is. A missing setting makes the constructor throw.
            _pickupDirectory = Path.Combine(env.ContentRootPath, _smtp["PickupDirectory"]);
        }

        public void SendErrorMail(string message, string subject = null)
        {
            // A null or empty subject falls back to "Booking API error".
            Send(_smtp["ErrorTo"], string.IsNullOrEmpty(subject) ? "Booking API error" : subject, message, null, null, null);
        }

        public void SendBookingMail(string to, string body, byte[] attachment, string cc, int portalId, string subject, string bcc = null)
        {
            Send(to, subject, body, attachment, cc, bcc);
        }

        public Task SendEmailViaQueue(EmailRequestTypes type, object data, int portalId)
        {
            var body = JsonConvert.SerializeObject(new { Type = type.ToString(), PortalId = portalId, Data = data });
            // The send runs on the thread pool, so the caller is not blocked. Any send failure
            // surfaces on the returned task instead.
            return Task.Run(() => Send(_smtp["QueueTo"], type.ToString(), body, null, null, null));
        }

        private void Send(string to, string subject, string body, byte[] attachment, string cc, string bcc)
        {
            Directory.CreateDirectory(_pickupDirectory);
            using var message = new MailMessage { From = new MailAddress(_smtp["From"]), Subject = subject, Body = body, IsBodyHtml = true };
            // MailAddressCollection.Add accepts a comma-separated list, and an empty address makes
            // it throw.
            message.To.Add(to);
            if (!string.IsNullOrEmpty(cc))
            {
                message.CC.Add(cc);
            }
            if (!string.IsNullOrEmpty(bcc))
            {
                message.Bcc.Add(bcc);
            }
            if (attachment != null)
            {
                // Every attachment is named Ticket.pdf with a PDF content type. Disposing the
                // message also disposes the attachment's stream.
                message.Attachments.Add(new Attachment(new MemoryStream(attachment), "Ticket.pdf", "application/pdf"));
            }
            // Port must parse as an int, and DeliveryMethod must name a SmtpDeliveryMethod member
            // such as SpecifiedPickupDirectory, or Parse throws. Host and port matter only for
            // network delivery.
            using var client = new SmtpClient(_smtp["Host"], int.Parse(_smtp["Port"]))
            {
                DeliveryMethod = Enum.Parse<SmtpDeliveryMethod>(_smtp["DeliveryMethod"]),
                PickupDirectoryLocation = _pickupDirectory
            };
            client.Send(message);
        }
    }
}
