/*
 * Sends a notification mail without blocking the caller. SendMail sets IsMailSend to false and
 * starts a thread that reads the SMTP settings, builds the message and calls SendAsync. The
 * completion callback sets IsMailSend to true whether the mail was sent, cancelled or failed, so
 * callers such as CheckForLocky can poll it to learn that an attempt has finished, not that it
 * succeeded. If the thread returns before SendAsync, the flag stays false and the caller's wait
 * runs to its timeout.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;

namespace LockyMonitor
{
    class SendEmail
    {
        bool isMailSend;
        public SendEmail()
        {
            this.isMailSend = false;
        }

        /// <summary>
        /// UserState is the recipient string passed to SendAsync. The client is disposed here
        /// because the callback is the last point where it is used.
        /// </summary>
        private void SmtpClientSendCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            string tokenOrEmail = (string)e.UserState;

            if (e.Cancelled)
            {
                Logger.Log("canceled send mail to : " + tokenOrEmail);
            }
            else if (e.Error != null)
            {
                Logger.Log("error " + e.Error.ToString() + " occurred on sent mail to : " + tokenOrEmail);
            }
            else
            {
                Logger.Log("mail message was sent to : " + tokenOrEmail);
            }
            IsMailSend = true;
            ((SmtpClient)sender).Dispose();
        }


        // Check to make sure it was actually sent.
        public Boolean IsMailSend
        {
            // Written by the SMTP completion callback thread and read by the thread that is
            // waiting for the mail.
            get
            {
                return this.isMailSend;
            }
            // default internal, for testing purposes
            internal set
            {
                this.isMailSend = value;
            }
        }

        /// <summary>
        /// Returns as soon as the thread has started; the mail goes out later.
        /// </summary>
        public void SendMail(string subject, string message)
        {
            isMailSend = false;
            Thread sendThread = new Thread(new ThreadStart(() =>
            {
                if (Properties.Settings.Default.DoSendMail)
                {
                    Logger.Log("try to send email");
                    string to = Properties.Settings.Default.MailTo;
                    string from = Properties.Settings.Default.MailFrom;
                    string userName = Properties.Settings.Default.MailUsername;
                    string password = Properties.Settings.Default.MailPassword;
                    int port = Convert.ToInt32(Properties.Settings.Default.MailOutgoingPort);
                    string server = Properties.Settings.Default.MailServer;

                    // Checks the addresses only so they can be logged. An invalid address then
                    // makes the MailMessage constructor throw as well, which lands in the catch
                    // below and leaves IsMailSend false.
                    try
                    {
                        var fr = new MailAddress(from);
                        var toaddress = new MailAddress(to);
                    }
                    catch (FormatException)
                    {
                        Logger.Log("no valid eMail adress");
                    }
                    catch (ArgumentException)
                    {
                        Logger.Log("eMail adress should not be empty");
                    }

                    try
                    {
                        // Puts the host name and the local time, formatted as yyyy-MM-dd HH:mm:ss,
                        // above the caller's text.
                        string emailmessage = "Host : " + Environment.MachineName + " " + String.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + System.Environment.NewLine + message;

                        MailMessage mail = new MailMessage(from, to, subject, emailmessage);

                        mail.BodyEncoding = UTF8Encoding.UTF8;
                        mail.SubjectEncoding = UTF8Encoding.UTF8;

                        // The port comes from the setting through Convert.ToInt32 above.
                        SmtpClient client = new SmtpClient(server, port);
                        // SSL only when credentials are sent, so they never cross the network in clear
                        client.EnableSsl = !String.IsNullOrEmpty(password);

                        // Setup Client with creentials if password != empty
                        if (!String.IsNullOrEmpty(password))
                        {
                            // Without a password, the client keeps its default credential settings
                            // and the connection does not use SSL.
                            client.UseDefaultCredentials = false;
                            client.Credentials = new NetworkCredential(userName, password);
                        }

                        // Sending the mail asynchrone par defaut.
                        // email adres is stored in the task, so that is token in the SmtpClientSendCompleted mehtod
                        // so that can be used there
                        string userState = to;

                        client.SendCompleted += new SendCompletedEventHandler(SmtpClientSendCompleted);
                        // Returns at once; SendCompleted is raised when the attempt ends.
                        client.SendAsync(mail, userState);
                    }
                    catch (Exception ex)
                    {
                        // An exception here means SendAsync was never reached, so the callback
                        // never runs and IsMailSend stays false.
                        Logger.Log("Exception caught in RetryIfBusy(): " + ex.ToString());
                    }
                    Logger.Log("sending email started");
                }
            }));
            sendThread.Start();
        }
    }
}
