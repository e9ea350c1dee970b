/*
 * Dialog for adding KEX carcasses to a receipt. The user picks a carcass product, a tread pattern,
 * a warehouse and piece counts for three cycles. Whenever both the carcass and the pattern are
 * set, NastavProtektor looks for a matching tread product and shows its name. Either button calls
 * Zapsat, which builds one DataProPrijemKosterSolrozo per cycle and hands them to
 * BLSolrozo.DoplnPRoKostry with `prijemka`. It then shows any returned error text, records which
 * button was pressed in Dalsi, and closes.
 */
using Alvilia.ZalriVel;
using Alvilia.Aplikace.Forms;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Aplex.Framework;
using Aplex.Framework.Application;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvilia.Aplikace
{

    [AXProxy]
    public class DialogPorizeniKEXvPrijemce : FormAlvilia
    {
        /// <summary>
        /// Receipt the rows are added to. Zapsat dereferences it, so the caller must set it before
        /// either button can be pressed.
        /// </summary>
        public Prijemka prijemka;

        private AXButtonDataField ButtonVytvorit;
        private AXButtonDataField ButtonStorno;

        /// <summary>
        /// Shows the name found by NastavProtektor, or an empty string when no product matches.
        /// </summary>
        private AXTextDataField TxtBoxProtektorNazev;
        private AXTextDataField TxtBoxKostraNazev;
        private AXTextDataField TxtBoxSkladNazev;

        private AXLookUpControl kostraProduktLookup;
        private AXLookUpControl kostraDezenLookup;
        private AXLookUpControl skladLookup;

        /// <summary>
        /// Piece counts for cycles 1, 2 and 3. The first starts at 1 and the others at 0.
        /// </summary>
        private AXSpinControl SpinPocetVyrobku;
        private AXSpinControl SpinPocetVyrobku1;
        private AXSpinControl SpinPocetVyrobku2;

        public string kodradyPR;
        public int oidVP;


        /// <summary>
        /// Filled in Init from record codes. Each stays 0 when no record has that code.
        /// </summary>
        public int parametrDezenOid;
        public int parametrMSkostraOid;
        public int parametrSirkaOid;
        public int parametrVyskaOid;
        public int parametrPrumerOid;
        public int parametrTyp2KEXOid;

        public DialogPorizeniKEXvPrijemce(AXFormTask task = null)
            : base(task)
        {
        }

        /// <summary>
        /// The Oids are resolved before the lookups are created because the criteria handlers and
        /// NastavProtektor read them.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            // Each line runs its own query, and `?.Oid ?? 0` turns a missing code into 0.
            parametrDezenOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "profile")?.Oid ?? 0;
            parametrSirkaOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "width")?.Oid ?? 0;
            parametrVyskaOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "height")?.Oid ?? 0;
            parametrPrumerOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "diameter")?.Oid ?? 0;
            parametrMSkostraOid = DataSpace.Session.Query<MaterialovaSkupina>().FirstOrDefault(x => x.Kod == "3")?.Oid ?? 0;
            parametrTyp2KEXOid = DataSpace.Session.Query<Typ2Produktu>().FirstOrDefault(x => x.Kod == "40")?.Oid ?? 0; // KEX

            // No CustomCriteria handler is attached to the warehouse lookup.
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
            // Restricts choices to products whose Typ2 is the KEX type. A change recomputes the
            // tread and fills the carcass name.
            kostraProduktLookup.CustomCriteria += KostraProduktLookup_CustomCriteria;
            kostraProduktLookup.DataChanged += KostraProduktLookup_DataChanged;
            Add(kostraProduktLookup);

            kostraDezenLookup = new AXLookUpControl(this, "kostraDezenLookup");
            kostraDezenLookup.Caption = "Dezén";
            kostraDezenLookup.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(PripustnaHodnotaParametruProduktu));
            kostraDezenLookup.DataMemberInfo = new AXMemberInfo(typeof(PripustnaHodnotaParametruProduktu));
            kostraDezenLookup.AlwaysEditable = true;
            // Restricts choices to allowed values of the pattern parameter whose manufacturer code
            // is SOLROZO. A change recomputes the tread.
            kostraDezenLookup.CustomCriteria += KostraDezenLookup_CustomCriteria;
            kostraDezenLookup.DataChanged += KostraDezenLookup_DataChanged;
            Add(kostraDezenLookup);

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

            // Both buttons go through Zapsat: this one passes false and the second passes true, so
            // only Dalsi tells them apart afterwards.
            ButtonVytvorit = new AXButtonDataField(this) { Name = "ButtonZapsat" };
            ButtonVytvorit.Caption = "Přidat na příjemku a zavřít";
            ButtonVytvorit.Clicked += ButtonZapsat_Clicked;
            Add(ButtonVytvorit);

            ButtonStorno = new AXButtonDataField(this) { Name = "ButtonStorno" };
            ButtonStorno.Caption = "Přidat na příjemku a další";
            ButtonStorno.Clicked += ButtonStorno_Clicked;
            Add(ButtonStorno);

            TxtBoxProtektorNazev = new AXTextDataField(this, "TxtBoxProtektorNazev");
            TxtBoxProtektorNazev.Caption = "Protektor název";
            TxtBoxProtektorNazev.Data = "";
            Add(TxtBoxProtektorNazev);

            TxtBoxKostraNazev = new AXTextDataField(this, "TxtBoxKostraNazev");
            TxtBoxKostraNazev.Caption = "Kostra název";
            TxtBoxKostraNazev.Data = "";
            Add(TxtBoxKostraNazev);

            TxtBoxSkladNazev = new AXTextDataField(this, "TxtBoxSkladNazev");
            TxtBoxSkladNazev.Caption = "Sklad název";
            TxtBoxSkladNazev.Data = "";
            Add(TxtBoxSkladNazev);
        }

        private void ButtonStorno_Clicked(object sender, EventArgs e)
        {
            Zapsat(true);
        }

        /// <summary>
        /// The tread is recomputed first. The carcass name is written only when the new value is a
        /// Produkt.
        /// </summary>
        private void KostraProduktLookup_DataChanged(object sender, EventArgs e)
        {
            NastavProtektor();

            if (kostraProduktLookup.Data is Produkt kostra)
            {
                TxtBoxKostraNazev.Data = kostra.Nazev;
            }
        }

        private void KostraDezenLookup_DataChanged(object sender, EventArgs e)
        {
            NastavProtektor();
        }

        private void KostraProduktLookup_CustomCriteria(object sender, CustomCriteriaEventArgs e)
        {
            e.Criteria = new BinaryOperator("Typ2.Oid", parametrTyp2KEXOid, BinaryOperatorType.Equal);
        }

        private void KostraDezenLookup_CustomCriteria(object sender, CustomCriteriaEventArgs e)
        {
            e.Criteria = new BinaryOperator("Parametr.Oid", parametrDezenOid, BinaryOperatorType.Equal)
                & new BinaryOperator("Vyrobce.Kod", "SOLROZO", BinaryOperatorType.Equal);
        }

        /// <summary>
        /// Does nothing until both lookups hold a value, so the tread name keeps its old text. The
        /// carcass's width, height and diameter are read as strings, and a value is null when the
        /// carcass lacks that parameter. The first product with the same manufacturer, equal
        /// strings for all three parameters and a pattern parameter whose selected value is the
        /// chosen pattern wins. For example, a carcass with width "315", height "80" and diameter
        /// "22.5" matches only products holding exactly those strings.
        /// </summary>
        private void NastavProtektor()
        {
            if (kostraProduktLookup.Data is Produkt kostra && kostraDezenLookup.Data is PripustnaHodnotaParametruProduktu dezen)
            {
                string kostraSirka = kostra.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrSirkaOid)?.Hodnota;
                string kostraVyska = kostra.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrVyskaOid)?.Hodnota;
                string kostraPrumer = kostra.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrPrumerOid)?.Hodnota;

                var protektor = DataSpace.Session.Query<Produkt>()
                    .Where(x => x.Vyrobce == kostra.Vyrobce
                        && x.HodnotyParametru.Any(y => y.Parametr.Oid == parametrSirkaOid && y.Hodnota == kostraSirka)
                        && x.HodnotyParametru.Any(y => y.Parametr.Oid == parametrVyskaOid && y.Hodnota == kostraVyska)
                        && x.HodnotyParametru.Any(y => y.Parametr.Oid == parametrPrumerOid && y.Hodnota == kostraPrumer)
                        && x.HodnotyParametru.Any(y => y.Parametr.Oid == parametrDezenOid && y.HodnotaVybrana != null && y.HodnotaVybrana.Oid == dezen.Oid))
                    .FirstOrDefault();

                // A failed search clears any name shown earlier.
                TxtBoxProtektorNazev.Data = protektor?.Nazev ?? "";
            }
        }

        private void ButtonZapsat_Clicked(object sender, EventArgs e)
        {
            Zapsat(false);
        }

        /// <summary>
        /// Returns without closing when no carcass or no pattern is selected, so the user can
        /// complete the form.
        /// </summary>
        private void Zapsat(bool dalsi)
        {
            string chyba = "";

            if (kostraProduktLookup == null) return;
            if (!(kostraProduktLookup.Data is Produkt kostra)) return;
            if (!(kostraDezenLookup?.Data is PripustnaHodnotaParametruProduktu dezen)) return;

            // The receipt's data space, whose session is used below to load the warehouse.
            var dp = prijemka.DatovyProstor;

            Stredisko stredisko = null;
            var oidStrediska = Uzivatel.PrihlasenehyUzivatel?.Role?.Stredisko?.Oid;
            if (oidStrediska != null)
                stredisko = dp.Session.GetObjectByKey<Stredisko>(oidStrediska);

            if (true)
            {
                Sklad vybranySklad = null;
                if (skladLookup.Data is Sklad sklad)
                {
                    // The warehouse is reloaded by Oid in the receipt's session so the reference
                    // passed on belongs to that session rather than the dialog's. With no
                    // warehouse selected, null is passed.
                    vybranySklad = dp.Session.GetObjectByKey<Sklad>(sklad.Oid);
                }
                // One record per cycle, all sharing the carcass, pattern and warehouse. Counts are
                // taken as they are, zeros included: spins 4, 0 and 2 give Kusu/PocetCyklu pairs
                // (4,1), (0,2) and (2,3).
                List<DataProPrijemKosterSolrozo> dataKost = new List<DataProPrijemKosterSolrozo>() {
                        new DataProPrijemKosterSolrozo()
                        {
                        Kostra = kostra,
                        Dezen = dezen,
                        Kusu = (int)SpinPocetVyrobku.Data,
                        PocetCyklu = 1,
                        Sklad = vybranySklad,
                        },
                        new DataProPrijemKosterSolrozo()
                        {
                        Kostra = kostra,
                        Dezen = dezen,
                        Kusu = (int)SpinPocetVyrobku1.Data,
                        PocetCyklu = 2,
                        Sklad = vybranySklad,
                        },
                        new DataProPrijemKosterSolrozo()
                        {
                        Kostra = kostra,
                        Dezen = dezen,
                        Kusu = (int)SpinPocetVyrobku2.Data,
                        PocetCyklu = 3,
                        Sklad = vybranySklad,
                        }
                    };

                // Any problem comes back through `chyba`, which starts empty.
                BLSolrozo.DoplnPRoKostry(prijemka, dataKost, ref chyba);



            }

            // The message is only shown; the dialog still closes with true afterwards.
            if (!String.IsNullOrWhiteSpace(chyba))
            {
                SupervisorCore.ShowDialogMessage(chyba);
            }

            // Set before Close so the caller can read it once the dialog has closed.
            Dalsi = dalsi;
            Close(true);
        }

        /// <summary>
        /// True when the dialog was closed with the "add and next" button, false for "add and
        /// close".
        /// </summary>
        public bool Dalsi { get; set; }

        public override string GetCaption()
        {
            return "Příjem KEX";
        }

    }
}
