/*
 * Runs the one-off maintenance routines that the supervisor registers by name against a freshly
 * filled sample database, then checks the resulting prices, costs, stock movements, series and log
 * files. Each test builds its data through the helpers below, commits the session, runs the
 * routine through God and reads back either the same objects or the new ones returned by Nove. The
 * import routines read CSV files from c:\zrus and write their logs beside them. Dispose deletes
 * those files, so no test sees another test's input or output. Success and failure are read from
 * PosledniZprava, the last message the supervisor recorded.
 */
using System.Text;
using Alvilia.Aplikace;

namespace Alvilia.ZalriVel.Testy;

public class GodFunkceTests : Hostitel, IDisposable
{
    /// <summary>
    /// Base paths without an extension. Dispose removes the .csv, .log and .txt file for each one,
    /// and File.Delete does not throw when a file is absent.
    /// </summary>
    static readonly string[] Soubory = { @"c:\zrus\SerieSolrozo", @"c:\zrus\Dezeny", @"c:\zrus\ZlosyniSolrozo", @"c:\zrus\VydejkyOK", @"c:\zrus\VydejkyCHYBA" };

    public void Dispose()
    {
        foreach (var soubor in Soubory.SelectMany(s => new[] { s + ".csv", s + ".log", s + ".txt" }))
            File.Delete(soubor);
    }

    /// <summary>
    /// Looks the routine up by name and invokes it as a static method with no arguments. An
    /// unregistered name throws KeyNotFoundException.
    /// </summary>
    void God(string nazev) => Supervisor.GodFunkce[nazev].Invoke(null, null);

    /// <summary>
    /// Writes the rows in code page 1250 after one header line, so the first row passed here is the
    /// routine's first data row.
    /// </summary>
    static void Csv(string soubor, params string[] radky) =>
        File.WriteAllLines(soubor, radky.Prepend("hlavička"), Encoding.GetEncoding(1250));

    DruhPohybuMaterialu DP(string kod) => Dej<DruhPohybuMaterialu>(kod);

    /// <summary>
    /// The name defaults to the code. A material group is looked up by code, not created, so an
    /// unknown code makes Dej throw.
    /// </summary>
    Produkt Novy(string kod, string nazev = null, string ms = null) =>
        new(S) { Kod = kod, Nazev = nazev ?? kod, MS = ms == null ? null : Dej<MaterialovaSkupina>(ms) };

    CenaProduktu Cena(Produkt produkt, decimal cena, CenikNaObdobi cenik = null) =>
        new(S) { Produkt = produkt, CenikNaObdobi = cenik ?? S.Query<CenikNaObdobi>().First(), Cena = cena };

    /// <summary>
    /// Creates any document type through its session constructor. The series may stay null, as in
    /// tests that select documents only by number or date.
    /// </summary>
    T Doklad<T>(int cislo, DateTime datum, RadaDokladu rada = null) where T : Doklad
    {
        var doklad = (T)Activator.CreateInstance(typeof(T), S);
        (doklad.Cislo, doklad.Datum, doklad.Rada) = (cislo, datum, rada);
        return doklad;
    }

    /// <summary>
    /// Adds a line whose unit cost is cena and whose total cost is cena × mnozstvi, so 2 units at
    /// 100 give 200. The movement kind defaults to code 20.
    /// </summary>
    PohybProduktu Radek(Doklad doklad, Produkt produkt, double mnozstvi, string dp = "20", decimal cena = 0, Serie serie = null, Sklad sklad = null)
    {
        var radek = new PohybProduktu(S) { Produkt = produkt, Mnozstvi = mnozstvi, DP = DP(dp), CenaNaklad = cena, CastkaNaklad = cena * (decimal)mnozstvi, Serie = serie, Sklad = sklad };
        doklad.PohybyProduktu.Add(radek);
        return radek;
    }

    /// <summary>
    /// Reuses the accounting year whose code is the year number, or creates one from 1 January to
    /// 31 December. It then binds a new series to the document type found by the class name of T.
    /// </summary>
    RadaDokladu Rada<T>(string kod, int rok)
    {
        var ucetniRok = S.Query<UcetniRok>().FirstOrDefault(r => r.Kod == rok.ToString())
            ?? new UcetniRok(S) { Kod = rok.ToString(), DatumOd = new DateTime(rok, 1, 1), DatumDo = new DateTime(rok, 12, 31) };
        return new RadaDokladu(S) { Kod = kod, Rada = kod, UcetniRok = ucetniRok, TypDokladu = Dej<DataInfo>(typeof(T).Name) };
    }

    /// <summary>
    /// Products from the sample database that the tests price and move.
    /// </summary>
    Produkt Protektor => Dej<Produkt>("20.113.001");
    Produkt Kex => Dej<Produkt>("40.113.001");

