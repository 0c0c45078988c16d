/*
 * Builds the HTML content of a received message. The HTML-encoded body is decoded, listed tags
 * such as script and iframe are stripped, and the remaining nodes are filtered against a fixed
 * list of tags, with event-handler and script-URL attributes dropped. Header lines for From, To,
 * Subject and Date are HTML-encoded and placed before the cleaned body, and the original encoded
 * content is appended after a divider. If building the headers fails, the error is logged through
 * WriteVerbose and the body is still returned.
 */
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
using HtmlAgilityPack;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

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
            // Both parts are HTML-encoded, so a sender name or address cannot add markup to the
            // header.
            return "<p style='padding:2px; margin:1px;'><strong>" + System.Net.WebUtility.HtmlEncode(title) + "</strong>: " + System.Net.WebUtility.HtmlEncode(value) + "</p>";
        }

        /// <summary>
        /// Tags kept from a received message body; any other element is removed with its content.
        /// </summary>
        private static readonly HashSet<string> _safeTags = new HashSet<string>(("#text a abbr b big blockquote body br caption center cite code col colgroup dd del div dl dt em font " +
            "h1 h2 h3 h4 h5 h6 hr i img ins li ol p pre q s small span strike strong sub sup table tbody td tfoot th thead tr tt u ul").Split(' '));

        /// <summary>
        /// Keeps only the safe tags of a received message body, without event handlers or script URLs.
        /// </summary>
        private static string RemoveActiveContent(string html)
        {
            HtmlDocument document = new HtmlDocument();
            // A null body loads as an empty document, so the result is then an empty string.
            document.LoadHtml(html ?? string.Empty);
            // ToList takes a snapshot, because removing nodes while walking the live Descendants
            // sequence would change it; removing a parent takes its subtree with it, and visiting
            // those detached nodes later does no harm.
            foreach (HtmlNode node in document.DocumentNode.Descendants().ToList())
            {
                if (!_safeTags.Contains(node.Name))
                {
                    node.Remove();
                    continue;
                }
                // Attributes are also copied with ToList, so removing one does not disturb the
                // loop.
                foreach (HtmlAttribute attribute in node.Attributes.ToList())
                {
                    // Entities are decoded, whitespace removed and text lower-cased before the
                    // checks, so a value written as "Java Script :" becomes "javascript:" and is
                    // caught.
                    string value = Regex.Replace(HtmlEntity.DeEntitize(attribute.Value ?? string.Empty), @"\s", string.Empty).ToLowerInvariant();
                    // Any attribute whose name starts with "on" is removed whatever its value,
                    // which covers onclick, onload and the like.
                    if (attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase) || value.Contains("javascript:") || value.Contains("vbscript:") || value.Contains("expression("))
                    {
                        attribute.Remove();
                    }
                }
            }
            return document.DocumentNode.OuterHtml;
        }

        /// <summary>
        /// Cria o conteúdo do eml
        /// </summary>
        /// <param name="response">mensagem no formato api</param>
        /// <param name="manifest">manifesto da mensagem</param>
        /// <param name="instance">Configuração da instancia</param>
        public static string CreateHTMLFileContent(GetMessageResponse response, SesarManifest manifest, SESARConfig instance, Uri endpointURI)
        {
            // The raw content is kept so it can be appended unchanged after the divider.
            string content = response.Message;

            // The decoded message comes from outside senders: what the tag list leaves keeps only safe tags,
            // without event handlers or script URLs.
            string htmlMessage = RemoveActiveContent(HtmlHelper.RemoveUnwantedTag(
                              System.Net.WebUtility.HtmlDecode(content),
                              new[] { "iframe", "style", "html", "link", "script", "head", "frameset", "frame" }
                              ));

            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                // The sender is looked up from the service log by message ID with the instance's
                // credentials; the null-conditional operators turn a missing log into an empty
                // From value.
                var log = LogsHelper.GetLog(new GetLogArgs(endpointURI, instance.Serial, instance.APIUser, instance.APIKey)
                {
                    MessageID = response.MessageId 
                });

                // If the manifest has no recipient list, this throws, and the catch keeps only the
                // headers already appended.
                string recipients = string.Join(",", manifest.Recipients.ConvertAll(x => x.Email));

                stringBuilder.Append(CreateHeaderLine("From", log?.Log?.FromEmailAddress));
                stringBuilder.Append(CreateHeaderLine("To", recipients));
                // A null Subject throws here, so the To line stays but the Subject and Date lines
                // are missing.
                stringBuilder.Append(CreateHeaderLine("Subject", response.Subject.ToString()));

                // CreateOn is treated as UTC by giving it a zero offset, so the text ends in "GMT
                // +00:00". A DateTime of local kind in a zone other than UTC makes this
                // constructor throw, and the error is caught below.
                DateTimeOffset dateTimeOffset = new DateTimeOffset(response.OriginalRecipientInfo.CreateOn, TimeSpan.Zero);
                String offsetAsString = dateTimeOffset.ToString("dd-MM-yyyy HH:mm 'GMT' zzz", CultureInfo.InvariantCulture);

                stringBuilder.Append(CreateHeaderLine("Date", offsetAsString));
            }
            catch (Exception ex)
            {
                // The header lines written so far are kept; the error that stopped them is logged.
                instance.WriteVerbose("Unable to write the header lines of the message " + response.MessageId + " : " + ex.ToString());
            }

            // The order is headers, cleaned body, divider, then the original content as received,
            // still HTML-encoded.
            return stringBuilder.ToString()
                        + htmlMessage
                        + "<hr/>ORIGINAL HTML ENCODED MESSAGE BELOW<hr/>"
                        + "<br />"
                        + content ;
        }
    }
}
