/*
 * Finds receipt movements with DP code "20" and zero cost and passes each to
 * NastavVyrobniCenuProtektoru. This runs both as a bulk routine over unsettled 2019 receipts and
 * as a menu action on one open receipt. Another routine fills a missing supplier on series from
 * the subject of a linked request's document. ChovaniPrijemkySolrozo extends the receipt action
 * menu: the book form gets a button that runs a UlohaPrijemProtektoru task, and the document form
 * gets a repeatable KEX-receipt dialog plus the cost-fill button.
 */
using Aplex.Framework;
using DevExpress.Xpo;
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
using System.Collections.Generic;
using System.Linq;


namespace Alvilia.ZalriVel
{
    public partial class BLSolrozo
    {
        [GodFunction]
        public static void OpravaPrijemkyProtektorySolrozo2()
        {
            using (var datovyProstor = new DatovyProstor())
            {


                // The filter runs in the query, so only receipts with at least one zero-cost code
                // "20" movement are loaded; the loop below filters again in memory with ?. because
                // a movement's DP may be null there.
                var prijemky = datovyProstor.Session.Query<Prijemka>().Where(x => x.Datum.Year == 2019 && !x.JeZuctovan && x.PohybyProduktu.Any(p => p.DP.Kod == "20" && p.CenaNaklad == 0));

                foreach (var prijemka in prijemky)
                {
                    foreach (var item in prijemka.PohybyProduktu.Where(x => x.DP?.Kod == "20" && x.CenaNaklad == 0))
                    {
                        NastavVyrobniCenuProtektoru(item);
                    }
                }

                // Changes from every receipt are committed by this one save; on failure the
                // exception is logged and then rethrown to the caller.
                if (!datovyProstor.Save())
                {
                    SupervisorCore.LogException(datovyProstor.Exception);
                    throw datovyProstor.Exception;
                }

            }
        }

        [GodFunction]
        public static void DoplnFirmuNaProdektorySolrozo()
        {
            using (Session session = SupervisorCore.GetSession())
            {
                int doplneno = 0;
                int prohledano = 0;

                // The Length check guards Substring. A series qualifies if its product code starts
                // with "20.", even with a supplier already set, which is then overwritten. With
                // "21." it qualifies only with no supplier and at least one request. For example,
                // "20.115" with a supplier is taken, while "21.7" with a supplier is skipped.
                foreach (Serie serie in session.Query<Serie>().Where(x => x.Cislo != "999999" && x.Produkt != null && x.Produkt.Kod.Length >= 3 && (x.Produkt.Kod.Substring(0, 3) == "20." || (x.Produkt.Kod.StartsWith("21.") && x.Dodavatel == null && x.Pozadavky.Any()))))
                {
                    prohledano++;

                    // This runs one extra query per series and takes the first match with no
                    // ordering, so with several requests the chosen one is not defined.
                    PozadavekNaProdukt pozadavek = session.Query<PozadavekNaProdukt>().Where(x => x.Serie != null && x.Serie.Oid == serie.Oid).FirstOrDefault();

                    // With no request, document or subject, the series is still counted as
                    // searched but not as filled.
                    if (pozadavek?.Doklad?.Subjekt != null)
                    {
                        serie.Dodavatel = pozadavek.Doklad.Subjekt;
                        serie.Save();
                        doplneno++;
                    }
                }

                // Format index {2} puts the searched and filled counts on separate lines.
                SupervisorCore.ShowDialogMessage(string.Format("Vybráno {0}{2}Doplněno {1}", prohledano, doplneno, System.Environment.NewLine));
            }
        }

        /// <summary>
        /// Plain field holder pairing a code and a store Oid with a double quantity and a decimal
        /// amount.
        /// </summary>
        public class pomSolrozoNapoctyMSSklad
        {
            public string kodMS;
            public int OidSklad;
            public double mnozstvi;
            public decimal castka;


        }

        private class KontrolaVazeb
        {
            public int PrijemkaOid { get; set; }
            public int PrijemkaCislo { get; set; }
            public string PrijemkaGT { get; set; }
            public int PrijemkaVazbaVydejka { get; set; }
            public string PrijemkaVazbaGT { get; set; }
            public int VydejkaOid { get; set; }
            public long VydejkaCislo { get; set; }
            public string VydejkaGT { get; set; }
            public int VydejPrijemkaZVazby { get; set; }
            public long VydejPrijemkaZHS { get; set; }
        }

    }

