/*
 * Checks the ServisniZakazka module: the tasks that open its books and card, the card actions that
 * issue documents, the "Typ" state menu, the lookups and grouping, and the
 * SestavaPrehledPraceServis report. The helper Rada creates a document series for one accounting
 * year. Karta opens the order card, and Vystav issues a document by menu caption, saves it, closes
 * the detail form and returns the document. The report tests add DodaciList rows with Radek and
 * set filters through Mnozstvi, then compare summed quantities. The quantities are powers of two,
 * so each sum shows which rows passed.
 */
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
using Alvilia.Aplikace.Solrozo.Sestavy;
using Aplex.Framework;
using Aplex.Framework.Application;

namespace Alvilia.ZalriVel.Testy;

public class ServisTests : Hostitel
{
    /// <summary>
    /// The accounting year whose code is the current calendar year.
    /// </summary>
    private UcetniRok Rok => Dej<UcetniRok>(DateTime.Today.Year.ToString());

    /// <summary>
    /// The series Kod joins the series letters and the year code, so
    /// Rada&lt;FakturaVystavena&gt;("FV", loni) yields Kod "FVloni", while Rada stays "FV".
    /// </summary>
    private RadaDokladu Rada<T>(string kod, UcetniRok rok) where T : Doklad =>
        new(S) { Kod = kod + rok.Kod, Rada = kod, TypDokladu = Dej<DataInfo>(typeof(T).Name), UcetniRok = rok };

    /// <summary>
    /// Opens the card through its task, shows it, then focuses the given order so menu actions act
    /// on it.
    /// </summary>
    private static KartaZakazkySolrozoForm Karta(ServisniZakazka zakazka)
    {
        var karta = (KartaZakazkySolrozoForm)new KartaZakazkyTask().RunEx().Result;
        karta.Show();
        karta.FocusedDataObject = zakazka;
        return karta;
    }

    /// <summary>
    /// Expects the action to open a document detail form for T, saves it and closes it. The result
    /// is the saved document, so callers can check its series and links.
    /// </summary>
    private static T Vystav<T>(AXForm form, string akce) where T : Doklad
    {
        Menu(form, akce);
        var detail = Assert.IsAssignableFrom<FormDoklad<T>>(Aktualni);
        Menu(detail, "Uložit");
        detail.Close();
        return Assert.IsType<T>(detail.Doklad);
    }

    [Fact]
    public void J11_ulohy_otevrou_formulare_na_svych_datech()
    {
        var zl = new ZakazkovyList(S) { Kod = "ZL1" };
        var cenik = new CenikZL(S) { Kod = "C1" };
        var vozidlo = new Vozidlo(S) { Kod = "1B2 3456" };
        var zakazka = new ServisniZakazka(S) { Kod = "Z1", SPZ = "1B2 3456", ZakazkovyList = zl };
        // Of the three movements, only the one tied to this servis order should be reachable from
        // the servis book, which is expected to list just Z1.
        new PohybProduktu(S) { Zakazka = zakazka };
        new PohybProduktu(S) { Zakazka = new VyrobniZakazka(S) { Kod = "V1" } };
        new PohybProduktu(S);
        S.CommitChanges();

        FormData Otevri(Uloha uloha)
        {
            var form = (FormData)uloha.RunEx().Result;
            form.Show();
            return form;
        }
        Assert.Equal(new object[] { zakazka }, ((FormKniha)Otevri(new knihaServisniZakazka())).Seznam);
        Assert.Equal(new object[] { zl }, ((FormKniha)Otevri(new KnihaZakazkovychListu())).Seznam);
        Assert.Equal(new object[] { cenik }, ((FormKniha)Otevri(new CiselnikCenikuZL())).Seznam);
        Assert.Equal(new object[] { vozidlo }, ((FormKniha)Otevri(new CiselnikVozidel())).Seznam);
        Assert.Equal(typeof(ZakazkovyList), Otevri(new KartaZakazkovehoListu()).DataType);
        var karta = Assert.IsType<KartaZakazkySolrozoForm>(Otevri(new KartaZakazkyTask()));
        Assert.IsType<ChovaniZakazekSolrozo>(karta.Chovani);
    }