    /// <summary>
    /// The protector's price in list A rises, the new product goes from 4321 to 4540 and the ZL
    /// price goes from 99 to 104. The ZL price without a product, the Kex price of 3000 and the
    /// protector price in list B stay unchanged.
    /// </summary>
    [Fact]
    public void PreceneniSolrozo_zdrazi_protektory_a_ceny_ZL()
    {
        var cenaKex = Cena(Kex, 3000);
        var jinyCenik = new CenikNaObdobi(S) { Cenik = new Cenik(S) { Kod = "B" } };
        var cenaProtektoruB = Cena(Protektor, 7000, jinyCenik);
        var stpk = Cena(Novy("21.113.001"), 4321);
        var zl = new CenaZL(S) { Produkt = Kex, Cena = 99 };
        var zlBezProduktu = new CenaZL(S) { Cena = 99 };
        S.CommitChanges();

        God("PreceneniSolrozo");

        Assert.Equal(8400, S.Query<CenaProduktu>().First(c => c.Produkt == Protektor && c.Cenik == "A").Cena);
        Assert.Equal(4540, stpk.Cena);
        Assert.Equal(104, zl.Cena);
        Assert.Equal(99, zlBezProduktu.Cena);
        Assert.Equal(3000, cenaKex.Cena);
        Assert.Equal(7000, cenaProtektoruB.Cena);
    }

    /// <summary>
    /// The service goes from 1000 to 1050, and the set that contains it gains the same 50 (5000 →
    /// 5050). Packages in group 9 go from 200 to 210 and from 10.5 to 11.025, while the package
    /// priced 1 keeps 1. BAL4 is in group 9 but has no BalicekZL record, so it keeps 200.
    /// </summary>
    [Fact]
    public void PreceneniSolrozo_prenese_zdrazeni_sluzby_do_sad_a_zdrazi_balicky_ZL()
    {
        var ms9 = new MaterialovaSkupina(S) { Kod = "9" };
        var sluzba = Novy("80.001", ms: "8");
        var sada = Novy("SADA1");
        new PolozkaSady(S) { Sada = sada, Polozka = sluzba };
        var cenaSluzby = Cena(sluzba, 1000);
        var cenaSady = Cena(sada, 5000);
        var balicek = Novy("BAL1");
        var zlomkovy = Novy("BAL2");
        var jednickovy = Novy("BAL3");
        var mimoBalicky = Novy("BAL4");
        foreach (var produkt in new[] { balicek, zlomkovy, jednickovy, mimoBalicky })
            produkt.MS = ms9;
        foreach (var produkt in new[] { balicek, zlomkovy, jednickovy })
            new BalicekZL(S) { Kod = produkt.Kod, Sada = produkt };
        var ceny = new[] { Cena(balicek, 200), Cena(zlomkovy, 10.5m), Cena(jednickovy, 1), Cena(mimoBalicky, 200) };
        S.CommitChanges();

        God("PreceneniSolrozo");

        Assert.Equal(1050, cenaSluzby.Cena);
        Assert.Equal(5050, cenaSady.Cena);
        Assert.Equal(new[] { 210m, 11.025m, 1m, 200m }, ceny.Select(c => c.Cena));
    }

    /// <summary>
    /// Only ZL prices on the lists with Oid 1 and 2 change: ZL1 goes from 100 to 110 but its price
    /// of 1 stays, ZL2 goes from 100 to 105, and ZL3 keeps 100. Protector, classed under a child of
    /// category Oid 10, reaches 8800, while Kex, classed directly under that category, keeps 3000.
    /// </summary>
    [Fact]
    public void PreceneniSolrozo2_zdrazi_ceny_ZL_1_a_2_a_produkty_kategorii_10()
    {
        var zl1 = new ZakazkovyList(S) { Oid = 1, Kod = "ZL1" };
        var zl2 = new ZakazkovyList(S) { Oid = 2, Kod = "ZL2" };
        var zl3 = new ZakazkovyList(S) { Kod = "ZL3" };
        var ceny = new[] { (zl1, 100m), (zl1, 1m), (zl2, 100m), (zl3, 100m) }
            .Select(c => new CenaZL(S) { Produkt = Kex, ZakazkovyList = c.Item1, Cena = c.Item2 }).ToList();
        var pneu = new KategorieProduktu(S) { Oid = 10, Kod = "PNEU" };
        Protektor.Kategorie.Add(new ZatrideniProduktu(S) { Kategorie = new KategorieProduktu(S) { Kod = "STP", Parent = pneu } });
        Kex.Kategorie.Add(new ZatrideniProduktu(S) { Kategorie = pneu });
        var cenaKex = Cena(Kex, 3000);
        S.CommitChanges();

        God("PreceneniSolrozo2");

        Assert.Equal(new[] { 110m, 1m, 105m, 100m }, ceny.Select(c => c.Cena));
        Assert.Equal(8800, S.Query<CenaProduktu>().First(c => c.Produkt == Protektor).Cena);
        Assert.Equal(3000, cenaKex.Cena);
    }

