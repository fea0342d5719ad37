using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ralnelor.Core.Geo;

namespace Ralnelor.Core.Online;

/// <summary>
/// Place search (OpenStreetMap Nominatim), country details (Wikidata) and file credits (Wikimedia Commons).
/// </summary>
public sealed class OnlineLookups : IDisposable {
  private readonly HttpClient _http;
  private readonly SemaphoreSlim _nominatimGate = new(1, 1);
  private readonly Dictionary<string, IReadOnlyList<GeoResult>> _cache = [];
  private DateTime _lastNominatim = DateTime.MinValue;
  private readonly string? _server;

  /// <param name="handler">
  /// A message handler to use instead of creating one — lets tests drive the client with a scripted
  /// responder. null (the default) uses the standard HTTP handler.
  /// </param>
  /// <param name="server">
  /// The base address of a server that answers in the services' place (the same paths and queries);
  /// null or empty asks the public services.
  /// </param>
  public OnlineLookups(HttpMessageHandler? handler = null, string? server = null) {
    _server = string.IsNullOrWhiteSpace(server) ? null : server.Trim().TrimEnd('/');
    _http = handler is null ? new HttpClient() : new HttpClient(handler);
    _http.Timeout = TimeSpan.FromSeconds(30);
    _http.DefaultRequestHeaders.UserAgent.ParseAdd("Ralnelor/0.1 (PlacePack editor, companion to the Solnolio genealogy app)");
    _http.DefaultRequestHeaders.Accept.Add(new("application/json"));
  }