    [Fact]
    public void J12_akce_karty_vystavi_doklady_zakazky()
    {
        var zakazka = new ServisniZakazka(S) { Kod = "Z1", Stredisko = Dej<Stredisko>("S1") };
        Rada<ObjednavkaDosla>("OD", Rok);
        S.CommitChanges();
        var karta = Karta(zakazka);

        // "Příjezd nyní" sets today's arrival only while the card is in edit mode, which is why
        // "Upravit" runs first.
        Menu(karta, "Upravit");
        Menu(karta, "Příjezd nyní");
        Assert.Equal(DateTime.Today, zakazka.DatumPrijezdu?.Date);
        Menu(karta, "Uložit");
        var prijemka = Vystav<Prijemka>(karta, "Nová příjemka");
        var prace = Vystav<DodaciList>(karta, "Nový DL práce");
        prace.PohybyProduktu.Add(new PohybProduktu(S) { Produkt = Dej<Produkt>("OPRZ"), Mnozstvi = 1, Zakazka = zakazka });
        S.CommitChanges();
        var prodej = Vystav<DodaciList>(karta, "Nový DL prodej");
        var faktura = Vystav<FakturaVystavena>(karta, "Fakturovat");
        var objednavka = Vystav<ObjednavkaDosla>(karta, "Nová objednávka došlá");

        Assert.Equal(("PR", "Z1"), (prijemka.Rada.Rada, prijemka.Zakazka?.Kod));
        Assert.Equal(("DL", "Z1", "Servis"), (prace.Rada.Rada, prace.Zakazka?.Kod, prace.DopravniDispozice));
        Assert.Equal(("DL", "Z1", "Prodej"), (prodej.Rada.Rada, prodej.Zakazka?.Kod, prodej.DopravniDispozice));
        Assert.Equal(("FV", faktura), (faktura.Rada.Rada, prace.SkupinaFaktury));
        Assert.Equal(("OD", "Z1"), (objednavka.Rada.Rada, objednavka.Zakazka?.Kod));
        // The five documents are created in the order the actions ran.
        Assert.Equal(new Doklad[] { prijemka, prace, prodej, faktura, objednavka }, Nove<Doklad>());
    }

    [Fact]
    public void J12_prijezd_jen_pri_editaci_prijemka_a_objednavka_jen_pri_prohlizeni()
    {
        var zakazka = new ServisniZakazka(S) { Kod = "Z1", Stredisko = Dej<Stredisko>("S1") };
        S.CommitChanges();
        var hledacek = new FormKniha<ServisniZakazka> { FormJakoHledacek = true };
        hledacek.Show();
        // A book opened as a lookup offers no "Nová příjemka".
        Assert.DoesNotContain(hledacek.DejMenu(), m => m.Caption == "Nová příjemka");

        var kniha = Kniha<ServisniZakazka>(zakazka);
        Menu(kniha, "Příjezd nyní");
        var karta = Karta(zakazka);
        Menu(karta, "Příjezd nyní");
        // Neither the read-only book nor the card in view mode records an arrival.
        Assert.Null(zakazka.DatumPrijezdu);
        Menu(karta, "Upravit");
        Menu(karta, "Nová příjemka");
        Menu(karta, "Nová objednávka došlá");
        // In edit mode, the receipt and incoming-order actions open nothing: the card stays active
        // and no document exists.
        Assert.Same(karta, Aktualni);
        Assert.Empty(S.Vse<Doklad>(true));

        Menu(kniha, "Nový");
        var nova = (FormEditovatelneData)Aktualni;
        // A record opened with "Nový" is editable, so arrival can be set there.
        Menu(nova, "Příjezd nyní");
        Assert.NotNull(((ServisniZakazka)nova.Data).DatumPrijezdu);
    }

