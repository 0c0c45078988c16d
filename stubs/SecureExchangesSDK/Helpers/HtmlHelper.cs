// Stand-in for the SecureExchanges SDK's HtmlHelper: strips unwanted elements from a message's HTML.
using System;
using System.Text.RegularExpressions;

namespace SecureExchangesSDK.Helpers
{
    public static class HtmlHelper
    {
        /// <summary>
        /// Drops each given element with its content (script, style, iframe, ...) and any lone tag of
        /// those names (e.g. link). An element that holds the body (html) loses only its tags, so that the
        /// message itself stays.
        /// </summary>
        public static string RemoveUnwantedTag(string html, string[] tags)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }
            foreach (string tag in tags)
            {
                string name = Regex.Escape(tag);
                html = Regex.Replace(html, "<" + name + @"\b[^>]*>(.*?)</" + name + @"\s*>",
                    m => m.Groups[1].Value.IndexOf("<body", StringComparison.OrdinalIgnoreCase) >= 0 ? m.Groups[1].Value : string.Empty,
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                html = Regex.Replace(html, "</?" + name + @"\b[^>]*>", string.Empty, RegexOptions.IgnoreCase);
            }
            return html;
        }
    }
}
