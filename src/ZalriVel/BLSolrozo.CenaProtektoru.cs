/*
 * Reprices stored products, prices tyre-retread stock movements, and clears series data.
 * PreceneniSolrozo2 raises prices on two order lists and in price list "A".
 * NastavVyrobniCenuProtektoru sets a movement's unit price and discount, then derives its revenue
 * and cost amounts. It uses price list "A" first and falls back to the latest receipt cost. It
 * keeps the found price-list period in CenikNaObdobi, which later calls reuse. VymazSerieSolrozo
 * detaches and deletes every Serie record and resets product subdivision, committing after each
 * stage and then showing either the error text or "OK".
 */
using Aplex.Framework;
using Alvilia.Aplikace;
using System;
using System.Linq;
using static Aplex.Framework.SupervisorCore;

namespace Alvilia.ZalriVel
{
    public partial class BLSolrozo
    {
        [GodFunction]
        public static void PreceneniSolrozo2()
        {
            using (var s = new DatovyProstor())
            {
                // The factor is applied with Math.Ceiling, so 123.40 becomes 129.57 and then 130;
                // prices of 1 or less are left unchanged.
                decimal k = 1.05m;
                foreach (var c in (from x in s.Query<CenaZL>() where x.Produkt != null && x.Produkt.Kod != null && x.ZakazkovyList.Oid == 2 select x).ToList())
                {
                    var cast = c.Cena;
                    if (cast > 1)
                    {
                        c.Cena = Math.Ceiling(cast * k);
                        // Each changed price is committed on its own, straight after it is set.
                        s.CommitChanges();
                    }
                }
                // The 1.1 factor is used for order list 1 and also for the price-list loop below.
                k = 1.1m;

                foreach (var c in (from x in s.Query<CenaZL>() where x.Produkt != null && x.Produkt.Kod != null && x.ZakazkovyList.Oid == 1 select x).ToList())
                {
                    var cast = c.Cena;
                    if (cast > 1)
                    {
                        c.Cena = Math.Ceiling(cast * k);
                        s.CommitChanges();
                    }
                }

                // Unlike the loops above, this one has no lower price limit, so every matching
                // price is multiplied by 1.1 and rounded up.
                foreach (var c in (from x in s.Query<CenaProduktu>() where x.Produkt != null && x.Produkt.Kategorie.Any(y => y.Kategorie.Parent.Oid == 10) && x.Cenik == "A" select x).ToList())
                {
                    c.Cena = Math.Ceiling(c.Cena * k);
                    s.CommitChanges();
                }
            }
        }

