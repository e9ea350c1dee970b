/*
 * Tests the Zahájit výrobu, Opravy and Odvod výroby actions of the VyrobniPrikaz book by driving
 * forms through the Hostitel helpers Kniha, Menu, Vypln, Stiskni and Aktualni. PrijataKostra first
 * receives one Serie through BLSolrozo.VytvorPRkVZnaKostry. Prikaz builds a VyrobniPrikaz on such
 * a Serie and forces its Stav. Each test commits its setup before opening a form. Results are read
 * through Nove<T>, PosledniZprava, SupervisorCore.Tisky and the form's Zavren flag.
 */
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
using Aplex.Framework;

namespace Alvilia.ZalriVel.Testy;

public class VyrobaTests : Hostitel
{
    /// <summary>
    /// An expression-bodied property, so each use calls Dej again instead of caching one Produkt.
    /// </summary>
    private Produkt Kostra => Dej<Produkt>("40.113.001");
    /// <summary>
    /// First throws if no value DR1 exists, so the fixture data must contain it.
    /// </summary>
    private PripustnaHodnotaParametruProduktu Dezen => S.Query<PripustnaHodnotaParametruProduktu>().First(x => x.Hodnota == "DR1");

    /// <summary>
    /// Receives one piece of Kostra with Dezen into Sklad 1, with PocetCyklu 2. It commits and
    /// returns the Serie of the Prijemka's only row; Single throws if there is not exactly one row.
    /// zakazka may stay null.
    /// </summary>
    private Serie PrijataKostra(VyrobniZakazka zakazka = null)
    {
        var protokol = "";
        var prijemka = BLSolrozo.VytvorPRkVZnaKostry(Dej<Firma>("ODB1"), zakazka, "PR", DateTime.Today,
            new() { new DataProPrijemKosterSolrozo { Kostra = Kostra, Dezen = Dezen, Kusu = 1, PocetCyklu = 2, Sklad = Dej<Sklad>("1") } }, ref protokol);
        S.CommitChanges();
        return prijemka.PohybyProduktu.Single().Serie;
    }

    /// <summary>
    /// kniha is handed back so a test can check its state, such as ReloadRequestWhenActivated,
    /// after the form closes.
    /// </summary>
    private FormNovyVPnaProtektor ZahajVyrobu(out FormKniha kniha)
    {
        kniha = Kniha<VyrobniPrikaz>();
        Menu(kniha, "Zahájit výrobu");
        return Assert.IsType<FormNovyVPnaProtektor>(Aktualni);
    }

    [Fact]
    public void Zahajeni_vyroby_podle_stitku_serie_vytvori_prikaz_a_vydejku_kostry()
    {
        var zakazka = new VyrobniZakazka(S) { Kod = "VZ1", Odberatel = Dej<Firma>("ODB1") };
        var serie = PrijataKostra(zakazka);
        var form = ZahajVyrobu(out var kniha);
        // Entering the Serie's InterniCarovyKod fills the form from that Serie, as the expected
        // name in the next line shows.
        Vypln(form, "TxtBoxSerieIEAN", serie.InterniCarovyKod);
        Assert.Equal("315/80 R22,5 DR1", form.DejOvladac("TxtBoxProtektorNazev").Data);
        Stiskni(form, "ButtonZapsat");

        var vp = Assert.Single(Nove<VyrobniPrikaz>());
        Assert.Equal(("VPP", SystemovyStavVPEnum.Rozpracovan, "1"), (vp.Rada.Rada, vp.Stav.SystemovyStav, vp.NaSklad.Kod));
        var komponenta = Assert.Single(vp.Komponenty);
        Assert.Equal((Kostra, serie), (komponenta.Produkt, komponenta.Serie));
        var vyrobek = Assert.Single(vp.Vyrobky);
        Assert.Equal("20.113.001", vyrobek.Produkt.Kod);
        // The expected 2 equals the PocetCyklu passed in PrijataKostra, and the zakazka is the one
        // that PrijataKostra received with.
        Assert.Equal((2, "DR1", zakazka), (vyrobek.Serie.RezervaInt, vyrobek.Serie.HodnotyParametru.Single().Hodnota, vyrobek.Serie.Zakazka));
        var vydejka = Assert.Single(Nove<Vydejka>());
        Assert.Equal(("VYP", serie, DruhPrijemVydejEnum.Vydej), (vydejka.Rada.Rada, vydejka.PohybyProduktu.Single().Serie, vydejka.PohybyProduktu.Single().Strana));
        Assert.NotNull(zakazka.DatumZahajeni);
        // checkboxTiskKarty is left untouched here; the by-product test clears it and expects no
        // print record.
        Assert.Equal("VP1: VPP1", Assert.Single(SupervisorCore.Tisky));
        Assert.True(kniha.ReloadRequestWhenActivated);
        Assert.True(form.Zavren);
        // After the form closes, Aktualni must hold a fresh FormNovyVPnaProtektor, not the closed
        // one.
        Assert.NotSame(form, Assert.IsType<FormNovyVPnaProtektor>(Aktualni));
    }