    /// <summary>
    /// The 2-unit protector line is asserted at a sale price of 8000 with a 40 % discount. That
    /// gives a sale amount of 9600 = 8000 × 0.6 × 2 and a unit cost of 4800. Product 20.113.002 has
    /// no list price, so its line takes 1234 from the earlier PRP receipt with no discount. The
    /// line of kind 01 stays unpriced.
    /// </summary>
    [Fact]
    public void OpravaVyrobaSolrozo_ocenit_vyrobu_protektoru_podle_ceniku_nebo_posledniho_prijmu()
    {
        var stpk = Novy("21.113.001", "315/80 R22,5 DR1");
        Cena(stpk, 5000);
        var bezCeny = Novy("20.113.002");
        var prp = Doklad<Prijemka>(1, new DateTime(2024, 1, 5), Dej<RadaDokladu>("PRP"));
        Radek(prp, bezCeny, 1, cena: 1234);
        var pe = Doklad<Prijemka>(1, DateTime.Today, Rada<Prijemka>("PE", DateTime.Today.Year));
        var protektor = Radek(pe, Protektor, 2);
        var zStpk = Radek(pe, stpk, 1);
        var zPrijmu = Radek(pe, bezCeny, 1);
        var jinyDP = Radek(pe, Protektor, 1, "01");
        S.CommitChanges();

        God("OpravaVyrobaSolrozo");

        Assert.Equal("OK", PosledniZprava);
        Assert.Equal((8000m, 40f, 9600m, 4800m), (protektor.CenaVynos, protektor.Sleva, protektor.CastkaVynos, protektor.CenaNaklad));
        Assert.Equal((6000m, 50f, 3000m), (zStpk.CenaVynos, zStpk.Sleva, zStpk.CastkaNaklad));
        Assert.Equal((1234m, 0f, 1234m), (zPrijmu.CenaVynos, zPrijmu.Sleva, zPrijmu.CenaNaklad));
        Assert.True(protektor.PevnaCenaNaklad);
        Assert.Equal((0m, false), (jinyDP.CenaVynos, jinyDP.PevnaCenaNaklad));
    }

    /// <summary>
    /// List A's validity ends yesterday, so today's document has no valid list. The routine stops
    /// with this message and writes no cost.
    /// </summary>
    [Fact]
    public void OpravaVyrobaSolrozo_odmitne_bez_platneho_ceniku_A()
    {
        var cenik = S.Query<CenikNaObdobi>().First();
        cenik.PlatnyDo = DateTime.Today.AddDays(-1);
        var pe = Doklad<Prijemka>(1, DateTime.Today, Rada<Prijemka>("PE", DateTime.Today.Year));
        var radek = Radek(pe, Protektor, 1);
        S.CommitChanges();

        God("OpravaVyrobaSolrozo");

        Assert.Equal("Nenalezen ceník ", PosledniZprava);
        Assert.Equal(0, radek.CenaNaklad);
    }

    /// <summary>
    /// The line is asserted at 8000 with a 65 % discount, giving a cost of 2800 = 8000 × 0.35.
    /// Lines of kind 01 and lines on the PRP series stay at zero.
    /// </summary>
    [Fact]
    public void OpravaVyrobaSolrozo2_ocenit_vyrobu_protektoru_vyrobni_cenou()
    {
        var pe = Doklad<Prijemka>(1, DateTime.Today, Rada<Prijemka>("PE", DateTime.Today.Year));
        var protektor = Radek(pe, Protektor, 1);
        var jinyDP = Radek(pe, Protektor, 1, "01");
        var pr = Doklad<Prijemka>(2, DateTime.Today, Dej<RadaDokladu>("PRP"));
        var mimoPE = Radek(pr, Protektor, 1);
        S.CommitChanges();

        God("OpravaVyrobaSolrozo2");

        Assert.Equal("OK", PosledniZprava);
        Assert.Equal((8000m, 65f, 2800m), (protektor.CenaVynos, protektor.Sleva, protektor.CenaNaklad));
        Assert.Equal(0, jinyDP.CenaNaklad);
        Assert.Equal(0, mimoPE.CenaNaklad);
    }

    /// <summary>
    /// Covers both ends of the range 19000002–19000070 and the first number past it. A line that
    /// already has a cost of 100 keeps it, and the 2-unit line gets a total of 5600 = 2 × 2800.
    /// </summary>
    [Fact]
    public void OpravaPrijemkyProtektorySolrozo_ocenit_protektory_na_prijemkach_19000002_az_19000070()
    {
        var prvni = Radek(Doklad<Prijemka>(19000002, DateTime.Today), Protektor, 1);
        var ocenena = Radek(Doklad<Prijemka>(19000002, DateTime.Today), Protektor, 1, cena: 100);
        var posledni = Radek(Doklad<Prijemka>(19000070, DateTime.Today), Protektor, 2);
        var mimo = Radek(Doklad<Prijemka>(19000071, DateTime.Today), Protektor, 1);
        S.CommitChanges();

        God("OpravaPrijemkyProtektorySolrozo");

        Assert.Equal((2800m, 2800m), (prvni.CenaNaklad, posledni.CenaNaklad));
        Assert.Equal(5600m, posledni.CastkaNaklad);
        Assert.Equal(100, ocenena.CenaNaklad);
        Assert.Equal(0, mimo.CenaNaklad);
    }

