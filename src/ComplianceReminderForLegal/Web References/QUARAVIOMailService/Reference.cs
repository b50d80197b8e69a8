using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace ComplianceReminderForLegal.QUARAVIOMailService
{
    /// <summary>
    /// Web reference proxy for the QUARAVIO mail web service. Its address is the
    /// QUARAVIOMailService setting in App.config.
    /// </summary>
    [WebServiceBinding(Name = "Mail_WebServicesSoap", Namespace = "http://tempuri.org/")]
    public class Mail_WebServices : SoapHttpClientProtocol
    {
        public Mail_WebServices()
        {
            this.Url = ConfigurationManager.AppSettings["QUARAVIOMailService"];
        }

        /// <summary>
        /// Sends one mail. To, CC and BCC are comma lists and mailData is the HTML body. Returns
        /// "SENT" once the mail went out, else the service's error text.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/MailSend", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string MailSend(string mailFrom, string mailTo, string mailCC, string mailBCC, string mailSubject, string mailData)
        {
            object[] results = this.Invoke("MailSend", new object[] { mailFrom, mailTo, mailCC, mailBCC, mailSubject, mailData });
            return (string)results[0];
        }
    }
}
