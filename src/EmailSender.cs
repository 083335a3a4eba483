/*
 * Queues outgoing mail messages and sends them over SMTP from one background worker thread, shared
 * through a lazily created single instance. Start must run first: it records the server, creates
 * the SmtpClient and the worker, and sets the flag without which SendEmail only logs an error. The
 * SendEmail overloads fill in the static From and To defaults, build a MailMessage, optionally
 * redirect it to a configured address, and enqueue it under the queue lock. They then set an event
 * that wakes the worker. The worker drains the queue and counts each successful send; on an SMTP
 * error it requeues the message and retries through Reconnect, while Shutdown stops it through the
 * shared shutdown flag and the same event.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading;

namespace Telderix.Applications.Common
{
    // On an SMTP error the email is put back on the queue and the client reconnects after 10 seconds.
    public class EmailSender
    {
        /// <summary>
        /// The one instance handed out by Singleton; it is created on first access and never
        /// replaced.
        /// </summary>
        private static EmailSender theOneObject;
        /// <summary>
        /// Static and shared by the worker loop, Shutdown and Reconnect; while it is true the
        /// worker stops sending and leaves its loops, and Start sets it false again.
        /// </summary>
        private static bool shutdown = false;
        private static object classLock = typeof(EmailSender); // Used with Monitor.Enter
        /// <summary>
        /// Default server for the parameterless Start; Start(string) overwrites it, so after any
        /// Start it holds the server last connected to.
        /// </summary>
        private static string mailServer = "127.0.0.1";
        /// <summary>
        /// Default recipient list for overloads without a to argument; it may hold several
        /// addresses separated by ';'.
        /// </summary>
        private static string to;
        private static string from = "developersupport@mailhost.example";

        /// <summary>
        /// Pending messages; every use from SendEmail and from the worker's dequeue and reset locks
        /// on this queue object.
        /// </summary>
        private Queue<MailMessage> emailQueue;
        /// <summary>
        /// Manual-reset, so it stays signalled until the worker has emptied the queue and resets
        /// it; SendEmail, Shutdown and Reconnect set it.
        /// </summary>
        private ManualResetEvent emailsOnQueueEvent;
        private Thread worker;
        private SmtpClient smtpClient;
        /// <summary>
        /// Counts only messages the SmtpClient sent without throwing; rejected recipients and
        /// requeued messages are not counted.
        /// </summary>
        private long emailsSent;
        private string redirectTo;
        private bool redirectAll = false;
        private bool startCalled;
        /// <summary>
        /// Set only by Shutdown and cleared by Start; unlike shutdown, it tells Reconnect whether
        /// to restart after its 10-second wait.
        /// </summary>
        private bool shutdownRequested;

        public static string MailServer
        {
            get { return EmailSender.mailServer; }
            set { EmailSender.mailServer = value; }
        }

        public static string To
        {
            get { return EmailSender.to; }
            set { EmailSender.to = value; }
        }

        public static string From
        {
            get { return EmailSender.from; }
            set { EmailSender.from = value; }
        }

        // Constructor.
        private EmailSender()
        {
            this.emailQueue = new Queue<MailMessage>();
            this.emailsOnQueueEvent = new ManualResetEvent(false);
            // The RedirectAllEmailTo app setting is read once, when the single instance is built;
            // a missing or empty value leaves redirection off.
            string redirectAllEmailTo = ConfigurationManager.AppSettings["RedirectAllEmailTo"];
            if (!string.IsNullOrEmpty(redirectAllEmailTo))
            {
                this.redirectAll = true;
                this.redirectTo = redirectAllEmailTo;
            }
        }

        // Singleton
        public static EmailSender Singleton
        {
            get
            {
                if (EmailSender.theOneObject == null)
                {
                    // The second null test inside the lock stops two threads that both saw null
                    // from each constructing an instance.
                    lock (EmailSender.classLock)
                    {
                        if (EmailSender.theOneObject == null)
                        {
                            EmailSender.theOneObject = new EmailSender();
                        }
                    }
                }
                return EmailSender.theOneObject;
            }
        }

        public long EmailsSent
        {
            get { return this.emailsSent; }
        }

        public void Start()
        {
            Start(MailServer);
        }

        // Use this to switch the SMTP server for debugging etc.
        public void Start(string mailServer)
        {
            TraceIt.Singleton.LogInfo("Connecting to mail server: {0}", mailServer ?? "null");
            // startCalled stays true after Shutdown, so later SendEmail calls still queue
            // messages; a following Start creates a new worker that sends them.
            startCalled = true;
            shutdownRequested = false;
            // Reconnect relies on this stored value to reconnect to the same server.
            MailServer = mailServer;

            shutdown = false;
            // Shutdown and Reconnect set the client to null, so the next Start builds one for the
            // given server; a second Start with no shutdown between keeps the existing client,
            // whatever server is passed.
            if (smtpClient == null)
            {
                smtpClient = new SmtpClient(mailServer);
            }
            else
            {
                TraceIt.Singleton.LogWarn("Has already been called.");
            }

            // One worker at a time; a Start after the worker has ended starts a new one.
            if (worker == null || !worker.IsAlive)
            {
                this.worker = new Thread(ProcessEmail);
                this.worker.Name = "Email Sender Worker";
                this.worker.Start();
            }
        }

        public void Shutdown()
        {
            TraceIt.Singleton.LogInfo("Shutting down. {0} emails sent.",this.emailsSent);
            shutdownRequested = true;
            shutdown = true;
            // Wakes the worker if it is blocked in WaitOne, so it sees shutdown and leaves its
            // loop instead of waiting for the next message.
            this.emailsOnQueueEvent.Set();
            smtpClient = null;
        }

        /// <summary>
        /// This runs on the worker thread. It sets shutdown, sleeps 10 seconds, then, unless
        /// Shutdown was called meanwhile, Start clears shutdown again, so the same worker carries
        /// on with the requeued message.
        /// </summary>
        private void Reconnect()
        {
            TraceIt.Singleton.LogInfo("Restarting {0} emails sent.", this.emailsSent);
            shutdown = true;
            this.emailsOnQueueEvent.Set();
            smtpClient = null;
            // The pause keeps a failing server from being retried in a tight loop.
            Thread.Sleep(10000);
            if (!shutdownRequested)
            {
                Start(MailServer);
            }
        }

        public void SendEmail(string subject, string message)
        {
            // From and To are read at call time, so changes to the static defaults affect later
            // calls.
            SendEmail(EmailSender.From, EmailSender.To, subject, message);
        }

        public void SendEmail(string to, string subject, string message)
        {
            SendEmail(EmailSender.From, to, subject, message);
        }

        public void SendEmail(string from, string to, string subject, string message)
        {
            SendEmail(from, to, subject, message, null, null);
        }

        public void SendEmail(string from, string to, string subject, string message, string hmtlMessage)
        {
            SendEmail(from, to, subject, message, hmtlMessage, null);
        }

        public void SendEmail(string from, string to, string subject, string message, string htmlMessage, Dictionary<string,string> attachments)
        {
            // Before any Start, the message is dropped with an error log rather than queued.
            if (startCalled)
            {
                // From, to, subject and the plain-text message must all be non-empty; htmlMessage
                // and attachments are optional.
                if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to) && !string.IsNullOrEmpty(subject) && !string.IsNullOrEmpty(message))
                {
                    // The lock covers building as well as enqueueing, so concurrent callers add
                    // complete messages one at a time and never interleave with the worker's
                    // dequeue.
                    lock (this.emailQueue)
                    {
                        try
                        {
                            MailMessage email = null;

                            // "A; B" splits into "A" and " B", which are trimmed below; a trailing
                            // ';' gives an empty entry that makes the MailMessage constructor or
                            // To.Add throw, so the catch logs it and nothing is queued.
                            string[] addresses = to.Split(new[] { ';' });
                            foreach (var address in addresses)
                            {
                                string toAddress = address.Trim();
                                string subjectToSend = subject;
                                if (redirectAll)
                                {
                                    // With redirection, the intended addresses are folded into the
                                    // subject, e.g. "[a@x; b@y] Report", and the message goes once
                                    // to the redirect address.
                                    subjectToSend = string.Format("[{0}] {1}", to, subject);
                                    toAddress = redirectTo;
                                }
                                // Line breaks in the subject cause an exception, replace them with a space to avoid this behaviour
                                subjectToSend = subjectToSend.Replace('\r', ' ').Replace('\n', ' ');
                                // The first address creates the message and its optional HTML
                                // view, and later addresses are only added to To; under
                                // redirection they are skipped, so three addresses still yield one
                                // message to redirectTo.
                                if (email == null)
                                {
                                    email = new MailMessage(from, toAddress, subjectToSend, message);
                                    if (!string.IsNullOrEmpty(htmlMessage))
                                    {
                                        // The plain text stays the body and the HTML is added as
                                        // an alternate view, which mail clients can choose to
                                        // show.
                                        ContentType contentType = new ContentType("text/html");
                                        AlternateView altView = AlternateView.CreateAlternateViewFromString(htmlMessage, contentType);
                                        email.AlternateViews.Add(altView);
                                    }
                                }
                                else if (!redirectAll)
                                {
                                    email.To.Add(toAddress);
                                }
                            }

                            // Attachment problems are handled per file inside
                            // AddAttachmentsToEmail, so the message is still queued.
                            if (attachments != null && attachments.Count > 0)
                            {
                                AddAttachmentsToEmail(email, attachments);
                            }

                            this.emailQueue.Enqueue(email);
                            this.emailsOnQueueEvent.Set();
                        }
                        catch (Exception ex)
                        {
                            // Any failure while building means nothing is queued for this call,
                            // and the caller is not told.
                            TraceIt.Singleton.LogError("We encountered an error creating a mail message. Description: {0}", Util.ShowAllExceptions(ex, false));
                        }
                    }
                }
                else
                {
                    TraceIt.Singleton.LogError("Called with bad parameters. from: {0}, to: {1}, subject: {2}, message: {3}.", (from ?? "null"), (to ?? "null"), (subject ?? "null"), (message ?? "null"));
                    return;
                }
            }
            else
            {
                TraceIt.Singleton.LogError("EmailSender.Start() not called, we are not sending email.");
            }
        }

        public void SendEmailWithAttachments(string from, string to, string subject, string message, Dictionary<string, string> attachments)
        {
            SendEmail(from, to, subject, message, null, attachments);
        }

        public void SendEmailWithAttachments(string subject, string message, Dictionary<string, string> attachments)
        {
            SendEmail(EmailSender.From, EmailSender.To, subject, message, null, attachments);
        }

        /// <summary>
        /// Each key is a file path and each value the media type to set on it. A missing file or an
        /// empty media type leaves that file out and appends an explanatory line to the body, so
        /// the recipient sees what was dropped; other exceptions are only logged.
        /// </summary>
        private void AddAttachmentsToEmail(MailMessage email, Dictionary<string, string> attachments)
        {
            foreach (var item in attachments)
            {
                try
                {
                    if (System.IO.File.Exists(item.Key))
                    {
                        if (!string.IsNullOrEmpty(item.Value))
                        {
                            Attachment attachment = new Attachment(item.Key);
                            email.Attachments.Add(attachment);
                            ContentType ct = attachment.ContentType;
                            // The ContentType object of the already added attachment is changed in
                            // place, so the new media type goes out with it.
                            ct.MediaType = item.Value;
                        }
                        else
                        {
                            string s = string.Format("Attachment {0} had no media type specified so will not be attached.", item.Key);
                            TraceIt.Singleton.LogError(s);
                            email.Body += string.Format("{0}{1}", Environment.NewLine, s);
                        }
                    }
                    else
                    {
                        string s = string.Format("Error: File attachment doesn't exist. File {0} will not be attached.", item.Key);
                        TraceIt.Singleton.LogError(s);
                        email.Body += string.Format("{0}{1}", Environment.NewLine, s);
                    }
                }
                catch (Exception ex)
                {
                    string s = string.Format("Error: Encountered a problem attaching file {0}. Description: {1}", item.Key, ex.Message);
                    TraceIt.Singleton.LogError(s);
                }
            }
        }

        private void ProcessEmail()
        {
            TraceIt.Singleton.LogInfo("Waiting for emails...");
            while (!shutdown)
            {
                // Blocks until SendEmail, Shutdown or Reconnect sets the event.
                this.emailsOnQueueEvent.WaitOne();
                while (!shutdown && this.emailQueue.Count > 0)
                {
                    MailMessage email = null;
                    try
                    {
                        lock (this.emailQueue)
                        {
                            email = this.emailQueue.Dequeue();
                        }
                        TraceIt.Singleton.LogInfo("Sending email with the following parameters - From: {0}, To: {1}, Subject: {2}", email.From, email.To, email.Subject);

                        // If shutdown is set just after the dequeue, the message is disposed
                        // unsent and the loop then ends.
                        if (!shutdown)
                        {
                            smtpClient.Send(email);
                            ++this.emailsSent;
                        }
                        email.Dispose();

                    }
                    catch (SmtpFailedRecipientException ex)
                    {
                        // This catch has to come before the SmtpException one, because
                        // SmtpFailedRecipientException derives from it; a rejected recipient drops
                        // just this message, with no requeue or reconnect.
                        TraceIt.Singleton.LogWarn("We encountered an problem delivering email. Error code: {0} Description: {1}", ex.StatusCode, Util.ShowAllExceptions(ex, false));
                        email.Dispose();
                    }
                    catch (SmtpException ex)
                    {
                        TraceIt.Singleton.LogError("SMTP error {0}. Description: {1}", ex.StatusCode, Util.ShowAllExceptions(ex, false));
                        // The message goes to the back of the queue, so messages queued meanwhile
                        // are tried first; Reconnect then sleeps on this thread, and unless
                        // Shutdown was requested the inner loop resumes with shutdown cleared.
                        if (!shutdown && email != null)
                        {
                            lock (this.emailQueue)
                            {
                                this.emailQueue.Enqueue(email);
                            }
                            Reconnect();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure discards the message after logging, and it is not
                        // retried.
                        TraceIt.Singleton.LogError("Encountered a problem. Description: {0}", Util.ShowAllExceptions(ex, false));
                        if (email != null)
                        {
                            email.Dispose();
                        }
                    }
                }
                // Reset under the queue lock, and only while the queue is empty, so a message
                // enqueued meanwhile keeps the event set.
                lock (this.emailQueue)
                {
                    if (this.emailQueue.Count == 0)
                    {
                        this.emailsOnQueueEvent.Reset();
                    }
                }
            }
            // Messages left on the queue stay there for the next worker that Start creates.
            TraceIt.Singleton.LogInfo("Stop processing emails. There are {0} emails on the queue.", this.emailQueue.Count);
        }
    }

}