    /// <summary>
    /// Only the kind-20 line on an unsettled 2019 receipt is priced at 2800. The kind-01 line, the
    /// settled receipt and the 2020 receipt stay at zero.
    /// </summary>
    [Fact]
    public void OpravaPrijemkyProtektorySolrozo2_ocenit_protektory_na_nezuctovanych_prijemkach_2019()
    {
        var radek = Radek(Doklad<Prijemka>(1, new DateTime(2019, 3, 1)), Protektor, 1);
        var jinyDP = Radek(radek.Doklad, Protektor, 1, "01");
        var zuctovana = Doklad<Prijemka>(2, new DateTime(2019, 3, 1));
        zuctovana.JeZuctovan = true;
        var zeZuctovane = Radek(zuctovana, Protektor, 1);
        var z2020 = Radek(Doklad<Prijemka>(3, new DateTime(2020, 1, 2)), Protektor, 1);
        S.CommitChanges();

        God("OpravaPrijemkyProtektorySolrozo2");

        Assert.Equal(2800, radek.CenaNaklad);
        Assert.Equal(0, jinyDP.CenaNaklad);
        Assert.Equal(0, zeZuctovane.CenaNaklad);
        Assert.Equal(0, z2020.CenaNaklad);
    }

    [Fact]
    public void ImportSeriiGTtrack_prijme_serie_z_GTtrack_proti_serii_999999()
    {
        // Series 999999 holds one protector unit in warehouse 1 at a cost of 500. Each imported
        // series must be paired with a −1 line of it.
        var pum = new Serie(S) { Produkt = Protektor, Cislo = "999999" };
        Radek(Doklad<Prijemka>(1, DateTime.Today), Protektor, 1, "01", 500, pum, Dej<Sklad>("1"));
        S.CommitChanges();
        // The rows cover a fully quoted Kex row, a protector row for warehouse 2, an unknown
        // product code, a product not tracked by series, an unknown warehouse name and two rows
        // with too few columns. Values written as ="…" are expected to be read without the
        // wrapper.
        Csv(@"c:\zrus\SerieSolrozo.csv",
            "\"40.113.001\";\"KEX 315/80 R22,5 *DR1*\";=\"A100\";;\"Výrobní sklad (1)\";;;\"Autodoprava Brno\"",
            "20.113.001;315/80 R22,5 DR1;=\"B200\";;Sklad prodejny (2);;;Přeprava Čechy",
            "30.113.001;KVL;C300;;Výrobní sklad (1);;;",
            "40.113.999;KEX;D400;;Výrobní sklad (1);;;Zákazník",
            "OPRZ;Záplata;E500;;Výrobní sklad (1);;;",
            "20.113.001;STP;F600;;Sklad bez kódu;;;",
            "20.113.001;krátký",
            "");

        God("ImportSeriiGTtrack");

        var ps = Assert.Single(Nove<Prijemka>(), p => p.Rada?.Rada == "PS");
        var a100 = Kex.Serie.Single(s => s.Cislo == "A100");
        var b200 = Protektor.Serie.Single(s => s.Cislo == "B200");
        // One new PS receipt pairs each of A100 and B200 with a −1 line of 999999 in the same
        // warehouse. Only the B200 pair carries the cost of 500.
        Assert.Equal(new[] { "A100 1 0 1", "999999 -1 0 1", "B200 1 500 2", "999999 -1 -500 2" },
            ps.PohybyProduktu.Select(p => $"{p.Serie.Cislo} {p.Mnozstvi} {p.CastkaNaklad} {p.Sklad.Kod}"));
        Assert.All(ps.PohybyProduktu, p => Assert.Equal("01", p.DP.Kod));
        // The *DR1* part of the Kex name becomes a parameter value, and the carrier name resolves
        // to supplier ODB1. The protector row gets the customer text in its note instead.
        Assert.Equal(("A100", "DR1"), (a100.InterniCarovyKod, a100.HodnotyParametru.Single().Hodnota));
        Assert.Equal("ODB1", a100.Dodavatel.Kod);
        Assert.Equal("Zákazník v GTtrack - Přeprava Čechy", b200.Poznamka);
        Assert.Null(b200.Dodavatel);
        Assert.Empty(b200.HodnotyParametru);
        var log = File.ReadAllText(@"c:\zrus\SerieSolrozo.log");
        Assert.Contains("Nenalezena položka pro kód 40.113.999", log);
        Assert.Contains("Produkt kódOPRZ Záplata - není členěn na výrobní čísla", log);
        Assert.Contains($"Nenalezen sklad pro název sklad Sklad bez kódu - kód {Environment.NewLine}", log);
        // The empty line and the krátký line each log one missing-columns error.
        Assert.Equal(2, log.Split("chybí sloupce").Length - 1);
        Assert.Contains("Pocet vět celkem5", log);
    }

