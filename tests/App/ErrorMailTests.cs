using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Common.Settings;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Visualization.App.Model.Diagnosis.Errors.Service;
using Visualization.App.Model.Settings;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The error mail service sends new errors of a connected controller to an SMTP server on this
    /// machine, set up through the app's mailer settings.
    /// </summary>
    [Collection("App")]
    public class ErrorMailTests
    {
        private sealed class Inbox : MessageStore, IUserAuthenticator
        {
            public TaskCompletionSource<MimeMessage> Received { get; } = new TaskCompletionSource<MimeMessage>();

            public string User { get; private set; }

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                Received.TrySetResult(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
                return Task.FromResult(SmtpResponse.Ok);
            }

            public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
            {
                User = user + ":" + password;
                return Task.FromResult(true);
            }
        }

        public ErrorMailTests(AppFixture fixture)
        {
        }

        [Fact]
        public async Task ANewErrorIsMailedToTheConfiguredRecipients()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var inbox = new Inbox();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add((IMessageStore)inbox);
            services.Add((IUserAuthenticator)inbox);
            var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(x => x.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).AllowUnsecureAuthentication()).Build();
            using var stop = new CancellationTokenSource();
            var smtp = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);

            var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            var mailer = appSettings.MailerSettings;
            try
            {
                mailer.SmtpServerNameOrIp = "127.0.0.1";
                mailer.SmtpPort = port;
                mailer.SmtpUserName = "boiler";
                var password = new SecureString();
                "secret".ToList().ForEach(password.AppendChar);
                mailer.SmtpUserPassword = password;
                mailer.SenderName = "Boiler house";
                mailer.SenderAddress = "boiler@example.org";
                mailer.RecipientsList = new[] { "service@example.org" };
                mailer.SmtpNotificationMode = IMailerSettings.NotificationMode.Immediately;
                mailer.IsActivated = true;

                // The app's manager starts the service only with the licensed notification feature,
                // which no licence here unlocks; behind it the service runs as the manager runs it.
                var manager = SimpleIoc.Default.GetInstance<IErrorLogsMailServiceManager>();
                manager.Initialize();
                Assert.False(manager.IsRunning);
                manager.Shutdown();
                using var service = new ErrorLogsMailService(mailer, appSettings.CultureSettings);
                Assert.True(service.Start());
                // The manager stops and starts the service again at once on a settings or licence
                // change; no loop of an earlier run may spin on its cancelled token (a spinning loop
                // takes a whole core; the checks meet a loop at different points of its start).
                for (var i = 0; i < 1000; i++)
                {
                    Assert.True(service.Stop() && service.Start());
                    Thread.SpinWait(i % 200 * 20);
                }

                var cpu = Process.GetCurrentProcess().TotalProcessorTime;
                await Task.Delay(1000);
                Assert.True(Process.GetCurrentProcess().TotalProcessorTime - cpu < TimeSpan.FromSeconds(1));
                using var controller = new ControllerServer(true);
                await ErrorLogTests.RunConnectedAsync(controller, async (connection, sourceId) =>
                {
                    controller.AddError(51, "Flue gas temperature too high");
                    var mail = await inbox.Received.Task.WaitAsync(TimeSpan.FromSeconds(15));
                    Assert.Equal(("service@example.org", "boiler@example.org", "boiler:secret"), (mail.To.Mailboxes.Single().Address, mail.From.Mailboxes.Single().Address, inbox.User));
                    Assert.Contains("Flue gas temperature too high", mail.HtmlBody);
                    // The error's type and state read as words in the table.
                    Assert.Contains(">Error</td>", mail.HtmlBody);
                    Assert.Contains(">Present</td>", mail.HtmlBody);
                });
            }
            finally
            {
                appSettings.LoadSettings();
                stop.Cancel();
            }
        }
    }
}
