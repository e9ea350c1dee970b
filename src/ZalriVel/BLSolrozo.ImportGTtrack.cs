/*
 * Reads a semicolon-separated CSV export of serial-tracked products, turns each usable row into
 * stock movements on one new receipt document, writes a text log next to the source file and then
 * commits in one data space. ImportSeriiGTtrack creates the row's series (serial number) on the
 * product if it is missing, may set a tread parameter value and a customer on it, then posts a +1
 * movement on that series and a -1 movement on the product's series numbered "999999", both priced
 * at that series' current balance price. OpravImportSeriiGTtrack reads the same file again and,
 * for selected rows, deletes that pair of movement-kind "01" movements and posts a single +1
 * movement of kind "20" instead. Both methods resolve the warehouse from the code in parentheses
 * in column 4, the product through a case-insensitive unique index on its code, and the "PS"
 * document series of the accounting year that covers the working date.
 */
using DevExpress.Xpo;
using Alvilia.Aplikace;
using Aplex.Framework;
using static Aplex.Framework.SupervisorCore;
using static Aplex.Framework.AXExtensionsCore;
using System;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using DevExpress.Xpo.Metadata;

using System.IO;

using DevExpress.Data.Filtering;


namespace Alvilia.ZalriVel
{
    public partial class BLSolrozo
    {

