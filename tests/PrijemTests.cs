/*
 * Drives the FormPrijemProtektoru dialog and the "Příjem KEX", "Přijemka na kostry" and "Doplnit
 * cenu protektoru" menu actions, then checks the saved Prijemka, Serie and VyrobniZakazka objects
 * and the print list. Each test fills controls by name with Vypln, presses buttons with Stiskni
 * and reads back objects created in the test with Nove. The private helpers OtevriPrijem,
 * VyplnKostru, PrijemkaNaKostry, Radek and Ocen prepare the shared starting points. The pricing
 * tests call BLSolrozo.NastavVyrobniCenuProtektoru directly on one row and compare its price,
 * discount and amount fields.
 */
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
using Aplex.Framework;

namespace Alvilia.ZalriVel.Testy;

public class PrijemTests : Hostitel
{
    /// <summary>
    /// Opens the dialog from the production-order book and fails unless the active form is
    /// FormPrijemProtektoru. The book is handed back so callers can check its reload flag after the
    /// dialog closes.
    /// </summary>
    private FormPrijemProtektoru OtevriPrijem(out FormKniha kniha)
    {
        kniha = Kniha<VyrobniZakazka>();
        Menu(kniha, "Příjem protektorů");
        return Assert.IsType<FormPrijemProtektoru>(Aktualni);
    }

    private void VyplnKostru(AXForm form)
    {
        Vypln(form, "kostraProduktLookup", Dej<Produkt>("40.113.001"));
        Vypln(form, "kostraDezenLookup", S.Query<PripustnaHodnotaParametruProduktu>().First());
    }

    [Fact]
    public void Prijem_protektoru_z_knihy_zakazek_vytvori_prijemku_serie_a_zakazku()
    {
        var form = OtevriPrijem(out var kniha);
        Vypln(form, "LookupSubjekt", Dej<Firma>("ODB1"));
        Vypln(form, "skladLookup", Dej<Sklad>("1"));
        VyplnKostru(form);
        Assert.Equal("315/80 R22,5 DR1", form.DejOvladac("TxtBoxProtektorNazev").Data);
        // The three count spins are set to 1, 2 and 3. The six rows expected below follow from
        // them: one row tagged 1, two tagged 2 and three tagged 3, each with quantity 1.
        Vypln(form, "PocetVyrobkuSpin", 1);
        Vypln(form, "SpinPocetVyrobku1", 2);
        Vypln(form, "SpinPocetVyrobku2", 3);
        Vypln(form, "checkboxZalozitZakazku", true);
        Stiskni(form, "ButtonZapsat");

        var prijemka = Assert.Single(Nove<Prijemka>());
        Assert.Equal("PR", prijemka.Rada.Rada);
        var zakazka = Assert.Single(Nove<VyrobniZakazka>());
        Assert.Same(zakazka, prijemka.Zakazka);
        Assert.Same(Dej<Firma>("ODB1"), zakazka.Odberatel);
        // RezervaInt records which spin produced each series, so the sequence repeats each spin's
        // number as many times as its count.
        Assert.Equal(new[] { 1, 2, 2, 3, 3, 3 }, prijemka.PohybyProduktu.Select(p => p.Serie.RezervaInt));
        Assert.All(prijemka.PohybyProduktu, p => Assert.Equal(("40.113.001", 1.0, "1", "DR1"),
            (p.Produkt.Kod, p.Mnozstvi, p.Sklad.Kod, p.Serie.HodnotyParametru.Single().HodnotaVybrana.Hodnota)));
        Assert.Equal("*DR1* C3", prijemka.PohybyProduktu.Last().Poznamka);
        // Six distinct Serie objects for six rows means every received piece gets a series of its
        // own, rather than one series per spin.
        Assert.Equal(6, prijemka.PohybyProduktu.Select(p => p.Serie).Distinct().Count());
        // Labels are printed although checkboxVytisknoutStitky is never touched here, so the box
        // starts checked. The third test clears it to stop the print.
        Assert.Equal("Štítky příjemky: PR1", Assert.Single(SupervisorCore.Tisky));
        // The book that opened the dialog is flagged to reload when it is activated again, so the
        // new order shows there after the dialog closes.
        Assert.True(kniha.ReloadRequestWhenActivated);
        Assert.True(form.Zavren);
    }

