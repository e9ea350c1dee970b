/*
 * Builds production, issue and receipt documents for kostra and protektor products. Each builder
 * resolves a document series through RadaDokladu.DejRadu for the accounting year of the given
 * date, creates the document with Doklad.Poridit and attaches product movements or requirements.
 * New series (Serie) carry a cycle count in RezervaInt and a value of the parameter with code
 * "profile". The normal sequence is VytvorVPnaProtektor, which creates the production order and
 * the issue of the kostra, and later VytvorPRkVPnaProtektor, which receives the order's products.
 * None of these builders commits; only the two GodFunction routines open, save and dispose their
 * own DatovyProstor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aplex.Framework;
using DevExpress.Xpo;
using Alvilia.Aplikace;

namespace Alvilia.ZalriVel;

public partial class BLSolrozo
{
    /// <summary>
    /// Matches each CSV row's manufacturer code and profile text to an allowed value of the
    /// "profile" parameter and assigns that manufacturer to the value. It builds a text report,
    /// writes it to a .log file, and commits everything in one step at the end.
    /// </summary>
    [GodFunction]
    public static void ImportVyrobceNaDezenZbozi()
    {
        // The path is fixed, and the report goes to the same path with the extension changed by
        // Path.ChangeExtension, giving c:\zrus\Dezeny.log.
        String nazevSouboru = @"c:\zrus\Dezeny.csv";

        String reportZaznamu = "";
        using (DatovyProstor prostor = new DatovyProstor())
        {
            reportZaznamu += String.Format("Doplnění výrobce k dezénu podle GTtrack{0}Zdrojový soubor: {1}{0}", Environment.NewLine, nazevSouboru,
                Environment.NewLine + Environment.NewLine);
            try
            {
                // Both collections are enumerated with LINQ to objects, so all matching below
                // happens in memory over the loaded objects. Newly created values are added to
                // pripustneHodnoty, so a later row with the same profile and manufacturer finds
                // them.
                var pripustneHodnoty = new XPCollection<PripustnaHodnotaParametruProduktu>(prostor);
                var vyrobci = new XPCollection<Vyrobce>(prostor);
                var parametrDezen = prostor.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "profile");

                // If the parameter is missing, this returns before the file is opened, no log is
                // written and CommitChanges is never reached.
                if (parametrDezen == null)
                {
                    SupervisorCore.ShowDialogMessage($"Nenalezen parametr kod=profile", @"", SupervisorCore.AXDialogButtons.OK);
                    return;
                }

                var idParametruDezen = parametrDezen.Oid;

                String dezenKod;

                // The file is decoded with code page 1250.
                using (System.IO.StreamReader reader =
                       new System.IO.StreamReader(nazevSouboru, System.Text.Encoding.GetEncoding(1250)))
                {
                    String radek;
                    bool prvniRadek = true;
                    dezenKod = "";
                    var kodVyrobce = "";
                    long cisloRadku = 0;
                    int chyb = 0;
                    while ((radek = reader.ReadLine()) != null)
                    {
                        // The first line is treated as a header and skipped. cisloRadku counts
                        // only the lines after it, so data row 1 is the second physical line.
                        if (prvniRadek)
                            prvniRadek = false;
                        else
                        {
                            cisloRadku++;
                            var udaje = radek.Split(";");
                            // Rows with fewer than three fields are skipped silently. They are not
                            // counted as errors, but they are still included in cisloRadku.
                            if (udaje.Length >= 3)
                            {
                                kodVyrobce = udaje[1];
                                dezenKod = udaje[2];
                                // Quotes are removed wherever they occur, not only at the ends.
                                // The profile text is not trimmed, so it must match Hodnota
                                // exactly apart from the quotes.
                                kodVyrobce = kodVyrobce.Replace("\"", "");
                                dezenKod = dezenKod.Replace("\"", "");

                                // An empty or whitespace-only manufacturer code is reported with
                                // its row number, and the row is skipped.
                                if (String.IsNullOrWhiteSpace(kodVyrobce))
                                {
                                    reportZaznamu += String.Format("Řádek číslo {0} - nezadán výrobce{1}", cisloRadku, Environment.NewLine);
                                    chyb++;
                                    continue;
                                }

                                // The code is normalised to exactly three characters. For example,
                                // " 7 " trims to "7" and pads to "007", while "12345" truncates to
                                // "123".
                                kodVyrobce = kodVyrobce.Trim();
                                if (kodVyrobce.Length > 3)
                                    kodVyrobce = kodVyrobce.Substring(0, 3);
                                kodVyrobce = kodVyrobce.PadLeft(3, '0');

                                // The first manufacturer with that code wins. An unknown code is
                                // reported and the row is skipped.
                                var vyrobce = vyrobci.Where(x => x.Kod == kodVyrobce).FirstOrDefault();

                                if (vyrobce == null)
                                {
                                    reportZaznamu += $"Nenalezen výrobce pro kod {kodVyrobce}{Environment.NewLine}";
                                    chyb++;
                                    continue;
                                }

                                // The first choice is a profile value with the same text that is
                                // already assigned to this manufacturer.
                                var hodnota = pripustneHodnoty.Where(x => x.Parametr != null && x.Parametr.Oid == idParametruDezen
                                                                                             && x.Hodnota == dezenKod &&
                                                                                             x.Vyrobce != null &&
                                                                                             x.Vyrobce.Oid ==
                                                                                             vyrobce.Oid)
                                    .FirstOrDefault();

                                // The second choice is a value with the same text and no
                                // manufacturer. That value is claimed for this manufacturer.
                                if (hodnota == null)
                                {
                                    //zkouším najít nulovou
                                    hodnota = pripustneHodnoty.Where(x => x.Parametr != null && x.Parametr.Oid == idParametruDezen
                                                                                              && x.Hodnota == dezenKod && x.Vyrobce == null)
                                        .FirstOrDefault();
                                }

                                if (hodnota == null)
                                {
                                    // Only when neither exists is a new allowed value created for
                                    // the profile parameter.
                                    hodnota = new PripustnaHodnotaParametruProduktu(prostor)
                                    {
                                        Parametr = parametrDezen,
                                        Hodnota = dezenKod
                                    };
                                    pripustneHodnoty.Add(hodnota);
                                }

                                // The manufacturer is set in all three cases. For the first case
                                // it is the same manufacturer as before.
                                hodnota.Vyrobce = vyrobce;
                            }
                        }
                    }

                    // The total is the number of data lines after the header, including rows that
                    // were skipped or reported.
                    reportZaznamu += $"Pocet vět celkem{cisloRadku}{Environment.NewLine}";
                }

                // The log is written before CommitChanges, so it exists even if the commit throws.
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(
                           System.IO.Path.ChangeExtension(nazevSouboru, "log")))
                {
                    writer.Write(reportZaznamu);
                }

                // If any exception occurs (a missing file, a failed commit), control jumps to the
                // catch block. There the message is shown in a dialog and CommitChanges is not
                // reached by the loop's changes.
                prostor.CommitChanges();
            }
            catch (Exception e)
            {
                SupervisorCore.ShowDialogMessage($"Neočekávaná chyba při načtení: {e.Message}", @"", SupervisorCore.AXDialogButtons.OK);
            }
        }
    }

    /// <summary>
    /// Vytvoří VP a výdejku kostry
    /// </summary>
    public static bool VytvorVPnaProtektor(Sklad skladKostra, Produkt kostra, Serie kostraserie, PripustnaHodnotaParametruProduktu dezen,
        int Cyklus, Sklad skladProtektor,
        Zakazka zakazka,
        Subjekt subject,
        Produkt protektor,
        String kodRadyVP,
        String kodRadyVY,
        DateTime datum, out VyrobniPrikaz VP, ref String protokol)
    {
        // Assigning null first means the out parameter is defined on every early return.
        VP = null;
        Vydejka VY = null;

        // This failure replaces protokol, while the later failures append a line to it.
        if (kostra == null)
        {
            protokol = "Nazadán produkt kostry";
            return false;
        }

        // Every new object is created in the kostra's data space, so the other entity arguments
        // should belong to the same session.
        DatovyProstor prostor = kostra.DatovyProstor;

        RadaDokladu radaVP = RadaDokladu.DejRadu(typeof(VyrobniPrikaz), UcetniRok.DejRokProDatum(datum, prostor),
            kodRadyVP,
            prostor);
        if (radaVP == null)
        {
            protokol += String.Format("Nenalezena řada pro VP s kódem {0}{1}", kodRadyVP, Environment.NewLine);
            return false;
        }

        PozadavekNaProdukt pozadavek = null;

        // Poridit returns a Doklad. The type check rejects a series that produces some other
        // document type.
        Doklad noveVP = Doklad.Poridit(radaVP, null);

        if (!(noveVP is VyrobniPrikaz))
        {
            protokol += String.Format("VP se nepodařilo vytvořit (neočekávána chyba){0}", Environment.NewLine);
            return false;
        }

        //** parametr dezén */
        var parametrDezen =
            prostor.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "profile");

        // From here on, VP is set. If the issue series fails later, the order and its requirements
        // already exist unsaved in the data space while false is returned, so the caller must
        // handle them.
        VP = (VyrobniPrikaz) noveVP;
        VP.ProduktyBezKusovniku = true;
        VP.Zakazka = zakazka;
        if (zakazka == null && subject != null)
            VP.Subjekt = subject;

        VP.NaSklad = skladKostra;
        // The state is the first one whose system state is Rozpracovan, or null if none exists.
        VP.Stav = VP.Session.Query<StavVyrobnihoPrikazu>()
            .FirstOrDefault(x => x.SystemovyStav ==
                                 SystemovyStavVPEnum.Rozpracovan);

        // The component requirement is one piece of kostra from skladKostra, optionally tied to a
        // specific series. The issue movement below points to it.
        pozadavek = new PozadavekNaProdukt(prostor);
        VP.Komponenty.Add(pozadavek);
        pozadavek.Sklad = skladKostra;
        pozadavek.Produkt = kostra;
        if (kostraserie != null)
            pozadavek.Serie = kostraserie;

        pozadavek.Zakazka = zakazka;
        pozadavek.Mnozstvi = 1;

        // The output gets a new series of the protektor product. The supplier is the order's
        // customer when an order is given, and otherwise the subject.
        var serie = new Serie(prostor);
        serie.Produkt = protektor;
        serie.Zakazka = zakazka;
        if (zakazka != null)
        {
            serie.Dodavatel = zakazka.Odberatel;
        }
        else serie.Dodavatel = subject;

        serie.RezervaInt = Cyklus;

        // The existing profile entry is reused if the series already has one; a new entry is added
        // only when missing, and then the selected value is set to dezen.
        var hParametru = serie.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrDezen.Oid);
        if (hParametru == null)
        {
            hParametru = new HodnotaParametruProduktu(prostor) { Parametr = parametrDezen };
            serie.HodnotyParametru.Add(hParametru);
        }

        hParametru.HodnotaVybrana = dezen;

        // The output requirement targets skladKostra as well. VytvorPRkVPnaProtektor copies
        // vyrobek.Sklad, so the protektor is later received into that warehouse.
        var pozadavek2 = new PozadavekNaProdukt(prostor);
        VP.Vyrobky.Add(pozadavek2);
        pozadavek2.Sklad = skladKostra;
        pozadavek2.Produkt = protektor;
        pozadavek2.Serie = serie;
        pozadavek2.Zakazka = zakazka;
        pozadavek2.Mnozstvi = 1;

        RadaDokladu radaVY = RadaDokladu.DejRadu(typeof(Vydejka), UcetniRok.DejRokProDatum(datum, prostor), kodRadyVY,
            prostor);
        if (radaVY == null)
        {
            protokol += String.Format("Nenalezena řada pro VY s kódem {0}{1}", kodRadyVY, Environment.NewLine);
            return false;
        }

        Doklad noveVY = Doklad.Poridit(radaVY, null);

        if (!(noveVY is Vydejka))
        {
            protokol += String.Format("Výdejku se nepodařilo vytvořit (neočekávána chyba){0}", Environment.NewLine);
            return false;
        }

        VY = (Vydejka) noveVY;
        VY.Zakazka = zakazka;


        // The single issue movement mirrors the component requirement: same warehouse, product,
        // optional series, quantity 1 and order. Pozadavek links the issue to that requirement.
        var dvoj = new PohybProduktu(prostor);
        VY.PohybyProduktu.Add(dvoj);
        dvoj.Sklad = skladKostra;
        dvoj.Produkt = kostra;
        if (kostraserie != null)
            dvoj.Serie = kostraserie;
        dvoj.Mnozstvi = 1;
        dvoj.Zakazka = zakazka;
        dvoj.Pozadavek = pozadavek;


        // Both documents exist at this point, so the result is true.
        return VP != null && VY != null;
    }

    /// <summary>
    /// Issues one piece of kostra on a standalone issue document, with no production order, order
    /// or requirement link.
    /// </summary>
    public static bool OdepisKostru(Sklad skladKostra, Produkt kostra, Serie kostraserie,
        String kodRadyVY, DateTime datum, ref String protokol)
    {
        Vydejka VY = null;

        // A null kostra replaces protokol rather than appending to it.
        if (kostra == null)
        {
            protokol = "Nazadán produkt kostry";
            return false;
        }

        DatovyProstor prostor = kostra.DatovyProstor;

        Mena narodniMena = prostor.Session.GetObjectByKey<Mena>(Mena.OidNarodniMeny);

        RadaDokladu radaVY = RadaDokladu.DejRadu(typeof(Vydejka), UcetniRok.DejRokProDatum(datum, prostor), kodRadyVY,
            prostor);
        if (radaVY == null)
        {
            protokol += String.Format("Nenalezena řada pro VY s kódem {0}{1}", kodRadyVY, Environment.NewLine);
            return false;
        }

        Doklad noveVY = Doklad.Poridit(radaVY, null);

        if (!(noveVY is Vydejka))
        {
            protokol += String.Format("Výdejku se nepodařilo vytvořit (neočekávána chyba){0}", Environment.NewLine);
            return false;
        }

        VY = (Vydejka) noveVY;


        // The movement gets the warehouse, product, optional series and quantity 1 only. No
        // Zakazka is set on either the document or the movement.
        var dvoj = new PohybProduktu(prostor);
        VY.PohybyProduktu.Add(dvoj);
        dvoj.Sklad = skladKostra;
        dvoj.Produkt = kostra;
        if (kostraserie != null)
            dvoj.Serie = kostraserie;
        dvoj.Mnozstvi = 1;

        return VY != null;
    }

    /// <summary>
    /// Vytvoří přijemku, která zapříjme protektor
    /// </summary>
    public static bool VytvorPRkVPnaProtektor(VyrobniPrikaz vp,
        String kodRadyPR,
        DateTime datum, ref String protokol)
    {
        Prijemka PR = null;

        // A null order replaces protokol, while series failures append to it.
        if (vp == null)
        {
            protokol = "Nazadán výrobní příkaz";
            return false;
        }

        DatovyProstor prostor = vp.DatovyProstor;

        Mena narodniMena = prostor.Session.GetObjectByKey<Mena>(Mena.OidNarodniMeny);

        RadaDokladu radaPR = RadaDokladu.DejRadu(typeof(Prijemka), UcetniRok.DejRokProDatum(datum, prostor), kodRadyPR,
            prostor);
        if (radaPR == null)
        {
            protokol += String.Format("Nenalezena řada pro příjemky s kódem {0}{1}", kodRadyPR, Environment.NewLine);
            return false;
        }

        Doklad novePR = Doklad.Poridit(radaPR, null);

        if (!(novePR is Prijemka))
        {
            protokol += String.Format("PR se nepodařilo vytvořit (neočekávána chyba){0}", Environment.NewLine);
            return false;
        }

        PR = (Prijemka) novePR;
        // The receipt inherits the production order's Zakazka.
        PR.Zakazka = vp.Zakazka;

        // ToList takes a snapshot of the products before movements are added. Each output
        // requirement yields one movement with quantity 1, whatever the requirement's own
        // Mnozstvi.
        foreach (PozadavekNaProdukt vyrobek in vp.Vyrobky.ToList())
        {
            var dvoj = new PohybProduktu(prostor);
            PR.PohybyProduktu.Add(dvoj);
            dvoj.Sklad = vyrobek.Sklad;
            dvoj.Produkt = vyrobek.Produkt;
            dvoj.Serie = vyrobek.Serie;
            dvoj.Mnozstvi = 1;
            dvoj.Zakazka = vyrobek.Zakazka;
            dvoj.Pozadavek = vyrobek;
            // Pricing is called last, once the movement already carries its warehouse, product,
            // series, order and requirement.
            NastavVyrobniCenuProtektoru(dvoj);
        }

        return PR != null;
    }

    /// <summary>
    /// Marks every output requirement of the order as closed and creates no document. It always
    /// returns true for a non-null order.
    /// </summary>
    public static bool UkonceniVyrobyZmetek(VyrobniPrikaz vp, DateTime datum, ref String protokol)
    {
        if (vp == null)
        {
            protokol = "Nazadán výrobní příkaz";
            return false;
        }

        DatovyProstor prostor = vp.DatovyProstor;

        foreach (PozadavekNaProdukt vyrobek in vp.Vyrobky.ToList())
        {
            vyrobek.Uzavreno = true;
        }

        return true;
    }

    /// <summary>
    /// Vytvoří příjemku koster k výrobní zakázce
    /// </summary>
    public static Prijemka VytvorPRkVZnaKostry(Subjekt dodavatel,
        VyrobniZakazka zakazka,
        String kodRadyPR,
        DateTime datum, List<DataProPrijemKosterSolrozo> data, ref String protokol)
    {
        // The result is null on every failure path, with the reason appended to protokol, and it
        // is the new receipt on success.
        Prijemka PR = null;

        // dodavatel must be non-null, because its data space hosts the series lookup and every
        // created object.
        DatovyProstor prostor = dodavatel.DatovyProstor;

        RadaDokladu radaPR = RadaDokladu.DejRadu(typeof(Prijemka), UcetniRok.DejRokProDatum(datum, prostor), kodRadyPR,
            prostor);

        //** parametr dezén */
        var parametrDezen =
            prostor.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "profile");

        if (radaPR == null)
        {
            protokol += String.Format("Nenalezena řada pro příjemky s kódem {0}{1}", kodRadyPR, Environment.NewLine);
            return PR;
        }

        Doklad novePR = Doklad.Poridit(radaPR, null);

        if (!(novePR is Prijemka))
        {
            protokol += String.Format("PR se nepodařilo vytvořit (neočekávána chyba){0}", Environment.NewLine);
            return PR;
        }

        if (parametrDezen == null)
        {
            protokol += String.Format("Nenalezen parametr dezén {0}", Environment.NewLine);
            return PR;
        }

        PR = (Prijemka) novePR;
        PR.Zakazka = zakazka;
        PR.Subjekt = dodavatel;

        // Each data entry produces Kusu separate series and movements of quantity 1. For example,
        // Kusu = 3 gives three series, each with the same profile value and cycle count. Kusu of 0
        // or less produces nothing.
        foreach (DataProPrijemKosterSolrozo data1 in data)
        {
            for (int i = 0; i < data1.Kusu; i++)
            {
                var serie = new Serie(prostor);
                serie.Produkt = data1.Kostra;
                serie.Zakazka = zakazka;
                serie.Dodavatel = dodavatel;

                serie.RezervaInt = data1.PocetCyklu;

                var hParametru = serie.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrDezen.Oid);
                if (hParametru == null)
                {
                    hParametru = new HodnotaParametruProduktu(prostor) { Parametr = parametrDezen };
                    serie.HodnotyParametru.Add(hParametru);
                }

                hParametru.HodnotaVybrana = data1.Dezen;


                var dvoj = new PohybProduktu(prostor);
                PR.PohybyProduktu.Add(dvoj);
                // The warehouse is assigned only when the entry supplies one.
                if (data1.Sklad != null) dvoj.Sklad = data1.Sklad;
                dvoj.Produkt = data1.Kostra;
                dvoj.Serie = serie;
                dvoj.Mnozstvi = 1;
                dvoj.Zakazka = zakazka;
                // The note puts the profile text between asterisks and then the cycle count. For
                // example, profile "X" with 5 cycles gives "*X* C5", and a missing profile gives
                // "** C5".
                dvoj.Poznamka = String.Format("*{0}* C{1}", data1.Dezen?.Hodnota ?? "", data1.PocetCyklu);
            }
        }

        return PR;
    }

    /// <summary>
    /// Appends kostra series and movements to an existing receipt using the same per-piece scheme
    /// as VytvorPRkVZnaKostry. Neither series nor movements get a Zakazka, and the supplier comes
    /// from the receipt's Subjekt.
    /// </summary>
    public static Boolean DoplnPRoKostry(Prijemka PR,
        List<DataProPrijemKosterSolrozo> data, ref String protokol)
    {
        DatovyProstor prostor = PR.DatovyProstor;

        // Validation logic for Serie is registered on the data space before any series is created
        // here.
        prostor.PridejValidacniLogiku(typeof(Serie));

        //** parametr dezén */
        var parametrDezen =
            prostor.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "profile");

        // It returns false only when the profile parameter is missing, and otherwise true.
        if (parametrDezen == null)
        {
            protokol += String.Format("Nenalezen parametr dezén {0}", Environment.NewLine);
            return false;
        }

        foreach (DataProPrijemKosterSolrozo data1 in data)
        {
            for (int i = 0; i < data1.Kusu; i++)
            {
                var serie = new Serie(prostor);
                serie.Produkt = data1.Kostra;
                serie.Dodavatel = PR.Subjekt;
                serie.RezervaInt = data1.PocetCyklu;

                var hParametru = serie.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrDezen.Oid);
                if (hParametru == null)
                {
                    hParametru = new HodnotaParametruProduktu(prostor) { Parametr = parametrDezen };
                    serie.HodnotyParametru.Add(hParametru);
                }

                hParametru.HodnotaVybrana = data1.Dezen;

                var dvoj = new PohybProduktu(prostor);
                PR.PohybyProduktu.Add(dvoj);
                if (data1.Sklad != null) dvoj.Sklad = data1.Sklad;
                dvoj.Produkt = data1.Kostra;
                dvoj.Serie = serie;
                dvoj.Mnozstvi = 1;
                dvoj.Poznamka = String.Format("*{0}* C{1}", data1.Dezen?.Hodnota ?? "", data1.PocetCyklu);
            }
        }

        return true;
    }

    /// <summary>
    /// Reprices receipt movements in a fixed range of receipt numbers, then saves, and logs and
    /// rethrows the data space's exception if the save fails.
    /// </summary>
    [GodFunction]
    public static void OpravaPrijemkyProtektorySolrozo()
    {
        using (DatovyProstor prostor = new DatovyProstor())
        {
            //** proti doklady u Almy */
            foreach (Prijemka PR in prostor.Session.Query<Prijemka>()
                         .Where(x => x.Cislo >= 19000002 && x.Cislo <= 19000070))
            {
                // Only movements whose DP code is "20" and whose cost is still zero are repriced,
                // so rerunning the routine leaves already priced movements untouched.
                foreach (var pohyb in PR.PohybyProduktu.Where(x => x.DP?.Kod == "20" && x.CenaNaklad == 0))
                {
                    NastavVyrobniCenuProtektoru(pohyb);
                }
            }


            // Save(true) reports failure through its result. The stored exception is then logged
            // and rethrown, which leaves the using block.
            if (!prostor.Save(true))
            {
                SupervisorCore.LogException(prostor.Exception);
                throw prostor.Exception;
            }
        }
    }
}