        /// <summary>
        /// Imports on today's date with movement kind "01". It stops with a dialog, creating
        /// nothing, if no "PS" series exists for the current accounting year. Rows that fail a
        /// check are logged and skipped rather than ending the run. An exception inside the inner
        /// try adds its message to the log and shows it in a dialog, and in that path neither the
        /// log file nor CommitChanges is reached.
        /// </summary>
        [GodFunction]
        public static void ImportSeriiGTtrack()
        {
            // The log file is written to the same folder with the extension changed, so this path
            // gives c:\zrus\SerieSolrozo.log.
            string zdrojovysoubor = @"c:\zrus\SerieSolrozo.csv";

            // The log is only built up in memory here; it reaches disk after the whole file has
            // been read.
            string log = "";
            log += $"Import seríí GTtrack" + Environment.NewLine + $"Zdrojový soubor: {zdrojovysoubor}" + Environment.NewLine;

            
            using AXSpace space = new DatovyProstor();
    
            try
            {
                // Built once and reused for each row's warehouse lookup by Kod, ignoring case.
                UniqueCaseInsensitiveIndex<Alvilia.Aplikace.Sklad> skIndex =
                    new UniqueCaseInsensitiveIndex<Alvilia.Aplikace.Sklad>(space, x => x.Kod);

                string kodRady = "PS";

                DateTime datum = DateTime.Today;

                DataInfo datainfoPR = SupervisorAlviliaCore.DejDataInfo(typeof(Alvilia.Aplikace.Prijemka), space);

                // Picks the accounting year whose DatumOd..DatumDo range includes the date; rokOid
                // stays null when no year covers it.
                int? rokOid = space.Query<UcetniRok>().Where(x => x.DatumOd <= datum && x.DatumDo >= datum).FirstOrDefault()?.Oid;
                // The series must belong to the receipt document type, to that year and have the
                // code "PS"; the first match is used.
                RadaDokladu rada = space.Query<RadaDokladu>().Where(x => x.TypDokladu != null && x.TypDokladu == datainfoPR && x.UcetniRok.Oid == rokOid && x.Rada == kodRady).FirstOrDefault();

                // Movement kind with code "01"; the same object is assigned to every movement this
                // run creates.
                DruhPohybuMaterialu dp = space.Query<DruhPohybuMaterialu>().FirstOrDefault(x => x.Kod == "01");

                // This is the only lookup checked before the document is created; dp and the
                // parameter lookup are used as found.
                if (rada == null)
                {
                    ShowDialogMessage($"Nenalezena řada pro kod {kodRady}", "", AXDialogButtons.OK);
                    return;
                }

                try
                {
                    UniqueCaseInsensitiveIndex<Alvilia.Aplikace.Produkt> pindex =
                       new UniqueCaseInsensitiveIndex<Alvilia.Aplikace.Produkt>(space, x => x.Kod);

                    // Creates the document from the series; the import goes on only if the result
                    // is a Prijemka, otherwise a dialog is shown and nothing is committed.
                    Doklad doklad = Doklad.Poridit(rada);

                    if (doklad is Prijemka prijemka)
                    {
                        prijemka.Datum = datum;

                        // The file is decoded with Windows code page 1250.
                        using (StreamReader sr = new StreamReader(zdrojovysoubor, Encoding.GetEncoding(1250)))
                        {
                            string radek;
                            bool prvniRadek = true;

                            string radkova_polozka = "";
                            string radekNazev = "";
                            string evidencni_cislo = "";
                            string nazev_skladu = "";
                            string kod_skladu = "";
                            string zakaznik="";
                            

                            int radek_cislo = 0;
                            int radek_chyb = 0;

                            // Oid of the product parameter with code "profile", or 0 if none
                            // exists; the allowed-value lookup below then filters on that 0.
                            int parametrDezenOid = space.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "profile")?.Oid ?? 0;

                            while ((radek = sr.ReadLine()) != null)
                            {
                                // The first line is a header and is dropped without counting.
                                if (prvniRadek)
                                {
                                    prvniRadek = false;
                                    continue;
                                }

                                // StringSplitOptions.None keeps empty fields so column positions
                                // stay fixed; quotes are not treated specially, so a semicolon
                                // inside a quoted field still splits it.
                                string[] radkovy_oddil = radek.Split(new string[] { ";" }, StringSplitOptions.None);
                                
                                // Column 7 is read below, so at least 8 fields are required;
                                // radek_cislo in this message is the number of rows counted so
                                // far, not the file line number.
                                if (radkovy_oddil.Length < 8)
                                {
                                    log += $"Řádek číslo {radek_cislo} - chybí sloupce" + Environment.NewLine;
                                    radek_chyb++;
                                    continue;
                                }

                                // Columns used: 0 product code, 1 name, 2 serial number, 4
                                // warehouse name, 7 customer; the remaining columns are ignored.
                                radkova_polozka = radkovy_oddil[0];
                                radekNazev = radkovy_oddil[1];
                                evidencni_cislo = radkovy_oddil[2];
                                nazev_skladu = radkovy_oddil[4];
                                zakaznik = radkovy_oddil[7];

                                if (string.IsNullOrWhiteSpace(radkova_polozka))
                                {
                                    log += $"Řádek číslo {radek_cislo} - nezadána položka";
                                    radek_chyb++;
                                    continue;
                                }
                                      
                                // Reset on each row so a previous row's code is not reused when
                                // this name has no parentheses.
                                kod_skladu = "";
                                int kod1 = nazev_skladu.IndexOf("(");
                                int kod2 = nazev_skladu.IndexOf(")");

                                // Takes the text between the first "(" and the first ")": for
                                // "Sklad (A1)", kod1 is 6 and kod2 is 9, giving Substring(7, 2) =
                                // "A1"; "()" or a missing bracket leaves the code empty.
                                if (kod1 >= 0 && kod2 > 0 && kod1 + 1 < kod2)
                                {
                                    kod_skladu = nazev_skladu.Substring(kod1 + 1, kod2 - kod1 - 1);
                                }

                                // An empty or unknown code gives a null warehouse, which is logged
                                // further down, after the code filter.
                                Sklad sklad = skIndex.Find(kod_skladu);

                                // Quotes are stripped from the code; rows whose code starts with
                                // "30." are dropped silently, without being counted or logged.
                                string kodPolozky = radkova_polozka.Replace("\"", "");

                                if (kodPolozky.StartsWith("30.")) continue;

                                // Counted before the warehouse and product checks, so the final
                                // total includes rows that are rejected afterwards.
                                radek_cislo++;

                                Produkt produkt = pindex.Find(kodPolozky);

                                if(sklad==null)
                                {
                                    radek_chyb++;
                                    log += $"Nenalezen sklad pro název sklad {nazev_skladu} - kód {kod_skladu}" + Environment.NewLine;
                                    continue;
                                }

                                if (produkt == null)                               
                                {
                                    radek_chyb++;
                                    log += $"Nenalezena položka pro kód {kodPolozky} - sklad {sklad} zákazník {zakaznik}" + Environment.NewLine;
                                    continue;
                                }

                                // Only products split into serial numbers can take a series;
                                // others are logged and skipped.
                                if (produkt.DalsiCleneni != DalsiCleneniProduktu.SledovaneSeriemi)
                                {
                                    radek_chyb++;
                                    log += $"Produkt kód{produkt.Kod} {produkt.Nazev} - není členěn na výrobní čísla" + Environment.NewLine;
                                    continue;
                                }

                                if (evidencni_cislo==null)
                                {
                                    radek_chyb++;
                                    log += $"Jiná chyba pro kód {kodPolozky} - sklad {sklad} zákazník {zakaznik}" + Environment.NewLine;
                                    continue;
                                }

                                // Quotes and "=" are removed, so a field such as ="A123" becomes
                                // A123.
                                string EvidCislo = evidencni_cislo.Replace("\"", "").Replace("=", "");
                                // An existing series is matched by exact Cislo; a new one gets the
                                // number as its internal barcode too and joins the product's
                                // collection, so a later row with the same number reuses it.
                                Serie serieVCTyreId = produkt.Serie.FirstOrDefault(x => x.Cislo == EvidCislo);

                                if (serieVCTyreId == null)
                                {
                                    serieVCTyreId = new Serie(space);
                                    serieVCTyreId.Cislo = EvidCislo;
                                    serieVCTyreId.InterniCarovyKod = EvidCislo;
                                    produkt.Serie.Add(serieVCTyreId);
                                }

                                string kodDezen = "";

                                radekNazev = radekNazev.Replace("\"", "");

                                // Only names starting with "KEX" carry a tread code, read between
                                // the first two asterisks: in "KEX 315*XD2*80", p1 is 7 and p2 is
                                // 11, giving "XD2".
                                if (radekNazev.Length >= 4 && radekNazev.Substring(0, 3) == "KEX")
                                {
                                    int p1 = radekNazev.IndexOf("*");
                                    int p2 = 0;
                                    if (p1>0) { p2 = radekNazev.IndexOf("*", p1+1); }
                                    
                                    if (p1 >= 0 && p2 > 0 && p1 + 1 < p2)
                                    {
                                        kodDezen = radekNazev.Substring(p1 + 1, p2 - p1 - 1);
                                    }

                                    if (!string.IsNullOrWhiteSpace(kodDezen))
                                    {
                                        // The code must be an allowed value of the "profile"
                                        // parameter; if it is not, the series keeps its parameters
                                        // unchanged.
                                        PripustnaHodnotaParametruProduktu pripustHodnoty = space.Query<PripustnaHodnotaParametruProduktu>().FirstOrDefault
                                            (x => x.Parametr.Oid == parametrDezenOid && x.Hodnota==kodDezen);

                                        if (pripustHodnoty != null) {

                                            XPCollection<HodnotaParametruProduktu> hodnoty = serieVCTyreId.HodnotyParametru;

                                            // Reuses the series' existing value for this parameter
                                            // when there is one, so a repeated row overwrites the
                                            // chosen value instead of adding a second one.
                                            HodnotaParametruProduktu par1 = hodnoty.FirstOrDefault(x => x.Parametr != null && x.Parametr.Oid == parametrDezenOid) ?? new HodnotaParametruProduktu(space);
                                            par1.Parametr= space.Query<ParametrProduktu>().FirstOrDefault(x => x.Oid == parametrDezenOid);
                                            par1.HodnotaVybrana = pripustHodnoty;
                                            hodnoty.Add(par1);
                                        }
                                    }
                                }

                                

                                //zákazník

                                zakaznik = zakaznik.Replace("\"", "");

                                // The customer text is quote-stripped; an empty value leaves the
                                // series' supplier and note untouched.
                                if (!string.IsNullOrWhiteSpace(zakaznik)) { 

                                    // Matches the first company whose name contains the text, not
                                    // one with an equal name; when none matches, only the note is
                                    // written.
                                    Firma zakaznikIdRet = space.Query<Firma>().FirstOrDefault(x => x.Nazev.Contains(zakaznik));

                                    if (zakaznikIdRet != null) 
                                    {
                                        serieVCTyreId.Dodavatel = zakaznikIdRet;
                                    }                                

                                    serieVCTyreId.Poznamka = $"Zákazník v GTtrack - {zakaznik}";
                                }
                                
                                //převod zůstatku do serie  999999 z prvního vyskytu
                                decimal cenaPum=0;
                                // Each row moves one unit out of the product's "999999" series;
                                // the series is created with price 0 if missing, otherwise its
                                // current ZustatekCena is used as the price.
                                Serie seriePUMvOrig= produkt.Serie.FirstOrDefault(x => x.Cislo == "999999");

                                if (seriePUMvOrig== null)
                                {
                                    seriePUMvOrig = new Serie(space);
                                    seriePUMvOrig.Cislo = "999999";
                                    produkt.Serie.Add(seriePUMvOrig);
                                } else
                                {
                                    cenaPum = seriePUMvOrig.ZustatekCena;
                                }

                                // Receipt of one unit on the row's series at the "999999" balance
                                // price; for a price of 120, CastkaNaklad is +120 here.
                                PohybProduktu pohybPUMv = new PohybProduktu(space);
                                prijemka.PohybyProduktu.Add(pohybPUMv);
                                pohybPUMv.Strana = DruhPrijemVydejEnum.Prijem;
                                pohybPUMv.Datum = datum;
                                pohybPUMv.Sklad = sklad;
                                pohybPUMv.DP = dp;
                                pohybPUMv.Produkt = produkt;
                                pohybPUMv.Serie = serieVCTyreId;
                                pohybPUMv.Mnozstvi = 1;
                                pohybPUMv.CenaNaklad = cenaPum;
                                pohybPUMv.CastkaNaklad = cenaPum;

                                // Matching -1 unit on the "999999" series with amount -cenaPum, so
                                // for a price of 120 the pair nets to zero and only moves the
                                // value from one series to the other.
                                PohybProduktu pohybPUMvOrig = new PohybProduktu(space);
                                prijemka.PohybyProduktu.Add(pohybPUMvOrig);
                                pohybPUMvOrig.Strana = DruhPrijemVydejEnum.Prijem;
                                pohybPUMvOrig.Datum = datum;
                                pohybPUMvOrig.Sklad = sklad;
                                pohybPUMvOrig.DP = dp;
                                pohybPUMvOrig.Produkt = produkt;
                                pohybPUMvOrig.Serie = seriePUMvOrig;
                                pohybPUMvOrig.Mnozstvi = -1;
                                pohybPUMvOrig.CenaNaklad = cenaPum;
                                pohybPUMvOrig.CastkaNaklad = -cenaPum;

                            }

                            // Appends the number of counted rows, which includes rejected rows but
                            // not rows with the "30." prefix.
                            log += $"Pocet vět celkem{radek_cislo}{Environment.NewLine}";
                        }

                        // Written before the commit and overwriting any earlier log, so the log
                        // exists even if CommitChanges then throws.
                        using (var s = new StreamWriter(Path.ChangeExtension(zdrojovysoubor, "log")))
                        {
                            s.Write(log);
                        }

                        // All series, parameter values and movements of the run are saved together
                        // by this one call.
                        space.CommitChanges();
                    }
                    else
                    {
                        ShowDialogMessage("Nepodařilo se vytvořit doklad příjemky", "", AXDialogButtons.OK);
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // The whole log gathered so far is shown in the dialog together with the error
                    // message.
                    log += $"Neočekávaná chyba při načtení: {ex.Message}" + Environment.NewLine;
                    ShowDialogMessage(log, "", AXDialogButtons.OK);
                    return;
                }
            }
            finally
            {

            }
        }

