/*
 * Covers the product card's parameter-value lookups and jump, the menu that generates parameters
 * from categories, and a set of maintenance functions fetched by name from Supervisor.GodFunkce.
 * Products are built with Novy and given parameter rows with Radek; permitted values are built
 * with Pripustna and can be tied to a maker. Each maintenance test commits its setup, runs the
 * function, and then checks both the message left in PosledniZprava and the changed objects. The
 * product code matters: the functions pick what to touch from the code's first segment (for
 * example 21, 40, 50) and look up the maker from its middle segment.
 */
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
using Aplex.Framework;

namespace Alvilia.ZalriVel.Testy;

public class ProduktyTests : Hostitel
{
    const string Vygeneruj = "Vygeneruj podle zatřízení do kategorii";

    /// <summary>
    /// Runs the named maintenance function with no instance and no arguments.
    /// </summary>
    void God(string nazev) => Supervisor.GodFunkce[nazev].Invoke(null, null);

    PripustnaHodnotaParametruProduktu Pripustna(string parametr, string hodnota, Vyrobce vyrobce = null) =>
        new(S) { Parametr = Dej<ParametrProduktu>(parametr), Hodnota = hodnota, Vyrobce = vyrobce };

    /// <summary>
    /// The name copies the code. Typ2 is looked up only when a type code is given, otherwise it
    /// stays null.
    /// </summary>
    Produkt Novy(string kod, string typ2 = null, Vyrobce vyrobce = null, DalsiCleneniProduktu cleneni = DalsiCleneniProduktu.Ne) =>
        new(S) { Kod = kod, Nazev = kod, Typ2 = typ2 == null ? null : Dej<Typ2Produktu>(typ2), Vyrobce = vyrobce, DalsiCleneni = cleneni };

    HodnotaParametruProduktu Radek(Produkt produkt, string parametr, string text = null)
    {
        var radek = new HodnotaParametruProduktu(S) { Parametr = Dej<ParametrProduktu>(parametr), HodnotaText = text };
        produkt.HodnotyParametru.Add(radek);
        return radek;
    }

    static FormKarta<Produkt> Karta(Produkt produkt)
    {
        Menu(Kniha<Produkt>(produkt), "Otevřít");
        return Assert.IsType<FormKarta<Produkt>>(Aktualni);
    }

    /// <summary>
    /// The offered values are sorted, so the assertions do not depend on the lookup's own order.
    /// </summary>
    static List<string> Nabidka(FormData karta, HodnotaParametruProduktu radek) =>
        karta.DejHledacek(radek, "HodnotaVybrana").Cast<PripustnaHodnotaParametruProduktu>().Select(h => h.Hodnota).Order().ToList();

    [Fact]
    public void Hledacek_vybrane_hodnoty_nabizi_hodnoty_parametru_od_vyrobce_produktu()
    {
        Pripustna("profile", "DV1", Dej<Vyrobce>("113"));
        Pripustna("profile", "BEZ");
        Pripustna("width", "295");
        var disk = Novy("50.113.001", vyrobce: Dej<Vyrobce>("113"));
        var dezen = Radek(disk, "profile");
        var sirka = Radek(disk, "width");
        S.CommitChanges();

        var karta = Karta(disk);

        Assert.Same(disk, karta.Data);
        // For profile, the product's maker 113 narrows the list to DV1 and hides BEZ. Width has
        // only a value without a maker, and that value is offered.
        Assert.Equal(new[] { "DV1" }, Nabidka(karta, dezen));
        Assert.Equal(new[] { "295" }, Nabidka(karta, sirka));
    }

    [Fact]
    public void Hledacek_dezenu_u_serie_a_protektoru_nabizi_jen_SOLROZO_bez_vyrobce_jen_hodnoty_bez_vyrobce()
    {
        Pripustna("profile", "DV1", Dej<Vyrobce>("113"));
        Pripustna("profile", "BEZ");
        var kex = Dej<Produkt>("40.113.001");
        var dezenKex = Radek(kex, "profile");
        var serie = new Serie(S) { Produkt = kex, Cislo = "S1" };
        var dezenSerie = new HodnotaParametruProduktu(S) { Parametr = Dej<ParametrProduktu>("profile") };
        serie.HodnotyParametru.Add(dezenSerie);
        var bezVyrobce = Novy("KOLO");
        var dezenBez = Radek(bezVyrobce, "profile");
        S.CommitChanges();

        // The 40.* carcass card and the carcass's series both offer only DR1 and hide DV1 of maker
        // 113. The product without a maker gets only the maker-less BEZ.
        Assert.Equal(new[] { "DR1" }, Nabidka(Karta(kex), dezenKex));
        Menu(Kniha<Serie>(serie), "Otevřít");
        Assert.Equal(new[] { "DR1" }, Nabidka((FormData)Aktualni, dezenSerie));
        Assert.Equal(new[] { "BEZ" }, Nabidka(Karta(bezVyrobce), dezenBez));
    }

