/*
 * Turns an RSS-style appcast XML document into an array of installer items, each holding a
 * version, a download URL and a checksum. FromXml loads the XML asynchronously and passes it to
 * Parse, which materializes the items that ParseItems yields lazily. Each item's declared version
 * must equal the version embedded in its installer file name for the requested architecture, and
 * any mismatch or missing element aborts the whole parse with an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace BelneVan.Adem.Agents.Updater;

public sealed record AppcastDocument
{
    private static readonly XNamespace SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    /// <summary>
    /// Captures three dot-separated number groups followed later by ".msi"; for example
    /// "1.2.3_beta.msi" yields "1.2.3".
    /// </summary>
    private static readonly Regex RegexVersionParser = new(@"(\d+\.\d+\.\d+).*\.msi", RegexOptions.Compiled);

    /// <summary>
    /// List of items in document.
    /// </summary>
    public Item[] Items { get; init; }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="items">Value for <see cref="Items" />.</param>
    public AppcastDocument(Item[] items)
    {
        Items = items;
    }

    public static async Task<AppcastDocument> FromXml(TextReader reader, string architecture, CancellationToken cancellationToken)
    {
        var xml = await XDocument.LoadAsync(reader, LoadOptions.None, cancellationToken);
        return Parse(xml, architecture);
    }

    private static AppcastDocument Parse(XDocument xml, string architecture)
    {
        // ToArray drains the iterator here, so any exception thrown inside ParseItems surfaces
        // before an AppcastDocument exists, never during later enumeration.
        return new AppcastDocument(ParseItems(xml, architecture).ToArray());
    }

    private static IEnumerable<Item> ParseItems(XDocument xml, string architecture)
    {
        var rss = xml.Element("rss") ?? throw new Exception("Root element 'rss' is missing.");
        var channel = rss.Element("channel") ?? throw new Exception("Element 'channel' is missing in element 'rss'.");
        // Descendants matches item elements at any depth below channel, not only its direct
        // children.
        foreach (XElement itemElement in channel.Descendants("item"))
        {
            var version = ParseVersion(itemElement);
            var url = ParseUrl(itemElement);
            var fileNameVersion = ParseVersionFromUrl(url, architecture);
            if (version != fileNameVersion)
            {
                throw new Exception($"The version {version} mismatches with the version {fileNameVersion} in the installer file name.");
            }
            var checksum = ParseChecksum(itemElement);
            yield return new Item(version, url, checksum);
        }
    }

    private static Version ParseVersion(XElement element)
    {
        // First throws InvalidOperationException when the item has no version element in this
        // namespace, and the Version constructor throws on malformed text.
        return new Version((string)element.Descendants(SparkleNamespace + "version").First());
    }

    private static Version ParseVersionFromUrl(Uri url, string architecture)
    {
        string prefix = $"GlobalProtect_Autonomous_DEM_{architecture}_v";

        // Sanitized URL can have 'x64'-architecture directory on its path, so we can't blindly substring after the file base name.
        string path = url.LocalPath;

        // For architecture "x64" the prefix is found regardless of case, and only the text after
        // it, such as "1.2.3.msi", reaches the regex.
        int prefixPosition = path.IndexOf(prefix, StringComparison.InvariantCultureIgnoreCase);
        if (prefixPosition == -1)
        {
            throw new ArgumentException($"Expect '{prefix}' in url '{url}'.", nameof(url));
        }
        path = path.Substring(prefixPosition + prefix.Length);
        Match match = RegexVersionParser.Match(path);
        if (!match.Success)
        {
            throw new ArgumentException($"Failed to parse version from filename '{url}'.");
        }
        return new Version(match.Groups[1].Value);
    }

    private static Uri ParseUrl(XElement element)
    {
        // First throws when the item has no enclosure; ParseChecksum reads the same first
        // enclosure, so the URL and checksum of an item come from one element.
        XElement enclosure = element.Descendants("enclosure").First();
        string? url = enclosure.Attribute("url")?.Value;
        if (url == null)
        {
            throw new Exception($"Enclosure does not have a url attribute '{enclosure}'.");
        }
        return new Uri(url);
    }

    private static string ParseChecksum(XElement element)
    {
        XElement enclosure = element.Descendants("enclosure").First();
        string? checksum = enclosure.Attribute("checksum")?.Value;
        if (checksum == null)
        {
            throw new Exception($"Enclosure does not have a checksum attribute '{enclosure}'.");
        }
        return checksum;
    }

    public sealed record Item
    {
        public Item(Version version, Uri url, string checksum)
        {
            Version = version;
            Url = url;
            Checksum = checksum;
        }

        /// <summary>
        /// Gets this item's Version.
        /// </summary>
        public Version Version { get; }

        /// <summary>
        /// Gets this item's Url.
        /// </summary>
        public Uri Url { get; }

        /// <summary>
        /// Gets this item's Checksum.
        /// </summary>
        public string Checksum { get; }
    }
}