    [Fact]
    public void Prijem_protektoru_nabizi_jen_kostry_KEX_a_dezeny_SOLROZO()
    {
        var jinyVyrobce = Dej<Vyrobce>("113");
        // Adds a profile value from maker 113 and a width value from SOLROZO. The lookup
        // assertions below expect neither of them, so the pattern list is limited to profile
        // values that belong to SOLROZO.
        new PripustnaHodnotaParametruProduktu(S) { Parametr = Dej<ParametrProduktu>("profile"), Hodnota = "CIZI", Vyrobce = jinyVyrobce };
        new PripustnaHodnotaParametruProduktu(S) { Parametr = Dej<ParametrProduktu>("width"), Hodnota = "315", Vyrobce = Dej<Vyrobce>("SOLROZO") };
        S.CommitChanges();
        var form = OtevriPrijem(out _);

        // The carcass lookup offers only 40.113.001, and the pattern lookup offers only DR1.
        Assert.Equal(new[] { "40.113.001" }, ((AXLookUpControl)form.DejOvladac("kostraProduktLookup")).DejSeznam().Select(x => ((Produkt)x).Kod));
        Assert.Equal(new[] { "DR1" }, ((AXLookUpControl)form.DejOvladac("kostraDezenLookup")).DejSeznam().Select(x => x.ToString()));
    }