    [Fact]
    public void J12_doklady_v_radach_strediska_jinak_v_prvni_rade_roku()
    {
        Rada<DodaciList>("DL2", Rok);
        // Centre S2 names its own series PS and DL2. Centre S3 names none and falls back to PR and
        // DL.
        var vlastni = new ServisniZakazka(S) { Kod = "Z1", Stredisko = new Stredisko(S) { Kod = "S2", KodRadyPR = "PS", KodRadyDL = "DL2" } };
        var bezRad = new ServisniZakazka(S) { Kod = "Z2", Stredisko = new Stredisko(S) { Kod = "S3" } };
        S.CommitChanges();

        string Rady(ServisniZakazka zakazka)
        {
            var kniha = Kniha<ServisniZakazka>(zakazka);
            return $"{Vystav<Prijemka>(kniha, "Nová příjemka").Rada.Rada} {Vystav<DodaciList>(kniha, "Nový DL práce").Rada.Rada} "
                + Vystav<DodaciList>(kniha, "Nový DL prodej").Rada.Rada;
        }
        Assert.Equal("PS DL2 DL2", Rady(vlastni));
        Assert.Equal("PR DL DL", Rady(bezRad));
    }

    [Fact]
    public void J12_fakturovat_v_rade_roku_ukonceni_jen_nefakturovane_dodaci_listy()
    {
        // Last year ends the day before this year starts, and the order's DatumUkonceni is that
        // day, so the invoice is placed in last year's FV series.
        var loni = new UcetniRok(S) { Kod = "loni", DatumOd = Rok.DatumOd.AddYears(-1), DatumDo = Rok.DatumOd.AddDays(-1) };
        var fvLoni = Rada<FakturaVystavena>("FV", loni);
        var zakazka = new ServisniZakazka(S) { Kod = "Z1", Stredisko = Dej<Stredisko>("S1"), DatumUkonceni = loni.DatumDo };
        var drivejsi = new FakturaVystavena(S);
        DodaciList Dodaci(Zakazka z, FakturaVystavena f = null)
        {
            var dodaci = new DodaciList(S) { SkupinaFaktury = f };
            dodaci.PohybyProduktu.Add(new PohybProduktu(S) { Produkt = Dej<Produkt>("OPRZ"), Zakazka = z });
            return dodaci;
        }
        // The three notes are: an uninvoiced note of the order, a note of the order already
        // invoiced, and an uninvoiced note of another order Z2. Only the first one receives the
        // new invoice.
        var dodaci = new[] { Dodaci(zakazka), Dodaci(zakazka, drivejsi), Dodaci(new ServisniZakazka(S) { Kod = "Z2" }) };
        S.CommitChanges();

        var kniha = Kniha<ServisniZakazka>(zakazka);
        var faktura = Vystav<FakturaVystavena>(kniha, "Fakturovat");
        Assert.Same(fvLoni, faktura.Rada);
        Assert.Equal(new[] { faktura, drivejsi, null }, dodaci.Select(d => d.SkupinaFaktury));
        // A second invoicing finds no uninvoiced note, so no group changes.
        Vystav<FakturaVystavena>(kniha, "Fakturovat");
        Assert.Equal(new[] { faktura, drivejsi, null }, dodaci.Select(d => d.SkupinaFaktury));
    }

    [Fact]
    public void J13_typ_nastavi_stav_vybranym_zakazkam_a_ulozi()
    {
        var prijato = new StavZakazky(S) { Kod = "1", Nazev = "Přijato", Barva = 0x00FF00 };
        var hotovo = new StavZakazky(S) { Kod = "2", Nazev = "Hotovo", Barva = 0xFF0000 };
        var zakazky = new[] { "Z1", "Z2", "Z3" }.Select(k => new ServisniZakazka(S) { Kod = k, Stav = prijato }).ToArray();
        S.CommitChanges();

        var kniha = Kniha<ServisniZakazka>(zakazky[0], zakazky[1]);
        // The "Typ" menu lists every order state by name. Choosing one changes only the two
        // selected orders, and the third keeps its state.
        var typ = Assert.Single(kniha.DejMenuTabulky().OfType<AXMenu>(), m => m.Caption == "Typ");
        Assert.Equal(new[] { "Přijato", "Hotovo" }, typ.Items.Select(p => p.Caption));
        Menu(kniha, "Hotovo");
        Assert.Equal(new[] { "Z1", "Z2" }, S.Query<ServisniZakazka>().Where(z => z.Stav == hotovo).Select(z => z.Kod));
        Assert.Same(prijato, zakazky[2].Stav);
    }