    [Fact]
    public void Skok_z_vybrane_hodnoty_otevre_jeji_kartu_z_parametru_nikam()
    {
        var radek = Dej<Produkt>("20.113.001").HodnotyParametru.First(h => h.Parametr.Kod == "profile");
        var karta = Karta(Dej<Produkt>("20.113.001"));

        // Jumping from HodnotaVybrana opens the card of the selected permitted value and makes it
        // the active form. Jumping from Parametr returns null and leaves a message.
        var detail = karta.Skoc(radek, "HodnotaVybrana");

        Assert.Same(radek.HodnotaVybrana, Assert.IsType<FormKarta<PripustnaHodnotaParametruProduktu>>(detail).Data);
        Assert.Same(detail, Aktualni);
        Assert.Null(karta.Skoc(radek, "Parametr"));
        Assert.Equal("Z Parametr není kam skočit", PosledniZprava);
    }

    [Fact]
    public void Vygeneruj_podle_zatrideni_doplni_karte_chybejici_parametry_kategorii()
    {
        var kex = Dej<Produkt>("40.113.001");
        var kategorie = new KategorieProduktu(S) { Kod = "PNEU" };
        // Category PNEU asks for width, season and tyretype, and width already exists on the
        // carcass.
        foreach (var parametr in new[] { "width", "season", "tyretype" })
            kategorie.Parametry.Add(new ParametrKategorie(S) { Parametr = Dej<ParametrProduktu>(parametr) });
        kex.Kategorie.Add(new ZatrideniProduktu(S) { Kategorie = kategorie });
        S.CommitChanges();

        Menu(Karta(kex), Vygeneruj);

        // The existing diameter, height and width stay, and season and tyretype are added. Width
        // is not added twice and keeps its value "315".
        Assert.Equal(new[] { "diameter", "height", "season", "tyretype", "width" }, kex.HodnotyParametru.Select(h => h.Parametr.Kod).Order());
        Assert.Equal("315", kex.HodnotyParametru.Single(h => h.Parametr.Kod == "width").Hodnota);
    }

    [Fact]
    public void Vygeneruj_podle_zatrideni_je_na_karte_jen_pro_cteni_zakazano()
    {
        // A card created directly with ReadOnly set; the generate action must be shown but
        // disabled.
        var karta = new FormKarta<Produkt> { Data = Dej<Produkt>("40.113.001"), ReadOnly = true };
        karta.Show();

        Assert.False(karta.MenuAkci.Single(m => m.Caption == Vygeneruj).Enabled);
    }

    [Fact]
    public void SolrozoZkontrolujKlicovaSlova_vypise_produkty_s_chybejicimi_rozmery()
    {
        // Keywords must contain the digits of width, height and diameter joined, with the comma
        // dropped. This product needs "31580225", which "315/80 R22,5" lacks, so it is listed.
        var pneu = Novy("20.113.002");
        pneu.KlicovaSlova = "315/80 R22,5";
        Radek(pneu, "width", "315");
        Radek(pneu, "height", "80");
        Radek(pneu, "diameter", "22,5");
        var disk = Novy("50.113.001");
        // "disk 2295" contains "22" + "95" from width 22 and diameter 9,5, so this disk passes.
        disk.KlicovaSlova = "disk 2295";
        Radek(disk, "width", "22");
        Radek(disk, "diameter", "9,5");
        // A product with no keywords fails on its width alone and is listed as "295".
        Radek(Novy("20.113.003"), "width", "295");
        S.CommitChanges();

        God("SolrozoZkontrolujKlicovaSlova");

        Assert.Equal($"20.113.002 | 31580225{Environment.NewLine}20.113.003 | 295{Environment.NewLine}", PosledniZprava);
    }

    [Fact]
    public void SolrozoZkontrolujKlicovaSlova_hlasi_ok_kdyz_vse_sedi()
    {
        // The seed data alone passes the check, so the message is just "ok".
        God("SolrozoZkontrolujKlicovaSlova");

        Assert.Equal("ok", PosledniZprava);
    }