    [Fact]
    public void Prijem_protektoru_bez_zadani_nic_neprijme_a_bez_zaskrtnuti_netiskne_ani_nezaklada_zakazku()
    {
        var form = OtevriPrijem(out _);
        VyplnKostru(form);
        // The first press has no subject (LookupSubjekt is left empty), so nothing is saved and
        // the dialog stays open.
        Stiskni(form, "ButtonZapsat");
        Assert.Empty(Nove<Prijemka>());
        Assert.False(form.Zavren);

        Vypln(form, "LookupSubjekt", Dej<Firma>("ODB1"));
        // Clearing the print box and leaving the order box unchecked means the second save prints
        // nothing and creates no order.
        Vypln(form, "checkboxVytisknoutStitky", false);
        Stiskni(form, "ButtonZapsat");
        // With the counts left at their defaults, the receipt has exactly one movement row.
        Assert.Single(Assert.Single(Nove<Prijemka>()).PohybyProduktu);
        Assert.Empty(Nove<VyrobniZakazka>());
        Assert.Empty(SupervisorCore.Tisky);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Prijem_protektoru_bez_rady_strediska_oznami_chybu_a_nic_neulozi(bool uzivatelBezRole)
    {
        // Both runs point the centre's PR series code at a series that does not exist. When the
        // logged-in user has no Role, the expected message shows an empty code instead of "XX".
        Dej<Stredisko>("S1").KodRadyPR = "XX";
        if (uzivatelBezRole)
            Uzivatel.PrihlasenehyUzivatel.Role = null;
        var form = OtevriPrijem(out _);
        Vypln(form, "LookupSubjekt", Dej<Firma>("ODB1"));
        VyplnKostru(form);
        Vypln(form, "checkboxZalozitZakazku", true);
        Stiskni(form, "ButtonZapsat");

        Assert.Equal($"Nenalezena řada pro příjemky s kódem {(uzivatelBezRole ? "" : "XX")}{Environment.NewLine}", PosledniZprava);
        Assert.False(form.Zavren);
        // After the error, neither the receipt nor any series created for it is kept.
        Assert.Empty(Nove<Prijemka>());
        Assert.Empty(Nove<Serie>());

        // Restoring the code and the role lets the same open dialog save on a second press, so the
        // values filled in earlier survive the failed attempt.
        Dej<Stredisko>("S1").KodRadyPR = "PR";
        Uzivatel.PrihlasenehyUzivatel.Role = Dej<Role>("VYROBA");
        Stiskni(form, "ButtonZapsat");
        Assert.True(form.Zavren);
        Assert.Single(Nove<VyrobniZakazka>());
    }

    [Fact]
    public void Prijem_KEX_z_knihy_prijemek_otevre_prijem_protektoru()
    {
        var kniha = Kniha<Prijemka>();
        Menu(kniha, "Příjem KEX");
        // Opened from the receipt book, the same dialog keeps that book in formkreloadu.
        Assert.Same(kniha, Assert.IsType<FormPrijemProtektoru>(Aktualni).formkreloadu);
    }

    /// <summary>
    /// Commits order VZ1 for ODB1 and opens a new receipt for it from the order book. The next
    /// tests share this starting point.
    /// </summary>
    private FormDokladPrijemka PrijemkaNaKostry()
    {
        var zakazka = new VyrobniZakazka(S) { Kod = "VZ1", Odberatel = Dej<Firma>("ODB1") };
        S.CommitChanges();
        Menu(Kniha<VyrobniZakazka>(zakazka), "Přijemka na kostry");
        return Assert.IsType<FormDokladPrijemka>(Aktualni);
    }

    [Fact]
    public void Prijemka_na_kostry_otevre_novou_prijemku_zakazky()
    {
        var form = PrijemkaNaKostry();
        Assert.Equal("VZ1", form.Doklad.Zakazka.Kod);
        Assert.Equal("PR", form.Doklad.Rada.Rada);
        Assert.Equal(TypPraceSDatyEnum.NovyZaznam, form.StavEditace);
    }

    [Fact]
    public void Prijem_KEX_na_prijemce_pridava_kostry_a_opakuje_dialog()
    {
        var form = PrijemkaNaKostry();
        var dialogy = 0;
        // UzivatelDialogu acts as the user for each modal dialog the action opens. The counter
        // records how many times it ran.
        AXForm.UzivatelDialogu = dialog =>
        {
            dialogy++;
            VyplnKostru(dialog);
            // Spin 2 takes the round number, so round one asks for one piece of the third kind and
            // round two asks for two.
            Vypln(dialog, "SpinPocetVyrobku2", dialogy);
            Vypln(dialog, "skladLookup", Dej<Sklad>("2"));
            Stiskni(dialog, dialogy == 1 ? "ButtonStorno" : "ButtonZapsat");
        };
        Menu(form, "Příjem KEX");

        // Exactly two rounds run: the first is cancelled and the second is confirmed.
        Assert.Equal(2, dialogy);
        // The expected sequence reads as round one giving 1,3 and round two giving 1,3,3, with
        // spin 2 adding as many 3s as its value.
        Assert.Equal(new[] { 1, 3, 1, 3, 3 }, form.Doklad.PohybyProduktu.Select(p => p.Serie.RezervaInt));
        // Store 2, chosen in the dialog, ends up on every added row.
        Assert.All(form.Doklad.PohybyProduktu, p => Assert.Equal("2", p.Sklad.Kod));
        Assert.Equal(5, form.Doklad.PohybyProduktu.Select(p => p.Serie).Distinct().Count());
    }

    [Fact]
    public void Prijem_KEX_na_prijemce_bez_kostry_nic_neprida()
    {
        var form = PrijemkaNaKostry();
        // Cancelling without choosing a carcass leaves the receipt without rows.
        AXForm.UzivatelDialogu = dialog => Stiskni(dialog, "ButtonStorno");
        Menu(form, "Příjem KEX");
        Assert.Empty(form.Doklad.PohybyProduktu);
    }

    /// <summary>
    /// Every row has quantity 2, so a priced row's amount is its price times 2.
    /// </summary>
    private PohybProduktu Radek(Doklad doklad, string produkt, string dp, decimal cena = 0)
    {
        var radek = new PohybProduktu(S) { Produkt = Dej<Produkt>(produkt), Mnozstvi = 2, DP = Dej<DruhPohybuMaterialu>(dp), CenaNaklad = cena };
        doklad.PohybyProduktu.Add(radek);
        return radek;
    }

    [Fact]
    public void Doplnit_cenu_protektoru_na_prijemce_ocenuje_jen_vyrobu_bez_ceny()
    {
        var form = PrijemkaNaKostry();
        var vyroba = Radek(form.Doklad, "20.113.001", "20");
        var ocenena = Radek(form.Doklad, "20.113.001", "20", 100);
        var prijem = Radek(form.Doklad, "20.113.001", "01");
        // The three rows differ in one respect each: an unpriced row of movement kind "20", a row
        // of kind "20" already priced at 100, and an unpriced row of kind "01".
        Menu(form, "Doplnit cenu protektoru");

        // 5600 = 2800 × quantity 2. The priced row also gets discount 65 and the fixed-price flag.
        Assert.Equal((2800m, 5600m, 65f, true), (vyroba.CenaNaklad, vyroba.CastkaNaklad, vyroba.Sleva, vyroba.PevnaCenaNaklad));
        // Only the unpriced kind-"20" row changes: the row already at 100 keeps its price, and the
        // kind-"01" row stays at 0.
        Assert.Equal(100m, ocenena.CenaNaklad);
        Assert.Equal(0m, prijem.CenaNaklad);
    }

    [Fact]
    public void Doplnit_cenu_protektoru_na_prevodce()
    {
        // A transfer document needs its own series in the current accounting year before the
        // book's "Nový" action can create one.
        var rada = new RadaDokladu(S) { Rada = "PV", TypDokladu = SupervisorAlviliaCore.DejDataInfo(typeof(Prevodka), S), UcetniRok = UcetniRok.AktualniRok };
        S.CommitChanges();
        Menu(Kniha<Prevodka>(), "Nový");
        var form = Assert.IsType<FormDokladPrevodka>(Aktualni);
        var vyroba = Radek(form.Doklad, "20.113.001", "20");
        var jiny = Radek(form.Doklad, "20.113.001", "80");
        Menu(form, "Doplnit cenu protektoru");

        Assert.Equal(2800m, vyroba.CenaNaklad);
        // On the transfer the kind-"20" row is priced the same way, while the kind-"80" row stays
        // at 0.
        Assert.Equal(0m, jiny.CenaNaklad);
    }

    /// <summary>
    /// Creates a product with the given code and name, gives it price 4000 in the first price list,
    /// then prices a one-piece row on a new receipt directly and returns that row.
    /// </summary>
    private PohybProduktu Ocen(string kod, string nazev)
    {
        var protektor = new Produkt(S) { Kod = kod, Nazev = nazev };
        new CenaProduktu(S) { Produkt = protektor, CenikNaObdobi = S.Query<CenikNaObdobi>().First(), Cena = 4000m };
        S.CommitChanges();
        var radek = new PohybProduktu(S) { Produkt = protektor, Mnozstvi = 1 };
        new Prijemka(S).PohybyProduktu.Add(radek);
        BLSolrozo.NastavVyrobniCenuProtektoru(radek);
        return radek;
    }

    [Theory]
    [InlineData("215/75 R17,5", 4500, 50)]
    [InlineData("11 R20", 4500, 50)]
    [InlineData("315/70 R22,5", 5000, 50)]
    [InlineData("275/70 R22,5", 3200, 0)]
    public void Cena_protektoru_21_podle_rafku(string rozmer, decimal cena, float sleva)
    {
        // For a 21.* code the rim size in the name decides the price, so the list price of 4000 is
        // ignored. For example, 4500 with discount 50 gives CastkaVynos = round(4500 × 50 / 100,
        // 2) = 2250.
        var radek = Ocen("21.113.001", rozmer + " DR1");
        Assert.Equal((cena, sleva), (radek.CenaVynos, radek.Sleva));
        Assert.Equal(AXMath.Round(cena * (100 - (decimal)sleva) / 100, 2), radek.CastkaVynos);
    }

    [Theory]
    [InlineData("AB")]
    [InlineData(null)]
    public void Cena_protektoru_s_kratkym_nebo_zadnym_kodem_podle_ceniku(string kod)
    {
        // With code "AB" or no code at all, the size rule does not apply: the list price 4000 is
        // used with discount 65.
        var radek = Ocen(kod, "315/80 R22,5 DR1");
        Assert.Equal((4000m, 65f), (radek.CenaVynos, radek.Sleva));
    }

    [Fact]
    public void Cena_protektoru_bez_ceniku_z_posledni_prijemky_jinak_rozpracovany_doklad()
    {
        // A name without a size and no earlier receipt of the product leave the cost at 0 and mark
        // the document as JeRozpracovan.
        var nezname = Ocen("21.113.009", "bez rozměru");
        Assert.Equal(0m, nezname.CenaNaklad);
        Assert.True(nezname.Doklad.JeRozpracovan);

        var rada = S.Query<RadaDokladu>().First(r => r.Rada == "PRP");
        // Two earlier PRP receipts, dated two days and one day ago, hold kind-"20" rows of the
        // same product at 1500 and 1700.
        foreach (var (datum, cena) in new[] { (DateTime.Today.AddDays(-2), 1500m), (DateTime.Today.AddDays(-1), 1700m) })
        {
            var starsi = (Prijemka)Doklad.Poridit(rada);
            starsi.Datum = datum;
            Radek(starsi, "21.113.009", "20", cena);
        }
        S.CommitChanges();
        var radek = new PohybProduktu(S) { Produkt = nezname.Produkt, Mnozstvi = 1 };
        new Prijemka(S).PohybyProduktu.Add(radek);
        BLSolrozo.NastavVyrobniCenuProtektoru(radek);
        // The newer receipt wins: cost 1700 with no discount, and this time the document is not
        // marked.
        Assert.Equal((1700m, 0f, false), (radek.CenaNaklad, radek.Sleva, radek.Doklad.JeRozpracovan));
    }
}