    /// <summary>
    /// The AXProxy attribute ties this behaviour to Prijemka, so its menu is built for receipt
    /// forms.
    /// </summary>
    [AXProxy(typeof(Prijemka))]
    public class ChovaniPrijemkySolrozo : ChovaniPrijemek
    {
        public override List<Aplex.Framework.Application.AXMenuItem> DejMenuAkci(Aplex.Framework.IAXInteractive proPrvek)
        {
            System.Collections.Generic.List<Aplex.Framework.Application.AXMenuItem> menuAkci = base.DejMenuAkci(proPrvek);
            if (proPrvek.Form is FormKniha kniha && kniha.DataType == typeof(Prijemka))
            {
                Aplex.Framework.Application.AXMenuButton tlacitkoPrijemKex = new Aplex.Framework.Application.AXMenuButton(proPrvek.Form);
                tlacitkoPrijemKex.Caption = "Příjem KEX";
                tlacitkoPrijemKex.Clicked += new System.EventHandler(TlacitkoNovaZakazkaProtekrory_Clicked);
                tlacitkoPrijemKex.Enabled = true;
                tlacitkoPrijemKex.ImageName = "Tag";
                // Insert(0) puts the button first in the menu, while the cost button below is
                // appended last with Add.
                menuAkci.Insert(0, tlacitkoPrijemKex);


            }

            if (proPrvek.Form is FormDoklad formDoklad && formDoklad.DataType == typeof(Prijemka))
            {
                Aplex.Framework.Application.AXMenuButton tlacitkoPrijemKex = new Aplex.Framework.Application.AXMenuButton(proPrvek.Form);
                tlacitkoPrijemKex.Caption = "Příjem KEX";
                tlacitkoPrijemKex.Clicked += new System.EventHandler(TlacitkoPrijemKexNaDokladu_Clicked);
                tlacitkoPrijemKex.Enabled = true;
                tlacitkoPrijemKex.ImageName = "Tag";
                menuAkci.Insert(0, tlacitkoPrijemKex);



                Aplex.Framework.Application.AXMenuButton dopln = new Aplex.Framework.Application.AXMenuButton(proPrvek.Form);
                dopln.Caption = "Doplnit cenu protektoru";
                dopln.Clicked += new System.EventHandler(TlacitkoDoplnCenuProtektoru_Clicked);
                dopln.Enabled = true;
                dopln.ImageName = "Action";
                menuAkci.Add(dopln);


            }

            return menuAkci;
        }
        private void TlacitkoDoplnCenuProtektoru_Clicked(object sender, System.EventArgs e)
        {
            // The as cast gives null on any other form, so the click then does nothing.
            FormDokladPrijemka dok = ((Aplex.Framework.Application.AXMenuItem)sender).Form as FormDokladPrijemka;

            if (dok != null)
            {
                Prijemka doklad = dok.Doklad;

                if (doklad != null)
                {
                    // Movements that already have a cost, or another code, are left untouched. No
                    // save is done here.
                    foreach (PohybProduktu item in doklad.PohybyProduktu.Where(x => x.DP?.Kod == "20" && x.CenaNaklad == 0))
                    {
                        BLSolrozo.NastavVyrobniCenuProtektoru(item);
                    }
                }
            }
        }
        private void TlacitkoPrijemKexNaDokladu_Clicked(object sender, System.EventArgs e)
        {

            if (sender is Aplex.Framework.Application.AXMenuItem mnu)
            {
                Alvilia.Aplikace.Forms.FormData form = (Alvilia.Aplikace.Forms.FormData)mnu.Form;


                bool opakovat = false;

                if (form is FormDokladPrijemka formdok)
                {
                    Prijemka prijemka = formdok.Doklad;

                    if (prijemka != null)
                    {

                        using (DialogPorizeniKEXvPrijemce prijem = new DialogPorizeniKEXvPrijemce())
                        {
                            // The dialog works in the form's own data space, so its changes belong
                            // to the open document.
                            prijem.DataSpace = formdok.DataSpace;
                            prijem.prijemka = prijemka;

                            prijem.IsNested = true;
                            prijem.ShowOKButton = false;

                            prijem.ShowDialog();

                            // The dialog's Dalsi flag decides whether another KEX receipt is
                            // started once this one is disposed.
                            opakovat = prijem.Dalsi;

                        }

                        if (opakovat)
                        {
                            // Each repeat calls the handler again recursively with the same
                            // sender, so every further entry adds a stack frame.
                            TlacitkoPrijemKexNaDokladu_Clicked(sender, e);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Because this is an async void handler, an exception from RunEx is not returned to the
        /// caller; it is raised on the synchronization context.
        /// </summary>
        private async void TlacitkoNovaZakazkaProtekrory_Clicked(object sender, System.EventArgs e)
        {
            if (sender is Aplex.Framework.Application.AXMenuItem mi)
            {

                FormData form = (FormData)mi.Form;

                if (form is FormKniha)
                {
                    UlohaPrijemProtektoru uloha = new UlohaPrijemProtektoru();
                    // If the task yields no FormPrijemProtektoru, the as cast gives null and
                    // nothing is shown.
                    FormPrijemProtektoru formPrijem = await uloha.RunEx() as FormPrijemProtektoru;
                    if (formPrijem != null)
                    {
                        formPrijem.formkreloadu = form;
                        formPrijem.Show();
                    }
                }
            }
        }
    }
}
