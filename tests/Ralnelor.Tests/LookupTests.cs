/*
 * Tests the online place and country lookups, first against OnlineLookups directly and then
 * through the lookup dialogs, the Pack page and the division editor. Every HTTP request goes to
 * the Services handler, which records the URI, checks that the host is the loopback address and
 * returns a canned body chosen by the request path. Host plugs that handler into the editor and
 * document hosts and passes every dialog to a test delegate, so page commands run end to end with
 * the test playing the user. The UI tests show a dialog in a headless window, pump the dispatcher
 * with Settle and then read the visible text blocks.
 */
using System.Net;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Ralnelor.Core.Model;
using Ralnelor.Core.Online;
using Ralnelor.Core.Settings;
using Ralnelor.Services;
using Ralnelor.ViewModels;
using Ralnelor.Views;

namespace Ralnelor.Tests;

public class LookupTests
{
    /// <summary>
    /// Three search hits: a city with a Polygon boundary, a railway station whose geometry is only
    /// a Point, and an entry with no lat or lon. The search test expects the last one dropped,
    /// which leaves two candidates.
    /// </summary>
    private const string Places = """
        [ { "lat": "61.4991", "lon": "23.7871", "name": "Tampere", "display_name": "Tampere, Pirkanmaa, Finland",
            "addresstype": "city",
            "geojson": { "type": "Polygon", "coordinates": [[[23.5, 61.4], [24.0, 61.4], [24.0, 61.6], [23.5, 61.4]]] } },
          { "lat": "61.5", "lon": "23.8", "name": "Tampere", "display_name": "Tampere station", "type": "railway_station",
            "geojson": { "type": "Point", "coordinates": [23.8, 61.5] } },
          { "name": "No coordinates" } ]
        """;

    /// <summary>
    /// One SPARQL JSON binding with country, kind and value. The value is passed in as raw JSON so
    /// that uri values and literal values both fit. The $$ raw string interpolates {{q}} while
    /// keeping single braces literal.
    /// </summary>
    private static string Row(string q, string kind, string value) =>
        $$"""{ "country": { "type": "uri", "value": "http://www.wikidata.org/entity/{{q}}" }, "kind": { "type": "literal", "value": "{{kind}}" }, "value": {{value}} }""";

    /// <summary>
    /// A literal binding value that carries xml:lang only when a language is given. The language
    /// rows pass none because they hold bare codes.
    /// </summary>
    private static string Text(string value, string? lang = null) =>
        lang is null ? $$"""{ "type": "literal", "value": "{{value}}" }""" : $$"""{ "xml:lang": "{{lang}}", "type": "literal", "value": "{{value}}" }""";

    /// <summary>
    /// The rows for the country query. A row for another item (Q1000) comes first, yet the test
    /// expects Q33 to be read. The language rows fi and sv produce the two native names: fi gets
    /// the label Suomi and the official name Suomen tasavalta, while sv gets the label Finland and
    /// no official name. The capital is a WKT Point with longitude first, so Point(24.9375
    /// 60.170833333) becomes Lat 60.170833333 and Lng 24.9375.
    /// </summary>
    private static readonly string Country = """{ "results": { "bindings": [ """ + string.Join(",",
        Row("Q1000", "label", Text("A later item", "en")),
        Row("Q33", "label", Text("Finland", "en")), Row("Q33", "label", Text("Suomi", "fi")), Row("Q33", "label", Text("Finland", "sv")),
        Row("Q33", "official", Text("Republic of Finland", "en")), Row("Q33", "official", Text("Suomen tasavalta", "fi")),
        Row("Q33", "native", Text("Suomi", "fi")), Row("Q33", "language", Text("fi")), Row("Q33", "language", Text("sv")),
        Row("Q33", "flag", """{ "type": "uri", "value": "http://commons.wikimedia.org/wiki/Special:FilePath/Flag%20of%20Finland.svg" }"""),
        Row("Q33", "arms", """{ "type": "uri", "value": "http://commons.wikimedia.org/wiki/Special:FilePath/Coat%20of%20arms%20of%20Finland.svg" }"""),
        Row("Q33", "capital", Text("Point(24.9375 60.170833333)"))) + "] } }";