    [Fact]
    public void Zahajeni_vyroby_podle_produktu_zalozi_chybejici_protektor_a_prikaz_na_kazdy_kus()
    {
        // Changed before the commit below; the test then types Kostra.Kod into the series field
        // and expects the product lookup to be filled.
        Kostra.DalsiCleneni = DalsiCleneniProduktu.Bez_dalsiho_cleneni;
        // A new DR2 value for which no protektor product exists yet, so the form is expected to
        // announce that one will be created.
        var dezen = new PripustnaHodnotaParametruProduktu(S) { Parametr = Dej<ParametrProduktu>("profile"), Hodnota = "DR2", Vyrobce = Dej<Vyrobce>("SOLROZO") };
        S.CommitChanges();
        var form = ZahajVyrobu(out _);
        Vypln(form, "TxtBoxSerieIEAN", Kostra.Kod);
        Assert.Same(Kostra, form.DejOvladac("kostraProduktLookup").Data);
        Vypln(form, "kostraDezenLookup", dezen);
        Assert.Equal("Položka protektoru bude založena", form.DejOvladac("TxtBoxProtektorNazev").Data);
        Vypln(form, "protektorSkladLookup", Dej<Sklad>("1"));
        Vypln(form, "LookupSubjekt", Dej<Firma>("ODB1"));
        // A count of 3 gives three VyrobniPrikaz and three Vydejka, checked below.
        Vypln(form, "PocetVyrobkuSpin", 3);
        Vypln(form, "checkboxTiskKarty", false);
        Stiskni(form, "ButtonZapsat");

        Assert.Equal(3, Nove<VyrobniPrikaz>().Count);
        Assert.Equal(3, Nove<Vydejka>().Count);
        // Single throws unless exactly one product with this Kod now exists.
        var protektor = S.Query<Produkt>().Single(p => p.Kod == "20.113.002");
        Assert.Equal(("315/80 R22,5 DR2", "20", "113", "ks"), (protektor.Nazev, protektor.Typ2.Kod, protektor.Vyrobce.Kod, protektor.Jednotka.Kod));
        // Every one of the three orders must point at the same new protektor, with ODB1 as the
        // Dodavatel of its product's Serie.
        Assert.All(Nove<VyrobniPrikaz>(), vp => Assert.Equal((protektor, Dej<Firma>("ODB1")), (vp.PrvniVyrobek, (Firma)vp.Vyrobky.Single().Serie.Dodavatel)));
        Assert.Empty(SupervisorCore.Tisky);
    }