  // Candidates with real coordinates, and their boundaries where the source has them. `countryCode`
  // narrows the search to one country (ISO 3166-1 alpha-2, lowercase); an empty string is worldwide.
  public async Task<IReadOnlyList<GeoResult>> SearchPlacesAsync(
      string query, string countryCode, bool withGeometry,
      CancellationToken cancel = default) {
    query = query.Trim();
    if (query.Length == 0) return [];
    // Lookups ignore the case of the query. Results fetched without geometry are kept apart from
    // those with it, so a geometry search never gets a boundary-less answer. An example key is
    // "paris|fr|True".
    var key = $"{query.ToLowerInvariant()}|{countryCode}|{withGeometry}";
    lock (_cache) {
      if (_cache.TryGetValue(key, out var hit)) return hit; // searches repeat while you work a place
    }

    var url = "https://nominatim.openstreetmap.org/search?format=jsonv2&limit=10"
            + "&q=" + Uri.EscapeDataString(query)
            + (string.IsNullOrEmpty(countryCode) ? "" : "&countrycodes=" + Uri.EscapeDataString(countryCode.ToLowerInvariant()))
            + (withGeometry ? "&polygon_geojson=1" : "");

    // Only one Nominatim request runs at a time, which keeps the spacing check valid across
    // callers. Cache hits return above without taking the gate.
    await _nominatimGate.WaitAsync(cancel).ConfigureAwait(false);
    try {
      // Nominatim's usage policy allows one request a second. Keep strictly under it.
      var wait = _lastNominatim.AddMilliseconds(1100) - DateTime.UtcNow;
      if (wait > TimeSpan.Zero) await Task.Delay(wait, cancel).ConfigureAwait(false);

      using var response = await _http.GetAsync(At(url), cancel).ConfigureAwait(false);
      // The time is stamped once the answer arrives and before its status is checked, so failed
      // requests also count toward the spacing.
      _lastNominatim = DateTime.UtcNow;
      if (!response.IsSuccessStatusCode)
        throw new LookupException($"OpenStreetMap answered {(int)response.StatusCode} {response.ReasonPhrase}.");
      await using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
      using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancel).ConfigureAwait(false);
      var places = ParsePlaces(doc.RootElement);
      // Only parsed answers are stored; a failed request throws first, so the next identical
      // search asks again. Entries stay for the life of this instance.
      lock (_cache) {
        _cache[key] = places;
      }
      return places;
    } catch (HttpRequestException ex) {
      throw new LookupException("Could not reach OpenStreetMap. Check the internet connection.", ex);
    } finally {
      _nominatimGate.Release();
    }
  }

  // Kept separate from the HTTP code so the tests can pin down what Nominatim's answer means.
  internal static List<GeoResult> ParsePlaces(JsonElement root) {
    var places = new List<GeoResult>();
    if (root.ValueKind != JsonValueKind.Array)
      return places;

    foreach (var item in root.EnumerateArray()) {
      // Invariant culture keeps "48.85" readable under any locale. Items whose lat or lon is not a
      // numeric string are skipped.
      if (!double.TryParse(Str(item, "lat"), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
          || !double.TryParse(Str(item, "lon"), NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
        continue;

      JsonElement? geometry = item.TryGetProperty("geojson", out var gj) && gj.ValueKind == JsonValueKind.Object
        ? GeoJson.GeometryOf(gj) : null;
      if (geometry is { } g && g.TryGetProperty("type", out var t) && t.GetString() == "Point")
        geometry = null; // a point match is not a boundary

      // The kind prefers addresstype over type and reads as a label: "city_district" becomes "City
      // district". An empty kind stays empty.
      var kind = (Str(item, "addresstype") ?? Str(item, "type") ?? "").Replace('_', ' ');
      places.Add(new(Str(item, "name") ?? "", Str(item, "display_name") ?? "",
        kind.Length > 0 ? char.ToUpperInvariant(kind[0]) + kind[1..] : "", lat, lng, geometry));
    }
    return places;
  }

  // The public address, or the same path and query on the server the settings name instead.
  private string At(string url) => _server is null ? url : _server + new Uri(url).PathAndQuery;

  private async Task<JsonDocument> GetJsonAsync(string url, CancellationToken cancel) {
    using var response = await _http.GetAsync(At(url), cancel).ConfigureAwait(false);
    if (!response.IsSuccessStatusCode)
      throw new LookupException($"{new Uri(url).Host} answered {(int)response.StatusCode}. Try again later.");
    await using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
    return await JsonDocument.ParseAsync(stream, cancellationToken: cancel).ConfigureAwait(false);
  }

  /// <summary>
  /// What Wikidata has on the country with this ISO 3166-1 alpha-2 code, with the licence, maker and
  /// credit of its flag and coat of arms from Wikimedia Commons.
  /// </summary>
  public async Task<CountryInfo> LookUpCountryAsync(string code, CancellationToken cancel = default) {
    try {
      CountryInfo country;
      // Only the query gets the upper-cased code; the result and the error message carry the code
      // as passed.
      using (var answer = await GetJsonAsync("https://query.wikidata.org/sparql?format=json&query="
               + Uri.EscapeDataString(CountryQuery(code.ToUpperInvariant())), cancel).ConfigureAwait(false))
        country = ParseCountry(code, answer.RootElement)
          ?? throw new LookupException($"Wikidata knows no country with the code {code}.");

      // OfType drops the missing pictures; with none left, Commons is not asked.
      var files = new[] { country.Flag, country.CoatOfArms }.OfType<CommonsFile>().ToList();
      if (files.Count == 0) return country;
      using var details = await GetJsonAsync("https://commons.wikimedia.org/w/api.php?action=query&format=json"
          + "&formatversion=2&prop=imageinfo&iiprop=url%7Cextmetadata&titles="
          + Uri.EscapeDataString(string.Join("|", files.Select(f => "File:" + f.Name))), cancel).ConfigureAwait(false);
      var found = ParseCommonsFiles(details.RootElement);
      return country with {
        Flag = country.Flag is { } flag ? found.GetValueOrDefault(flag.Name, flag) : null,
        CoatOfArms = country.CoatOfArms is { } arms ? found.GetValueOrDefault(arms.Name, arms) : null,
      };
    } catch (HttpRequestException ex) {
      throw new LookupException("Could not reach Wikidata. Check the internet connection.", ex);
    }
  }

  // The SPARQL query for one ISO 3166-1 alpha-2 code: labels, official and native names, official
  // languages, flag, arms and the capital's location, of states that have not ended.
  internal static string CountryQuery(string code) {
    // Backslashes are doubled before quotes are escaped; the other order would double the
    // backslash just added to each quote. For example, a"b becomes a\"b inside the SPARQL string
    // literal.
    var literal = (code ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    return $$"""
    SELECT ?country ?kind ?value WHERE {
      ?country wdt:P297 "{{literal}}" .
      FILTER NOT EXISTS { ?country wdt:P576 ?ended }
      { ?country rdfs:label ?value BIND("label" AS ?kind) }
      UNION { ?country wdt:P1448 ?value BIND("official" AS ?kind) }
      UNION { ?country wdt:P1705 ?value BIND("native" AS ?kind) }
      UNION { ?country wdt:P37 ?language . ?language wdt:P424 ?value BIND("language" AS ?kind) }
      UNION { ?country wdt:P41 ?value BIND("flag" AS ?kind) }
      UNION { ?country wdt:P94 ?value BIND("arms" AS ?kind) }
      UNION { ?country wdt:P36 ?capital . ?capital wdt:P625 ?value BIND("capital" AS ?kind) }
    }
    """;
  }

  internal static CountryInfo? ParseCountry(string code, JsonElement answer) {
    if (!answer.TryGetProperty("results", out var results) || !results.TryGetProperty("bindings", out var bindings))
      return null;

    var found = new List<(string Q, string Kind, string Text, string? Language)>();
    foreach (var binding in bindings.EnumerateArray()) {
      // ?country is a node (a URI) and ?value a literal; its text and language are all this reads.
      var country = Value(binding, "country");
      var kind = Value(binding, "kind");
      if (country is null || kind is null || !binding.TryGetProperty("value", out var value)) continue;
      if (Str(value, "value") is not { } text) continue;
      // The item id is the last segment of the entity URI, so ".../entity/Q142" gives "Q142".
      found.Add((country[(country.LastIndexOf('/') + 1)..], kind, text, Str(value, "xml:lang")));
    }

    // The country with the lowest Q-number is the state itself. Later ones are its branches or a
    // successor holding the same ISO code.
    var chosen = found.Select(f => f.Q).Distinct().OrderBy(QNumber).FirstOrDefault();
    if (chosen is null) return null; // Wikidata does not know this code

    var mine = found.Where(r => r.Q == chosen).ToList();
    // A missing match yields the default tuple, whose Text is null, so a missing kind or language
    // gives null rather than throwing.
    string? Name(string kind, string? language = null) => mine.FirstOrDefault(r => r.Kind == kind && (language is null || r.Language == language)).Text;

    // The languages come from the tags on native names and the codes of official languages, sorted
    // ordinally so the order stays stable. A language with neither a label nor a native name in it
    // is dropped. An official name equal to the autonym is left out.
    var natives = (from r in mine
                   where r.Kind == "native" && r.Language is not null
                   select r.Language!).Concat(from r in mine
                                              where r.Kind == "language"
                                              select r.Text).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
      .Select(language => new { language, native = Name("native", language), autonym = Name("label", language) ?? Name("native", language) })
      .Where(n => n.autonym is not null)
      .Select(n => new { n.language, n.autonym, officialName = Name("official", n.language) ?? (n.native is not null && n.native != n.autonym ? n.native : null) })
      .Select(n => new NativeName(n.language, n.autonym!, n.officialName == n.autonym ? null : n.officialName))
      .ToList();

    double? lat = null, lng = null;
    var capital = Name("capital");
    if (capital is not null && ParsePoint(capital) is { } point) (lat, lng) = (point.Latitude, point.Longitude);

    return new(code, chosen, Name("label", "en") ?? "", Name("official", "en") ?? "", natives,
      CommonsFileOf(Name("flag")), CommonsFileOf(Name("arms")), lat, lng);
  }

  // A Wikidata picture link, as the Commons file it names.
  private static CommonsFile? CommonsFileOf(string? filePath) {
    if (filePath is null || !Uri.TryCreate(filePath, UriKind.Absolute, out var uri)) return null;
    // The last path segment, unescaped: ".../Special:FilePath/Flag%20of%20X.svg" gives "Flag of
    // X.svg".
    var name = Uri.UnescapeDataString(uri.Segments[^1]);
    return new(name, "https://commons.wikimedia.org/wiki/Special:FilePath/" + Uri.EscapeDataString(name), null, null, true);
  }

  // License, maker and attribution need of each Commons file, keyed by the name it was asked under.
  internal static Dictionary<string, CommonsFile> ParseCommonsFiles(JsonElement answer) {
    var files = new Dictionary<string, CommonsFile>(StringComparer.Ordinal);
    if (!answer.TryGetProperty("query", out var query) || !query.TryGetProperty("pages", out var pages) || pages.ValueKind != JsonValueKind.Array) return files;

    // Commons reports a page under its normalized title. Mapping each title back to the one sent
    // keys the result under the name the caller asked for. This map has to be complete before the
    // pages are read.
    var sent = new Dictionary<string, string>(StringComparer.Ordinal);
    if (query.TryGetProperty("normalized", out var normalized) && normalized.ValueKind == JsonValueKind.Array)
      foreach (var n in normalized.EnumerateArray())
        if (Str(n, "from") is { } from && Str(n, "to") is { } to) sent[to] = from;

    foreach (var page in pages.EnumerateArray()) {
      if (Str(page, "title") is not { } returned) continue;
      if (!page.TryGetProperty("imageinfo", out var info) || info.ValueKind != JsonValueKind.Array || info.GetArrayLength() == 0) continue;
      var details = info[0];
      if (Str(details, "url") is not { } url) continue;
      var meta = details.TryGetProperty("extmetadata", out var em) ? em : default;
      string? Extra(string name) => meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty(name, out var e) ? Str(e, "value") : null;

      var name = StripFilePrefix(sent.GetValueOrDefault(returned, returned));
      // The query string is cut from the file address.
      var direct = url.IndexOf('?');
      files[name] = new(name, direct < 0 ? url : url[..direct], Extra("LicenseShortName"), PlainText(Extra("Artist")),
        Extra("AttributionRequired") != "false");
    }
    return files;
  }

  private static string StripFilePrefix(string title) => title.StartsWith("File:", StringComparison.Ordinal) ? title[5..] : title;

  // Wikidata spells a capital as a well-known-text point, and longitude comes first.
  private static (double Latitude, double Longitude)? ParsePoint(string wkt) {
    // "Point(2.35 48.85)" gives latitude 48.85 and longitude 2.35. Anything other than exactly two
    // numbers gives null.
    var start = wkt.IndexOf('(');
    var end = wkt.IndexOf(')');
    var parts = start >= 0 && end >= start ? wkt[(start + 1)..end].Split(' ', StringSplitOptions.RemoveEmptyEntries) : [];
    return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng)
      && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
      ? (lat, lng) : null;
  }

  // The number of a Wikidata item id such as "Q42"; anything else sorts last.
  private static long QNumber(string item) => item.Length > 1 && long.TryParse(item.AsSpan(1), out var n) ? n : long.MaxValue;

  private static string? PlainText(string? html) {
    if (html is null) return null;
    // Tags become spaces so the words on either side don't merge. Decoding happens after
    // stripping, so an encoded "&lt;b&gt;" survives as text.
    var text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " "));
    text = Regex.Replace(text, @"\s+", " ").Trim();
    return text.Length == 0 ? null : text;
  }

  private static string? Value(JsonElement binding, string name)
    => binding.TryGetProperty(name, out var term) ? Str(term, "value") : null;

  /// <summary>
  /// Fetch a file from the network to <paramref name="path"/>, creating its folder.
  /// </summary>
  public async Task DownloadAsync(string url, string path, CancellationToken cancel = default) {
    try {
      // The whole body is read before the folder or file is touched, so a failed download creates
      // nothing.
      var bytes = await _http.GetByteArrayAsync(At(url), cancel).ConfigureAwait(false);
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      await File.WriteAllBytesAsync(path, bytes, cancel).ConfigureAwait(false);
    } catch (HttpRequestException ex) {
      throw new LookupException($"Could not download {url}: {ex.Message}", ex);
    }
  }

  public void Dispose() {
    _http.Dispose();
    _nominatimGate.Dispose();
  }

  private static string? Str(JsonElement e, string name)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

public sealed class LookupException : Exception {
  public LookupException(string message, Exception? inner = null) : base(message, inner) { }
}