    [Fact]
    public void J13_typ_jen_nad_vybranymi_radky_tabulky()
    {
        var zakazka = new ServisniZakazka(S) { Kod = "Z1" };
        S.CommitChanges();
        var kniha = Kniha<ServisniZakazka>(zakazka);
        bool MaTyp() => kniha.DejMenuTabulky().Any(m => m.Caption == "Typ");

        Assert.True(MaTyp());
        // In card view the menu disappears. Setting ReadOnly brings it back, and calling Vyber
        // removes it again.
        kniha.Tabulka.ViewerMode = AXViewerControl.ViewerModeEnum.Karty;
        Assert.False(MaTyp());
        kniha.ReadOnly = true;
        Assert.True(MaTyp());
        kniha.Vyber();
        Assert.False(MaTyp());
    }

    [Fact]
    public void J14_hledacky_zakazky()
    {
        var odberatel = Dej<Firma>("ODB1");
        var jina = new Firma(S) { Kod = "F2" };
        new Pobocka(S) { Kod = "P1" };
        new Osoba(S) { Kod = "O1", Firma = odberatel, VychoziVazba = new VazbaSubjektu { Nadsubjekt = odberatel } };
        new Osoba(S) { Kod = "O2", Firma = jina, VychoziVazba = new VazbaSubjektu { Nadsubjekt = jina } };
        new Osoba(S) { Kod = "O3" };
        var s1 = Dej<Stredisko>("S1");
        var zl1 = new ZakazkovyList(S) { Kod = "ZL1" };
        var zl2 = new ZakazkovyList(S) { Kod = "ZL2" };
        new BalicekZL(S) { Kod = "B1", Stredisko = s1, ZakazkovyList = zl1 };
        new BalicekZL(S) { Kod = "B2", ZakazkovyList = zl1 };
        new BalicekZL(S) { Kod = "B3", Stredisko = new Stredisko(S) { Kod = "S2" }, ZakazkovyList = zl1 };
        new BalicekZL(S) { Kod = "B4", Stredisko = s1, ZakazkovyList = zl2 };
        var zakazka = new ServisniZakazka(S) { Kod = "Z1", Odberatel = odberatel, Stredisko = s1, ZakazkovyList = zl1 };
        var bezStrediska = new ServisniZakazka(S) { Kod = "Z2", ZakazkovyList = zl2 };
        S.CommitChanges();

        var karta = Karta(zakazka);
        // Builds a space-joined, sorted list of the codes offered by the lookup for the given
        // member.
        string Seznam(ServisniZakazka z, string clen) => string.Join(" ", karta.DejHledacek(z, clen).Cast<Ciselnik>().Select(x => x.Kod).Order());
        // The customer lookup offers both firms and the branch P1.
        Assert.Equal("F2 ODB1 P1", Seznam(zakazka, "Odberatel"));
        // The representative must be a person of the order's customer, so only O1 is offered. The
        // submitter may be any person with a firm, so O3 is left out.
        Assert.Equal("O1", Seznam(zakazka, "ZastupceOdberatele"));
        Assert.Equal("O1 O2", Seznam(zakazka, "Zadavatel"));
        // Packages come from the order's ZL; B3 belongs to another centre and is hidden. Order Z2
        // has no centre, so B4 is shown although it belongs to S1.
        Assert.Equal("B1 B2", Seznam(zakazka, "Balicek"));
        Assert.Equal("B4", Seznam(bezStrediska, "Balicek"));
    }

    [Fact]
    public void J14_serializace_a_kategorizace_podle_podzakazek()
    {
        var sPodzakazkami = new TypZakazky(S) { Kod = "T1", MaPodzakazky = true };
        var rodic = new ServisniZakazka(S) { Kod = "Z1", Typ = sPodzakazkami };
        var dite = new ServisniZakazka(S) { Kod = "Z2", Typ = sPodzakazkami, Parent = rodic };
        new ServisniZakazka(S) { Kod = "Z3", Typ = new TypZakazky(S) { Kod = "T2" } };
        new ServisniZakazka(S) { Kod = "Z4" };
        S.CommitChanges();

        var kniha = Kniha<ServisniZakazka>(rodic);
        // An order that has sub-orders is serialised as "Rodic", and the child keeps the plain
        // type name.
        Assert.Equal("Rodic", kniha.Chovani.DejNazevSerializace(kniha.FocusedDataObject));
        Assert.Equal("ServisniZakazka", kniha.Chovani.DejNazevSerializace(dite));
        var info = Assert.IsType<AXKategorizaceInfoPodelTypu<Zakazka, Zakazka>>(kniha.Chovani.DejKategorizaci(kniha.Tabulka, null));
        var skupina = Assert.Single(info.Seskup(kniha.Seznam.Cast<Zakazka>()));
        // Grouping by type puts the parent and child under the type that has sub-orders.
        Assert.Same(sPodzakazkami, skupina.Key);
        Assert.Equal(new Zakazka[] { rodic, dite }, skupina);
    }