    [Fact]
    public void Zahajeni_vyroby_odmita_neuplne_zadani_nevyrobni_sklad_a_kostru_bez_serie()
    {
        // Each click of ButtonZapsat reports one rule. Filling the missing fields one at a time
        // shows the next message: incomplete input, then the non-production Sklad 2, then the
        // missing Serie.
        var form = ZahajVyrobu(out _);
        Vypln(form, "kostraProduktLookup", Kostra);
        Stiskni(form, "ButtonZapsat");
        Assert.Equal("Nekompletní zadání", PosledniZprava);

        Vypln(form, "kostraDezenLookup", Dezen);
        Vypln(form, "protektorSkladLookup", Dej<Sklad>("2"));
        Stiskni(form, "ButtonZapsat");
        Assert.Equal("Kostra na nevýrobním skladu 2", PosledniZprava);

        Vypln(form, "protektorSkladLookup", Dej<Sklad>("1"));
        Stiskni(form, "ButtonZapsat");
        Assert.Equal("Nezadána série", PosledniZprava);
        Assert.Empty(Nove<VyrobniPrikaz>());
        // After a rejected save, no VyrobniPrikaz is created and the form stays open.
        Assert.False(form.Zavren);
    }

    [Fact]
    public void Zahajeni_vyroby_z_kostry_KVL_hleda_protektor_21()
    {
        var kvl = new Produkt(S) { Kod = "30.113.001", Vyrobce = Kostra.Vyrobce, Typ2 = Dej<Typ2Produktu>("30") };
        var protektor21 = new Produkt(S) { Kod = "21.113.001", Nazev = "315/80 R22,5 DR1 K", Vyrobce = Kostra.Vyrobce, Typ2 = Dej<Typ2Produktu>("21") };
        // Copies each parameter value of 20.113.001 onto both new products, so they carry the same
        // HodnotaText and HodnotaVybrana.
        foreach (var produkt in new[] { kvl, protektor21 })
            foreach (var hodnota in Dej<Produkt>("20.113.001").HodnotyParametru.ToList())
                produkt.HodnotyParametru.Add(new HodnotaParametruProduktu(S) { Parametr = hodnota.Parametr, HodnotaText = hodnota.HodnotaText, HodnotaVybrana = hodnota.HodnotaVybrana });
        S.CommitChanges();
        var form = ZahajVyrobu(out _);
        Vypln(form, "kostraProduktLookup", kvl);
        Vypln(form, "kostraDezenLookup", Dezen);
        // With the Typ2 30 product as Kostra, the name shown is that of the Typ2 21 product, not
        // 20.113.001.
        Assert.Equal("315/80 R22,5 DR1 K", form.DejOvladac("TxtBoxProtektorNazev").Data);
    }

    [Fact]
    public void Srot_odepise_kostru_a_vycisti_formular()
    {
        var serie = PrijataKostra();
        var form = ZahajVyrobu(out _);
        Vypln(form, "kostraSerieLookup", serie);
        // The Srot button writes off the Serie through one VYP Vydejka and clears both lookups
        // without creating a VyrobniPrikaz.
        Stiskni(form, "ButtonSrot");

        var radek = Assert.Single(Assert.Single(Nove<Vydejka>()).PohybyProduktu);
        Assert.Equal((serie, "VYP"), (radek.Serie, radek.Doklad.Rada.Rada));
        Assert.Null(serie.NaSklade);
        Assert.Equal("OK", PosledniZprava);
        Assert.Null(form.DejOvladac("kostraSerieLookup").Data);
        Assert.Null(form.DejOvladac("kostraProduktLookup").Data);
        Assert.Empty(Nove<VyrobniPrikaz>());
    }

