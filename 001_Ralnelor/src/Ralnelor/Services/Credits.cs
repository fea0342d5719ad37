using System;
using System.Collections.Generic;
using System.IO;
using Ralnelor.Core.Updates;

namespace Ralnelor.Services;

/// <summary>
/// Holds no changing state; Groups is built once when the class is first used and is only read
/// after that.
/// </summary>
public static class Credits
{
    /// <summary>The version of this copy.</summary>
    public static string AppVersion => AppBuild.Version;

    /// <summary>What the About box shows, e.g. "Version 1.2.3 (beta)".</summary>
    public static string VersionText => AppBuild.Channel == "beta"
        ? $"Version {AppVersion} (beta)"
        : $"Version {AppVersion}";

    /// <summary>The .NET runtime the app was built for and the operating system it is running on.</summary>
    public static string Platform => ".NET 10.0.15 · " +
        System.Runtime.InteropServices.RuntimeInformation.OSDescription + " (" +
        System.Runtime.InteropServices.RuntimeInformation.OSArchitecture + ")";

    /// <summary>The wording of a licence in the app's resources.</summary>
    public static string ReadText(LicenceText text)
    {
        // GetManifestResourceStream gives null when no resource has that exact name, so a misspelt
        // name in Groups fails here with the name in the message rather than later on a null
        // stream.
        using var stream = typeof(Credits).Assembly.GetManifestResourceStream(text.Resource)
            ?? throw new InvalidOperationException("The licence text " + text.Resource + " is not in the app.");
        // Line endings become "\n" so every text reads the same whichever way it was stored, and
        // trailing blank lines are dropped; for example "A\r\nB\r\n\r\n" becomes "A\nB".
        var body = new StreamReader(stream).ReadToEnd().Replace("\r\n", "\n").TrimEnd();
        return text.Copyright is null ? body : text.Copyright + "\n\n" + body;
    }

    private static LicenceText Own(string title, string file) =>
        new(title, "Ralnelor.Licenses." + file, null);

    private static LicenceText Template(string title, string file, string copyright) =>
        new(title, "Ralnelor.Licenses." + file, copyright);

    /// <summary>
    /// The licence that ships beside a font's own files, e.g. "NotoSans" gives
    /// "Ralnelor.Assets.Fonts.NotoSans.OFL.txt"; a font whose licence sits elsewhere passes its
    /// full resource name to Font instead.
    /// </summary>
    private static string FontLicence(string folder) => "Ralnelor.Assets.Fonts." + folder + ".OFL.txt";

    private static Credit Font(string name, string website, string notice, string resource) => new(
        name, "Text and headings", "SIL Open Font License 1.1", notice,
        website, "https://openfontlicense.org", new LicenceText("Open Font License", resource, null));