    /// <summary>
    /// Without a document given, each row gets its own servis delivery note DL 1 dated today.
    /// CenaVynos is 100 and CastkaVynos is 90 per piece, so 2 pieces give 180.
    /// </summary>
    private PohybProduktu Radek(double mnozstvi, Zakazka zakazka = null, Doklad doklad = null)
    {
        doklad ??= new DodaciList(S) { Rada = Dej<RadaDokladu>("DL"), Cislo = 1, Datum = DateTime.Today, DopravniDispozice = "Servis" };
        var radek = new PohybProduktu(S) { Produkt = Dej<Produkt>("OPRZ"), Stredisko = Dej<Stredisko>("S1"), Zakazka = zakazka, Mnozstvi = mnozstvi, CenaVynos = 100, CastkaVynos = 90 * (decimal)mnozstvi };
        doklad.PohybyProduktu.Add(radek);
        return radek;
    }

    private static FormSestavaPrehledPraceServis Sestava()
    {
        var form = (FormSestavaPrehledPraceServis)new SestavaPrehledPraceServis().RunEx().Result;
        form.Show();
        return form;
    }

    /// <summary>
    /// Reads a result row's public property by name through reflection, because the report's rows
    /// are only known as object.
    /// </summary>
    private static object Pole(object radek, string nazev) => radek.GetType().GetProperty(nazev).GetValue(radek);

    private static string Popis(object radek, params string[] pole) => string.Join(" ", pole.Select(p => Pole(radek, p)));

    /// <summary>
    /// Clears every filter, optionally applies one, refreshes the report, and returns the total
    /// Mnozstvi of its rows.
    /// </summary>
    private static double Mnozstvi(FormSestavaPrehledPraceServis form, string podminka = null, object hodnota = null, OperatorPodminkyEnum operatorPodminky = default)
    {
        form.Podminky.Seznam.ForEach(p => p.Vybrana = false);
        if (podminka != null)
            form.Podminky.Vyber(podminka, hodnota, operatorPodminky);
        Stiskni(form, "ButtonZobrazit");
        return form.Vysledek.Cast<object>().Sum(r => (double)Pole(r, "Mnozstvi"));
    }

    [Fact]
    public void J15_sestava_servisni_prace_v_obou_variantach()
    {
        var zakazka = new ServisniZakazka(S) { Kod = "Z1", ZakazkovyList = new ZakazkovyList(S) { Kod = "ZL1", Nazev = "Pneuservis" } };
        var prvni = Radek(2, zakazka);
        prvni.Doklad.Subjekt = Dej<Firma>("ODB1");
        Radek(1, zakazka, prvni.Doklad);
        S.CommitChanges();

        var form = Sestava();
        Stiskni(form, "ButtonZobrazit");
        var skupina = Assert.Single(form.Vysledek);
        // The two rows are grouped: quantity 2 + 1 = 3, 300 before discount, and 180 + 90 = 270
        // after.
        Assert.Equal("Pneuservis S1 OPRZ ks 3 300 270", Popis(skupina, "DruhZakazky", "StrediskoKod", "ProduktKod", "Jednotka", "Mnozstvi", "CastkaPredSlevou", "CastkaPoSleve"));
        Vypln(form, "Varianta", "Za řádek dokladu");
        Stiskni(form, "ButtonZobrazit");
        // The per-row variant lists each document row on its own, with customer, order code and
        // template name.
        Assert.Equal(new[] { "DL1 Autodoprava Brno s.r.o. 12345678 OPRZ 2 200 180 Z1 Pneuservis", "DL1 Autodoprava Brno s.r.o. 12345678 OPRZ 1 100 90 Z1 Pneuservis" },
            form.Vysledek.Cast<object>().Select(r => Popis(r, "Doklad", "OdberatelNazev", "OdberatelIco", "ProduktKod", "Mnozstvi", "CastkaPredSlevou", "CastkaVynos", "ZakazkaKod", "SablonaZakazky")));
    }

