namespace FenneVia.Core;

/// <summary>
/// All spans the whole book, Range a span of numbers, Letter one letter A to Z.
/// </summary>
public enum IndexEntryKind { All, Range, Letter }
/// <summary>
/// For Range and All entries, Range is "start - end", which ParseRange reads because it trims each
/// side.
/// </summary>
public sealed record IndexEntry(string Label, string Range, IndexEntryKind Kind);
public sealed record IndexGroup(string Header, IReadOnlyList<IndexEntry> Entries);

/// <summary>
/// Index groups by number, letter and theme for each hymnal language.
/// </summary>
public static class ThemeIndex
{
    public static IReadOnlyList<IndexGroup> Build(string language, int hymnCount)
    {
        // The order is fixed: number menu, letter menu, then the language's theme groups.
        // Languages other than es, en and pt get only the first two.
        var groups = new List<IndexGroup>
        {
            new(Strings.T("numeric_menu_txt"), NumericEntries(language, hymnCount)),
            new(Strings.T("alphabetic_menu_txt"), AlphabeticEntries()),
        };
        groups.AddRange(language switch
        {
            "es" => Spanish(),
            "en" => English(),
            "pt" => Portuguese(),
            _ => [],
        });
        return groups;
    }

    static List<IndexEntry> NumericEntries(string language, int hymnCount)
    {
        // These book sizes apply only when hymnCount is zero or less. Any language other than en
        // and pt takes 613 and 600.
        var (count, full) = language switch
        {
            "en" => (695, 650),
            "pt" => (610, 600),
            _ => (613, 600),
        };

        if (hymnCount > 0)
        {
            count = hymnCount;
            // full is the largest multiple of 50 below hymnCount, so the last block runs to the
            // end. 613 gives 600 and a final "601 - 613"; 600 gives 550 and a final "551 - 600".
            full = (hymnCount - 1) / 50 * 50;
        }

        var entries = new List<IndexEntry> { new(Strings.T("todos_label"), "1 - " + count, IndexEntryKind.All) };
        for (var start = 1; start <= count; start += 50)
        {
            // Blocks hold 50 numbers except the last, which takes the remainder; the "en" defaults
            // end with "651 - 695".
            var end = start < full ? start + 49 : count;
            var break_ = start + " - " + end;
            entries.Add(new(break_, break_, IndexEntryKind.Range));
        }

        return entries;
    }

    static List<IndexEntry> AlphabeticEntries()
    {
        var entries = new List<IndexEntry>();
        // This makes 26 entries, uppercase A to Z only.
        for (var c = 'A'; c <= 'Z'; c++)
            entries.Add(new(c.ToString(), c.ToString(), IndexEntryKind.Letter));
        return entries;
    }

    /// <summary>
    /// Single-hymn themes are still written as "n - n", because ParseRange rejects anything without
    /// exactly two bounds.
    /// </summary>
    static IndexEntry Theme(string label, string range) => new(label, range, IndexEntryKind.Range);
    /// <summary>
    /// The range doubles as the label, for groups with one untitled span.
    /// </summary>
    static IndexEntry Numeric(string range) => new(range, range, IndexEntryKind.Range);

