using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using obviLor.Controllers.Managers;
using obviLor.Models;

namespace obviLor.BusinessLogic
{
    public class EmailService : IIdentityMessageService
    {
        /// <summary>
        /// Identity calls this for account messages. Unlike Send, it leaves EnableSsl at its
        /// default and sends no attachments.
        /// </summary>
        public async Task SendAsync(IdentityMessage message)
        {
            EmailConfig emailConfig = ConfigManager.Instance.Email;

            using (SmtpClient smtp = new SmtpClient(emailConfig.Host, emailConfig.Port))
            {
                smtp.Credentials = new NetworkCredential(emailConfig.Username, emailConfig.Password);
                await smtp.SendMailAsync(getMsg(emailConfig.FromAddress, new string[] { message.Destination }, message.Subject, message.Body));
            }
        }

        /// <summary>
        /// Builds and sends an email message given string values.
        /// </summary>
        /// <param name="to">A <see cref="string"/> array containing email addresses to send the message to. There should be at least one.</param>
        /// <param name="subject">A <see cref="string"/> containing the email subject.</param>
        /// <param name="body">A <see cref="string"/> containing the email body.</param>
        /// <param name="attachmentFiles">A <see cref="Dictionary{String, String}"/> containing the full physical path of files to attach to the message body along with the name to give the attachment for the email message recipient.</param>
        public static void Send(string[] to, string subject, string body, Dictionary<string, string> attachmentFiles = null)
        {
            // get email configuration info
            EmailConfig emailConfig = ConfigManager.Instance.Email;

            // create the smtp client
            using (SmtpClient smtp = new SmtpClient(emailConfig.Host, emailConfig.Port))
            {
                // create an array to dispose of attachements in
                IList<Attachment> attachments = assembleAttachments(attachmentFiles);

                // create the email message; if that fails, the attachments' files are released here
                MailMessage message;
                try
                {
                    message = getMsg(emailConfig.FromAddress, to, subject, body, attachments);
                }
                catch (Exception)
                {
                    foreach (Attachment attach in attachments)
                    {
                        attach.Dispose();
                    }
                    throw;
                }
                using (MailMessage msg = message)
                {
                    // setup the smtp client
                    smtp.EnableSsl = emailConfig.EnableSSL;
                    // Credentials are set for every send, taken from the email configuration.
                    smtp.Credentials = new NetworkCredential(emailConfig.Username, emailConfig.Password);

                    // Synchronous, so the calling request waits until the SMTP server accepts or
                    // rejects the message.
                    smtp.Send(msg);

                    #region Clean up
                    // These dispose calls are skipped if Send throws; disposing the message also
                    // disposes its attachments.
                    foreach (Attachment attach in attachments)
                    {
                        attach.Dispose();
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// Throws FormatException on a malformed from or to address, and an empty to array yields a
        /// message with no recipients.
        /// </summary>
        private static MailMessage getMsg(string from, string[] to, string subject, string body, IList<Attachment> attachments = null)
        {
            #region Setup Message
            // create the message
            MailMessage msg = new MailMessage();

            // from
            msg.From = new MailAddress(from);

            // who to send it to
            foreach (string emailAddress in to)
                msg.To.Add(new MailAddress(emailAddress));

            msg.Subject = subject;
            msg.Body = body;

            if (attachments != null)
            {
                // attach files to the message
                foreach (Attachment attach in attachments)
                {
                    msg.Attachments.Add(attach);
                }
            }


            #endregion

            return msg;
        }

        /// <summary>
        /// Assembles a <see cref="Attachment"/> array given a <see cref="Dictionary{String, String}"/> so the consumer can decide the recipient filename of the attachment.
        /// </summary>
        /// <param name="attachmentFiles">A <see cref="Dictionary{String, String}"/> containing the full physical path of files to attach to the message body along with the name to give the attachment for the email message recipient.</param>
        /// <returns></returns>
        private static IList<Attachment> assembleAttachments(Dictionary<string, string> attachmentFiles)
        {
            IList<Attachment> retVal = new List<Attachment>();

            if (attachmentFiles == null)
            {
                return retVal;
            }

            #region Pepare file attachments
            // Each key is a physical path read by Attachment, so a missing file throws here,
            // before any message is built.
            foreach (string key in attachmentFiles.Keys)
            {
                Attachment attach = new Attachment(key, System.Net.Mime.MediaTypeNames.Application.Octet);
                System.Net.Mime.ContentDisposition disposition = attach.ContentDisposition;
                // Dates come from the server's file system, so recipients see the stored file's
                // times, not when the mail was sent.
                disposition.CreationDate = File.GetCreationTime(key);
                disposition.ModificationDate = File.GetLastWriteTime(key);
                disposition.ReadDate = File.GetLastAccessTime(key);
                // The dictionary value is the name shown to the recipient, which lets it differ
                // from the name on disk.
                disposition.FileName = attachmentFiles[key];
                // Mono's mail writer names the attachment by its Name, so that takes the same name.
                attach.Name = attachmentFiles[key];

                retVal.Add(attach);
            }
            #endregion

            return retVal;
        }
    }
}