    [Fact]
    public void J15_jen_servisni_sluzby_z_dodacich_listu_v_obdobi()
    {
        var den = DateTime.Today;
        Radek(1).Doklad.Datum = den.AddDays(-5);
        Radek(2).Doklad.Datum = den.AddDays(5).AddHours(15);
        Radek(4).Doklad.Datum = den.AddDays(-6);
        Radek(8).Doklad.Datum = den.AddDays(6);
        Radek(16).Doklad.DopravniDispozice = "Prodej";
        Radek(32, doklad: new Prijemka(S) { Datum = den, DopravniDispozice = "Servis" });
        Radek(64).Produkt = Dej<Produkt>("20.113.001");
        // Excluded rows: 4 and 8 fall outside the period, 16 is a sale, 32 is on a receipt, 64 is
        // product 20.113.001, and 128 is a new service product in group 7. Only 1 + 2 = 3 remain,
        // in both variants.
        Radek(128).Produkt = new Produkt(S) { Kod = "S7", MS = new MaterialovaSkupina(S) { Kod = "7", SystemovyDruhProduktu = SystemovyDruhProduktuEnum.Sluzba } };
        S.CommitChanges();

        var form = Sestava();
        Vypln(form, "datetimeEditControlOdeDne", den.AddDays(-5).AddHours(12));
        Vypln(form, "datetimeEditControlPoDen", den.AddDays(5));
        Assert.Equal(3, Mnozstvi(form));
        Vypln(form, "Varianta", "Za řádek dokladu");
        Assert.Equal(3, Mnozstvi(form));
    }

    [Fact]
    public void J15_podminky_rovno_a_nerovno()
    {
        var f1 = Dej<Firma>("ODB1");
        var f2 = new Firma(S) { Kod = "F2", Nazev = "Druhá firma" };
        var pobocka = new Pobocka(S) { Kod = "P1", Nazev = "Pobočka Brno", PravniSubjekt = f1 };
        var zl1 = new ZakazkovyList(S) { Kod = "ZL1" };
        // OPRZ's supplier and the first document's subject are both the branch of ODB1, so filters
        // on ODB1 match row 1 through the branch's legal subject.
        Dej<Produkt>("OPRZ").Dodavatel = pobocka;
        Radek(1, new ServisniZakazka(S) { Kod = "Z1", ZakazkovyList = zl1 }).Doklad.Subjekt = pobocka;
        var druhy = Radek(2, new ServisniZakazka(S) { Kod = "Z2", ZakazkovyList = new ZakazkovyList(S) { Kod = "ZL2" } });
        druhy.Doklad.Subjekt = f2;
        druhy.Stredisko = new Stredisko(S) { Kod = "S2" };
        druhy.Produkt = new Produkt(S) { Kod = "SB", MS = Dej<MaterialovaSkupina>("8"), Dodavatel = f2 };
        S.CommitChanges();

        var form = Sestava();
        Vypln(form, "Varianta", "Za řádek dokladu");
        // The total is 1 + 2 = 3, so for each filter "not equal" must return 3 minus the "equal"
        // result. The tuple keeps the failing condition visible in the assertion message.
        foreach (var (podminka, hodnota, rovno) in new (string, object, double)[] { ("Stredisko", Dej<Stredisko>("S1"), 1),
            ("ProduktDodavatel", f1, 1), ("ProduktDodavatel", f2, 2), ("PohybOdberatel", f1, 1), ("PohybOdberatel", f2, 2), ("ZakazkaZL", zl1, 1) })
        {
            Assert.Equal((podminka, hodnota, rovno), (podminka, hodnota, Mnozstvi(form, podminka, hodnota, OperatorPodminkyEnum.Rovno)));
            Assert.Equal((podminka, hodnota, 3 - rovno), (podminka, hodnota, Mnozstvi(form, podminka, hodnota, OperatorPodminkyEnum.NeniRovno)));
        }
    }
}
