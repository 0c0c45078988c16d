using System;

using SecureExchangesSDK.Models.Transport;
using Microsoft.Graph;
using SecureExchangesSDK.Models.Messenging;
using System.Text;
using SESAR.Config;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Args;
using System.Globalization;
using System.Web;
using System.Web.UI;
using Ganss.Xss;

namespace SESAR.Helpers
{
    public static class EmailHelper
    {
        /// <summary>
        /// Método que cria uma linha com o titilo e o seu valor.
        /// </summary>
        /// <param name="title">Titulo</param>
        /// <param name="value">Valor</param>
        /// <returns>A linha criada</returns>
        private static string CreateHeaderLine(string title, string value)
        {
            return "<p style='padding:2px; margin:1px;'><strong>" + System.Net.WebUtility.HtmlEncode(title) + "</strong>: " + System.Net.WebUtility.HtmlEncode(value) + "</p>";
        }

        /// <summary>
        /// Cria o conteúdo do eml
        /// </summary>
        /// <param name="response">mensagem no formato api</param>
        /// <param name="manifest">manifesto da mensagem</param>
        /// <param name="instance">Configuração da instancia</param>
        public static string CreateHTMLFileContent(GetMessageResponse response, SesarManifest manifest, SESARConfig instance, Uri endpointURI)
        {
            string content = response.Message;

            // The decoded message comes from outside senders: what the tag list leaves goes through a sanitizer,
            // which keeps only safe tags and attributes (no event handlers, scripts or active content).
            string htmlMessage = new HtmlSanitizer().Sanitize(HtmlHelper.RemoveUnwantedTag(
                              System.Net.WebUtility.HtmlDecode(content),
                              new[] { "iframe", "style", "html", "link", "script", "head", "frameset", "frame" }
                              ));

            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                var log = LogsHelper.GetLog(new GetLogArgs(endpointURI, instance.Serial, instance.APIUser, instance.APIKey)
                {
                    MessageID = response.MessageId 
                });

                string recipients = string.Join(",", manifest.Recipients.ConvertAll(x => x.Email));

                stringBuilder.Append(CreateHeaderLine("From", log?.Log?.FromEmailAddress));
                stringBuilder.Append(CreateHeaderLine("To", recipients));
                stringBuilder.Append(CreateHeaderLine("Subject", response.Subject.ToString()));

                DateTimeOffset dateTimeOffset = new DateTimeOffset(response.OriginalRecipientInfo.CreateOn, TimeSpan.Zero);
                String offsetAsString = dateTimeOffset.ToString("dd-MM-yyyy HH:mm 'GMT' zzz", CultureInfo.InvariantCulture);

                stringBuilder.Append(CreateHeaderLine("Date", offsetAsString));
            }
            catch (Exception)
            {

            }

            return stringBuilder.ToString()
                        + htmlMessage
                        + "<hr/>ORIGINAL HTML ENCODED MESSAGE BELOW<hr/>"
                        + "<br />"
                        + content ;
        }
    }
}