    /// <summary>
    /// Each call creates another VZ1 zakazka and receives a new piece through PrijataKostra. It
    /// then builds the order with rada VPP and VYP and quantity 1. Stav is overwritten with the
    /// first StavVyrobnihoPrikazu that has the requested SystemovyStav.
    /// </summary>
    private VyrobniPrikaz Prikaz(SystemovyStavVPEnum stav)
    {
        var zakazka = new VyrobniZakazka(S) { Kod = "VZ1", Odberatel = Dej<Firma>("ODB1") };
        var protokol = "";
        BLSolrozo.VytvorVPnaProtektor(Dej<Sklad>("1"), Kostra, PrijataKostra(zakazka), Dezen, 1, Dej<Sklad>("1"), zakazka, null, Dej<Produkt>("20.113.001"), "VPP", "VYP", DateTime.Today, out var vp, ref protokol);
        vp.Stav = S.Query<StavVyrobnihoPrikazu>().First(x => x.SystemovyStav == stav);
        S.CommitChanges();
        return vp;
    }

    [Fact]
    public void Opravy_zapisou_pocty_oprav_na_prikaz_a_znovu_je_ukazou()
    {
        var vp = Prikaz(SystemovyStavVPEnum.Rozpracovan);
        var jiny = Prikaz(SystemovyStavVPEnum.Rozpracovan);
        // The book is opened on jiny, and entering vp.Cislo switches the form to vp, so the counts
        // must land on vp only.
        var kniha = Kniha<VyrobniPrikaz>(jiny);
        Menu(kniha, "Opravy");
        var form = Assert.IsType<FormOpravyProtektor>(Aktualni);
        Vypln(form, "TxtBoxCisloVP", vp.Cislo);
        Assert.Equal("315/80 R22,5 DR1", form.DejOvladac("TxtBoxProtektorNazev").Data);
        Vypln(form, "SpinPocetOpravA", 2);
        Vypln(form, "SpinPocetOpravD", 1);
        Vypln(form, "checkboxVytisknoutKartu", true);
        Stiskni(form, "ButtonZapsat");

        // Spin A becomes OPRZ 2 and spin D becomes OPRB 1, while OPRE and OPRP get 0. Only rows
        // with Strana PrijemNeboVydej are compared, in this order.
        Assert.Equal(new[] { ("OPRZ", 2.0), ("OPRE", 0), ("OPRP", 0), ("OPRB", 1) },
            vp.PozadavkyNaProdukt.Where(p => p.Strana == DruhPrijemVydejEnum.PrijemNeboVydej).Select(p => (p.Produkt.Kod, p.PotvrzeneMnozstvi)));
        // jiny keeps only the two requests that Prikaz left on it.
        Assert.Equal(2, jiny.PozadavkyNaProdukt.Count);
        Assert.Equal("SOLROZO - karta protektoru: VPP1", Assert.Single(SupervisorCore.Tisky));
        Assert.True(form.Zavren);

        // Reopening Opravy on vp shows the saved count again, and Storno returns to the book
        // without a new form.
        kniha.Vyber(vp);
        Menu(kniha, "Opravy");
        Assert.Equal(2, Aktualni.DejOvladac("SpinPocetOpravA").Data);
        Stiskni(Aktualni, "ButtonStorno");
        Assert.Same(kniha, Aktualni);
    }

    [Fact]
    public void Opravy_bez_produktu_opravy_nic_neulozi()
    {
        var vp = Prikaz(SystemovyStavVPEnum.Rozpracovan);
        // Renaming OPRP makes its lookup by code fail, so the save must stop with no request rows
        // added.
        Dej<Produkt>("OPRP").Kod = "OPRP-X";
        Menu(Kniha<VyrobniPrikaz>(), "Opravy");
        var form = Aktualni;
        Vypln(form, "TxtBoxCisloVP", vp.Cislo);
        Stiskni(form, "ButtonZapsat");

        Assert.Contains("Nenalezena položka patka - kód OPRP", PosledniZprava);
        Assert.Equal(2, vp.PozadavkyNaProdukt.Count);
        Assert.DoesNotContain(Nove<PozadavekNaProdukt>(), p => p.Strana == DruhPrijemVydejEnum.PrijemNeboVydej);
        Assert.False(form.Zavren);
    }

