using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneVia.Core
{
    /// <summary>
    /// All spans the whole book, Range a span of numbers, Letter one letter A to Z.
    /// </summary>
    public enum IndexEntryKind { All, Range, Letter }

    /// <summary>
    /// One line of the theme index: what the line reads, what it opens, and
    /// what kind of line it is.
    /// </summary>
    public sealed record IndexEntry(string Label, string Range, IndexEntryKind Kind);

    /// <summary>
    /// A captioned group of the theme index, with its lines in reading order.
    /// </summary>
    public sealed record IndexGroup(string Header, IReadOnlyList<IndexEntry> Entries);

    /// <summary>
    /// The theme index. The numeric and alphabetic captions come from the
    /// string tables so they follow the interface language.
    /// </summary>
    public static class ThemeIndex
    {
        /// <summary>
        /// The numeric group and the alphabetic group, followed by the topic
        /// groups of the language, which Spanish and English have. A positive
        /// hymnCount replaces the language's default hymn count.
        /// </summary>
        public static IReadOnlyList<IndexGroup> Build(string language, int hymnCount)
        {
            // The group order is fixed: the numeric group first, the alphabetic group second, then
            // the topic groups.
            var groups = new List<IndexGroup>
            {
                new IndexGroup(Strings.T("numeric_menu_txt"), NumericEntries(language, hymnCount)),
                new IndexGroup(Strings.T("alphabetic_menu_txt"), AlphabeticEntries()),
            };
            // Every language other than "es" and "en" gets only the numeric and alphabetic groups.
            // That includes "pt", even though "pt" has its own counts below.
            groups.AddRange(language switch
            {
                "es" => Spanish(),
                "en" => English(),
                _ => Array.Empty<IndexGroup>(),
            });
            return groups;
        }

        /// <summary>
        /// A line covering every hymn, then the pages of 50. The last page
        /// runs on to the last hymn, so it may be shorter or, for the default
        /// counts, longer than 50.
        /// </summary>
        private static List<IndexEntry> NumericEntries(string language, int hymnCount)
        {
            // lastHymn is the last hymn number. Pages that start below lastPageAfter span exactly
            // 50 hymns, and the page that starts at or above lastPageAfter runs to lastHymn.
            int lastHymn, lastPageAfter;
            switch (language)
            {
                case "en":
                    (lastHymn, lastPageAfter) = (695, 650);
                    break;
                case "pt":
                    (lastHymn, lastPageAfter) = (600, 550);
                    break;
                // The default branch covers Spanish and any unrecognised language alike.
                default:
                    (lastHymn, lastPageAfter) = (613, 600);
                    break;
            }
            // A zero or negative hymnCount keeps the language's counts.
            if (hymnCount > 0)
            {
                lastHymn = hymnCount;
                // lastPageAfter is the start of the last page minus one. For example, 613 gives
                // 612 / 50 * 50 = 600, so the last page is "601 - 613". A count of 600 gives 550,
                // so the last page is "551 - 600". A count of 1 gives 0, so the only page is
                // "1 - 1".
                lastPageAfter = (hymnCount - 1) / 50 * 50;
            }
            var entries = new List<IndexEntry>
            {
                new IndexEntry(Strings.T("todos_label"), "1 - " + lastHymn, IndexEntryKind.All),
            };
            // Pages start at 1, 51, 101 and so on, up to the last start not past lastHymn. With the
            // defaults for "en", the last two pages are "601 - 650" and "651 - 695".
            for (var pageStart = 1; pageStart <= lastHymn; pageStart += 50)
            {
                var pageEnd = pageStart < lastPageAfter ? pageStart + 49 : lastHymn;
                // The label and the range are the same spaced text. ParseRange still reads it
                // because it trims each side of the hyphen.
                var range = pageStart + " - " + pageEnd;
                entries.Add(new IndexEntry(range, range, IndexEntryKind.Range));
            }
            return entries;
        }

        /// <summary>The letters A to Z, one line each.</summary>
        private static List<IndexEntry> AlphabeticEntries()
        {
            var entries = new List<IndexEntry>();
            // The loop runs from 'A' to 'Z' inclusive, giving 26 lines. There are no accented
            // letters and no Ñ.
            for (var letter = 'A'; letter <= 'Z'; letter++)
            {
                entries.Add(new IndexEntry(letter.ToString(), letter.ToString(), IndexEntryKind.Letter));
            }
            return entries;
        }

        /// <summary>
        /// A topic line whose label is the topic name, while its range is kept separately.
        /// </summary>
        private static IndexEntry Theme(string label, string range)
        {
            return new IndexEntry(label, range, IndexEntryKind.Range);
        }

        /// <summary>A line that shows its range as its label.</summary>
        private static IndexEntry Numeric(string range)
        {
            return new IndexEntry(range, range, IndexEntryKind.Range);
        }

        /// <summary>The Spanish topic groups.</summary>
        private static IReadOnlyList<IndexGroup> Spanish()
        {
            var groups = new List<IndexGroup>();
            // Topic ranges are inclusive "first - last" text. A single hymn is written as "534 -
            // 534" so it keeps the two-sided form that ParseRange needs.
            groups.Add(new IndexGroup("El Culto", new IndexEntry[]
            {
                Theme("Adoración y alabanza", "1 - 21"),
                Theme("Inicio del culto", "22 - 34"),
                Theme("Cierre del culto", "35 - 45"),
                Theme("Culto matutino", "46 - 47"),
                Theme("Culto vespertino", "48 - 52"),
            }));
            groups.Add(new IndexGroup("Dios el Padre", new IndexEntry[]
            {
                Theme("Amor y fidelidad de Dios", "53 - 59"),
                Theme("Majestad y poder de Dios", "60 - 77"),
            }));
            groups.Add(new IndexGroup("Jesucristo", new IndexEntry[]
            {
                Theme("Nacimiento de Cristo", "78 - 92"),
                Theme("Muerte de Cristo", "93 - 102"),
                Theme("Resurrección de Cristo", "103 - 106"),
                Theme("Amor de Cristo", "107 - 126"),
                Theme("Alabanza a Cristo", "127 - 157"),
                Theme("Segunda Venida de Cristo", "158 - 189"),
            }));
            // A group with a single topic uses Numeric, so its one line reads as its range.
            groups.Add(new IndexGroup("El Espíritu Santo", new IndexEntry[] { Numeric("190 - 203") }));
            groups.Add(new IndexGroup("Las Sagradas Escrituras", new IndexEntry[] { Numeric("204 - 208") }));
            groups.Add(new IndexGroup("El Evangelio", new IndexEntry[]
            {
                Theme("Invitación", "209 - 237"),
                Theme("Arrepentimiento", "238 - 244"),
                Theme("Consagración", "245 - 283"),
                Theme("Salvación y redención", "284 - 310"),
                Theme("Juicio", "311 - 315"),
                Theme("Hogar celestial", "316 - 344"),
            }));
            groups.Add(new IndexGroup("La Vida Cristiana", new IndexEntry[]
            {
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
            }));
            groups.Add(new IndexGroup("La Iglesia", new IndexEntry[]
            {
                Theme("Iglesia", "528 - 533"),
                Theme("Escuela Sabática", "534 - 534"),
                Theme("Sábado", "535 - 550"),
                Theme("Misión de la iglesia", "551 - 578"),
                Theme("Bautismo", "579 - 580"),
                Theme("Cena del Señor", "581 - 586"),
                Theme("Dedicación de un templo", "587 - 587"),
                Theme("Funeral", "588 - 588"),
            }));
            // The last Spanish range ends at 613, the default Spanish count used by
            // NumericEntries.
            groups.Add(new IndexGroup("El Hogar Cristiano", new IndexEntry[]
            {
                Theme("Boda", "589 - 589"),
                Theme("Hogar cristiano", "590 - 596"),
                Theme("Dedicación de un niño", "597 - 598"),
                Theme("Niños", "599 - 607"),
                Theme("Jóvenes", "608 - 613"),
            }));
            return groups;
        }

        /// <summary>The English topic groups.</summary>
        private static IReadOnlyList<IndexGroup> English()
        {
            var groups = new List<IndexGroup>();
            // The English ranges run up to 695, the default count for "en" in NumericEntries.
            groups.Add(new IndexGroup("Worship", new IndexEntry[]
            {
                Theme("Adoration and Praise", "1 - 38"),
                Theme("Morning Worship", "39 - 45"),
                Theme("Evening Worship", "46 - 58"),
                Theme("Opening Worship", "59 - 63"),
                Theme("Close of Worship", "64 - 69"),
            }));
            groups.Add(new IndexGroup("Trinity", new IndexEntry[] { Numeric("70 - 73") }));
            groups.Add(new IndexGroup("God The Father", new IndexEntry[]
            {
                Theme("Love of God", "74 - 81"),
                Theme("Majesty and Power of God", "82 - 91"),
                Theme("Power of God in Nature", "92 - 98"),
                Theme("Faithfulness of God", "99 - 104"),
                Theme("Grace and Mercy of God", "105 - 114"),
            }));
            groups.Add(new IndexGroup("Jesus Christ", new IndexEntry[]
            {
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
            }));
            groups.Add(new IndexGroup("Holy Spirit", new IndexEntry[] { Numeric("257 - 270") }));
            groups.Add(new IndexGroup("Holy Scripture", new IndexEntry[] { Numeric("271 - 278") }));
            groups.Add(new IndexGroup("Gospel", new IndexEntry[]
            {
                Theme("Invitation", "279 - 290"),
                Theme("Repentance", "291 - 296"),
                Theme("Forgiveness", "297 - 300"),
                Theme("Consecration", "301 - 331"),
                Theme("Baptism", "332 - 333"),
                Theme("Salvation and Redemption", "334 - 343"),
            }));
            groups.Add(new IndexGroup("Christian Church", new IndexEntry[]
            {
                Theme("Community in Christ", "344 - 354"),
                Theme("Mission of the Church", "355 - 375"),
                Theme("Church Dedication", "376 - 376"),
                Theme("Ordination", "377 - 378"),
                Theme("Child Dedication", "379 - 379"),
            }));
            groups.Add(new IndexGroup("Doctrines", new IndexEntry[]
            {
                Theme("Sabbath", "380 - 395"),
                Theme("Communion", "396 - 411"),
                Theme("Law and Grace", "412 - 412"),
                Theme("Spiritual Gifts", "413 - 414"),
                Theme("Judgement", "415 - 417"),
                Theme("Resurrection of the Saints", "418 - 419"),
                Theme("Eternal Life", "420 - 437"),
            }));
            groups.Add(new IndexGroup("Early Advent", new IndexEntry[] { Numeric("438 - 454") }));
            groups.Add(new IndexGroup("Christian Life", new IndexEntry[]
            {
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
            }));
            groups.Add(new IndexGroup("Christian Home", new IndexEntry[]
            {
                Theme("Love in the Home", "650 - 655"),
                Theme("Marriage", "656 - 659"),
            }));
            // This range ends at 695, the last hymn under the default count for "en".
            groups.Add(new IndexGroup("Sentences and Responses", new IndexEntry[] { Numeric("660 - 695") }));
            return groups;
        }
    }
}