    /// <summary>
    /// Ranges ascend and end at 613, the default count this language gets in NumericEntries. Group
    /// and theme labels are shown as written, not passed through Strings.T.
    /// </summary>
    static IReadOnlyList<IndexGroup> Spanish() =>
    [
        new("El Culto",
        [
            Theme("Adoración y alabanza", "1 - 21"),
            Theme("Inicio del culto", "22 - 34"),
            Theme("Cierre del culto", "35 - 45"),
            Theme("Culto matutino", "46 - 47"),
            Theme("Culto vespertino", "48 - 52"),
        ]),
        new("Dios el Padre",
        [
            Theme("Amor y fidelidad de Dios", "53 - 54"),
            Theme("Majestad y poder de Dios", "60 - 77"),
        ]),
        new("Jesucristo",
        [
            Theme("Nacimiento de Cristo", "78 - 92"),
            Theme("Muerte de Cristo", "93 - 102"),
            Theme("Resurrección de Cristo", "103 - 106"),
            Theme("Amor de Cristo", "107 - 126"),
            Theme("Alabanza a Cristo", "127 - 157"),
            Theme("Segunda Venida de Cristo", "158 - 189"),
        ]),
        new("El Espíritu Santo", [Numeric("190 - 203")]),
        new("Las Sagradas Escrituras", [Numeric("204 - 208")]),
        new("El Evangelio",
        [
            Theme("Invitación", "209 - 237"),
            Theme("Arrepentimiento", "238 - 244"),
            Theme("Consagración", "245 - 283"),
            Theme("Salvación y redención", "284 - 310"),
            Theme("Juicio", "311 - 315"),
            Theme("Hogar celestial", "316 - 344"),
        ]),
        new("La Vida Cristiana",
        [
            Theme("Gozo y Paz", "345 - 364"),
            Theme("Gratitud", "365 - 372"),
            Theme("Oración y comunión", "373 - 390"),
            Theme("Confianza y seguridad", "391 - 438"),
            Theme("Petición y anhelo", "439 - 465"),
            Theme("Dirección divina", "466 - 473"),
            Theme("Peregrinación", "474 - 486"),
            Theme("Obediencia", "487 - 490"),
            Theme("Servicio cristiano", "491 - 504"),
            Theme("Lucha contra el mal", "505 - 520"),
            Theme("Mayordomía", "521 - 525"),
            Theme("Amor a la patria", "526 - 527"),
        ]),
        new("La Iglesia",
        [
            Theme("Iglesia", "528 - 533"),
            Theme("Escuela Sabática", "534 - 534"),
            Theme("Sábado", "535 - 550"),
            Theme("Misión de la iglesia", "551 - 578"),
            Theme("Bautismo", "579 - 580"),
            Theme("Cena del Señor", "581 - 586"),
            Theme("Dedicación de un templo", "587 - 587"),
            Theme("Funeral", "588 - 588"),
        ]),
        new("El Hogar Cristiano",
        [
            Theme("Boda", "589 - 589"),
            Theme("Hogar cristiano", "590 - 596"),
            Theme("Dedicación de un niño", "597 - 598"),
            Theme("Niños", "599 - 607"),
            Theme("Jóvenes", "608 - 613"),
        ]),
    ];

