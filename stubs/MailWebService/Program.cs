// Stand-in for the QUARAVIO mail web service. It answers the SOAP call MailSend on this machine,
// composes the mail with System.Net.Mail and delivers it as an .eml file into a mail drop folder.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security;
using System.Text;
using System.Xml;

namespace MailWebService
{
    static class Program
    {
        private const string Namespace = "http://tempuri.org/";

        /// <summary>
        /// Serves the address in App.config until the process is stopped. The mail drop is the
        /// first argument, else MailDrop in the current folder.
        /// </summary>
        static void Main(string[] args)
        {
            string url = ConfigurationManager.AppSettings["QUARAVIOMailService"];
            string mailDrop = Directory.CreateDirectory(args.Length > 0 ? args[0] : "MailDrop").FullName;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(new Uri(url).GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            Console.WriteLine("Listening on " + url);
            while (true)
            {
                Answer(listener.GetContext(), mailDrop);
            }
        }

        /// <summary>
        /// Answers "SENT" once the mail is in the drop, else the error's text.
        /// </summary>
        private static void Answer(HttpListenerContext context, string mailDrop)
        {
            XmlDocument request = new XmlDocument();
            request.Load(context.Request.InputStream);
            Func<string, string> field = name =>
            {
                XmlNode node = request.GetElementsByTagName(name, Namespace)[0];
                return node == null ? "" : node.InnerText;
            };

            string status;
            try
            {
                using (MailMessage mail = new MailMessage())
                using (SmtpClient smtp = new SmtpClient())
                {
                    mail.From = new MailAddress(field("mailFrom"));
                    mail.To.Add(field("mailTo"));
                    if (field("mailCC") != "")
                    {
                        mail.CC.Add(field("mailCC"));
                    }
                    if (field("mailBCC") != "")
                    {
                        mail.Bcc.Add(field("mailBCC"));
                    }
                    mail.Subject = field("mailSubject");
                    mail.Body = field("mailData");
                    mail.IsBodyHtml = true;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    smtp.PickupDirectoryLocation = mailDrop;
                    smtp.Send(mail);
                }
                status = "SENT";
            }
            catch (Exception ex)
            {
                status = ex.Message;
            }

            byte[] response = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<MailSendResponse xmlns=\"" + Namespace + "\"><MailSendResult>" + SecurityElement.Escape(status)
                + "</MailSendResult></MailSendResponse></soap:Body></soap:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(response, 0, response.Length);
            context.Response.Close();
        }
    }
}