        public static void NastavVyrobniCenuProtektoru(PohybProduktu pohybProduktu)
        {
            decimal cena = 0;
            float sleva = 0;
            Produkt produkt = pohybProduktu.Produkt;

            var session = pohybProduktu.Session;

            // The period is looked up only while CenikNaObdobi is null, so later calls keep the
            // period that was valid when it was first found.
            if (CenikNaObdobi == null)
            {
                CenikNaObdobi = session.Query<CenikNaObdobi>().FirstOrDefault(x => x.Cenik.Kod == "A" && (x.PlatnyOd <= DateTime.Today && x.PlatnyDo >= DateTime.Today));
            }
            if (CenikNaObdobi != null)
            {
                var cp = session.Query<CenaProduktu>().FirstOrDefault(x => x.Produkt.Oid == produkt.Oid && x.CenikNaObdobi.Oid == CenikNaObdobi.Oid);

                if (cp != null && cp.Cena > 0)
                {
                    // For codes starting "21.", the price depends on the rim size found in the
                    // product name.
                    if (produkt.Kod?.StartsWith("21.") == true) //bez vnitřní pneumatiky (pro LR a impor)
                    {
                        var name = produkt.Nazev;

                        // The R19 test excludes "R19,5" because that text also contains "R19". If
                        // a name matches no branch, cena stays 0 and the receipt fallback below is
                        // used.
                        if (name.Contains("R16") || name.Contains("R17") || name.Contains("R18") || (name.Contains("R19") && !name.Contains("R19,5")))
                        {
                            cena = cp.Cena + 500;
                            sleva = 50;
                        }
                        else if (name.Contains("R19,5") || name.Contains("R20") || name.Contains("R21") || (name.Contains("R22") && !name.Contains("R22,5")))
                        {
                            cena = cp.Cena + 500;
                            sleva = 50;
                        }
                        else if ((name.Contains("R22,5")) && (!name.Contains("275/70")))
                        {
                            cena = cp.Cena + 1000;
                            sleva = 50;
                        }
                        else if ((name.Contains("R22,5")) && name.Contains("275/70"))
                        {
                            // The 275/70 R22,5 size gets a fixed price of 3200 with no discount,
                            // ignoring the list price.
                            cena = 3200;
                            sleva = 0;
                        }

                    }
                    else //mám ceníkvou cenu a protektor něco jako 100.113
                    {
                        // Other codes with a positive list price take that price with a 65 percent
                        // discount.
                        cena = cp.Cena;
                        sleva = 65;
                    }
                }

                if (cena == 0) //protektor se nenašel v ceníku
                {
                    // The fallback takes the newest receipt of this product, by document date,
                    // where the document code is "20", the document text starts with "PR" and the
                    // cost is positive.
                    var prichody = (from x in session.Query<PohybProduktu>() where x.DP.Kod == "20" && x.Doklad != null && x.Doklad.ThisString.Substring(0, 2) == "PR" && x.Produkt != null && x.Produkt.Oid == produkt.Oid && x.CenaNaklad > 0 orderby x.Doklad.Datum descending select x);
                    cena = prichody.FirstOrDefault()?.CenaNaklad ?? 0;
                    sleva = 0;
                }

                if (cena == 0)
                {
                    // With no price from either source, the document is marked as in progress.
                    pohybProduktu.Doklad.JeRozpracovan = true;
                }
            }

            // These values are also written when no period was found; in that case cena and sleva
            // are 0.
            pohybProduktu.PevnaCenaNaklad = true;
            pohybProduktu.CenaVynos = cena;
            pohybProduktu.Sleva = sleva;
            pohybProduktu.CenaNaklad = pohybProduktu.CenaVynos;
            if (pohybProduktu.Mnozstvi != 0)
            {
                // For example, Mnozstvi 2, CenaVynos 1500 and Sleva 50 give 2×1500×50/100 =
                // 1500.00. CenaNaklad is then 1500/2 = 750.0000, the unit price after the
                // discount.
                pohybProduktu.CastkaVynos =
                  AXMath.Round(
                    Convert.ToDecimal(pohybProduktu.Mnozstvi) *
                    pohybProduktu.CenaVynos *
                    (100 - Convert.ToDecimal(pohybProduktu.Sleva)) /
                    100, 2);
                pohybProduktu.CastkaNaklad = pohybProduktu.CastkaVynos;
                pohybProduktu.CenaNaklad =
                  AXMath.Round(
                    pohybProduktu.CastkaNaklad /
                    Convert.ToDecimal(pohybProduktu.Mnozstvi),
                    4);
            }
            else
            {
                // A zero quantity zeroes all amounts, which also avoids dividing by zero.
                pohybProduktu.CastkaVynos = 0;
                pohybProduktu.CastkaNaklad = 0;

                pohybProduktu.CenaNaklad = 0;
            }

        }

        [GodFunction]
        public static void VymazSerieSolrozo()
        {
            using (var s = new DatovyProstor())
            {
                string error = "";

                try
                {
                    // Movement and invoice-line references are cleared and committed before any
                    // Serie is deleted.
                    foreach (var pp in s.Query<PohybProduktu>().Where(x => x.Serie != null))
                    {
                        pp.Serie = null;
                    }

                    s.CommitChanges();

                    foreach (var rfv in s.Query<RadekFakturyVystavene>().Where(x => x.Serie != null))
                    {
                        rfv.Serie = null;
                    }

                    s.CommitChanges();

                    // The series are put in a list before deletion, so the loop does not run over
                    // the query it changes.
                    foreach (var serie in s.Query<Serie>().ToList())
                    {
                        serie.Delete();
                    }

                    s.CommitChanges();

                    foreach (var produkt in (from x in s.Query<Produkt>() where x.DalsiCleneni != DalsiCleneniProduktu.Ne select x).ToList())
                    {
                        produkt.DalsiCleneni = DalsiCleneniProduktu.Ne;
                    }

                    s.CommitChanges();

                }
                catch (Exception e)
                {
                    // On an exception, the transaction is rolled back and the message is kept for
                    // the dialog below.
                    s.RollbackTransaction();
                    error += e.Message + Environment.NewLine;
                }

                if (!string.IsNullOrEmpty(error))
                {
                    ShowDialogMessage(error);
                }
                else
                {
                    ShowDialogMessage("OK");
                }
            }
        }
    }
}