    /// <summary>
    /// The last range ends at 695, matching the "en" default count.
    /// </summary>
    static IReadOnlyList<IndexGroup> English() =>
    [
        new("Worship",
        [
            Theme("Adoration and Praise", "1 - 31"),
            Theme("Morning Worship", "39 - 45"),
            Theme("Evening Worship", "46 - 58"),
            Theme("Opening Worship", "59 - 63"),
            Theme("Close of Worship", "64 - 69"),
        ]),
        new("Trinity", [Numeric("70 - 73")]),
        new("God The Father",
        [
            Theme("Love of God", "74 - 81"),
            Theme("Majesty and Power of God", "82 - 91"),
            Theme("Power of God in Nature", "92 - 98"),
            Theme("Faithfulness of God", "99 - 104"),
            Theme("Grace and Mercy of God", "105 - 114"),
        ]),
        new("Jesus Christ",
        [
            Theme("First Advent", "115 - 117"),
            Theme("Birth", "118 - 143"),
            Theme("Life and Ministry", "144 - 153"),
            Theme("Sufferings and Death", "154 - 164"),
            Theme("Resurrection and Ascension", "165 - 176"),
            Theme("Priesthood", "177 - 180"),
            Theme("Love of Christ for Us", "181 - 199"),
            Theme("Second Advent", "200 - 221"),
            Theme("Kingdom and Reign", "222 - 227"),
            Theme("Glory and Praise", "228 - 256"),
        ]),
        new("Holy Spirit", [Numeric("257 - 270")]),
        new("Holy Scripture", [Numeric("271 - 278")]),
        new("Gospel",
        [
            Theme("Invitation", "279 - 290"),
            Theme("Repentance", "291 - 296"),
            Theme("Forgiveness", "297 - 300"),
            Theme("Consecration", "301 - 331"),
            Theme("Baptism", "332 - 333"),
            Theme("Salvation and Redemption", "334 - 343"),
        ]),
        new("Christian Church",
        [
            Theme("Community in Christ", "344 - 354"),
            Theme("Mission of the Church", "355 - 375"),
            Theme("Church Dedication", "376 - 376"),
            Theme("Ordination", "377 - 378"),
            Theme("Child Dedication", "379 - 379"),
        ]),
        new("Doctrines",
        [
            Theme("Sabbath", "380 - 395"),
            Theme("Communion", "396 - 411"),
            Theme("Law and Grace", "412 - 412"),
            Theme("Spiritual Gifts", "413 - 414"),
            Theme("Judgement", "415 - 417"),
            Theme("Resurrection of the Saints", "418 - 419"),
            Theme("Eternal Life", "420 - 437"),
        ]),
        new("Early Advent", [Numeric("438 - 454")]),
        new("Christian Life",
        [
            Theme("Our Love for God", "455 - 460"),
            Theme("Joy and Peace", "461 - 471"),
            Theme("Hope and Comfort", "472 - 477"),
            Theme("Meditation and Prayer", "478 - 505"),
            Theme("Faith and Trust", "506 - 535"),
            Theme("Guidance", "536 - 555"),
            Theme("Thankfulness", "556 - 566"),
            Theme("Humility", "567 - 570"),
            Theme("Loving Service", "571 - 584"),
            Theme("Love for One Another", "585 - 589"),
            Theme("Obedience", "590 - 591"),
            Theme("Watchfulness", "592 - 605"),
            Theme("Christian Warfare", "606 - 619"),
            Theme("Pilgrimage", "620 - 633"),
            Theme("Stewardship", "634 - 641"),
            Theme("Health and Wholeness", "642 - 644"),
            Theme("Love of Country", "645 - 649"),
        ]),
        new("Christian Home",
        [
            Theme("Love in the Home", "650 - 655"),
            Theme("Marriage", "656 - 659"),
        ]),
        new("Sentences and Responses", [Numeric("660 - 695")]),
    ];

    /// <summary>
    /// Each group is one untitled span, mostly 20 numbers long. The last ends at 610, the "pt"
    /// default count.
    /// </summary>
    static IReadOnlyList<IndexGroup> Portuguese() =>
    [
        new("Adoração e Louvor", [Numeric("1 - 20")]),
        new("Cultos - Deus, o Pai", [Numeric("21 - 40")]),
        new("Jesus Cristo", [Numeric("41 - 120")]),
        new("Segunda Vinda", [Numeric("121 - 140")]),
        new("Espirito Santo", [Numeric("141 - 160")]),
        new("Santa Escritura", [Numeric("161 - 180")]),
        new("O Evangelho", [Numeric("181 - 200")]),
        new("Graça e Redenção", [Numeric("201 - 220")]),
        new("Alegria e Paz", [Numeric("221 - 240")]),
        new("Gratidão e Louvor", [Numeric("241 - 260")]),
        new("Fé e Confiança", [Numeric("261 - 280")]),
        new("Consagração e Lealdade", [Numeric("281 - 300")]),
        new("Serviço Cristão", [Numeric("301 - 320")]),
        new("Peregrinação", [Numeric("321 - 340")]),
        new("Luta e Conforto", [Numeric("341 - 360")]),
        new("Consolo e Segurança", [Numeric("361 - 380")]),
        new("Petição", [Numeric("381 - 400")]),
        new("Oração e Comunhão", [Numeric("401 - 420")]),
        new("Vitória e Recompensa", [Numeric("421 - 440")]),
        new("Lar Cristão", [Numeric("441 - 460")]),
        new("Jovens", [Numeric("461 - 500")]),
        new("Igreja e Doutrina", [Numeric("501 - 540")]),
        new("Nova Terra", [Numeric("541 - 560")]),
        new("Responsivos", [Numeric("561 - 610")]),
    ];
}
