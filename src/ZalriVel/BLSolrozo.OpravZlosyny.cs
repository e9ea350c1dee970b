/*
 * Builds one stock receipt that moves stock balances, as of a fixed cutoff date, off every stock
 * product whose code starts with "ZL" or "80." and onto aggregate products in warehouse "8", then
 * reassigns those products' material groups. Balances are first computed per product and warehouse
 * group, then per product and individual warehouse; the two are joined. Each warehouse balance
 * becomes a negated receipt line, and the same amounts are summed per material group code into
 * positive lines for the matching "Drobný materiál ZL" product. A text log is written next to the
 * source path, then the receipt is committed, and a second commit reassigns the material groups.
 */
using System;
using Aplex.Framework;
using Alvilia.Aplikace;
using DevExpress.Xpo;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;

namespace Alvilia.ZalriVel
{
    public partial class BLSolrozo
    {
        [GodFunction()]
        public static void OpravZlosyny()
        {
            string log = "";
            // This path is used only to name the log file and to appear in the log header.
            string zdrojovySoubor = @"c:\zrus\ZlosyniSolrozo.csv";

            // The log goes beside the source file with a ".log" extension, e.g.
            // "ZlosyniSolrozo.log" in the same folder.
            string logFile = System.IO.Path.ChangeExtension(zdrojovySoubor, "log");

            using (DatovyProstor ax = new DatovyProstor())
            {
                log += $"Oprava zlosynů SOLROZO{Environment.NewLine}Zdrojový soubor: {zdrojovySoubor}{Environment.NewLine}";
                string kodRady = "PS";
                DateTime datum = new DateTime(2018, 12, 31);
                // The receipt type's metadata is needed to pick a document series that belongs to
                // receipts and not to another document type.
                DataInfo datainfoPR = SupervisorAlviliaCore.DejDataInfo(typeof(Prijemka), ax);

                // Finds the accounting year whose range contains the cutoff date; the document
                // series is looked up within that year.
                int? rokOid = ax.Query<UcetniRok>()
                    .Where(x => x.DatumOd <= datum && x.DatumDo >= datum).FirstOrDefault()?.Oid;

                RadaDokladu radaDokladu = ax.Query<RadaDokladu>()
                    .Where(x => 
                        x.TypDokladu != null && x.TypDokladu == datainfoPR && 
                        x.UcetniRok.Oid == rokOid && 
                        x.Rada == kodRady).FirstOrDefault();

                // Every new receipt line gets the movement kind with code "01".
                DruhPohybuMaterialu dpm = ax.Query<DruhPohybuMaterialu>().Where(x => x.Kod == "01").FirstOrDefault();

                var polozkyNoveDoladu = new Collection<pomSolrozoNapoctyMSSklad>();

                // Without a "PS" receipt series no document can be created, so the method stops
                // before any database change.
                if (radaDokladu == null)
                {
                    SupervisorCore.ShowDialogMessage($"Nenalezena řada pro kod {kodRady}", "");
                    return;
                }
                else
                {
                    try
                    {
                        // A document is created from the series, and the work continues only if it
                        // is a receipt.
                        Doklad doklad = Doklad.Poridit(radaDokladu, null);
                        if (doklad is Prijemka dklPR)
                        {
                            int pocetVet = 0;
                            // Net stock per product and warehouse group up to the cutoff date:
                            // receipts add and issues subtract, for both quantity and cost.
                            // Non-stock movements are excluded. This gives the group-level balance
                            // used on the other side of the join below.
                            var stavSkladuVProduktu =
                                ax.Query<PohybProduktu>()
                                .Where(x => !x.NeskladovyPohyb && x.Doklad.Datum.Date <= datum)
                                .GroupBy(x => new { ProduktOid = x.Produkt.Oid, SkupinaOid = x.Sklad.Skupina.Oid })
                                .Select(g => new
                                {
                                    ProduktOid = g.Key.ProduktOid,
                                    SkupinaOid = g.Key.SkupinaOid,
                                    Castka = g.Sum(x => x.Strana == DruhPrijemVydejEnum.Prijem ? x.CastkaNaklad : -x.CastkaNaklad),
                                    Mnozstvi = g.Sum(x => x.Strana == DruhPrijemVydejEnum.Prijem ? x.Mnozstvi : -x.Mnozstvi)
                                })
                                .ToList();

                            // Net stock per product and individual warehouse, limited to stock
                            // products with the "ZL" or "80." code prefix. The length check keeps
                            // the three-character Substring in range. Groups whose net quantity is
                            // zero are dropped, so only warehouses that still hold the product
                            // yield receipt lines.
                            var stavKonkretnichSkladu =
                                ax.Query<PohybProduktu>()
                                .Where(p =>
                                    p.Produkt.Kod != null &&
                                    p.Produkt.Kod.Length >= 3 &&
                                    (p.Produkt.Kod.Substring(0, 2) == "ZL" || p.Produkt.Kod.Substring(0, 3) == "80.") &&
                                    !p.NeskladovyPohyb &&
                                    p.Produkt.JeSkladovaPolozka &&
                                    p.Doklad.Datum.Date <= datum)
                                .GroupBy(p => new { ProduktOid = p.Produkt.Oid, SkladOid = p.Sklad.Oid })
                                .Select(g => g) // Zachová celou skupinu pro další filtraci
                                .Where(g => g.Sum(x => x.Strana == DruhPrijemVydejEnum.Prijem ? x.Mnozstvi : -x.Mnozstvi) != 0)
                                .Select(g => new
                                {
                                    ProduktOid = g.Key.ProduktOid,
                                    SkladOid = g.Key.SkladOid,
                                    SkupinaSkladuOid = g.Max(x => x.Sklad.Skupina.Oid),
                                    SkladKod = g.Max(x => x.Sklad.Kod),
                                    SkladNazev = g.Max(x => x.Sklad.Nazev),
                                    ProduktKod = g.Max(x => x.Produkt.Kod),
                                    ProduktNazev = g.Max(x => x.Produkt.Nazev),
                                    ProduktNazev2 = g.Max(x => x.Produkt.Nazev2),
                                    JednotkaKod = g.Max(x => x.Produkt.Jednotka.Kod),
                                    MSKod = g.Max(x => x.Produkt.MS.Kod),
                                    MSNazev = g.Max(x => x.Produkt.MS.Nazev),
                                    TypKod = g.Max(x => x.Produkt.Typ.Kod),
                                    TypNazev = g.Max(x => x.Produkt.Typ.Nazev),
                                    DodavatelNazev = g.Max(x => x.Produkt.Dodavatel.ThisString),
                                    Mnozstvi = g.Sum(x => x.Strana == DruhPrijemVydejEnum.Prijem ? x.Mnozstvi : -x.Mnozstvi),
                                    Castka = g.Sum(x => x.Strana == DruhPrijemVydejEnum.Prijem ? x.CastkaNaklad : -x.CastkaNaklad)
                                })
                                .ToList();

                            // Inner join on product and warehouse group attaches the group balance
                            // to each warehouse row. CenaSkl is the group unit cost, e.g. group 10
                            // units for 200 gives 20, and CastkaSkl is 20 × warehouse quantity 3 =
                            // 60. If the group quantity is zero, the row's own values are used
                            // instead: 50 for 4 units gives 12.5.
                            var result = stavKonkretnichSkladu
                                .Join(stavSkladuVProduktu,
                                    x => new { x.ProduktOid, SkupinaOid = x.SkupinaSkladuOid },
                                    y => new { y.ProduktOid, y.SkupinaOid },
                                    (x, y) => new
                                    {
                                        x.SkladOid,
                                        x.ProduktOid,
                                        x.SkladKod,
                                        x.SkladNazev,
                                        PolozkaKod = x.ProduktKod,
                                        x.ProduktNazev,
                                        x.ProduktNazev2,
                                        x.JednotkaKod,
                                        x.MSKod,
                                        x.MSNazev,
                                        x.TypKod,
                                        x.TypNazev,
                                        x.DodavatelNazev,
                                        x.Mnozstvi,
                                        x.Castka,
                                        MnozstviSkupiny = y.Mnozstvi,
                                        CastkaSkupiny = y.Castka,
                                        CenaSkl = y.Mnozstvi == 0.0 ? (x.Mnozstvi == 0.0 ? 0m : Convert.ToDecimal((double)x.Castka / x.Mnozstvi)) : Convert.ToDecimal((double)y.Castka / y.Mnozstvi),
                                        CastkaSkl = y.Mnozstvi == 0.0 ? (x.Mnozstvi == 0.0 ? 0m : x.Castka) : Convert.ToDecimal((double)y.Castka / y.Mnozstvi * x.Mnozstvi)
                                    });

                            dklPR.Datum = datum;
                            // Each joined row becomes one receipt line that cancels that
                            // warehouse's balance. It also adds to the per-material-group totals.
                            foreach (var itemR in result)
                            {
                                pocetVet++;

                                string zakaznik = "";

                                // The query rows carry only keys, so the warehouse and product
                                // objects are reloaded. A row whose object is missing is logged
                                // and skipped.
                                var sklad = ax.GetObjectByKey<Sklad>(itemR.SkladOid);
                                var polozka = ax.GetObjectByKey<Produkt>(itemR.ProduktOid);

                                if (sklad == null)
                                {
                                    log += $"Nenalezen sklad pro název sklad {itemR.SkladNazev} - kód {itemR.SkladKod}{Environment.NewLine}";
                                    continue;
                                }

                                if (polozka == null)
                                {
                                    log += $"Nenalezena položka pro kód {itemR.PolozkaKod} - sklad {sklad} zákazník {zakaznik}{Environment.NewLine}";
                                    continue;
                                }

                                // The material group code is taken before the line is built and is
                                // used as the aggregation key below.
                                string msKod = polozka.MS?.Kod;
                                PohybProduktu polPrijem = new PohybProduktu(ax);
                                // The line is attached to the receipt before its fields are set.
                                dklPR.PohybyProduktu.Add(polPrijem);
                                polPrijem.Strana = DruhPrijemVydejEnum.Prijem;
                                polPrijem.Datum = datum;
                                polPrijem.Sklad = sklad;
                                polPrijem.DP = dpm;
                                polPrijem.Produkt = polozka;
                                // Quantity and cost are negated, so a balance of 3 units costing
                                // 60 posts as -3 and -60 and brings that warehouse to zero.
                                polPrijem.Mnozstvi = -itemR.Mnozstvi;
                                polPrijem.CastkaNaklad = -itemR.Castka;

                                //napocet do dodejky                                    
                                if (polozka.MS?.Oid != null)
                                {
                                    // Rows with the same material group code accumulate into one
                                    // total. A product whose material group has no code is
                                    // collected under a null code.
                                    pomSolrozoNapoctyMSSklad napocetMS = polozkyNoveDoladu.FirstOrDefault(x => x.kodMS == msKod);
                                    if (napocetMS == null)
                                    {
                                        napocetMS = new pomSolrozoNapoctyMSSklad();
                                        napocetMS.kodMS = msKod;
                                        polozkyNoveDoladu.Add(napocetMS);
                                    }
                                    napocetMS.mnozstvi += itemR.Mnozstvi;
                                    napocetMS.castka += itemR.Castka;
                                }
                            }

                            // All aggregate lines go to the warehouse with code "8".
                            Sklad sklad8 = dpm.Session.Query<Sklad>().FirstOrDefault(x => x.Kod == "8");

                            // One positive line per material group carries back the sum of the
                            // amounts taken out above. The receipt's net quantity and cost are
                            // therefore zero for products that have a material group.
                            foreach (var item in polozkyNoveDoladu)
                            {
                                // The aggregate product is found by its exact name built from the
                                // group code. If it is missing, the method returns before the log
                                // is written and before any commit.
                                Produkt polozkaDrobnyMaterial = ax.Query<Produkt>().Where(x => x.Nazev == $"Drobný materiál ZL {item.kodMS}").FirstOrDefault();
                                if (polozkaDrobnyMaterial == null)
                                {
                                    SupervisorCore.ShowDialogMessage($"Nenalezena položka Drobný materiál ZL {item.kodMS}", "");
                                    return;
                                }
                                PohybProduktu polPrijem = new PohybProduktu(ax);
                                dklPR.PohybyProduktu.Add(polPrijem);
                                polPrijem.Strana = DruhPrijemVydejEnum.Prijem;
                                polPrijem.Datum = datum;
                                polPrijem.Sklad = sklad8;
                                polPrijem.DP = dpm;
                                polPrijem.Produkt = polozkaDrobnyMaterial;
                                polPrijem.Mnozstvi = item.mnozstvi;
                                polPrijem.CastkaNaklad = item.castka;
                            }
                            log += $"Pocet vět celkem{pocetVet}{Environment.NewLine}";
                            // Totals over all receipt lines. They are nonzero only by the balances
                            // of products without a material group.
                            log += $"Mn:{dklPR.PohybyProduktu.Sum(x => x.Mnozstvi)} Kc:{dklPR.PohybyProduktu.Sum(x => x.CastkaNaklad)}";

                            // The log is written, overwriting any earlier file, before the commit.
                            // It therefore exists even if the commit fails.
                            using (StreamWriter writer = new StreamWriter(logFile))
                            {
                                writer.Write(log);
                            }

                            // The receipt is saved first. The material group reassignment below is
                            // committed separately, so a failure there leaves the receipt in
                            // place.
                            ax.CommitChanges();

                            // Prefixed products whose material group is of the VyradnySklad8
                            // system kind are moved to the material group with code "8". This runs
                            // after the receipt was built, so the aggregation above used their
                            // previous groups.
                            var nastavMS = dpm.Session.Query<MaterialovaSkupina>().FirstOrDefault(x => x.Kod == "8");
                            foreach (var item in dpm.Session.Query<Produkt>().Where(p =>
                                    p.Kod != null &&
                                    p.Kod.Length >= 3 &&
                                    (p.Kod.Substring(0, 2) == "ZL" || p.Kod.Substring(0, 3) == "80.") &&
                                    p.MS != null && p.MS.SystemovyDruhProduktu == SystemovyDruhProduktuEnum.VyradnySklad8))
                            {
                                item.MS = nastavMS;
                            }

                            ax.CommitChanges();
                        }
                        else
                        {
                            SupervisorCore.ShowDialogMessage("Nepodařilo se vytvořit doklad příjemky", "");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception ends the run here, and the log gathered so far is shown in
                        // the dialog rather than written to the file.
                        log += $"Neočekávaná chyba při načtení: {ex.Message}{Environment.NewLine}";
                        SupervisorCore.ShowDialogMessage(log, "");
                    }
                }
            }
        }
    }
}
