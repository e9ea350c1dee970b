/*
 * A dialog for receiving Kostra products: the user picks a Subjekt, an optional Sklad, a Kostra
 * product, a Dezén value and piece counts for up to three cycles. Init resolves parameter Oids by
 * their codes once, and both the lookup filters and NastavProtektor depend on those Oids. Each
 * change of Kostra or Dezén makes NastavProtektor look up a Produkt with the same Vyrobce and
 * matching width, height, diameter and Dezén, and show its name. Přijmout can create a
 * VyrobniZakazka, hands three rows to BLSolrozo.VytvorPRkVZnaKostry, and then either saves the
 * data space or cancels it. After a successful save it flags formkreloadu for reload and can open
 * label printing.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
using Aplex.Framework;
using Aplex.Framework.Application;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Alvilia.ZalriVel
{
    public class FormPrijemProtektoru : FormData
    {
        /// <summary>
        /// All controls are created and added in Init; the click and change handlers read their
        /// values directly.
        /// </summary>
        private AXButtonDataField ButtonVytvorit;
        private AXButtonDataField ButtonStorno;
        private AXTextDataField TxtBoxProtektorNazev;
        private AXTextDataField TxtBoxKostraNazev;
        private AXTextDataField TxtBoxSkladNazev;
        private AXCheckBoxControl checkboxVytisknoutStitky;
        private AXCheckBoxControl checkboxZalozitZakazku;

        public string kodradyPR;

        public int oidVP;
        /// <summary>
        /// Filled in Init with the Oid of the record whose Kod matches; each falls back to 0 when
        /// no record has that code.
        /// </summary>
        public int parametrDezenOid;
        public int parametrMSkostraOid;
        public int parametrSirkaOid;
        public int parametrVyskaOid;
        public int parametrPrumerOid;
        public int parametrTyp2KEXOid;

        /// <summary>
        /// The creator must set this before Přijmout is clicked, because a successful save sets
        /// ReloadRequestWhenActivated on it without checking.
        /// </summary>
        public AXForm formkreloadu { get; set; }


        private AXLookUpControl LookupSubjekt;

        private AXLookUpControl kostraProduktLookup;
        private AXLookUpControl kostraDezenLookup;
        private AXLookUpControl skladLookup;
        private AXSpinControl SpinPocetVyrobku;
        private AXSpinControl SpinPocetCyklu;

        /// <summary>
        /// Spin controls for the second and third cycles, which start at 0; the first-cycle count
        /// starts at 1.
        /// </summary>
        private AXSpinControl SpinPocetVyrobku1;
        private AXSpinControl SpinPocetVyrobku2;

        /// <summary>
        /// The constructor only hands the task to the base class; the controls are built later in
        /// Init.
        /// </summary>
        public FormPrijemProtektoru(AXFormTask task = null)
            : base(task)
        {
        }

        protected override void Init()
        {
            base.Init();

            // Each line runs its own query on the session; the "profile", "width", "height" and
            // "diameter" Oids are the ones NastavProtektor compares.
            parametrDezenOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "profile")?.Oid ?? 0;
            parametrSirkaOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "width")?.Oid ?? 0;
            parametrVyskaOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "height")?.Oid ?? 0;
            parametrPrumerOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "diameter")?.Oid ?? 0;

            parametrMSkostraOid = DataSpace.Session.Query<MaterialovaSkupina>().FirstOrDefault(x => x.Kod == "3")?.Oid ?? 0;

            // This Typ2Produktu Oid is the only criterion of the Kostra product lookup, set in
            // KostraProduktLookup_CustomCriteria.
            parametrTyp2KEXOid = DataSpace.Session.Query<Typ2Produktu>().FirstOrDefault(x => x.Kod == "40")?.Oid ?? 0;

            // The chosen Subjekt becomes the Odberatel of a new order and is passed to BLSolrozo;
            // without one, Přijmout does nothing.
            LookupSubjekt = new AXLookUpControl(this, "LookupSubjekt");
            LookupSubjekt.Caption = "Subjekt";
            LookupSubjekt.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(Subjekt));
            LookupSubjekt.DataMemberInfo = new AXMemberInfo(typeof(Subjekt));
            LookupSubjekt.AlwaysEditable = true;
            LookupSubjekt.DataChanged += LookupSubjekt_DataChanged;
            Add(LookupSubjekt);

            // This lookup has no criteria, so any Sklad can be picked; if it is left empty, every
            // row is sent with a null Sklad.
            skladLookup = new AXLookUpControl(this, "skladLookup");
            skladLookup.Caption = "Sklad";
            skladLookup.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(Sklad));
            skladLookup.DataMemberInfo = new AXMemberInfo(typeof(Sklad));
            skladLookup.AlwaysEditable = true;
            Add(skladLookup);
            

            kostraProduktLookup = new AXLookUpControl(this, "kostraProduktLookup");
            kostraProduktLookup.Caption = "Kostra produkt";
            kostraProduktLookup.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(Produkt));
            kostraProduktLookup.DataMemberInfo = new AXMemberInfo(typeof(Produkt));
            kostraProduktLookup.AlwaysEditable = true;
            // The criteria limit which products are offered, and DataChanged recomputes the
            // matching protektor name.
            kostraProduktLookup.CustomCriteria += KostraProduktLookup_CustomCriteria;
            kostraProduktLookup.DataChanged += KostraProduktLookup_DataChanged;
            Add(kostraProduktLookup);

            kostraDezenLookup = new AXLookUpControl(this, "kostraDezenLookup");
            kostraDezenLookup.Caption = "Dezén";
            kostraDezenLookup.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(PripustnaHodnotaParametruProduktu));
            kostraDezenLookup.DataMemberInfo = new AXMemberInfo(typeof(PripustnaHodnotaParametruProduktu));
            kostraDezenLookup.AlwaysEditable = true;
            kostraDezenLookup.CustomCriteria += KostraDezenLookup_CustomCriteria;
            kostraDezenLookup.DataChanged += KostraDezenLookup_DataChanged;

            Add(kostraDezenLookup);


            // Each spin value is cast to int and becomes Kusu of the row for cycle 1, 2 or 3.
            SpinPocetVyrobku = new AXSpinControl(this, "PocetVyrobkuSpin");
            SpinPocetVyrobku.Caption = "Počet výrobků - 1.cyklus";
            SpinPocetVyrobku.Mask = "n0";
            SpinPocetVyrobku.AlwaysEditable = true;
            SpinPocetVyrobku.Data = 1;

            Add(SpinPocetVyrobku);

            SpinPocetVyrobku1 = new AXSpinControl(this, "SpinPocetVyrobku1");
            SpinPocetVyrobku1.Caption = "Počet výrobků - 2.cyklus";
            SpinPocetVyrobku1.Mask = "n0";
            SpinPocetVyrobku1.AlwaysEditable = true;
            SpinPocetVyrobku1.Data = 0;

            Add(SpinPocetVyrobku1);
            
            SpinPocetVyrobku2 = new AXSpinControl(this, "SpinPocetVyrobku2");
            SpinPocetVyrobku2.Caption = "Počet výrobků - 3.cyklus";
            SpinPocetVyrobku2.Mask = "n0";
            SpinPocetVyrobku2.AlwaysEditable = true;
            SpinPocetVyrobku2.Data = 0;

            Add(SpinPocetVyrobku2);

            SpinPocetCyklu = new AXSpinControl(this, "SpinPocetCyklu");
            SpinPocetCyklu.Caption = "Počet cyklů";
            SpinPocetCyklu.Mask = "n0";
            SpinPocetCyklu.AlwaysEditable = true;
            SpinPocetCyklu.Data = 1;

            Add(SpinPocetCyklu);

            // By default labels are printed and no production order is created.
            checkboxVytisknoutStitky = new AXCheckBoxControl(this, "checkboxVytisknoutStitky");
            checkboxVytisknoutStitky.Caption = "Vytisknout štítky";
            checkboxVytisknoutStitky.Checked = true;
            checkboxVytisknoutStitky.AlwaysEditable = true;
            Add(checkboxVytisknoutStitky);

            
            checkboxZalozitZakazku = new AXCheckBoxControl(this, "checkboxZalozitZakazku");
            checkboxZalozitZakazku.Caption = "Založit zakázku";
            checkboxZalozitZakazku.Checked = false;
            checkboxZalozitZakazku.AlwaysEditable = true;
            Add(checkboxZalozitZakazku);

            // The control's Name is "ButtonZapsat" while the field is ButtonVytvorit; its handler
            // is ButtonZapsat_Clicked.
            ButtonVytvorit = new AXButtonDataField(this)
            {
                Name = "ButtonZapsat"
            };
            ButtonVytvorit.Caption = "Přijmout";
            ButtonVytvorit.Clicked += new EventHandler(ButtonZapsat_Clicked);
            Add(ButtonVytvorit);

            ButtonStorno = new AXButtonDataField(this)
            {
                Name = "ButtonStorno"
            };
            ButtonStorno.Caption = "Storno";
            ButtonStorno.Clicked += new EventHandler(ButtonStorno_Clicked);
            Add(ButtonStorno);

            // Read-only style name displays: NastavProtektor writes TxtBoxProtektorNazev and
            // KostraProduktLookup_DataChanged writes TxtBoxKostraNazev.
            TxtBoxProtektorNazev = new AXTextDataField(this, "TxtBoxProtektorNazev")
            {
                Caption = "Protektor název",
                Data = "",
            };
            Add(TxtBoxProtektorNazev);

            TxtBoxKostraNazev= new AXTextDataField(this, "TxtBoxKostraNazev")
            {
                Caption = "Kostra název",
                Data = "",
            };
            Add(TxtBoxKostraNazev);

            TxtBoxSkladNazev = new AXTextDataField(this, "TxtBoxSkladNazev")
            {
                Caption = "Sklad pobočky",
                Data = "",
            };
            Add(TxtBoxSkladNazev);


        }
        

        /// <summary>
        /// When the lookup is cleared, neither NastavProtektor nor this handler writes anything, so
        /// both name boxes keep their earlier text.
        /// </summary>
        private void KostraProduktLookup_DataChanged(object sender, EventArgs e)
        {
            NastavProtektor();
            if (kostraProduktLookup.Data is Produkt produkt)
            {
                TxtBoxKostraNazev.Data=produkt.Nazev;
            }


        }

        private void KostraDezenLookup_DataChanged(object sender, EventArgs e)
        {
            NastavProtektor();
        }

        private void KostraProduktLookup_CustomCriteria(object sender, CustomCriteriaEventArgs e)
        {
            // Only products whose Typ2 has the Oid resolved from code "40" appear in the Kostra
            // lookup.
            e.Criteria = new BinaryOperator("Typ2.Oid", this.parametrTyp2KEXOid);
        }

        private void KostraDezenLookup_CustomCriteria(object sender, CustomCriteriaEventArgs e)
        {
            // The & operator joins both BinaryOperators into an AND, so only allowed values of the
            // Dezén parameter whose Vyrobce has Kod "SOLROZO" are offered.
            e.Criteria = new BinaryOperator("Parametr.Oid", parametrDezenOid) & new BinaryOperator("Vyrobce.Kod", "SOLROZO");
        }

        private void LookupSubjekt_DataChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Runs only when both Kostra and Dezén are chosen; otherwise TxtBoxProtektorNazev stays as
        /// it was.
        /// </summary>
        private void NastavProtektor()
        {
            if (kostraProduktLookup.Data is Produkt kostra)
            {
                if (kostraDezenLookup.Data is PripustnaHodnotaParametruProduktu dezen)
                {
                   
                    // Each value is the Kostra's Hodnota text for that parameter, or null when the
                    // Kostra has no such value.
                    string kostraSirka = kostra.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrSirkaOid)?.Hodnota;
                    string kostraVyska = kostra.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrVyskaOid)?.Hodnota;
                    string kostraPrumer = kostra.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrPrumerOid)?.Hodnota;

                    // Width, height and diameter are matched as exact strings, and Dezén by the
                    // HodnotaVybrana Oid. For example, a Kostra with width "315", height "80" and
                    // diameter "22.5" matches only products carrying exactly those texts. There is
                    // no ordering, so when several products match, the one shown depends on the
                    // order the query returns.
                    Produkt protektor = DataSpace.Session.Query<Produkt>()
                        .Where(x => x.Vyrobce == kostra.Vyrobce
                        && x.HodnotyParametru.Any(y => y.Parametr.Oid == parametrSirkaOid && y.Hodnota == kostraSirka)
                        && x.HodnotyParametru.Any(y => y.Parametr.Oid == parametrVyskaOid && y.Hodnota == kostraVyska)
                        && x.HodnotyParametru.Any(y => y.Parametr.Oid == parametrPrumerOid && y.Hodnota == kostraPrumer)
                        && x.HodnotyParametru.Any(y => y.Parametr.Oid == parametrDezenOid
                        && y.HodnotaVybrana != null
                        && y.HodnotaVybrana.Oid == dezen.Oid)).FirstOrDefault();
                    // If nothing matches, the box is cleared to an empty string.
                    TxtBoxProtektorNazev.Data = protektor?.Nazev ?? "";
                }
            }

        }

        private void ButtonStorno_Clicked(object sender, EventArgs e)
        {
            // Closes without saving or cancelling the data space.
            Close(true);
        }

        /// <summary>
        /// Needs a Subjekt, a Kostra and a Dezén; if any is missing, the handler returns with no
        /// message.
        /// </summary>
        private void ButtonZapsat_Clicked(object sender, EventArgs e)
        {
            string messageS = "";
            bool zapsano = false;
            if(LookupSubjekt.Data is Subjekt subjekt)
            {
                if (kostraProduktLookup.Data is Produkt kostra)
                {
                    if (kostraDezenLookup.Data is PripustnaHodnotaParametruProduktu dezen)
                    {
                        var prostor = kostra.DatovyProstor;
                        // The Stredisko comes from the logged-in user's role; its KodRadyPR
                        // becomes the number series code and is null when there is no Stredisko.
                        var idstredisko = Uzivatel.PrihlasenehyUzivatel?.Role?.Stredisko?.Oid;
                        Stredisko stredisko = null;
                        if (idstredisko != null)
                            stredisko = prostor.Session.GetObjectByKey<Stredisko>(idstredisko.Value);

                        // zapsano first lets processing continue. It is reset to false before the
                        // receipt is created and becomes true again only after a successful save,
                        // so the form closes only in that case.
                        zapsano = true;

                        VyrobniZakazka zakazka = null;
                        if (checkboxZalozitZakazku.Checked)
                        {
                            // The order is created through BlokovaneCisloDokladu.Poridit; if that
                            // fails, the message is set and no receipt is attempted.
                            zakazka = BlokovaneCisloDokladu.Poridit(DataSpace, typeof(VyrobniZakazka)) as VyrobniZakazka;
                            if (zakazka == null)
                            {
                                zapsano = false;
                                messageS = "Nelze vytvořit výrobní zakázku";
                            }
                            else
                            {
                                zakazka.Odberatel = subjekt;
                            }

                        }

                        if (zapsano)
                        {
                            string kodrada = stredisko?.KodRadyPR;
                            Sklad sklad = null;
                            if (skladLookup.Data is Sklad vybranySklad)
                            {
                                sklad = vybranySklad;
                            }

                            // Three rows are always sent, one per cycle, even when a cycle's count
                            // is 0, so BLSolrozo gets every cycle with the same Kostra, Dezén and
                            // Sklad.
                            var data = new List<DataProPrijemKosterSolrozo>();
                            data.Add(new DataProPrijemKosterSolrozo() { Kostra = kostra, Dezen = dezen, Kusu = (int)SpinPocetVyrobku.Data, PocetCyklu = 1, Sklad = sklad });
                            data.Add(new DataProPrijemKosterSolrozo() { Kostra = kostra, Dezen = dezen, Kusu = (int)SpinPocetVyrobku1.Data, PocetCyklu = 2, Sklad = sklad });
                            data.Add(new DataProPrijemKosterSolrozo() { Kostra = kostra, Dezen = dezen, Kusu = (int)SpinPocetVyrobku2.Data, PocetCyklu = 3, Sklad = sklad });
                            zapsano = false;
                            // messageS is passed by ref so BLSolrozo can add text to it; the new
                            // order, if one was created, goes along to the receipt.
                            var prijemka = BLSolrozo.VytvorPRkVZnaKostry(subjekt, zakazka, kodrada, System.DateTime.Now, data, ref messageS);
                        
                            if (prijemka != null)
                            {
                                // A successful save flags formkreloadu for reload and, when the
                                // checkbox is ticked, opens label printing for the new receipt.
                                // Run is called before NastavData and Show.
                                if (prostor.Save(true))
                                {
                                    zapsano = true;
                                    formkreloadu.ReloadRequestWhenActivated = true;
                                    if (checkboxVytisknoutStitky.Checked)
                                    {
                                        FormTiskStitkuPrijemky form = new FormTiskStitkuPrijemky() { };
                                        form.Run();
                                        form.NastavData(new List<Doklad>() { prijemka });
                                        form.Show();
                                    }
                                }
                                else
                                {
                                    // A failed save discards all unsaved changes in the data
                                    // space, including a new order, and adds the exception message
                                    // to the text shown.
                                    prostor.Cancel();
                                    messageS += $"Příjemku se nepodařilo uložit{Environment.NewLine}{prostor.Exception?.Message}" + Environment.NewLine;
                                }

                        

                            }
                            else
                            {
                                // When no receipt comes back, Cancel drops the changes made so
                                // far, such as an order created above.
                                prostor.Cancel();
                            }
                        }



                        // Any collected text is shown, even after a successful save, before the
                        // form closes.
                        if (!string.IsNullOrWhiteSpace(messageS))
                        {
                            SupervisorCore.ShowDialogMessage(messageS, "");
                        }
                        if (zapsano)
                        {
                            Close(true);
                        }
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// The window title shown for this dialog.
        /// </summary>
        public override string GetCaption() => "Příjem protektoru";

        
    }


    /// <summary>
    /// One row of input for BLSolrozo.VytvorPRkVZnaKostry; this form fills only Sklad, Kostra,
    /// Dezen, PocetCyklu and Kusu.
    /// </summary>
    public class DataProPrijemKosterSolrozo
    {
        public Sklad Sklad { get; set; }
        public Produkt Kostra { get; set; }
        public PripustnaHodnotaParametruProduktu Dezen { get; set; }
        public int PocetCyklu { get; set; }
        public int Kusu { get; set; }

        public string Poznamka { get; set; }
        public bool Vytisknout { get; set; }
        public string Report { get; set; }

    }
}
