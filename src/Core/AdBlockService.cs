/*
 * Blocks the reading pane's requests to ad domains. LoadListsAsync downloads the filter lists and
 * keeps the domains of their hosts-file lines ("0.0.0.0 ads.example.com"), domain rules
 * ("||ads.example.com^", options after $ allowed) and bare domain lines; comments, exception rules
 * and rules with a path are skipped. The new set replaces the old one whole, so IsAdDomain, which
 * runs on the WebView's thread meanwhile, always sees a complete set. Hosts and domains compare
 * without regard to case, and a host matches when it or one of its parent domains is listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace NewsDesk.Core
{
    public class AdBlockService
    {
        public static AdBlockService Instance { get; } = new();

        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly Regex DomainPattern = new(@"^[a-z0-9_-]+(\.[a-z0-9_-]+)+$", RegexOptions.IgnoreCase);

        private volatile HashSet<string> _blockedDomains = new(StringComparer.OrdinalIgnoreCase);
        private volatile HashSet<string> _whitelist = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A list that fails to download is skipped and the others still load.
        /// </summary>
        public async Task LoadListsAsync(List<string> urls)
        {
            var domains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var url in urls)
            {
                string text;
                try { text = await _http.GetStringAsync(url); }
                catch { continue; }

                foreach (var line in text.Split('\n'))
                {
                    string? domain = DomainOf(line.Trim());
                    if (domain != null) domains.Add(domain);
                }
            }
            _blockedDomains = domains;
        }

        public void LoadWhitelist(List<string> hosts)
        {
            _whitelist = new HashSet<string>(hosts.Select(h => h.Trim()), StringComparer.OrdinalIgnoreCase);
        }

        public bool IsAdDomain(string requestUrl, string pageUrl)
        {
            if (!Uri.TryCreate(requestUrl, UriKind.Absolute, out var request) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out var page)) return false;
            if (Matches(page.Host, _whitelist)) return false;
            return Matches(request.Host, _blockedDomains);
        }

        /// <summary>
        /// The blocked domain one filter-list line names, or null for comments ("!", "#", "[...]"),
        /// exception rules ("@@"), rules with a path and anything else that is not a domain.
        /// </summary>
        private static string? DomainOf(string line)
        {
            if (line.Length == 0 || line[0] is '!' or '#' or '[' || line.StartsWith("@@")) return null;

            string candidate;
            if (line.StartsWith("||"))
            {
                candidate = line[2..].Split('$')[0];
                if (candidate.EndsWith('^')) candidate = candidate[..^1];
            }
            else
            {
                var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && IPAddress.TryParse(parts[0], out _)) candidate = parts[1];
                else if (parts.Length == 1) candidate = parts[0];
                else return null;
            }
            return DomainPattern.IsMatch(candidate) ? candidate : null;
        }

        /// <summary>
        /// True when the host or one of its parent domains is in the set: a.ads.example.com is
        /// checked as itself, ads.example.com and example.com.
        /// </summary>
        private static bool Matches(string host, HashSet<string> domains)
        {
            for (string h = host; h.Length > 0; h = h.Contains('.') ? h[(h.IndexOf('.') + 1)..] : "")
            {
                if (domains.Contains(h)) return true;
            }
            return false;
        }
    }
}
