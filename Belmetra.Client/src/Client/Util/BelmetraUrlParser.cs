using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Belmetra.Client.Util
{
    public class BelmetraUrl
    {
        public string Path { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
    }

    public static class BelmetraUrlParser
    {
        /// <summary>
        /// Splits a url such as "belmetra://host/docs/report.pdf?id=42" into its unescaped path and
        /// its query parameters. Returns null for anything that is not an absolute url, a plain file
        /// path included.
        /// </summary>
        public static BelmetraUrl Parse(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile)
                return null;
            var query = HttpUtility.ParseQueryString(uri.Query);
            return new BelmetraUrl
            {
                Path = Uri.UnescapeDataString(uri.AbsolutePath),
                Parameters = query.AllKeys.Where(k => k != null).ToDictionary(k => k, k => query[k])
            };
        }
    }
}