    /// <summary>
    /// With the files deleted by Dispose, both import routines must fail while loading and create
    /// no receipt. A PS series for 2019 is present, so only the file is missing.
    /// </summary>
    [Theory]
    [InlineData("ImportSeriiGTtrack")]
    [InlineData("OpravImportSeriiGTtrack")]
    public void Import_serii_bez_souboru_oznami_chybu(string funkce)
    {
        Rada<Prijemka>("PS", 2019);
        S.CommitChanges();

        God(funkce);

        Assert.Contains("Neočekávaná chyba při načtení: ", PosledniZprava);
        Assert.Empty(Nove<Prijemka>());
    }

    /// <summary>
    /// Builds a 24-column row. The first eight columns hold the code, the name, the serial number
    /// in ="…" form, warehouse 1 and the customer. Columns 8–21 are empty, the old value sits at
    /// zero-based index 22 and the new value at 23.
    /// </summary>
    static string Sloupce(string kod, string cislo, string stara, string nova) =>
        $"{kod};název;=\"{cislo}\";;Výrobní sklad (1);;;zákazník" + string.Concat(Enumerable.Repeat(";", 14)) + $";{stara};{nova}";

    /// <summary>
    /// X999 matches no existing series, and the run must fail as a whole. The original ± lines of
    /// the import stay in place, and the import is the only new receipt.
    /// </summary>
    [Fact]
    public void OpravImportSeriiGTtrack_pri_chybe_radku_nesmaze_puvodni_import()
    {
        Rada<Prijemka>("PS", 2019);
        var import = Doklad<Prijemka>(1, DateTime.Today, Dej<RadaDokladu>("PS"));
        var puvodni = new[] { Radek(import, Protektor, 1, "01", serie: new Serie(S) { Produkt = Protektor, Cislo = "A100" }),
            Radek(import, Protektor, -1, "01", serie: new Serie(S) { Produkt = Protektor, Cislo = "999999" }) };
        S.CommitChanges();
        Csv(@"c:\zrus\SerieSolrozo.csv", Sloupce("20.113.001", "A100", "", "K1"), Sloupce("20.113.001", "X999", "", "K2"));

        God("OpravImportSeriiGTtrack");

        Assert.Contains("Neočekávaná chyba při načtení: ", PosledniZprava);
        Assert.Equal(puvodni, S.Query<PohybProduktu>().Where(p => p.Doklad == import));
        Assert.Same(import, Assert.Single(Nove<Prijemka>()));
    }

    [Fact]
    public void OpravImportSeriiGTtrack_prevede_import_serie_na_vyrobu_protektoru()
    {
        // A100 of the protector has no old value, so it converts. Its pair leaves the import and a
        // single kind-20 line of 1 unit in warehouse 1 goes on a new PS receipt in the 2019
        // series. B200 has old value K0 and keeps its pair, and the Kex row matches no import
        // line.
        var rada = Rada<Prijemka>("PS", 2019);
        var import = Doklad<Prijemka>(1, DateTime.Today, Dej<RadaDokladu>("PS"));
        var pum = new Serie(S) { Produkt = Protektor, Cislo = "999999" };
        var a100 = new Serie(S) { Produkt = Protektor, Cislo = "A100" };
        var b200 = new Serie(S) { Produkt = Protektor, Cislo = "B200" };
        var puvodni = new[] { Radek(import, Protektor, 1, "01", serie: a100), Radek(import, Protektor, -1, "01", serie: pum),
            Radek(import, Protektor, 1, "01", serie: b200), Radek(import, Protektor, -1, "01", serie: pum) };
        S.CommitChanges();
        Csv(@"c:\zrus\SerieSolrozo.csv", Sloupce("20.113.001", "A100", "", "=\"K1\""), Sloupce("20.113.001", "B200", "K0", "K2"),
            Sloupce("40.113.001", "A100", "", "K3"));

        God("OpravImportSeriiGTtrack");

        Assert.Equal(new[] { puvodni[2], puvodni[3] }, import.PohybyProduktu);
        var vyroba = Assert.Single(Nove<Prijemka>(), p => p.Rada == rada);
        Assert.Equal(new DateTime(2019, 8, 3), vyroba.Datum);
        var radek = Assert.Single(vyroba.PohybyProduktu);
        Assert.Equal((a100, 1d, "20", "1"), (radek.Serie, radek.Mnozstvi, radek.DP.Kod, radek.Sklad.Kod));
        // The log names card K1 without its ="…" wrapper.
        Assert.Contains("PRODUKCE - produkt kód20.113.001 315/80 R22,5 DR1 -A100 - karta K1", File.ReadAllText(@"c:\zrus\SerieSolrozo.log"));
    }