    public static IReadOnlyList<CreditGroup> Groups { get; } = new CreditGroup[]
    {
        new("Software", "Programs and libraries that are part of Staðr.", new[]
        {
            new Credit("Avalonia", "The user interface", "MIT",
                "Copyright 2013-2026 © The AvaloniaUI Project",
                "https://avaloniaui.net", "https://github.com/AvaloniaUI/Avalonia/blob/master/licence.md",
                Template("MIT License", "MIT.txt", "Copyright 2013-2026 © The AvaloniaUI Project")),

            new Credit("SkiaSharp and HarfBuzzSharp", "Drawing and text shaping, with Skia, HarfBuzz, FreeType, libpng, libjpeg-turbo, zlib and others", "MIT; the libraries inside under their own licences",
                "Copyright (c) 2015-2016 Xamarin, Inc. Copyright (c) 2017-2018 Microsoft Corporation.",
                "https://github.com/mono/SkiaSharp", "https://github.com/mono/SkiaSharp/blob/main/LICENSE.md",
                Own("MIT License", "SkiaSharp.txt"), Own("Third-party notices", "SkiaSharp-notices.txt")),

            new Credit("ANGLE", "Graphics on Windows", "BSD-3-Clause",
                "Copyright 2018 The ANGLE Project Authors",
                "https://chromium.googlesource.com/angle/angle", "https://chromium.googlesource.com/angle/angle/+/main/LICENSE",
                Own("BSD License", "ANGLE.txt")),

            new Credit("MicroCom.Runtime", "Talking to Windows and macOS", "MIT",
                "Copyright 2021 © Jordan Reed",
                "https://code.example/MicroCom", null,
                Template("MIT License", "MIT.txt", "Copyright 2021 © Jordan Reed")),

            new Credit("Tmds.DBus.Protocol", "Talking to the Linux desktop", "MIT",
                "Copyright Casey Lane",
                "https://code.example/Tmds.DBus", "https://code.example/Tmds.DBus/blob/main/LICENSE",
                Template("MIT License", "MIT.txt", "Copyright Casey Lane")),

            new Credit("CommunityToolkit.Mvvm", "The app's view models", "MIT",
                "Copyright © .NET Foundation and Contributors",
                "https://github.com/CommunityToolkit/dotnet", "https://github.com/CommunityToolkit/dotnet/blob/main/License.md",
                Own("MIT License", "CommunityToolkit.txt"), Own("Third-party notices", "CommunityToolkit-notices.txt")),

            new Credit(".NET", "The runtime the app is built on", "MIT; the parts inside under their own licences",
                "Copyright (c) .NET Foundation and Contributors",
                "https://dotnet.microsoft.com", "https://github.com/dotnet/runtime/blob/main/LICENSE.TXT",
                Own("MIT License", "DotNet.txt"), Own("Third-party notices", "DotNet-notices.txt"))
        }),

        new("Fonts", "The fonts offered in Settings > Appearance, all under the SIL Open Font License 1.1.", new[]
        {
            Font("Inter", "https://inter.example/",
                "Copyright (c) 2016 The Inter Project Authors", "Ralnelor.Licenses.Inter.txt"),
            Font("Noto Sans", "https://notofonts.github.io", "Copyright 2022 The Noto Project Authors",
                FontLicence("NotoSans")),
            Font("Source Sans 3", "https://github.com/adobe-fonts/source-sans",
                "Copyright 2010-2020 Adobe, with Reserved Font Name 'Source'", FontLicence("SourceSans3")),
            Font("IBM Plex Sans", "https://github.com/IBM/plex",
                "Copyright © 2017 IBM Corp. with Reserved Font Name \"Plex\"", FontLicence("IBMPlexSans")),
            Font("Atkinson Hyperlegible Next", "https://github.com/googlefonts/atkinson-hyperlegible-next",
                "Copyright 2020-2024 The Atkinson Hyperlegible Next Project Authors", FontLicence("AtkinsonHyperlegibleNext")),
            Font("Source Serif 4", "https://github.com/adobe-fonts/source-serif",
                "Copyright 2014 The Source Serif 4 Project Authors", FontLicence("SourceSerif4")),
            Font("Newsreader", "https://github.com/productiontype/Newsreader",
                "Copyright 2020 The Newsreader Project Authors", FontLicence("Newsreader")),
            Font("Noto Serif", "https://notofonts.github.io", "Copyright 2022 The Noto Project Authors",
                FontLicence("NotoSerif"))
        }),

        new("Data", "Reference data shipped with the app.", new[]
        {
            new Credit("Natural Earth", "The world map under the division maps", "Public domain",
                "Made with Natural Earth.", "https://www.naturalearthdata.com",
                "https://www.naturalearthdata.com/about/terms-of-use/", [])
        }),

        new("Online services", "Asked only while their switch is on: Online maps (Settings > Editing) for the map, Online lookups (Settings > Editing) for the lookups, and only for what you search for; Updates (above) for new versions.", new[]
        {
            new Credit("Caldenia's website", "Looking for new versions of Staðr, at most once a day (only in the released builds)",
                "Run by Caldenia", "Only the question is sent, with Staðr's name and version.",
                "https://site.maps.example/ralnelor", null, []),
            new Credit("Caldenia's map server (OpenStreetMap, built by Protomaps)",
                "The maps of divisions and packs: land, water, roads and place names, the whole world",
                "ODbL 1.0",
                "© OpenStreetMap contributors. Shown on every map drawn from it.",
                "https://www.openstreetmap.org/copyright", "https://opendatacommons.org/licenses/odbl/1-0/", []),
            new Credit("OpenStreetMap (Nominatim)", "Finding coordinates and boundaries of divisions and countries",
                "ODbL 1.0",
                "Data © OpenStreetMap contributors. Boundaries taken from it into a pack are shared under the ODbL with this credit.",
                "https://www.openstreetmap.org/copyright", "https://opendatacommons.org/licenses/odbl/1-0/", []),
            new Credit("Wikidata", "A country's names in its own languages and its capital's coordinates",
                "CC0", "No credit required; given as thanks.",
                "https://www.wikidata.org", "https://creativecommons.org/publicdomain/zero/1.0/", []),
            new Credit("Wikimedia Commons", "A country's flag and coat of arms", "Each file under its own licence",
                "Most flags are in the public domain. A file whose licence asks for a credit gets it in the pack's attribution when it is taken.",
                "https://commons.wikimedia.org", "https://commons.wikimedia.org/wiki/Commons:Licensing", [])
        })
    };
}