        /// <summary>
        /// Reworks movements made by the import. It uses a fixed date for the accounting year
        /// lookup, the receipt and the new movements, and movement kind "20". It handles only rows
        /// whose column 23 is filled and column 22 is empty. For each, it deletes the kind "01"
        /// movements of -1 on the "999999" series and +1 on the row's series, then posts a single
        /// +1 movement on the row's series without setting a price.
        /// </summary>
        [GodFunction]
        public static void OpravImportSeriiGTtrack()
        {
            string zdrojovysoubor = @"c:\zrus\SerieSolrozo.csv";

            string log = "";
            log += $"Import seríí GTtrack" + Environment.NewLine + $"Zdrojový soubor: {zdrojovysoubor}" + Environment.NewLine;


            using AXSpace space = new DatovyProstor();

            try
            {
                UniqueCaseInsensitiveIndex<Alvilia.Aplikace.Sklad> skIndex =
                    new UniqueCaseInsensitiveIndex<Alvilia.Aplikace.Sklad>(space, x => x.Kod);

                string kodRady = "PS";

                // This fixed date selects the accounting year, and through it the "PS" series, and
                // is stamped on the receipt and on every new movement.
                DateTime datum = new DateTime(2019, 8, 3);

                DataInfo datainfoPR = SupervisorAlviliaCore.DejDataInfo(typeof(Alvilia.Aplikace.Prijemka), space);

                int? rokOid = space.Query<UcetniRok>().Where(x => x.DatumOd <= datum && x.DatumDo >= datum).FirstOrDefault()?.Oid;
                RadaDokladu rada = space.Query<RadaDokladu>().Where(x => x.TypDokladu != null && x.TypDokladu == datainfoPR && x.UcetniRok.Oid == rokOid && x.Rada == kodRady).FirstOrDefault();

                // Movement kind "20" is given to the replacement movements, while kind "01" is
                // what the queries below look for.
                DruhPohybuMaterialu dp = space.Query<DruhPohybuMaterialu>().FirstOrDefault(x => x.Kod == "20");

                if (rada == null)
                {
                    ShowDialogMessage($"Nenalezena řada pro kod {kodRady}", "", AXDialogButtons.OK);
                    return;
                }

                try
                {
                    UniqueCaseInsensitiveIndex<Alvilia.Aplikace.Produkt> pindex =
                       new UniqueCaseInsensitiveIndex<Alvilia.Aplikace.Produkt>(space, x => x.Kod);

                    Doklad doklad = Doklad.Poridit(rada);

                    if (doklad is Prijemka prijemka)
                    {
                        prijemka.Datum = datum;

                        using (StreamReader sr = new StreamReader(zdrojovysoubor, Encoding.GetEncoding(1250)))
                        {
                            string radek;
                            bool prvniRadek = true;

                            string radkova_polozka = "";
                            string evidencni_cislo = "";
                            string nazev_skladu = "";
                            string kod_skladu = "";
                            string zakaznik = "";
                            string kartaNove="";
                            string kartaStare = "";

                            int radek_cislo = 0;
                            int radek_chyb = 0;

                            while ((radek = sr.ReadLine()) != null)
                            {
                                if (prvniRadek)
                                {
                                    prvniRadek = false;
                                    continue;
                                }

                                string[] radkovy_oddil = radek.Split(new string[] { ";" }, StringSplitOptions.None);

                                // Column 23 is read below, so at least 24 fields are required.
                                if (radkovy_oddil.Length < 24)
                                {
                                    log += $"Řádek číslo {radek_cislo} - chybí sloupce" + Environment.NewLine;
                                    radek_chyb++;
                                    continue;
                                }

                                radkova_polozka = radkovy_oddil[0];
                                evidencni_cislo = radkovy_oddil[2];
                                nazev_skladu = radkovy_oddil[4];
                                zakaznik = radkovy_oddil[7];

                                // Column 23 is the new card value and column 22 the old one; they
                                // decide at 439 and 443 whether the row is processed.
                                kartaNove = radkovy_oddil[23];
                                kartaStare = radkovy_oddil[22];

                                if (string.IsNullOrWhiteSpace(radkova_polozka))
                                {
                                    log += $"Řádek číslo {radek_cislo} - nezadána položka";
                                    radek_chyb++;
                                    continue;
                                }

                                kod_skladu = "";
                                int kod1 = nazev_skladu.IndexOf("(");
                                int kod2 = nazev_skladu.IndexOf(")");

                                if (kod1 >= 0 && kod2 > 0 && kod1 + 1 < kod2)
                                {
                                    kod_skladu = nazev_skladu.Substring(kod1 + 1, kod2 - kod1 - 1);
                                }

                                Sklad sklad = skIndex.Find(kod_skladu);

                                string kodPolozky = radkova_polozka.Replace("\"", "");

                                // Rows with the prefixes "30." and "40." are dropped silently and
                                // not counted.
                                if (kodPolozky.StartsWith("30.")) continue;
                                if (kodPolozky.StartsWith("40.")) continue;

                                radek_cislo++;

                                Produkt produkt = pindex.Find(kodPolozky);


                                if (sklad == null)
                                {
                                    radek_chyb++;
                                    log += $"Nenalezen sklad pro název sklad {nazev_skladu} - kód {kod_skladu}" + Environment.NewLine;
                                    continue;
                                }


                                if (produkt == null)
                                {
                                    radek_chyb++;
                                    log += $"Nenalezena položka pro kód {kodPolozky} - sklad {sklad} zákazník {zakaznik}" + Environment.NewLine;
                                    continue;
                                }

                                if (produkt.DalsiCleneni != DalsiCleneniProduktu.SledovaneSeriemi)
                                {
                                    radek_chyb++;
                                    log += $"Produkt kód{produkt.Kod} {produkt.Nazev} - není členěn na výrobní čísla" + Environment.NewLine;
                                    continue;
                                }

                                if (evidencni_cislo == null)
                                {
                                    radek_chyb++;
                                    log += $"Jiná chyba pro kód {kodPolozky} - sklad {sklad} zákazník {zakaznik}" + Environment.NewLine;
                                    continue;
                                }

                                //změna carove číslo
                                kartaNove = kartaNove.Replace("\"", "").Replace("=", "").Replace("=", "");

                                // Rows with an empty new card value after removing quotes and "="
                                // are skipped without a log entry.
                                if (string.IsNullOrWhiteSpace(kartaNove)) { continue; }

                                kartaStare = kartaStare.Replace("\"", "").Replace("=", "").Replace("=", "");

                                // Rows that already have an old card value are also skipped
                                // without a log entry; only new-without-old rows continue.
                                if (!string.IsNullOrWhiteSpace(kartaStare)) { continue; }

                                string EvidCislo = evidencni_cislo.Replace("\"", "").Replace("=", "");
                                Serie serie = produkt.Serie.FirstOrDefault(x => x.Cislo == EvidCislo);
                                // The row's series and the product's "999999" series are looked up
                                // by exact Cislo in the product's collection; neither is created
                                // here.
                                Serie seriePS = produkt.Serie.FirstOrDefault(x => x.Cislo == "999999");

                                // Database query for the first -1 movement of kind "01" on the
                                // "999999" series; it is not restricted to this warehouse or
                                // document.
                                PohybProduktu pohybVydej = space.Query<PohybProduktu>().FirstOrDefault(
                                    x => x.Serie!=null && x.Serie.Oid == seriePS.Oid && x.DP!=null && x.DP.Kod== "01" && x.Mnozstvi==-1);

                                // The first +1 movement of kind "01" on the row's series, which is
                                // the receipt half of the pair the import posted.
                                PohybProduktu pohybPrijem = space.Query<PohybProduktu>().FirstOrDefault(
                                    x => x.Serie != null && x.Serie.Oid == serie.Oid && x.DP != null && x.DP.Kod == "01" && x.Mnozstvi == 1);

                                // Both halves must exist; otherwise the row is logged and skipped,
                                // and radek_chyb is not increased.
                                if (pohybVydej==null || pohybPrijem == null)
                                {
                                    log += $"Produkt kód{produkt.Kod} {produkt.Nazev} - nenalezeb import serie {serie.Cislo}{Environment.NewLine}";
                                    continue;
                                }

                                // Deleting both movements removes the earlier value transfer out
                                // of the "999999" series before the new movement is added.
                                pohybVydej.Delete();
                                pohybPrijem.Delete();
                                    

                                // The replacement receipt has quantity 1 and movement kind "20",
                                // and neither CenaNaklad nor CastkaNaklad is set.
                                PohybProduktu pohybPUMv = new PohybProduktu(space);
                                prijemka.PohybyProduktu.Add(pohybPUMv);
                                pohybPUMv.Strana = DruhPrijemVydejEnum.Prijem;
                                pohybPUMv.Datum = datum;
                                pohybPUMv.Sklad = sklad;
                                pohybPUMv.DP = dp;
                                pohybPUMv.Produkt = produkt;
                                pohybPUMv.Serie = serie;
                                pohybPUMv.Mnozstvi = 1;

                                // Each reworked row is logged with the product, the serial number
                                // and the new card value.
                                log += $"PRODUKCE - produkt kód{produkt.Kod} {produkt.Nazev} -{serie.Cislo} - karta {kartaNove}{Environment.NewLine}";
                            }

                            log += $"Pocet vět celkem{radek_cislo}{Environment.NewLine}";
                        }

                        using (var s = new StreamWriter(Path.ChangeExtension(zdrojovysoubor, "log")))
                        {
                            s.Write(log);
                        }

                        // Deletions and new movements are saved together by this single commit,
                        // after the log file has been written.
                        space.CommitChanges();
                    }
                    else
                    {
                        ShowDialogMessage("Nepodařilo se vytvořit doklad příjemky", "", AXDialogButtons.OK);
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // As in the import, the accumulated log and the error message are shown in the
                    // dialog.
                    log += $"Neočekávaná chyba při načtení: {ex.Message}" + Environment.NewLine;
                    ShowDialogMessage(log, "", AXDialogButtons.OK);
                    return;
                }
            }
            finally
            {

            }
        }
    }
}
