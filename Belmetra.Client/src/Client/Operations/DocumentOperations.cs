using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Belmetra.Client.Webview;

namespace Belmetra.Client.Operations
{
    /// <summary>
    /// Reads an indexed document's JSON from the index server and the fields OutlookClient needs
    /// from it. The values of a document are JsonElements.
    /// </summary>
    class DocumentOperations
    {
        private static readonly HttpClient client = new HttpClient();
        private static readonly Regex emailPattern = new Regex(@"[\w.+\-]+@([\w\-]+\.)+[\w\-]+");
        private readonly CancellationToken token;

        /// <summary>
        /// tab is the page the request came from; nothing here posts back to it.
        /// </summary>
        public DocumentOperations(WebViewTab tab, CancellationToken token)
        {
            this.token = token;
        }

        /// <summary>
        /// GET {server}/api/document/{id}; null when the server can't be reached or answers with an
        /// error.
        /// </summary>
        public async Task<Dictionary<string, object>> Document(string id)
        {
            try
            {
                string json = await client.GetStringAsync(Base.GetServerUrl().TrimEnd('/') + "/api/document/" + Uri.EscapeDataString(id), token).ConfigureAwait(false);
                return JsonSerializer.Deserialize<Dictionary<string, object>>(json);
            }
            catch (Exception e)
            {
                Logger.Error("Error getting document " + id, e);
                return null;
            }
        }

        /// <summary>
        /// A string field as is, any other JSON value as its text; null when the field is missing.
        /// </summary>
        public string jsonString(Dictionary<string, object> document, string name)
        {
            return document.TryGetValue(name, out var value) ? value?.ToString() : null;
        }

        public string extendedAttribute(Dictionary<string, object> document, string name)
        {
            return document.TryGetValue("extendedAttributes", out var attributes) && attributes is JsonElement element
                && element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value.ToString() : null;
        }

        /// <summary>
        /// The addresses in the field, joined the way Outlook takes them in To and CC: for
        /// ["Bob &lt;bob@example.com&gt;", "ann@example.com"] it gives "bob@example.com; ann@example.com".
        /// </summary>
        public string email(Dictionary<string, object> document, string name)
        {
            return string.Join("; ", emailPattern.Matches(jsonString(document, name) ?? "").Select(m => m.Value));
        }

        /// <summary>
        /// What open() checks a resolved mail against: the title as subject and the document's
        /// "date" (ISO 8601) when it parses.
        /// </summary>
        public OutlookClient.ExpectedItem ExpectedOutlookItem(Dictionary<string, object> document)
        {
            return new OutlookClient.ExpectedItem
            {
                Subject = jsonString(document, "title"),
                Date = DateTimeOffset.TryParse(jsonString(document, "date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null
            };
        }
    }
}