    [Fact]
    public void DoplnVyrobceNaKarty_doplni_vyrobce_podle_kodu()
    {
        var kex = Novy("40.113.777");
        var neznamy = Novy("21.999.001");
        var jiny = Novy("50.113.001");
        var solrozo = Novy("30.113.002", vyrobce: Dej<Vyrobce>("SOLROZO"));
        S.CommitChanges();

        God("DoplnVyrobceNaKarty");

        // One success: 40.113.777 gets maker 113 from its middle segment. One error: no maker 999
        // exists for 21.999.001. The 50.* product is left alone, and a maker already set is kept.
        Assert.Equal("OK 1 Chyba 1", PosledniZprava);
        Assert.Same(Dej<Vyrobce>("113"), kex.Vyrobce);
        Assert.Null(neznamy.Vyrobce);
        Assert.Null(jiny.Vyrobce);
        Assert.Equal("SOLROZO", solrozo.Vyrobce.Kod);
    }

    [Fact]
    public void DoplnVyrobceNaDezenProtektory_doplni_SOLROZO_dezenum_protektoru()
    {
        var dezen = Pripustna("profile", "DR9");
        var dezenKostry = Pripustna("profile", "DK9");
        var protektor = Novy("21.113.001");
        Radek(protektor, "profile").HodnotaVybrana = dezen;
        var kex = Novy("40.113.002");
        Radek(kex, "profile").HodnotaVybrana = dezenKostry;
        S.CommitChanges();

        God("DoplnVyrobceNaDezenProtektory");

        // The pattern on the 21.* row gets SOLROZO and counts as the single success; the pattern
        // used on the 40.* carcass keeps no maker.
        Assert.Equal("OK 1 Chyba 0", PosledniZprava);
        Assert.Same(Dej<Vyrobce>("SOLROZO"), dezen.Vyrobce);
        Assert.Null(dezenKostry.Vyrobce);
    }

    [Fact]
    public void DoplnVyrobceNaDezenProtektory_odmitne_bez_SOLROZO_a_bez_parametru_profile()
    {
        Dej<Vyrobce>("SOLROZO").Delete();
        S.CommitChanges();
        God("DoplnVyrobceNaDezenProtektory");
        Assert.Equal("Nenalezen vyrobce kod=SOLROZO", PosledniZprava);

        Dej<ParametrProduktu>("profile").Delete();
        S.CommitChanges();
        // Both SOLROZO and profile are now missing, yet the message names the parameter, so the
        // parameter is checked before the maker.
        God("DoplnVyrobceNaDezenProtektory");
        Assert.Equal("Nenalezen parametr kod=profile", PosledniZprava);
    }

    [Fact]
    public void NaplnitTyp2Solrozo_zalozi_typy_a_priradi_je_podle_kodu()
    {
        var disk = Novy("50.113.001");
        var osobni = Novy("10.200.001");
        var kex = Novy("40.113.002", "20");
        var jiny = Novy("99.113.001");
        S.CommitChanges();

        God("NaplnitTyp2Solrozo");

        // The function creates nine type codes. 50.* becomes "Disky", 10.* becomes type 10, the
        // 40.* product's preset type 20 is replaced by 40, and 99.* and OPRZ get no type.
        Assert.Equal(new[] { "10", "11", "12", "20", "21", "30", "40", "50", "60" }, S.Query<Typ2Produktu>().Select(t => t.Kod).Order());
        Assert.Equal("Disky", disk.Typ2.Nazev);
        Assert.Equal("10", osobni.Typ2.Kod);
        Assert.Equal("40", kex.Typ2.Kod);
        Assert.Null(jiny.Typ2);
        Assert.Null(Dej<Produkt>("OPRZ").Typ2);
    }

    [Fact]
    public void PrehodParametrySolrozo_prevede_texty_parametru_na_vybrane_hodnoty()
    {
        // A permitted height "80" exists beforehand and must be reused, not duplicated.
        var vyska = Pripustna("height", "80");
        var disk = Novy("50.113.001");
        var sirkaDisku = Radek(disk, "width", "315");
        S.CommitChanges();

        God("PrehodParametrySolrozo");

        var kex = Dej<Produkt>("40.113.001").HodnotyParametru;
        var protektor = Dej<Produkt>("20.113.001").HodnotyParametru;
        Assert.Same(vyska, kex.Single(h => h.Parametr.Kod == "height").HodnotaVybrana);
        Assert.Equal("22,5", kex.Single(h => h.Parametr.Kod == "diameter").HodnotaVybrana.Hodnota);
        // Equal texts on different products end up pointing to one shared permitted-value object.
        Assert.Same(kex.Single(h => h.Parametr.Kod == "width").HodnotaVybrana, protektor.Single(h => h.Parametr.Kod == "width").HodnotaVybrana);
        Assert.Equal("DR1", protektor.Single(h => h.Parametr.Kod == "profile").HodnotaVybrana.Hodnota);
        // The 50.* disk's width text is not converted.
        Assert.Null(sirkaDisku.HodnotaVybrana);
        // Four values in total: the existing 80 plus 22,5, 315 and DR1, each created only once.
        Assert.Equal(new[] { "22,5", "315", "80", "DR1" }, S.Query<PripustnaHodnotaParametruProduktu>().Select(h => h.Hodnota).Order());
    }

