using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;

namespace Common.Email
{
    /// <summary>
    /// Sends HTML mail over SMTP through MailKit. Each overload builds the message first and sends
    /// it second; either step logs to the console and rethrows the original exception.
    /// </summary>
    public static class Mailer
    {
        /// <summary>
        /// Sends an email.
        /// </summary>
        /// <param name="senderAddress">The sender e-mail address as a simple string.</param>
        /// <param name="receiverAddresses">The recipient e-mail address as a simple string.</param>
        /// <param name="subject">The subject as a simple string.</param>
        /// <param name="message">The message as a simple string.</param>
        /// <param name="smtpServerNameOrIp">Either the SMTP server name or the IP address.</param>
        /// <param name="smtpPort">The SMTP port.</param>
        /// <param name="smtpUserName">Name of the SMTP user.</param>
        /// <param name="smtpPassword">The SMTP password.</param>
        public static void SendMail(string senderAddress, [NotNull] IList<string> receiverAddresses, string subject, string message, string smtpServerNameOrIp, int smtpPort, string smtpUserName, string smtpPassword)
        {
            if (receiverAddresses == null)
            {
                throw new ArgumentNullException(nameof(receiverAddresses));
            }

            MimeMessage mimeMessage = new MimeMessage();
            try
            {
                // Parse throws on a null or malformed address; that exception is logged and
                // rethrown, and nothing is sent.
                mimeMessage.From.Add(MailboxAddress.Parse(senderAddress));

                foreach (string receiverAddress in receiverAddresses)
                {
                    // Null or empty entries are skipped; if all are skipped the message has no To
                    // recipient and the send fails.
                    if (!string.IsNullOrEmpty(receiverAddress))
                    {
                        mimeMessage.To.Add(MailboxAddress.Parse(receiverAddress));
                    }
                }

                mimeMessage.Subject = subject;
                // The body is always sent as HTML, so plain text with markup characters is read as
                // markup.
                mimeMessage.Body = new TextPart(TextFormat.Html) { Text = message };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while parsing parameters and construct message! " + ex.Message);
                throw;
            }

            try
            {
                Send(mimeMessage, new Tuple<string, int, string, string>(smtpServerNameOrIp, smtpPort, smtpUserName, smtpPassword));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while sending the mail! " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends an email.
        /// </summary>
        /// <param name="senderNameAndAddress">The sender's contact name and email address as a tuple.</param>
        /// <param name="receiverNamesAndAddresses">The recipient's contact name and email address as a tuple.</param>
        /// <param name="subject">The subject as a simple string.</param>
        /// <param name="message">The message as a simple string.</param>
        /// <param name="smtpServerNameOrIp">Either the SMTP server name or the IP address.</param>
        /// <param name="smtpPort">The SMTP port.</param>
        /// <param name="smtpUserName">Name of the SMTP user.</param>
        /// <param name="smtpPassword">The SMTP password.</param>
        public static void SendMail(Tuple<string, string> senderNameAndAddress, [NotNull] IList<Tuple<string, string>> receiverNamesAndAddresses, string subject, string message, string smtpServerNameOrIp, int smtpPort, string smtpUserName, string smtpPassword)
        {
            if (receiverNamesAndAddresses == null)
            {
                throw new ArgumentNullException(nameof(receiverNamesAndAddresses));
            }

            MimeMessage mimeMessage = new MimeMessage();
            try
            {
                // A null tuple passes null name and address to MailboxAddress; a null address
                // throws there.
                mimeMessage.From.Add(new MailboxAddress(System.Text.Encoding.UTF8, senderNameAndAddress?.Item1, senderNameAndAddress?.Item2));

                foreach (Tuple<string, string> receiverNameAndAddress in receiverNamesAndAddresses)
                {
                    // Recipients without an address are skipped; a display name is optional; a
                    // null tuple entry throws.
                    if (!string.IsNullOrEmpty(receiverNameAndAddress.Item2))
                    {
                        mimeMessage.To.Add(new MailboxAddress(System.Text.Encoding.UTF8, receiverNameAndAddress.Item1, receiverNameAndAddress.Item2));
                    }
                }

                mimeMessage.Subject = subject;
                mimeMessage.Body = new TextPart(TextFormat.Html) { Text = message };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while parsing parameters and construct message! " + ex.Message);
                throw;
            }

            try
            {
                Send(mimeMessage, new Tuple<string, int, string, string>(smtpServerNameOrIp, smtpPort, smtpUserName, smtpPassword));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while sending the mail! " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends an email.
        /// </summary>
        /// <param name="senderNameAndAddress">The sender's contact name and email address as a tuple.</param>
        /// <param name="receiverAddresses">The recipient e-mail address as a simple string.</param>
        /// <param name="subject">The subject as a simple string.</param>
        /// <param name="message">The message as a simple string.</param>
        /// <param name="smtpServerNameOrIp">Either the SMTP server name or the IP address.</param>
        /// <param name="smtpPort">The SMTP port.</param>
        /// <param name="smtpUserName">Name of the SMTP user.</param>
        /// <param name="smtpPassword">The SMTP password.</param>
        public static void SendMail(Tuple<string, string> senderNameAndAddress, [NotNull] IList<string> receiverAddresses, string subject, string message, string smtpServerNameOrIp, int smtpPort, string smtpUserName, string smtpPassword)
        {
            if (receiverAddresses == null)
            {
                throw new ArgumentNullException(nameof(receiverAddresses));
            }

            MimeMessage mimeMessage = new MimeMessage();
            try
            {
                // The recipients in this overload are plain addresses, not name and address pairs.
                mimeMessage.From.Add(new MailboxAddress(System.Text.Encoding.UTF8, senderNameAndAddress?.Item1, senderNameAndAddress?.Item2));

                foreach (string receiverAddress in receiverAddresses)
                {
                    if (!string.IsNullOrEmpty(receiverAddress))
                    {
                        mimeMessage.To.Add(MailboxAddress.Parse(receiverAddress));
                    }
                }

                mimeMessage.Subject = subject;
                mimeMessage.Body = new TextPart(TextFormat.Html) { Text = message };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while parsing parameters and construct message! " + ex.Message);
                throw;
            }

            try
            {
                Send(mimeMessage, new Tuple<string, int, string, string>(smtpServerNameOrIp, smtpPort, smtpUserName, smtpPassword));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while sending the mail! " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends an e-mail asynchronously.
        /// </summary>
        /// <param name="senderAddress">The sender e-mail address as a simple string.</param>
        /// <param name="receiverAddresses">The recipient e-mail address as a simple string.</param>
        /// <param name="subject">The subject as a simple string.</param>
        /// <param name="message">The message as a simple string.</param>
        /// <param name="smtpServerNameOrIp">Either the SMTP server name or the IP address.</param>
        /// <param name="smtpPort">The SMTP port.</param>
        /// <param name="smtpUserName">Name of the SMTP user.</param>
        /// <param name="smtpPassword">The SMTP password.</param>
        /// <param name="token">The cancellation token</param>
        public static async Task SendMailAsync(string senderAddress, [NotNull] IList<string> receiverAddresses, string subject, string message, string smtpServerNameOrIp, int smtpPort, string smtpUserName, string smtpPassword, CancellationToken token)
        {
            if (receiverAddresses == null)
            {
                throw new ArgumentNullException(nameof(receiverAddresses));
            }

            MimeMessage mimeMessage = new MimeMessage();
            try
            {
                mimeMessage.From.Add(MailboxAddress.Parse(senderAddress));

                foreach (string receiverAddress in receiverAddresses)
                {
                    if (!string.IsNullOrEmpty(receiverAddress))
                    {
                        mimeMessage.To.Add(MailboxAddress.Parse(receiverAddress));
                    }
                }

                mimeMessage.Subject = subject;
                mimeMessage.Body = new TextPart(TextFormat.Html) { Text = message };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while parsing parameters and construct message! " + ex.Message);
                throw;
            }

            try
            {
                // Resumes on the captured context, so a caller blocking on this task from a UI
                // thread can deadlock.
                await SendAsync(mimeMessage, new Tuple<string, int, string, string>(smtpServerNameOrIp, smtpPort, smtpUserName, smtpPassword), token).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while sending the mail! " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends an e-mail asynchronously.
        /// </summary>
        /// <param name="senderNameAndAddress">The sender's contact name and email address as a tuple.</param>
        /// <param name="receiverAddresses">The recipient e-mail address as a simple string.</param>
        /// <param name="subject">The subject as a simple string.</param>
        /// <param name="message">The message as a simple string.</param>
        /// <param name="smtpServerNameOrIp">Either the SMTP server name or the IP address.</param>
        /// <param name="smtpPort">The SMTP port.</param>
        /// <param name="smtpUserName">Name of the SMTP user.</param>
        /// <param name="smtpPassword">The SMTP password.</param>
        /// <param name="token">The cancellation token</param>
        public static async Task SendMailAsync(Tuple<string, string> senderNameAndAddress, [NotNull] IList<string> receiverAddresses, string subject, string message, string smtpServerNameOrIp, int smtpPort, string smtpUserName, string smtpPassword, CancellationToken token)
        {
            if (receiverAddresses == null)
            {
                throw new ArgumentNullException(nameof(receiverAddresses));
            }

            MimeMessage mimeMessage = new MimeMessage();
            try
            {
                mimeMessage.From.Add(new MailboxAddress(System.Text.Encoding.UTF8, senderNameAndAddress?.Item1, senderNameAndAddress?.Item2));

                foreach (string receiverAddress in receiverAddresses)
                {
                    if (!string.IsNullOrEmpty(receiverAddress))
                    {
                        mimeMessage.To.Add(MailboxAddress.Parse(receiverAddress));
                    }
                }

                mimeMessage.Subject = subject;
                mimeMessage.Body = new TextPart(TextFormat.Html) { Text = message };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while parsing parameters and construct message! " + ex.Message);
                throw;
            }

            try
            {
                await SendAsync(mimeMessage, new Tuple<string, int, string, string>(smtpServerNameOrIp, smtpPort, smtpUserName, smtpPassword), token).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while sending the mail! " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends an e-mail asynchronously.
        /// </summary>
        /// <param name="senderNameAndAddress">The sender's contact name and email address as a tuple.</param>
        /// <param name="receiverNamesAndAddresses">The recipient's contact name and e-mail address as a tuple.</param>
        /// <param name="subject">The subject as a simple string.</param>
        /// <param name="message">The message as a simple string.</param>
        /// <param name="smtpServerNameOrIp">Either the SMTP server name or the IP address.</param>
        /// <param name="smtpPort">The SMTP port.</param>
        /// <param name="smtpUserName">Name of the SMTP user.</param>
        /// <param name="smtpPassword">The SMTP password.</param>
        /// <param name="cancellationToken">The cancellation token</param>
        public static async Task SendMailAsync(Tuple<string, string> senderNameAndAddress, [NotNull] IList<Tuple<string, string>> receiverNamesAndAddresses, string subject, string message, string smtpServerNameOrIp, int smtpPort, string smtpUserName, string smtpPassword, CancellationToken cancellationToken)
        {
            if (receiverNamesAndAddresses == null)
            {
                throw new ArgumentNullException(nameof(receiverNamesAndAddresses));
            }

            MimeMessage mimeMessage = new MimeMessage();
            try
            {
                mimeMessage.From.Add(new MailboxAddress(System.Text.Encoding.UTF8, senderNameAndAddress?.Item1, senderNameAndAddress?.Item2));

                // Deconstructs each tuple; a null entry throws NullReferenceException before the
                // empty check.
                foreach ((string addressName, string address) in receiverNamesAndAddresses)
                {
                    // Like the synchronous pair overload, an entry with an empty address is skipped.
                    if (!string.IsNullOrEmpty(address))
                    {
                        mimeMessage.To.Add(new MailboxAddress(System.Text.Encoding.UTF8, addressName, address));
                    }
                }

                mimeMessage.Subject = subject;
                mimeMessage.Body = new TextPart(TextFormat.Html) { Text = message };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while parsing parameters and construct message! " + ex.Message);
                throw;
            }

            try
            {
                await SendAsync(mimeMessage, new Tuple<string, int, string, string>(smtpServerNameOrIp, smtpPort, smtpUserName, smtpPassword), cancellationToken).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while sending the mail! " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends an e-mail asynchronously.
        /// </summary>
        /// <param name="senderNameAndAddress">The sender's name and email address as a tuple.</param>
        /// <param name="receiverAddresses">The recipient e-mail address as a simple string.</param>
        /// <param name="subject">The subject as a simple string.</param>
        /// <param name="message">The message as a simple string.</param>
        /// <param name="smtpServerNameOrIp">Either the SMTP server name or the IP address.</param>
        /// <param name="smtpPort">The SMTP port.</param>
        /// <param name="smtpUserName">Name of the SMTP user.</param>
        /// <param name="smtpPassword">The SMTP password.</param>
        /// <param name="pToken">The cancellation token</param>
        public static async Task SendMail(Tuple<string, string> senderNameAndAddress, [NotNull] IList<string> receiverAddresses, string subject, string message, string smtpServerNameOrIp, int smtpPort, string smtpUserName, string smtpPassword, CancellationToken pToken)
        {
            // Task-returning overload named SendMail: the result must be awaited or errors are
            // lost.
            if (receiverAddresses == null)
            {
                throw new ArgumentNullException(nameof(receiverAddresses));
            }

            MimeMessage mimeMessage = new MimeMessage();
            try
            {
                mimeMessage.From.Add(new MailboxAddress(System.Text.Encoding.UTF8, senderNameAndAddress?.Item1, senderNameAndAddress?.Item2));

                foreach (string receiverAddress in receiverAddresses)
                {
                    if (!string.IsNullOrEmpty(receiverAddress))
                    {
                        mimeMessage.To.Add(MailboxAddress.Parse(receiverAddress));
                    }
                }

                mimeMessage.Subject = subject;
                mimeMessage.Body = new TextPart(TextFormat.Html) { Text = message };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while parsing parameters and construct message! " + ex.Message);
                throw;
            }

            try
            {
                await SendAsync(mimeMessage, new Tuple<string, int, string, string>(smtpServerNameOrIp, smtpPort, smtpUserName, smtpPassword), pToken).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while sending the mail! " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends an email.
        /// </summary>
        /// <param name="smtpConnection">Item1 = SMTP server, Item2 = SMTP port, Item3 = SMTP username, Item4 = SMTP password.</param>
        /// <param name="message">The message.</param>
        private static void Send(MimeMessage message, Tuple<string, int, string, string> smtpConnection)
        {
            // A fresh connection per message; disposal closes the socket even when a step throws.
            using (SmtpClient emailClient = new SmtpClient())
            {
                (string server, int port, string userName, string password) = smtpConnection;

                // Connect to SMTP server
                emailClient.Connect(server, port, SecureSocketOptions.Auto);
                // Always authenticates; a server that does not support authentication makes this
                // throw.
                emailClient.Authenticate(userName, password);
                emailClient.Send(message);
                // Sends QUIT before closing so the server ends the session cleanly.
                emailClient.Disconnect(true);
            }
        }

        /// <summary>
        /// Sends an email.
        /// </summary>
        /// <param name="smtpConnection">Item1 = SMTP server, Item2 = SMTP port, Item3 = SMTP username, Item4 = SMTP password.</param>
        /// <param name="message">The message.</param>
        /// <param name="token">The cancellation token</param>
        private static async Task SendAsync(MimeMessage message, Tuple<string, int, string, string> smtpConnection, CancellationToken token)
        {
            using (SmtpClient emailClient = new SmtpClient())
            {
                (string server, int port, string userName, string password) = smtpConnection;

                await emailClient.ConnectAsync(server, port, SecureSocketOptions.Auto, token).ConfigureAwait(true);
                await emailClient.AuthenticateAsync(userName, password, token).ConfigureAwait(true);
                await emailClient.SendAsync(message, token).ConfigureAwait(true);
                // The token also applies to disconnect, so a late cancellation can throw after the
                // message was already sent.
                await emailClient.DisconnectAsync(quit: true, cancellationToken: token).ConfigureAwait(true);
            }
        }
    }
}
