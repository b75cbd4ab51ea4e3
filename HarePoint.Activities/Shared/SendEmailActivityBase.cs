using System.Net;
using System.Text.RegularExpressions;

namespace HarePoint.Activities.Shared
{
    /// <summary>
    /// The body helpers of the mail actions.
    /// </summary>
    public abstract class SendEmailActivityBase : ActivityBase
    {
        private static readonly Regex Tag = new Regex("<[^>]+>");

        /// <summary>
        /// Prepares a body for an HTML message: text without any tag keeps its line breaks as
        /// &lt;br /&gt;; HTML is left as it is.
        /// </summary>
        public static string BreakBody(string body)
        {
            if (string.IsNullOrEmpty(body) || Tag.IsMatch(body))
                return body;
            return body.Replace("\r\n", "\n").Replace("\n", "<br />\r\n");
        }

        /// <summary>
        /// Plain text of HTML: line and paragraph ends become line breaks, other tags go, and
        /// entities are decoded.
        /// </summary>
        public static string GetTextFromHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
                return html;
            string text = Regex.Replace(html, @"<br\s*/?>|</p>|</div>|</li>|</tr>", "\r\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Tag.Replace(text, string.Empty)).Trim();
        }
    }
}