    [Fact]
    public void NastavVyrobniCislaNaKartach_sleduje_protektory_a_kostry_serie()
    {
        var protektor = Novy("21.113.001");
        var kvl = Novy("30.113.001");
        S.CommitChanges();

        God("NastavVyrobniCislaNaKartach");

        Assert.Equal("OK", PosledniZprava);
        // The 21.* protector switches to VyrobniCislo, while the 30.* product and OPRZ stay at Ne.
        // The KVL variant below does the reverse for 30.* and 21.*.
        Assert.Equal(DalsiCleneniProduktu.VyrobniCislo, protektor.DalsiCleneni);
        Assert.Equal(DalsiCleneniProduktu.Ne, kvl.DalsiCleneni);
        Assert.Equal(DalsiCleneniProduktu.Ne, Dej<Produkt>("OPRZ").DalsiCleneni);
    }

    [Fact]
    public void NastavVyrobniCislaNaKVL_sleduje_KVL_serie()
    {
        var kvl = Novy("30.113.001");
        var protektor = Novy("21.113.001");
        S.CommitChanges();

        God("NastavVyrobniCislaNaKVL");

        Assert.Equal("OK", PosledniZprava);
        Assert.Equal(DalsiCleneniProduktu.VyrobniCislo, kvl.DalsiCleneni);
        Assert.Equal(DalsiCleneniProduktu.Ne, protektor.DalsiCleneni);
    }

    [Fact]
    public void DoplnFirmuNaProdektorySolrozo_doplni_seriim_protektoru_subjekt_vyrobniho_prikazu()
    {
        var firma = Dej<Firma>("ODB1");
        var protektor = Dej<Produkt>("20.113.001");
        var vp = new VyrobniPrikaz(S) { Cislo = 1, Subjekt = firma };
        // Creates a series and a one-piece production requirement for it, placed on order 1 (vp)
        // unless another order is passed.
        Serie Serie(Produkt produkt, string cislo, VyrobniPrikaz prikaz = null)
        {
            var serie = new Serie(S) { Produkt = produkt, Cislo = cislo };
            (prikaz ?? vp).Vyrobky.Add(new PozadavekNaProdukt(S) { Produkt = produkt, Serie = serie, Mnozstvi = 1 });
            return serie;
        }
        var vyrobena = Serie(protektor, "P1");
        // Order 2 has no subject, so its series stays without a supplier.
        var bezSubjektu = Serie(protektor, "P2", new VyrobniPrikaz(S) { Cislo = 2 });
        // Series number 999999 gets no supplier although its order has a subject.
        var prevod = Serie(protektor, "999999");
        var kostra = Serie(Dej<Produkt>("40.113.001"), "K1");
        var stp = Novy("21.113.001");
        var sDodavatelem = Serie(stp, "T1");
        // This series already has a supplier, so ODB1 must not replace it.
        sDodavatelem.Dodavatel = new Firma(S) { Kod = "ODB2", Nazev = "Jiný" };
        var stpVyrobena = Serie(stp, "T2");
        S.CommitChanges();

        God("DoplnFirmuNaProdektorySolrozo");

        // Two series are filled: the two protector series without a supplier whose order has a
        // subject. The 40.* carcass series gets nothing.
        Assert.Equal($"Vybráno 3{Environment.NewLine}Doplněno 2", PosledniZprava);
        Assert.Same(firma, vyrobena.Dodavatel);
        Assert.Same(firma, stpVyrobena.Dodavatel);
        Assert.Equal("ODB2", sDodavatelem.Dodavatel.Kod);
        Assert.Null(bezSubjektu.Dodavatel);
        Assert.Null(prevod.Dodavatel);
        Assert.Null(kostra.Dodavatel);
    }
}