    /// <summary>
    /// File info for both images. The flag URL ends in "?1", which the tests expect to be stripped
    /// from CommonsFile.Url. Its AttributionRequired is "false", so the flag needs no credit. The
    /// arms entry has no AttributionRequired and has an HTML Artist, which is expected back as a
    /// plain name with credit required.
    /// </summary>
    private const string Files = """
        { "query": { "pages": [
            { "title": "File:Flag of Finland.svg", "imageinfo": [ { "url": "https://upload.wikimedia.org/f/Flag_of_Finland.svg?1",
              "extmetadata": { "LicenseShortName": { "value": "Public domain" }, "AttributionRequired": { "value": "false" } } } ] },
            { "title": "File:Coat of arms of Finland.svg", "imageinfo": [ { "url": "https://upload.wikimedia.org/c/Coat_of_arms_of_Finland.svg",
              "extmetadata": { "LicenseShortName": { "value": "CC BY-SA 3.0" }, "Artist": { "value": "<a href=\"x\">Ipankonin</a>" } } } ] } ] } }
        """;

    /// <summary>The services as the stand-in server answers them: the place search, the country query, Commons.</summary>
    private sealed class Services : HttpMessageHandler
    {
        /// <summary>
        /// Every request URI, in order. Tests index into this list to check query strings, and they
        /// count it to prove that a repeated search is answered from the cache.
        /// </summary>
        public List<Uri> Asked { get; } = [];
        public string PlaceAnswer { get; set; } = Places;
        public string CountryAnswer { get; set; } = Country;
        /// <summary>
        /// Applied to every response whatever the path, so one status makes every service answer
        /// with it.
        /// </summary>
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        /// <summary>
        /// When set, each request throws HttpRequestException before any answer is built, as a
        /// refused connection would.
        /// </summary>
        public bool Unreachable { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            var uri = request.RequestUri!;
            Asked.Add(uri);
            // Fails the test if any request leaves the loopback host, so the base URL given to
            // OnlineLookups must govern every request, file downloads included.
            Assert.Equal("127.0.0.1", uri.Host); // never a public service
            if (Unreachable) throw new HttpRequestException("Connection refused");
            // Only the path picks the body. Anything not matched, such as an image URL being
            // downloaded, gets "<svg/>".
            var body = uri.AbsolutePath switch
            {
                "/search" => PlaceAnswer,
                "/sparql" => CountryAnswer,
                "/w/api.php" => Files,
                _ => "<svg/>",
            };
            return Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent(body, Encoding.UTF8) });
        }
    }

    /// <summary>
    /// Builds OnlineLookups over the handler with a loopback base URL. The country test shows that
    /// even the upload.wikimedia.org file URL is then fetched from this server.
    /// </summary>
    private static OnlineLookups Lookups(Services services) => new(services, "http://127.0.0.1:8790/");

    /// <summary>What the Pack page and the division editor are shown in: dialogs answered by the test.</summary>
    private sealed class Host(Services services, Func<DialogViewModel, Task<DialogResult>> answer) : IEditorHost, IDocumentHost
    {
        public RalnelorSettings Settings { get; } = new();
        /// <summary>
        /// Fixed folder under the system temp directory.
        /// </summary>
        public RalnelorPaths Paths { get; } = new(Path.Combine(Path.GetTempPath(), "stadr-lookups"));
        /// <summary>
        /// Files and Tiles return null, so only code paths that never use file dialogs or vector
        /// tiles can run under this host.
        /// </summary>
        public IFileDialogs Files => null!;
        public OnlineLookups Lookups { get; } = LookupTests.Lookups(services);
        public VectorTiles Tiles => null!;
        public List<string> Notes { get; } = [];
        /// <summary>
        /// Every dialog goes to the test's delegate, whose DialogResult stands for the user's
        /// choice.
        /// </summary>
        public Task<DialogResult> ShowDialogAsync(DialogViewModel dialog) => answer(dialog);
        public void OpenDivision(string id) { }
        public void Notify(string message) => Notes.Add(message);
    }

    /// <summary>
    /// Runs the place dialog's search as the Search button would, then confirms. The cast throws if
    /// a different dialog arrives, so callers must answer any other dialog before they get here.
    /// </summary>
    private static async Task<DialogResult> Search(DialogViewModel dialog)
    {
        await ((GeoLookupDialogViewModel)dialog).SearchCommand.ExecuteAsync(null);
        return DialogResult.Confirm;
    }

    /// <summary>
    /// The BindingLog is created before the window shows, so bindings made while the dialog is laid
    /// out are covered. The caller disposes the log and closes the window.
    /// </summary>
    private static (Window Window, BindingLog Log) Show(DialogViewModel dialog)
    {
        var log = new BindingLog();
        var window = new Window { Width = 900, Height = 700, Content = new DialogHost { DataContext = dialog } };
        window.Show();
        Settle();
        return (window, log);
    }

    /// <summary>
    /// Runs queued UI-thread jobs several times over, because one job can queue more, such as
    /// property changes after an awaited continuation followed by layout.
    /// </summary>
    private static void Settle()
    {
        for (var i = 0; i < 5; i++) Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Texts of the TextBlocks that are effectively visible, so that content on hidden panels
    /// cannot satisfy an assertion.
    /// </summary>
    private static List<string?> Shown(Window window) => window.GetVisualDescendants().OfType<TextBlock>()
        .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();

    [Fact]
    public async Task Places_are_searched_in_one_country_with_their_boundaries_on_the_server_the_settings_name()
    {
        var services = new Services();
        using var lookups = Lookups(services);

        // withGeometry asks the service for polygon_geojson=1, and the country code goes out
        // lower-cased as countrycodes=fi.
        var places = await lookups.SearchPlacesAsync("Tampere", "FI", withGeometry: true);

        var asked = Assert.Single(services.Asked);
        Assert.Equal("/search", asked.AbsolutePath);
        Assert.Contains("q=Tampere", asked.Query);
        Assert.Contains("countrycodes=fi", asked.Query);
        Assert.Contains("polygon_geojson=1", asked.Query);
        Assert.Equal(2, places.Count); // the one without coordinates is no candidate
        // Kind comes from addresstype "city" and is capitalised to "City". HasBoundary is true
        // only because the geojson is a Polygon.
        Assert.Equal(("City", 61.4991, 23.7871, true), (places[0].Kind, places[0].Lat, places[0].Lng, places[0].HasBoundary));
        // Without addresstype, the type "railway_station" becomes "Railway station".
        Assert.Equal(("Railway station", false), (places[1].Kind, places[1].HasBoundary)); // a point is no boundary
        Assert.Equal("61.4991, 23.7871", places[0].CoordinatesText);

        // A different case and a trailing space still return the very same list instance with no
        // new request, so the cache key is normalised.
        Assert.Same(places, await lookups.SearchPlacesAsync("tampere ", "FI", withGeometry: true));
        Assert.Single(services.Asked); // asked once
    }

    [Fact]
    public async Task A_country_comes_with_its_names_capital_and_the_licences_of_its_flag_and_arms()
    {
        var services = new Services();
        using var lookups = Lookups(services);

        var country = await lookups.LookUpCountryAsync("fi");

        // "fi" is passed in but goes out as the upper-case ISO code in the wdt:P297 clause.
        Assert.Contains("wdt:P297 \"FI\"", Uri.UnescapeDataString(services.Asked[0].Query));
        Assert.Equal(("Q33", "Finland", "Republic of Finland"), (country.WikidataId, country.CommonName, country.OfficialName));
        // The sv native name has no official name. null! only quiets the nullable warning so the
        // record can be compared.
        Assert.Equal(new NativeName[] { new("fi", "Suomi", "Suomen tasavalta"), new("sv", "Finland", null!) }, country.NativeNames);
        Assert.Equal((60.170833333, 24.9375), (country.Lat!.Value, country.Lng!.Value));

        // The second request asks Commons for both files in one query, with their titles joined by
        // "|".
        var titles = Uri.UnescapeDataString(services.Asked[1].Query);
        Assert.Contains("titles=File:Flag of Finland.svg|File:Coat of arms of Finland.svg", titles);
        Assert.Equal(new CommonsFile("Flag of Finland.svg", "https://upload.wikimedia.org/f/Flag_of_Finland.svg", "Public domain", null, false),
            country.Flag);
        Assert.Equal(new CommonsFile("Coat of arms of Finland.svg", "https://upload.wikimedia.org/c/Coat_of_arms_of_Finland.svg", "CC BY-SA 3.0", "Ipankonin", true),
            country.CoatOfArms);
        // The credit is built from the label, artist, licence and "via Wikimedia Commons",
        // followed by the file page with spaces turned into underscores.
        Assert.Equal("Coat of arms: Ipankonin, CC BY-SA 3.0, via Wikimedia Commons (https://commons.wikimedia.org/wiki/File:Coat_of_arms_of_Finland.svg)",
            country.CoatOfArms!.Credit("Coat of arms"));

        // A fresh GUID folder that does not exist yet, so DownloadAsync is expected to create it.
        var path = Path.Combine(Path.GetTempPath(), "stadr-lookups", Guid.NewGuid().ToString("N"), "flag.svg");
        await lookups.DownloadAsync(country.Flag!.Url, path);
        Assert.Equal("<svg/>", File.ReadAllText(path));
        Assert.Equal("/f/Flag_of_Finland.svg", services.Asked[^1].AbsolutePath); // fetched from the server too
    }

    [Fact]
    public async Task Failures_are_lookup_errors_that_say_why()
    {
        // Empty bindings mean the code is unknown, and the message repeats the code as given.
        var services = new Services { CountryAnswer = """{ "results": { "bindings": [] } }""" };
        using var lookups = Lookups(services);
        var unknown = await Assert.ThrowsAsync<LookupException>(() => lookups.LookUpCountryAsync("XX"));
        Assert.Equal("Wikidata knows no country with the code XX.", unknown.Message);

        // With 503 set, the message names query.wikidata.org and the status number.
        services.Status = HttpStatusCode.ServiceUnavailable;
        var refused = await Assert.ThrowsAsync<LookupException>(() => lookups.LookUpCountryAsync("FI"));
        Assert.Equal("query.wikidata.org answered 503. Try again later.", refused.Message);

        services.Unreachable = true;
        // When the connection is refused, the message names OpenStreetMap and keeps the
        // HttpRequestException as InnerException.
        var offline = await Assert.ThrowsAsync<LookupException>(() => lookups.SearchPlacesAsync("Tampere", "", false));
        Assert.Equal("Could not reach OpenStreetMap. Check the internet connection.", offline.Message);
        Assert.IsType<HttpRequestException>(offline.InnerException);
    }

    [AvaloniaFact]
    public async Task The_place_dialog_searches_in_the_country_and_lists_the_places_found()
    {
        var services = new Services();
        var dialog = new GeoLookupDialogViewModel(Lookups(services), "Tampere", "FI", canSaveFile: true);
        var (window, log) = Show(dialog);
        using (log)
        {
            // The dialog offers to limit the search to the country it was given.
            Assert.Contains("Only in FI", window.GetVisualDescendants().OfType<CheckBox>().Select(c => c.Content as string));
            await dialog.SearchCommand.ExecuteAsync(null);
            Settle();

            Assert.Contains("countrycodes=fi", services.Asked[0].Query);
            // The first result is chosen automatically, which enables Confirm.
            Assert.Same(dialog.Results[0], dialog.Chosen);
            Assert.True(dialog.ConfirmCommand.CanExecute(null));
            var texts = Shown(window);
            Assert.Contains("Tampere, Pirkanmaa, Finland", texts);
            Assert.Contains("61.4991, 23.7871", texts);
            Assert.Contains("Take the boundary too",
                window.GetVisualDescendants().OfType<CheckBox>().Where(c => c.IsEffectivelyVisible).Select(c => c.Content as string));
            log.AssertClean();
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_country_dialog_shows_what_Wikidata_has_and_offers_credited_images_only_as_a_choice()
    {
        var dialog = new CountryLookupDialogViewModel(Lookups(new Services()), "FI", canDownload: true);
        var (window, log) = Show(dialog);
        using (log)
        {
            // Showing the dialog does not load it here; the test calls LoadAsync itself and awaits
            // it.
            await dialog.LoadAsync();
            Settle();

            Assert.False(dialog.IsLoading);
            Assert.True(dialog.ConfirmCommand.CanExecute(null));
            Assert.Equal("Suomi (fi), Finland (sv)", dialog.NativeNamesText);
            // By default the flag is taken and the arms are not. The public-domain flag adds no
            // credit; ticking the arms, whose licence requires attribution, turns AddsCredit on.
            Assert.Equal((true, false, false), (dialog.TakeFlag, dialog.TakeCoatOfArms, dialog.AddsCredit));
            dialog.TakeCoatOfArms = true;
            Assert.True(dialog.AddsCredit);
            Settle();
            var texts = Shown(window);
            Assert.Contains("Republic of Finland", texts);
            Assert.Contains("The coat of arms: Coat of arms of Finland.svg (CC BY-SA 3.0, credit required), saved in the pack's folder", texts);
            Assert.Contains(texts, t => t?.StartsWith("Its licence asks for its author to be credited") == true);
            log.AssertClean();
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_failed_search_or_lookup_says_why_in_the_dialog()
    {
        // 429 is answered on every path, so the place search fails.
        var services = new Services { Status = HttpStatusCode.TooManyRequests };
        var places = new GeoLookupDialogViewModel(Lookups(services), "Tampere", "FI", canSaveFile: false);
        var (window, log) = Show(places);
        using (log)
        {
            await places.SearchCommand.ExecuteAsync(null);
            Settle();
            // The dialog message includes the reason phrase. Confirm stays disabled because there
            // are no results.
            Assert.Contains("OpenStreetMap answered 429 Too Many Requests.", Shown(window));
            Assert.False(places.ConfirmCommand.CanExecute(null));
            log.AssertClean();
        }
        window.Close();

        // A second dialog used without a window: a refused connection ends loading and sets a
        // message that names Wikidata.
        var country = new CountryLookupDialogViewModel(Lookups(new Services { Unreachable = true }), "FI", canDownload: true);
        await country.LoadAsync();
        Assert.Equal("Could not reach Wikidata. Check the internet connection.", country.Message);
        Assert.Equal((false, false), (country.IsLoading, country.ConfirmCommand.CanExecute(null)));
    }

    /// <summary>
    /// A fresh temp folder on each call, holding a pack with one division whose file is FI.json.
    /// Files taken by lookups land in a folder named FI beside it, as the asserts show.
    /// </summary>
    private static PackDocument Document(Host host, out string folder)
    {
        folder = Directory.CreateTempSubdirectory("stadr-lookup-").FullName;
        var pack = new PlacePack { Id = "FI", Country = "Suomi" };
        pack.Divisions.Add(new Division { Id = "fi-tampere", Name = "Tampere", Type = "municipality" });
        return new PackDocument(pack, Path.Combine(folder, "FI.json"), host);
    }

    [AvaloniaFact]
    public async Task The_Pack_page_takes_the_country_names_capital_flag_and_arms_with_their_credit()
    {
        // The dialog answer polls every 10 ms until the country has loaded, then ticks the arms
        // and confirms.
        var host = new Host(new Services(), async dialog =>
        {
            var country = (CountryLookupDialogViewModel)dialog;
            while (country.IsLoading) await Task.Delay(10);
            country.TakeCoatOfArms = true;
            return DialogResult.Confirm;
        });
        var document = Document(host, out var folder);
        var page = new PackPageViewModel(document, host);

        await page.LookUpCountryCommand.ExecuteAsync(null);

        var pack = document.Pack;
        // Country is replaced by the English common name.
        Assert.Equal("Finland", pack.Country);
        // Native names become alternative names, and an official name is kept as a note.
        Assert.Equal(new[] { ("Suomi", "fi", "Official: Suomen tasavalta"), ("Finland", "sv", (string?)null) },
            pack.AlternativeNames.Select(n => (n.Name, n.Language!, n.Notes)));
        Assert.Equal(new Coordinates(60.170833333, 24.9375), pack.Coordinates);
        // Image files are named from the lower-cased code and saved in the FI folder next to
        // FI.json.
        Assert.Equal(("fi-flag.svg", "fi-coat-of-arms.svg"), (pack.FlagRef, pack.CoatOfArmsRef));
        Assert.True(File.Exists(Path.Combine(folder, "FI", "fi-flag.svg")));
        Assert.True(File.Exists(Path.Combine(folder, "FI", "fi-coat-of-arms.svg")));
        Assert.Equal("Coat of arms: Ipankonin, CC BY-SA 3.0, via Wikimedia Commons (https://commons.wikimedia.org/wiki/File:Coat_of_arms_of_Finland.svg)",
            pack.Attribution); // the public-domain flag asks for no credit
        // The take is committed to the document, so it can be undone.
        Assert.True(document.CanUndo);
    }

    [AvaloniaFact]
    public async Task The_Pack_page_takes_a_place_with_its_boundary_as_a_file_beside_the_pack()
    {
        var host = new Host(new Services(), Search);
        var document = Document(host, out var folder);
        // An inline geometry already exists. Taking a boundary as a file is expected to replace it
        // with GeometryRef and clear Geometry, so the pack ends with only the reference.
        document.Pack.Geometry = System.Text.Json.JsonDocument.Parse("""{ "type": "Point", "coordinates": [24, 61] }""").RootElement;
        var page = new PackPageViewModel(document, host);

        await page.LookUpPlaceCommand.ExecuteAsync(null);

        Assert.Equal(new Coordinates(61.4991, 23.7871), document.Pack.Coordinates);
        Assert.Equal("FI.geojson", document.Pack.GeometryRef);
        Assert.Null(document.Pack.Geometry);
        Assert.Contains("Polygon", File.ReadAllText(Path.Combine(folder, "FI", "FI.geojson")));
    }

    [AvaloniaFact]
    public async Task The_division_editor_takes_a_place_with_its_boundary_inline_when_asked_or_as_a_file_in_its_place()
    {
        // asFile switches the second lookup to a file; questions counts the message dialogs that
        // were confirmed.
        var (asFile, questions) = (false, 0);
        var host = new Host(new Services(), async dialog =>
        {
            if (dialog is MessageDialogViewModel) { questions++; return DialogResult.Confirm; }
            ((GeoLookupDialogViewModel)dialog).SaveBoundaryAsFile = asFile;
            return await Search(dialog);
        });
        var document = Document(host, out var folder);
        var division = document.Pack.Divisions[0];
        var editor = new DivisionEditorViewModel(document, host, new DivisionsViewModel(document, host), division);

        await editor.LookUpCommand.ExecuteAsync(null);

        Assert.Equal(new Coordinates(61.4991, 23.7871), division.Coordinates);
        Assert.Equal("Polygon", division.Geometry!.Value.GetProperty("type").GetString());
        // First lookup: the boundary is kept inline, with no file reference.
        Assert.Null(division.GeometryRef);

        // As a file, over the boundary now in the pack and, once asked, over the file already there.
        asFile = true;
        // A file already stands where the boundary goes, so the second lookup must ask once before
        // overwriting it.
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "FI")).FullName, "fi-tampere.geojson");
        File.WriteAllText(file, "{}");
        await editor.LookUpCommand.ExecuteAsync(null);
        // The inline boundary is cleared in favour of the file, and exactly one question was
        // asked.
        Assert.Equal((null, "fi-tampere.geojson", 1), (division.Geometry, division.GeometryRef, questions));
        Assert.Contains("Polygon", File.ReadAllText(file));
    }
}