    [Theory]
    [InlineData("Opravy")]
    [InlineData("Odvod výroby")]
    public void Opravy_a_odvod_z_knihy_bez_vybraneho_prikazu_cekaji_na_cislo(string akce)
    {
        // The book is opened before the order exists, so nothing is selected and the form waits
        // for a number to be typed.
        var kniha = Kniha<VyrobniPrikaz>();
        var vp = Prikaz(SystemovyStavVPEnum.Realizovano);
        Menu(kniha, akce);
        var form = Aktualni;
        Assert.NotSame(kniha, form);
        Vypln(form, "TxtBoxCisloVP", vp.Cislo);
        Assert.Equal("315/80 R22,5 DR1", form.DejOvladac("TxtBoxProtektorNazev").Data);
    }

    [Fact]
    public void Odvod_vyroby_prijme_protektor_a_ukonci_prikaz()
    {
        var vp = Prikaz(SystemovyStavVPEnum.Realizovano);
        var jiny = Prikaz(SystemovyStavVPEnum.Realizovano);
        // The selected order has no Odberatel, so the name shown must come from vp's zakazka after
        // its number is entered.
        jiny.Zakazka.Odberatel = null;
        Menu(Kniha<VyrobniPrikaz>(jiny), "Odvod výroby");
        var form = Aktualni;
        Vypln(form, "TxtBoxCisloVP", vp.Cislo);
        Assert.Equal("Autodoprava Brno s.r.o.", form.DejOvladac("TxtBoxZakazkaOdberatel").Data);
        Vypln(form, "checkboxVytisknoutKartu", true);
        Stiskni(form, "ButtonZapsat");

        var prijemka = Assert.Single(Nove<Prijemka>(), p => p.Rada.Rada == "PRP");
        var radek = Assert.Single(prijemka.PohybyProduktu);
        // The PRP row carries the Serie of vp's product, a DP with Kod 20 and the cost 2800
        // expected by this test.
        Assert.Equal((vp.Vyrobky.Single().Serie, "20", 2800m), (radek.Serie, radek.DP.Kod, radek.CenaNaklad));
        Assert.NotNull(vp.DatumDokonceni);
        // Finishing the order also sets the zakazka's DatumUkonceni to the same value, while the
        // selected jiny stays unfinished.
        Assert.Equal(vp.DatumDokonceni, vp.Zakazka.DatumUkonceni);
        Assert.Null(jiny.DatumDokonceni);
        // Two print records, in this order.
        Assert.Equal(new[] { "VP2: VPP1", "VP1: VPP1" }, SupervisorCore.Tisky);
        Assert.True(form.Zavren);
        Assert.NotSame(form, Aktualni);
    }

    [Fact]
    public void Odvod_vyroby_odmita_prikaz_mimo_stav_realizovano_a_zmetek_uzavre_vyrobky()
    {
        var vp = Prikaz(SystemovyStavVPEnum.Rozpracovan);
        Menu(Kniha<VyrobniPrikaz>(vp), "Odvod výroby");
        // In the wrong Stav, Srot is refused with a message and the product row stays open.
        Stiskni(Aktualni, "ButtonSrot");
        Assert.Equal("VP ve stavu R - nelze zapsat", PosledniZprava);
        Assert.False(vp.Vyrobky.Single().Uzavreno);

        // The same open form is reused after Stav is changed to Realizovano. Srot then closes the
        // products and sets DatumDokonceni without creating a PRP Prijemka.
        vp.Stav = S.Query<StavVyrobnihoPrikazu>().First(x => x.SystemovyStav == SystemovyStavVPEnum.Realizovano);
        Stiskni(Aktualni, "ButtonSrot");
        Assert.True(vp.Vyrobky.Single().Uzavreno);
        Assert.NotNull(vp.DatumDokonceni);
        Assert.DoesNotContain(Nove<Prijemka>(), p => p.Rada.Rada == "PRP");
    }
}