    [Fact]
    public void ImportVyrobceNaDezenZbozi_priradi_dezenum_vyrobce_ze_souboru()
    {
        // The columns are row number, manufacturer code and pattern. Code 7 finds manufacturer 007
        // for the Žula value. Code 113 with DR1 adds a second DR1 value for manufacturer 113,
        // while the existing DR1 keeps SOLROZO. Code 999 and the empty code are only logged, so
        // DR2 is not created.
        var vyrobce7 = new Vyrobce(S) { Kod = "007" };
        var zula = new PripustnaHodnotaParametruProduktu(S) { Parametr = Dej<ParametrProduktu>("profile"), Hodnota = "Žula" };
        var dr1 = S.Query<PripustnaHodnotaParametruProduktu>().Single();
        S.CommitChanges();
        Csv(@"c:\zrus\Dezeny.csv", "1;\"113\";\"DR1\"", "2;7;Žula", "3;999;DR1", "4;;DR2");

        God("ImportVyrobceNaDezenZbozi");

        Assert.Same(vyrobce7, zula.Vyrobce);
        Assert.Equal("SOLROZO", dr1.Vyrobce.Kod);
        Assert.Equal(new[] { "DR1 113 profile", "DR1 SOLROZO profile", "Žula 007 profile" },
            S.Query<PripustnaHodnotaParametruProduktu>().Select(h => $"{h.Hodnota} {h.Vyrobce.Kod} {h.Parametr.Kod}").Order());
        var log = File.ReadAllText(@"c:\zrus\Dezeny.log");
        Assert.Contains("Nenalezen výrobce pro kod 999", log);
        Assert.Contains("Řádek číslo 4 - nezadán výrobce", log);
    }

    (PohybProduktu, PohybProduktu) Prevod(Produkt produkt, DodaciList dl, Prijemka pr)
    {
        // Creates a one-unit issue line of kind 80 and a one-unit receipt line of kind 01, then
        // links them as a transfer pair.
        var vydej = Radek(dl, produkt, 1, "80");
        var prijem = Radek(pr, produkt, 1, "01");
        new VazbaRadkuPrevodky(S) { Vydej = vydej, Prijem = prijem };
        return (vydej, prijem);
    }

    [Fact]
    public void OpravaPrevodekSolrozo_zapise_kontrolu_vydejek_a_zrusi_jejich_vazby_na_prijemky()
    {
        // The 2017 notes that have links go to VydejkyOK.txt once per note, with the receipt
        // number taken from the link; note 5 has two links and still appears once. Note 6 has a
        // foreign ID and no link, so it goes to VydejkyCHYBA.txt. Note 7's ID matches a receipt's
        // HS_Obj, and it appears in neither file. The links of the 2017 notes are removed, leaving
        // only the one dated 2018.
        var dl = Doklad<DodaciList>(5, new DateTime(2017, 11, 1));
        var pr = Doklad<Prijemka>(5, new DateTime(2017, 11, 2));
        Prevod(Kex, dl, pr);
        Prevod(Protektor, dl, pr);
        var bezVazby = Doklad<DodaciList>(6, new DateTime(2017, 11, 3));
        bezVazby.CiziID = "GT6";
        Radek(bezVazby, Kex, 1, "80");
        var zHS = Doklad<DodaciList>(7, new DateTime(2017, 11, 4));
        zHS.CiziID = "GT7";
        Radek(zHS, Kex, 1, "80");
        Doklad<Prijemka>(7, new DateTime(2017, 11, 4)).HS_Obj = "GT7";
        var pozdejsi = Prevod(Kex, Doklad<DodaciList>(8, new DateTime(2018, 1, 2)), Doklad<Prijemka>(8, new DateTime(2018, 1, 2)));
        Prevod(Kex, Doklad<DodaciList>(9, new DateTime(2017, 11, 5)), Doklad<Prijemka>(8, new DateTime(2017, 11, 5)));
        S.CommitChanges();

        God("OpravaPrevodekSolrozo");

        Assert.Equal("OK", PosledniZprava);
        Assert.Equal($"VY 5 PRzVAZBY 5  PRzHSOBJ0{Environment.NewLine}VY 9 PRzVAZBY 8  PRzHSOBJ0{Environment.NewLine}", File.ReadAllText(@"c:\zrus\VydejkyOK.txt"));
        Assert.Equal($"VY 6 GT GT6{Environment.NewLine}", File.ReadAllText(@"c:\zrus\VydejkyCHYBA.txt"));
        Assert.Same(pozdejsi.Item1, Assert.Single(S.Query<VazbaRadkuPrevodky>()).Vydej);
    }

