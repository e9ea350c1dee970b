/*
 * Static maintenance routines on BLSolrozo, each opening its own DatovyProstor unit of work,
 * changing persistent objects and committing. They zero costs on selected stock movements, create
 * Typ2Produktu records for two-digit codes and assign them to products by code prefix, turn
 * free-text parameter values into selected permissible values, and relink receipt lines to
 * delivery-note lines. Shared state is passed as arguments: the case-insensitive type index filled
 * by DoplnTyp2Solrozo is read again when assigning types, and one collection of permissible values
 * is reused across all prehodParametr calls so new values are not created twice.
 */
using DevExpress.Xpo;
using Alvilia.Aplikace;
using Aplex.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvilia.ZalriVel;

public partial class BLSolrozo
{
    [GodFunction]
    public static void OpravZlosyny2()
    {
        // Only this routine catches exceptions; one thrown during the query or update is logged,
        // and the commit is skipped.
        using (var uof = new DatovyProstor())
        {
            try
            {
                var prom = new
                   {
                       datum = new DateTime(2018, 12, 31)
                   };

                // Keeps stock movements whose product code starts with "ZL" or "80.", dated after
                // the cutoff and with a non-zero cost price or amount; the length check guards
                // Substring, so a code of exactly "ZL" is excluded.
                foreach (var pppr in uof.Query<PohybProduktu>().Where(p => p.Produkt.Kod != null && p.Produkt.Kod.Length >= 3 && (p.Produkt.Kod.Substring(0, 2) == "ZL" || p.Produkt.Kod.Substring(0, 3) == "80.") && !p.NeskladovyPohyb && p.Doklad.Datum > prom.datum && (p.CenaNaklad != 0 || p.CastkaNaklad != 0)))
                {
                    // Both cost fields are cleared, so a later run no longer selects this
                    // movement.
                    pppr.CenaNaklad = 0;
                    pppr.CastkaNaklad = 0;

                }

                uof.CommitChanges();
            }
            catch (Exception ex)
            {
                Supervisor.LogException(ex);
            }
        }
    }

    /// <summary>
    /// NAPLNI PODLE KODU OD 10 - 60
    /// 10 = PNEU
    /// </summary>
    [GodFunction]
    public static void NaplnitTyp2Solrozo()
    {
        using (var uof = new DatovyProstor())
        {
            // Starts with the existing types keyed by Kod case-insensitively; DoplnTyp2Solrozo
            // adds new types here, so the lookup below sees them too.
            var existujici = new UniqueCaseInsensitiveIndex<Typ2Produktu>(uof, x => x.Kod);
            //10-19 pneu
            DoplnTyp2Solrozo(existujici, uof, "10", "Pneu osobní");
            DoplnTyp2Solrozo(existujici, uof, "11", "Pneu nákladní");
            DoplnTyp2Solrozo(existujici, uof, "12", "Pneu jiné");
            // 20 STP
            DoplnTyp2Solrozo(existujici, uof, "20", "STP");
            DoplnTyp2Solrozo(existujici, uof, "21", "STPK");
            // 30 KVL
            DoplnTyp2Solrozo(existujici, uof, "30", "KVL");
            // 40 KEX
            DoplnTyp2Solrozo(existujici, uof, "40", "KEX");
            // 50 disky
            DoplnTyp2Solrozo(existujici, uof, "50", "Disky");
            // 60 protektorovací materiál
            DoplnTyp2Solrozo(existujici, uof, "60", "Protektorovací materiál");


            // Types are committed before any product is pointed at them.
            uof.CommitChanges();

            foreach (var item in uof.Query<Produkt>())
            {
                // Needs at least six characters with a dot at index 2; for "20.123" the key "20"
                // gives the STP type, while "99.123" finds no type and keeps its current Typ2.
                if (item.Kod != null && item.Kod.Length >= 6)
                {
                    if (item.Kod.Substring(2, 1) == ".")
                    {
                        var k = item.Kod.Substring(0, 2);
                        if (existujici.TryGetValue(k, out var typ))
                        {
                            item.Typ2 = typ;
                        }
                    }
                }
            }
            uof.CommitChanges();
        }
    }

