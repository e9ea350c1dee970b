/*
 * Holds one-off correction and repricing routines. Each opens its own DatovyProstor, changes
 * persistent records found by query, and commits. One routine rebuilds the links between receipt
 * lines and delivery-note issue lines and copies issue costs onto the receipts. Two recompute
 * prices on movements whose document string starts with "PE": the first uses tiers from the "A"
 * price list, and the second hands each movement to NastavVyrobniCenuProtektoru. Two set
 * DalsiCleneni on products chosen by code prefix, and the last raises list prices by a fixed
 * factor; four of the six report errors or "OK" through SupervisorCore.ShowDialogMessage.
 */
using Aplex.Framework;
using DevExpress.Xpo;
using Alvilia.Aplikace;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvilia.ZalriVel
{
    public partial class BLSolrozo
    {
        #region Funkce


        /// <summary>
        /// Relinks the lines of each receipt whose lines already carry links to issue lines. It
        /// uses the delivery note behind the first such link and copies each matched issue line's
        /// cost price onto the receipt line's revenue price.
        /// </summary>
        [GodFunction]
        public static void OpravPrevodkySolrozo2()
        {
            using (DatovyProstor ds = new DatovyProstor())
            {
                // ToList fixes the set of receipts before any links are deleted and committed, so
                // the loop does not depend on the links it removes.
                List<Prijemka> pr = ds.Query<Prijemka>().Where(x => x.PohybyProduktu.Any(y => y.VazbyPrijmuNaVydeje.Any()) && x.Datum >= new DateTime(2017, 8, 9) ).ToList();

                foreach (Prijemka item in pr)
                {
                    // Derivace pohybu výdej
                    PohybProduktu poP = item.PohybyProduktu.Where(x => x.VazbyPrijmuNaVydeje.Any()).FirstOrDefault();
                    // Only the first linked line decides the source document. Null-conditional
                    // access leaves dok null when nothing is linked, and the type test below then
                    // skips the receipt.
                    Doklad dok = poP?.VazbyPrijmuNaVydeje.FirstOrDefault()?.Vydej.Doklad;
                              
                    if (dok is DodaciList dl)
                    {
                        // Maps each delivery-note line chosen so far to the quantity allocated to
                        // it. It is rebuilt for every receipt.
                        Dictionary<PohybProduktu, double> napocty = new Dictionary<PohybProduktu, double>();

                        // Vydej
                        foreach (PohybProduktu pppr in item.PohybyProduktu.Where(x => x.Produkt != null && x.Mnozstvi != 0))
                        {
                            // Old links are removed first, so each receipt line ends up with at
                            // most the single link created below.
                            ds.Delete(pppr.VazbyPrijmuNaVydeje);

                            PohybProduktu mat = null;
                            // A line already in use for the same product is preferred while its
                            // quantity exceeds what it has been given. The test happens before
                            // adding, so the last allocation can run past that quantity.
                            if (napocty.Any(x => x.Key.Mnozstvi > x.Value && x.Key.Produkt.Oid == pppr.Produkt.Oid)) { mat = napocty.First(x => x.Key.Mnozstvi > x.Value && x.Key.Produkt.Oid == pppr.Produkt.Oid).Key; }
                            if (mat == null)
                            {
                                mat = dl.PohybyProduktu.FirstOrDefault(x => x.Produkt != null && x.Produkt.Oid == pppr.Produkt.Oid && !napocty.ContainsKey(x));
                                if (mat != null) napocty.Add(mat, 0);
                            }


                            if (mat != null)
                            {
                                var vazba = new VazbaRadkuPrevodky(ds);
                                vazba.Vydej = mat;
                                vazba.Prijem = pppr;
                                pppr.CenaVynos = mat.CenaNaklad;
                                napocty[mat] += pppr.Mnozstvi;
                            }
                        }
                    }
                    // Commits once per receipt, including receipts skipped because their source is
                    // not a delivery note.
                    ds.CommitChanges();
                }
            }
        }



        /// <summary>
        /// Reprices every movement with DP code "20" on a document whose string starts with "PE".
        /// It uses the product's price in the "A" list valid today, or else the latest positive
        /// cost from a "PR" document. All movements are committed together, and a failed commit is
        /// rolled back and its message shown instead of "OK".
        /// </summary>
        [GodFunction]
        public static void OpravaVyrobaSolrozo()
        {
            using (DatovyProstor ds = new DatovyProstor())
            {

                // A period covering today is required; without one, nothing is changed.
                CenikNaObdobi ceniknaObdobi = ds.Query<CenikNaObdobi>().FirstOrDefault(x => x.Cenik.Kod == "A" && x.PlatnyOd <= DateTime.Today && x.PlatnyDo >= DateTime.Today);
                if (ceniknaObdobi == null)
                {
                    Aplex.Framework.SupervisorCore.ShowDialogMessage("Nenalezen ceník ", "");
                    return;
                }

                string chyby = "";

                // Price rows are loaded once and searched in memory for every movement instead of
                // being queried each time.
                XPCollection<CenaProduktu> ceny = new XPCollection<CenaProduktu>(ds,true);

                foreach (PohybProduktu item in ds.Query<PohybProduktu>().Where(x => x.DP.Kod == "20" && x.Doklad != null && x.Doklad.ThisString.Substring(0, 2) == "PE" && x.Produkt != null))
                {
                    decimal cenaVyroby = 0m;
                    float sleva = 0;

                    CenaProduktu cenapr = ceny.FirstOrDefault(x => x.Produkt.Oid == item.Produkt.Oid && x.Cenik == ceniknaObdobi.Cenik);

                    if (cenapr != null)
                    {
                        // For codes starting "21.", rim-size tiers are read from the product name,
                        // and the ",5" checks keep R19,5 and R22,5 out of the R19 and R22 tiers. A
                        // "21." name matching no tier keeps a zero price and falls through to the
                        // fallback below. Other products take the list price with discount 40.
                        if (item.Produkt.Kod?.StartsWith("21.") == true)
                        {
                            var nazev = item.Produkt.Nazev;
                            if (nazev.Contains("R16") || nazev.Contains("R17") || nazev.Contains("R18") || (nazev.Contains("R19") && !nazev.Contains("R19,5")))
                            {
                                cenaVyroby = cenapr.Cena + 500;
                                sleva = 50;
                            }
                            else if (nazev.Contains("R19,5") || nazev.Contains("R20") || nazev.Contains("R21") || (nazev.Contains("R22") && !nazev.Contains("R22,5")))
                            {
                                cenaVyroby = cenapr.Cena + 500;
                                sleva = 50;
                            }
                            else if (nazev.Contains("R22,5") && !nazev.Contains("275/70"))
                            {
                                cenaVyroby = cenapr.Cena + 1000;
                                sleva = 50;
                            }
                            else if (nazev.Contains("R22,5") && nazev.Contains("275/70"))
                            {
                                // The 275/70 R22,5 size ignores the list price and gets a fixed
                                // amount with no discount.
                                cenaVyroby = 3200;
                                sleva = 0;
                            }
                        }
                        else
                        {
                            cenaVyroby = cenapr.Cena;
                            sleva = 40;

                        }

                    }
                    // Zero also results when no price row exists or when the computed price is
                    // zero. In that case the newest positive cost of the same product on a "PR"
                    // document is used, or zero if there is none.
                    if (cenaVyroby == decimal.Zero)
                    {
                        cenaVyroby = ds.Query<PohybProduktu>().Where(x => x.DP.Kod == "20" && x.Doklad != null && x.Doklad.ThisString.Substring(0, 2) == "PR" && x.Produkt != null && x.Produkt.Oid == item.Produkt.Oid && x.CenaNaklad > decimal.Zero).OrderByDescending(x => x.Doklad.Datum).FirstOrDefault()?.CenaNaklad ?? decimal.Zero;
                        sleva = 0;
                    }

                    item.PevnaCenaNaklad = true;
                    item.CenaVynos = cenaVyroby;
                    item.Sleva = sleva;
                    item.CenaNaklad = item.CenaVynos;

                    if (item.Mnozstvi != 0)
                    {
                        // Cost is set equal to revenue. Example: quantity 2, price 1500 and
                        // discount 50 give 2 × 1500 × 50 / 100 = 1500.00, and the unit cost
                        // becomes 1500 / 2 = 750.0000.
                        item.CastkaVynos = AXMath.Round(Convert.ToDecimal(item.Mnozstvi) * item.CenaVynos * (100 - Convert.ToDecimal(item.Sleva)) / 100, 2);

                        item.CastkaNaklad = item.CastkaVynos;
                        item.CenaNaklad = AXMath.Round(item.CastkaNaklad / Convert.ToDecimal(item.Mnozstvi), 4);
                    }
                    else
                    {
                        // A zero quantity zeroes the amounts and the unit cost, which also avoids
                        // the division by quantity above.
                        item.CastkaVynos = decimal.Zero;
                        item.CastkaNaklad = decimal.Zero;
                        item.CenaNaklad = decimal.Zero;
                    }

                }

                try
                {
                    ds.CommitChanges();
                }
                catch (Exception ex)
                {
                    ds.RollbackTransaction();

                    chyby += ex.Message + Environment.NewLine;
                }

                if (!string.IsNullOrEmpty(chyby)) { Aplex.Framework.SupervisorCore.ShowDialogMessage(chyby, ""); return; }


                Aplex.Framework.SupervisorCore.ShowDialogMessage("OK", "");





            }
        }



        /// <summary>
        /// Uses the same movement filter as OpravaVyrobaSolrozo but leaves the pricing of each
        /// movement to NastavVyrobniCenuProtektoru. It then commits, rolls back and reports in the
        /// same way.
        /// </summary>
        [GodFunction]
        public static void OpravaVyrobaSolrozo2()
        {
            using (DatovyProstor ds = new DatovyProstor())
            {
                 string chyby = "";

                foreach (PohybProduktu item in ds.Query<PohybProduktu>().Where(x => x.DP.Kod == "20" && x.Doklad != null && x.Doklad.ThisString.Substring(0, 2) == "PE" && x.Produkt != null))
                {
                    NastavVyrobniCenuProtektoru(item);
                }

                try
                {
                    ds.CommitChanges();
                }
                catch (Exception ex)
                {
                    ds.RollbackTransaction();

                    chyby += ex.Message + Environment.NewLine;
                }

                if (!string.IsNullOrEmpty(chyby)) { Aplex.Framework.SupervisorCore.ShowDialogMessage(chyby, ""); return; }


                Aplex.Framework.SupervisorCore.ShowDialogMessage("OK", "");





            }
        }


        /// <summary>
        /// Sets DalsiCleneni to VyrobniCislo on every product whose code begins "20.", "21." or
        /// "40.". Each product is saved on its own, so one failure does not stop the rest. A false
        /// result from Save reports ds.Exception, and a thrown exception cancels the pending change
        /// first; failures are listed one line per product code.
        /// </summary>
        [GodFunction]
        public static void NastavVyrobniCislaNaKartach()
        {
            using (DatovyProstor<Produkt> ds = new DatovyProstor<Produkt>(null, true))
            {
                string chyby = "";
                // The length check keeps Substring from reading past codes shorter than three
                // characters.
                foreach (Produkt item in ds.Query<Produkt>().Where(x => x.Kod != null && x.Kod.Length >= 3 && (x.Kod.Substring(0,3) == "20." || x.Kod.Substring(0,3) == "21." || x.Kod.Substring(0,3) == "40." )))
                {
                    item.DalsiCleneni = DalsiCleneniProduktu.VyrobniCislo;


                    try
                    {
                        if (!ds.Save())
                        {
                            chyby += string.Format("Produkt {0} - {1}{2}", item.Kod, ds.Exception.Message, Environment.NewLine);
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        ds.Cancel();

                        chyby += string.Format("Produkt {0} - {1}{2}", item.Kod, ex.Message, Environment.NewLine);
                    }
                }

                if (!string.IsNullOrEmpty(chyby)) { Aplex.Framework.SupervisorCore.ShowDialogMessage(chyby, ""); return; }

                
                Aplex.Framework.SupervisorCore.ShowDialogMessage("OK", "");
            }
        }

        /// <summary>
        /// Works like NastavVyrobniCislaNaKartach for codes beginning "30.", but only products
        /// whose DalsiCleneni is still Zadne are changed, so any other setting is kept.
        /// </summary>
        [GodFunction]
        public static void NastavVyrobniCislaNaKVL()
        {
            using (DatovyProstor<Produkt> ds = new DatovyProstor<Produkt>(null, true))
            {
                string chyby = "";
                foreach (Produkt item in ds.Query<Produkt>().Where(x => x.Kod != null && x.Kod.Length >= 3 && x.Kod.Substring(0, 3) == "30." && x.DalsiCleneni == DalsiCleneniProduktu.Zadne))
                {
                    item.DalsiCleneni = DalsiCleneniProduktu.VyrobniCislo;


                    try
                    {
                        if (!ds.Save())
                        {
                            chyby += string.Format("Produkt {0} - {1}{2}", item.Kod, ds.Exception.Message, Environment.NewLine);
                        }

                    }
                    catch (Exception ex)
                    {
                        ds.Cancel();

                        chyby += string.Format("Produkt {0} - {1}{2}", item.Kod, ex.Message, Environment.NewLine);
                    }
                }

                if (!string.IsNullOrEmpty(chyby)) { Aplex.Framework.SupervisorCore.ShowDialogMessage(chyby, ""); return; }


                Aplex.Framework.SupervisorCore.ShowDialogMessage("OK", "");
            }
        }
        /// <summary>
        /// Ceník vyrobce
        /// </summary>
        public static CenikNaObdobi CenikNaObdobi { get; set; }


        #endregion

        #region Přecenění
        /// <summary>
        /// Raises prices by the factor kurz in four passes over "A" price rows and CenaZL rows,
        /// committing after each changed row.
        /// </summary>
        [GodFunction]
        public static void PreceneniSolrozo()
        {
            using (DatovyProstor ds = new DatovyProstor())
            {
                decimal kurz = 1.05m;


                foreach (CenaProduktu cenaProduktu in ds.Query<CenaProduktu>().Where(x => x.Produkt != null && x.Produkt.Kod != null &&  (x.Produkt.Kod.Substring(0, 3) == "20." || x.Produkt.Kod.Substring(0, 3) == "21.") && x.Cenik == "A").ToList())
                {
                    // Rounds up to the next multiple of 10: 1234 × 1.05 = 1295.7, divided by 10 is
                    // 129.57, the ceiling is 130, so the price becomes 1300.
                    cenaProduktu.Cena = Math.Ceiling((cenaProduktu.Cena * kurz / 10)) * 10;
                    ds.CommitChanges();
                }

                foreach (CenaZL cenaProduktu in ds.Query<CenaZL>().Where(x => x.Produkt != null && x.Produkt.Kod != null).ToList())
                {
                    // All CenaZL rows with a product code are raised and rounded up to a whole
                    // unit: 99 × 1.05 = 103.95 becomes 104.
                    cenaProduktu.Cena = Math.Ceiling((cenaProduktu.Cena * kurz));
                    ds.CommitChanges();
                }

                // For "80." products with MS code "8", the product price is raised, and the same
                // absolute increase is added to the "A" price of each Sada in the product's
                // PolozkavSadach. For example, 200 → 210 adds 10, and a Sada reached through
                // several items collects every item's increase.
                foreach (CenaProduktu cp in ds.Query<CenaProduktu>().Where(x => x.Produkt != null && x.Produkt.MS.Kod == "8" && x.Produkt.Kod.Substring(0, 3) == "80." && x.Cenik == "A").ToList())
                {
                    decimal cenaSady = cp.Cena;
                    decimal cenaN = Math.Ceiling((cenaSady * kurz));
                    cp.Cena = cenaN;

                    foreach (PolozkaSady polozkaSady in cp.Produkt.PolozkavSadach)
                    {
                        foreach (CenaProduktu cpp in ds.Query<CenaProduktu>().Where(x => x.Produkt != null && x.Produkt.Oid == polozkaSady.Sada.Oid && x.Cenik == "A").ToList())
                        {
                            cpp.Cena += (cenaN - cenaSady);
                        }
                    }
                    ds.CommitChanges();


                }

                // Left as a query, so it is composed into the filter below to select products that
                // appear as Sada in BalicekZL.
                IQueryable<Produkt> balicky = ds.Query<BalicekZL>().Select(x => x.Sada);

                foreach (CenaProduktu cp in ds.Query<CenaProduktu>().Where(x => x.Produkt != null && x.Produkt.MS.Kod == "9" && balicky.Contains(x.Produkt) && x.Cenik == "A").ToList())
                {
                    decimal puvodniCena = cp.Cena;

                    // A price of exactly 1 is left unchanged. Prices with a fractional part are
                    // scaled and rounded to four places (12.50 → 13.125), while whole prices are
                    // rounded up (101 → 106.05 → 107).
                    if (puvodniCena != 1m)
                    {
                        decimal cenaN = puvodniCena  %  1m > 0 ? AXMath.Round(puvodniCena * kurz, 4)  :   Math.Ceiling((puvodniCena * kurz));
                        cp.Cena = cenaN;
                        ds.CommitChanges();
                    }


                }

            }
        }
        #endregion
    }
}