    DodaciList PrevodkaSpatneNavazana(DateTime datum, out Prijemka pr)
    {
        // The note has Kex lines of 2 × 100 and 1 × 120 and a protector line at 300. The receipt
        // has three Kex lines and one protector line, and its only link wrongly joins the
        // protector issue to the first Kex receipt line.
        var dl = Doklad<DodaciList>(1, datum);
        Radek(dl, Kex, 2, "80", 100);
        Radek(dl, Kex, 1, "80", 120);
        var protektor = Radek(dl, Protektor, 1, "80", 300);
        pr = Doklad<Prijemka>(1, datum);
        var prvni = Radek(pr, Kex, 1, "01");
        Radek(pr, Kex, 1, "01");
        Radek(pr, Kex, 1, "01");
        Radek(pr, Protektor, 1, "01");
        new VazbaRadkuPrevodky(S) { Vydej = protektor, Prijem = prvni };
        return dl;
    }

    /// <summary>
    /// Renders each receipt line as its sale price followed by the note number and product code of
    /// each linked issue, in line order.
    /// </summary>
    static string Vazby(Prijemka pr) => string.Join(", ", pr.PohybyProduktu.Select(p =>
        $"{p.CenaVynos}:" + string.Join("+", p.VazbyPrijmuNaVydeje.Select(v => $"{v.Vydej.Doklad.Cislo}/{v.Vydej.Produkt.Kod}"))));

    [Theory]
    [InlineData("OpravPrevodkySolrozo", 10, 9)]
    [InlineData("OpravPrevodkySolrozo2", 8, 8)]
    public void OpravPrevodkySolrozo_navaze_radky_prijemky_znovu_na_vydeje_dodaciho_listu(string funkce, int mesicOd, int mesicPred)
    {
        // The repaired receipt links each Kex unit to a Kex issue line, so the 2-unit line at 100
        // feeds two receipt lines, and the receipt lines take the prices 100, 100, 120 and 300.
        // The earlier receipt keeps its wrong link and zero prices. So each routine's period
        // starts after the first of mesicPred and no later than the tenth of mesicOd.
        PrevodkaSpatneNavazana(new DateTime(2017, mesicOd, 10), out var pr);
        PrevodkaSpatneNavazana(new DateTime(2017, mesicPred, 1), out var drivejsi);
        S.CommitChanges();

        God(funkce);

        Assert.Equal("100:1/40.113.001, 100:1/40.113.001, 120:1/40.113.001, 300:1/20.113.001", Vazby(pr));
        Assert.Equal("0:1/20.113.001, 0:, 0:, 0:", Vazby(drivejsi));
    }

    [Fact]
    public void VymazSerieSolrozo_zrusi_vsechny_serie_a_sledovani_serii()
    {
        // Every series is deleted and the references on the note line and the invoice line are
        // cleared, while the line itself stays. Every product ends with no further breakdown.
        var serie = new Serie(S) { Produkt = Kex, Cislo = "K1" };
        var dl = Doklad<DodaciList>(1, DateTime.Today);
        var radek = Radek(dl, Kex, 1, "80", 100, serie);
        var radekFaktury = new RadekFakturyVystavene(S) { Doklad = dl, Serie = serie };
        new Serie(S) { Produkt = Protektor, Cislo = "P1" };
        S.CommitChanges();

        God("VymazSerieSolrozo");

        Assert.Equal("OK", PosledniZprava);
        Assert.Empty(S.Query<Serie>());
        Assert.Null(radek.Serie);
        Assert.Null(radekFaktury.Serie);
        Assert.Same(radek, Assert.Single(dl.PohybyProduktu));
        Assert.All(S.Query<Produkt>(), p => Assert.Equal(DalsiCleneniProduktu.Ne, p.DalsiCleneni));
    }