    /// <summary>
    /// Doplní vybrané hodnoty parametrů podle textu u produktů s kódy 20., 21., 30. a 40.
    /// </summary>
    [GodFunction]
    public static void PrehodParametrySolrozo()
    {
        // A parameter code missing from the database leaves 0 here, and 0 is passed on unchanged.
        var parametrProfilu = 0;
        var parametrSirkapneu = 0;
        var parametrVysa = 0;
        var parametrDiameter = 0;
        var parametrSezona = 0;
        var parametrTyretype = 0;
        using (var uof = new DatovyProstor())
        {
            // Loaded once and shared by every call, so a value created for one product is matched
            // for the next product with the same text.
            var colHodnoty = new XPCollection<PripustnaHodnotaParametruProduktu>(uof);
            parametrProfilu = uof.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "profile")?.Oid ?? 0;
            parametrSirkapneu = uof.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "width")?.Oid ?? 0;
            parametrVysa = uof.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "height")?.Oid ?? 0;
            parametrDiameter = uof.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "diameter")?.Oid ?? 0;
            parametrSezona = uof.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "season")?.Oid ?? 0;
            parametrTyretype = uof.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "tyretype")?.Oid ?? 0;

            foreach (var produkt in uof.Query<Produkt>().Where(x => x.Kod != null && x.Kod.Length >= 3 && ((x.Kod.Substring(0, 3) == "20.") || (x.Kod.Substring(0, 3) == "21.") || (x.Kod.Substring(0, 3) == "30.") || (x.Kod.Substring(0, 3) == "40."))))
            {
                prehodParametr(produkt, parametrProfilu, colHodnoty);
                prehodParametr(produkt, parametrSirkapneu, colHodnoty);
                prehodParametr(produkt, parametrVysa, colHodnoty);
                prehodParametr(produkt, parametrDiameter, colHodnoty);
                prehodParametr(produkt, parametrSezona, colHodnoty);
                prehodParametr(produkt, parametrTyretype, colHodnoty);
            }

            uof.CommitChanges();
        }
    }

    /// <summary>
    /// Selects a value only when the product has a value for this parameter, none is selected yet
    /// and the text is not blank; the match is on trimmed, case-sensitive text within the same
    /// parameter, so " 205 " matches "205", and otherwise a new permissible value is created.
    /// </summary>
    private static void prehodParametr(Produkt produkt, int oidParametru, XPCollection<PripustnaHodnotaParametruProduktu> colHodnoty)
    {
        if (produkt != null)
        {
            // New values are created in the product's own session, the same unit of work that is
            // committed by the caller.
            var uof = produkt.Session;
            var hodnotaParametru = produkt.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == oidParametru);
            if (hodnotaParametru != null && hodnotaParametru.HodnotaVybrana == null)
            {
                //pokud je měřeno textem
                if (!string.IsNullOrWhiteSpace(hodnotaParametru.HodnotaText))
                {
                    hodnotaParametru.HodnotaVybrana = colHodnoty.FirstOrDefault(x => x.Parametr.Oid == oidParametru && x.Hodnota != null && x.Hodnota.Trim() == hodnotaParametru.HodnotaText.Trim());
                    if (hodnotaParametru.HodnotaVybrana == null)
                    {
                        var vybrana = new PripustnaHodnotaParametruProduktu(uof)
                        {
                            Parametr = uof.Query<ParametrProduktu>().FirstOrDefault(x => x.Oid == oidParametru),
                            Hodnota = hodnotaParametru.HodnotaText.Trim()
                        };
                        hodnotaParametru.HodnotaVybrana = vybrana;
                        // Added to the shared collection so later lookups find it.
                        colHodnoty.Add(vybrana);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates a type only when the code is absent, so reruns add no duplicates and leave existing
    /// names unchanged.
    /// </summary>
    private static void DoplnTyp2Solrozo(UniqueCaseInsensitiveIndex<Typ2Produktu> typy, DatovyProstor uof, string kod, string nazev)
    {
        Typ2Produktu typ;
        if (!typy.TryGetValue(kod, out typ))
        {
            typ = new Typ2Produktu(uof);
            typ.Kod = kod;
            typ.Nazev = nazev;
            typy.Add(kod, typ);
        }
    }

    [GodFunction]
    public static void OpravPrevodkySolrozo()
    {
        using (var uof = new DatovyProstor())
        {
            // Receipts are materialized with ToList before the loop, which deletes and creates
            // links and commits per receipt.
            foreach (var prijemka in uof.Query<Prijemka>().Where(x => x.PohybyProduktu.Any(y => y.VazbyPrijmuNaVydeje.Any()) && x.Datum >= new DateTime(2017, 10, 01)).ToList())
            {
                // Maps each delivery-note line used in this receipt to the quantity already
                // assigned to it.
                var napocty = new Dictionary<PohybProduktu, double>();

                // The delivery note is taken from the first link of the first linked line; other
                // receipts are skipped unless it is a DodaciList.
                var ppr = prijemka.PohybyProduktu.Where(x => x.VazbyPrijmuNaVydeje.Any()).FirstOrDefault();
                var vydej = ppr?.VazbyPrijmuNaVydeje.FirstOrDefault()?.Vydej?.Doklad;
                if (vydej is DodaciList dodList)
                {
                    foreach (var pppr in prijemka.PohybyProduktu.Where(x => x.Produkt != null && x.Mnozstvi != 0))
                    {


                        uof.Delete(pppr.VazbyPrijmuNaVydeje);

                        PohybProduktu vydejProd = null;
                        // Reuses a line of the same product with quantity left; with a delivery
                        // line of 10 and receipt lines of 4, 6 and 2, the first two fill it to 4
                        // then 10, and the third needs another unused line or stays unlinked.
                        if (napocty.Any(x => x.Key.Produkt.Oid == pppr.Produkt.Oid && x.Key.Mnozstvi > x.Value))
                        {
                            vydejProd = napocty.First(x => x.Key.Produkt.Oid == pppr.Produkt.Oid && x.Key.Mnozstvi > x.Value).Key;
                        }

                        if (vydejProd == null)
                        {
                            vydejProd = dodList.PohybyProduktu.FirstOrDefault(x => x.Produkt != null && x.Produkt.Oid == pppr.Produkt.Oid && !napocty.ContainsKey(x));
                            if (vydejProd != null)
                                napocty.Add(vydejProd, 0);
                        }

                        if (vydejProd != null)
                        {
                            var vazba = new VazbaRadkuPrevodky(uof);
                            vazba.Vydej = vydejProd;
                            vazba.Prijem = pppr;
                            // The receipt line's revenue price is copied from the delivery line's
                            // cost price.
                            pppr.CenaVynos = vydejProd.CenaNaklad;

                            napocty[vydejProd] += pppr.Mnozstvi;
                        }
                    }
                }

                // Each receipt is committed separately.
                uof.CommitChanges();
            }
        }
    }
}
