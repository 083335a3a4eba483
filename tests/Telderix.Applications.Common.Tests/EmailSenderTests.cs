/*
 * Sends mail through EmailSender to a local SMTP server and finds each delivered message by a
 * unique marker in its subject, in the Maildir's "new" folder. The first test uses the app config,
 * sends a plain mail and an attached one to two recipients, and shows that a blank subject sends
 * nothing. The second runs Isolated with an edited config in which RedirectAllEmailTo sends every
 * mail to one address and puts the real recipient in the subject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    /// <summary>E-mail through the aiosmtpd server that tests/run starts; its Maildir is read back.</summary>
    [Collection("Library")]
    public class EmailSenderTests
    {
        /// <summary>
        /// When TELDERIX_TEST_MAILDIR is unset, the path falls back to a bare "new" relative to the
        /// current directory.
        /// </summary>
        private static readonly string MailNew = Path.Combine(Environment.GetEnvironmentVariable("TELDERIX_TEST_MAILDIR") ?? "", "new");

        private static string WaitForMail(string marker)
        {
            string found = null;
            // Each poll rereads every file in the folder and keeps the first one holding the
            // marker; the assignment inside the condition passes that text out of the lambda.
            Isolated.WaitFor(() => Directory.Exists(MailNew) && (found = Directory.GetFiles(MailNew).Select(File.ReadAllText).FirstOrDefault(m => m.Contains(marker))) != null);
            return found;
        }

        [Fact]
        public void SendsQueuedMailWithAttachmentsToSeveralRecipients()
        {
            Assert.True(new DefaultConfiguration().InitialiseEmailSender());
            // A fresh GUID in "N" form (32 hex digits, no dashes) keeps this run's mail apart from
            // mail left by earlier runs.
            string marker = Guid.NewGuid().ToString("N");
            EmailSender.Singleton.SendEmail("Plain " + marker, "The body of the plain mail.");

            string attachment = Path.Combine(LibraryFixture.NewFolder(), "report.txt");
            File.WriteAllText(attachment, "attached text");
            EmailSender.Singleton.SendEmailWithAttachments("from@example.test", "one@example.test; two@example.test", "Attached " + marker, "See the attachment.",
                new Dictionary<string, string> { { attachment, "text/plain" } });

            string plain = WaitForMail("Plain " + marker);
            // The two-argument SendEmail goes to the configured support address.
            Assert.Contains("To: support@example.test", plain);
            Assert.Contains("The body of the plain mail.", plain);
            string attached = WaitForMail("Attached " + marker);
            Assert.Contains("one@example.test", attached);
            Assert.Contains("two@example.test", attached);
            Assert.Contains("report.txt", attached);
            // The attachment is matched in its base64 form, as it appears in the message body.
            Assert.Contains(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("attached text")), attached);

            // A missing subject is refused and nothing is queued.
            long sent = EmailSender.Singleton.EmailsSent;
            EmailSender.Singleton.SendEmail("", "no subject");
            EmailSender.Singleton.SendEmail("Last " + marker, "last");
            WaitForMail("Last " + marker);
            // After the last mail has arrived, exactly one more sent mail shows that the
            // blank-subject call added nothing.
            Isolated.WaitFor(() => EmailSender.Singleton.EmailsSent == sent + 1);
        }

        [Fact]
        public void RedirectAllEmailToSendsEveryMailToOneAddressWithTheRecipientInTheSubject()
        {
            string configuration = Path.Combine(LibraryFixture.NewFolder(), "redirect.config");
            // The running app config is copied with one extra entry inserted at the start of
            // appSettings.
            string text = File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            File.WriteAllText(configuration, text.Replace("<appSettings>", "<appSettings><add key=\"RedirectAllEmailTo\" value=\"tester@example.test\" />"));
            string marker = Guid.NewGuid().ToString("N");

            // The marker is passed in as an argument and read with Isolated.Arg; the body starts
            // and shuts down its own EmailSender, so its count only has to reach 1.
            Isolated.RunWithConfiguration(configuration, () =>
            {
                EmailSender.Singleton.Start("127.0.0.1");
                EmailSender.Singleton.SendEmail("from@example.test", "customer@example.test", "Invoice " + Isolated.Arg<string>(0), "body");
                Isolated.WaitFor(() => EmailSender.Singleton.EmailsSent == 1);
                EmailSender.Singleton.Shutdown();
                TraceIt.Singleton.Shutdown();
            }, marker);

            string mail = WaitForMail("Invoice " + marker);
            Assert.Contains("To: tester@example.test", mail);
            // The real recipient appears in square brackets before the subject, and no To header
            // names it.
            Assert.Contains("[customer@example.test] Invoice " + marker, mail);
            Assert.DoesNotContain("To: customer@example.test", mail);
        }
    }
}