    [Fact]
    public void OpravZlosyny_vyskladni_zasoby_ZL_na_drobny_material_skladu_8()
    {
        // ZL01 stock in Z1 to the end of 2018 is 5 − 2 + 1 = 4: the 10:00 receipt on the year's
        // last day counts and the 2019 receipt does not. At 100 each this gives −4/−400 on ZL01
        // and +4/+400 on DM3 in warehouse 8. ZL02 is sold out and Kex stock gets no line. The
        // service in the discard-warehouse group moves to group 8.
        var rada = Rada<Prijemka>("PS", 2018);
        var skupina = new SkupinaSkladu(S) { Kod = "G" };
        var sklad = new Sklad(S) { Kod = "Z1", Skupina = skupina };
        var sklad8 = new Sklad(S) { Kod = "8", Skupina = skupina };
        var zl = Novy("ZL01", ms: "3");
        var vyprodany = Novy("ZL02", ms: "3");
        var drobny = Novy("DM3", "Drobný materiál ZL 3");
        var vyradny = new MaterialovaSkupina(S) { Kod = "V8", SystemovyDruhProduktu = SystemovyDruhProduktuEnum.VyradnySklad8 };
        var sluzba = Novy("80.001");
        sluzba.MS = vyradny;
        var pr = Doklad<Prijemka>(1, new DateTime(2018, 6, 1));
        var vy = Doklad<Vydejka>(1, new DateTime(2018, 7, 1));
        Radek(pr, zl, 5, "01", 100, sklad: sklad);
        Radek(vy, zl, 2, "80", 100, sklad: sklad);
        Radek(pr, vyprodany, 2, "01", 50, sklad: sklad);
        Radek(vy, vyprodany, 2, "80", 50, sklad: sklad);
        Radek(pr, Kex, 4, "01", 1000, sklad: sklad);
        Radek(Doklad<Prijemka>(2, new DateTime(2019, 1, 10)), zl, 10, "01", 100, sklad: sklad);
        Radek(Doklad<Prijemka>(3, new DateTime(2018, 12, 31, 10, 0, 0)), zl, 1, "01", 100, sklad: sklad);
        S.CommitChanges();

        God("OpravZlosyny");

        var ps = Assert.Single(Nove<Prijemka>(), p => p.Rada == rada);
        Assert.Equal(new DateTime(2018, 12, 31), ps.Datum);
        Assert.Equal(new[] { "ZL01 Z1 -4 -400", "DM3 8 4 400" }, ps.PohybyProduktu.Select(p => $"{p.Produkt.Kod} {p.Sklad.Kod} {p.Mnozstvi} {p.CastkaNaklad}"));
        Assert.Equal("8", sluzba.MS.Kod);
        Assert.Equal("3", zl.MS.Kod);
        Assert.Contains("Pocet vět celkem1", File.ReadAllText(@"c:\zrus\ZlosyniSolrozo.log"));
    }

    [Fact]
    public void OpravZlosyny_bez_drobneho_materialu_nebo_pri_chybe_nic_nezapise_a_oznami_to()
    {
        // The first run has no product named Drobný materiál ZL 3. The second run has it, but
        // renaming movement kind 01 to 02 makes it fail. Either way no PS receipt is written.
        var rada = Rada<Prijemka>("PS", 2018);
        var sklad = new Sklad(S) { Kod = "Z1", Skupina = new SkupinaSkladu(S) { Kod = "G" } };
        Radek(Doklad<Prijemka>(1, new DateTime(2018, 6, 1)), Novy("ZL01", ms: "3"), 5, "01", 100, sklad: sklad);
        S.CommitChanges();

        God("OpravZlosyny");
        Assert.Equal("Nenalezena položka Drobný materiál ZL 3", PosledniZprava);
        Assert.DoesNotContain(Nove<Prijemka>(), p => p.Rada == rada);

        Novy("DM3", "Drobný materiál ZL 3");
        DP("01").Kod = "02";
        S.CommitChanges();
        God("OpravZlosyny");
        Assert.Contains("Neočekávaná chyba při načtení: ", PosledniZprava);
        Assert.DoesNotContain(Nove<Prijemka>(), p => p.Rada == rada);
    }

    [Fact]
    public void OpravZlosyny_odmitne_bez_rady_PS_roku_2018()
    {
        // Without a PS series in accounting year 2018, the routine stops before writing anything.
        God("OpravZlosyny");

        Assert.Equal("Nenalezena řada pro kod PS", PosledniZprava);
        Assert.Empty(Nove<Prijemka>());
    }

    [Fact]
    public void OpravZlosyny2_vynuluje_naklady_ZL_po_roce_2018()
    {
        // Lines of ZL01 and 80.001 on 2019 receipts lose both unit and total cost. A non-stock
        // line, a 2018 line and a Kex line keep their cost of 100.
        var zl = Novy("ZL01");
        var sluzba = Novy("80.001");
        var pr2019 = Doklad<Prijemka>(1, new DateTime(2019, 2, 1));
        var pr2018 = Doklad<Prijemka>(2, new DateTime(2018, 12, 31));
        var nulovane = new[] { Radek(pr2019, zl, 2, "01", 100), Radek(pr2019, sluzba, 1, "01", 50) };
        var neskladovy = Radek(pr2019, zl, 1, "01", 100);
        neskladovy.NeskladovyPohyb = true;
        var ponechane = new[] { Radek(pr2018, zl, 1, "01", 100), Radek(pr2019, Kex, 1, "01", 100), neskladovy };
        S.CommitChanges();

        God("OpravZlosyny2");

        Assert.All(nulovane, p => Assert.Equal((0m, 0m), (p.CenaNaklad, p.CastkaNaklad)));
        Assert.All(ponechane, p => Assert.Equal(100m, p.CenaNaklad));
    }
}
