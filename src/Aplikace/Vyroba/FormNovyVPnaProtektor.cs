/*
 * A form that starts production of a protektor from a kostra and can also write a kostra off. The
 * user scans an iEAN or picks a series or product, and the change handlers fill the dependent
 * fields from the series. NastavProtektor then looks up an existing protektor product with the
 * same maker, dezén, width, height and diameter. Vyrobit calls BLSolrozo.VytvorVPnaProtektor,
 * creating the protektor product first if none was found, saves, and reopens a fresh form. Šrot
 * calls BLSolrozo.OdepisKostru and clears the fields. The shared flag pozastavenyValidace stops
 * the handler cascade while fields are being reset.
 */
using Aplex.Framework;
using Aplex.Framework.Application;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Alvilia.ZalriVel;
using Alvilia.Aplikace.Forms;
using System;
using System.Linq;

namespace Alvilia.Aplikace
{
    /// <summary>
    /// Every control is built in Init, and the handlers read and write each other's controls. The
    /// flow runs from the iEAN, series or product to the kostra and dezén, then to the protektor
    /// lookup.
    /// </summary>
    public class FormNovyVPnaProtektor : FormData
    {
        private AXButtonDataField ButtonVytvorit;
        private AXButtonDataField ButtonSrot;
        private AXButtonDataField ButtonStorno;
        private AXButtonDataField ButtonGenerovatProtektor;
        private AXTextDataField TxtBoxKostraNazev;
        private AXTextDataField TxtBoxProtektorNazev;
        private AXTextDataField TxtBoxSerieIEAN;
        private AXCheckBoxControl checkboxTiskKarty;
        private AXTextDataField TxtBoxOdberatelNazev;
        private AXLookUpControl kostraSerieLookup;
        private AXLookUpControl kostraProduktLookup;
        private AXLookUpControl kostraDezenLookup;
        private AXLookUpControl protektorProduktLookup;
        private AXLookUpControl protektorSkladLookup;
        private AXSpinControl PocetVyrobkuSpin;
        private AXSpinControl PoradiCykluSpin;
        private AXLookUpControl ZakazkaLookup;
        private AXLookUpControl LookupSubjekt;
        /// <summary>
        /// Set by whoever opens the form. After each successful save its ReloadRequestWhenActivated
        /// is switched on, and it is handed on to the form opened next.
        /// </summary>
        public AXForm formkreloadu { get; set; }
        /// <summary>
        /// These six Oids of ParametrProduktu are resolved by Kod in Init and stay 0 when no record
        /// has that Kod. They drive the dezén filter, the protektor query and the parameter
        /// copying.
        /// </summary>
        public int parametrDezenOid = 0;
        public int parametrSirkaOid = 0;
        public int parametrVyskaOid = 0;
        public int parametrPrumerOid = 0;
        public int parametrSezonaOid = 0;
        public int parametrTypOid = 0;
        /// <summary>
        /// While true, the data-changed handlers, NastavKostruPodleSerie and NastavProtektor skip
        /// their updates. Only VynulujProDalsiKostru sets it, and only around its bulk reset, so
        /// clearing one field does not refill the others.
        /// </summary>
        public bool pozastavenyValidace = false;

        /// <summary>
        /// The task is optional and is passed straight to FormData.
        /// </summary>
        public FormNovyVPnaProtektor(AXFormTask? task = null) : base(task)
        {
        }

        protected override void Init()
        {
            base.Init();

            // Each lookup is a separate query that takes the first parameter with that Kod. These
            // Oids must be set before any lookup handler or custom criteria runs, which is why
            // they come before the controls.
            this.parametrDezenOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "profile")?.Oid ?? 0;
            this.parametrSirkaOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "width")?.Oid ?? 0;
            this.parametrVyskaOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "height")?.Oid ?? 0;
            this.parametrPrumerOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "diameter")?.Oid ?? 0;
            this.parametrSezonaOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "season")?.Oid ?? 0;
            this.parametrTypOid = DataSpace.Session.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "tyretype")?.Oid ?? 0;

            // The button captioned Vyrobit is wired to ButtonZapsat_Clicked, which creates the
            // production order.
            ButtonVytvorit = new AXButtonDataField(this);
            ButtonVytvorit.Name = "ButtonZapsat";
            ButtonVytvorit.Caption = "Vyrobit";
            ButtonVytvorit.Clicked += ButtonZapsat_Clicked;
            Add(ButtonVytvorit);
            ButtonSrot = new AXButtonDataField(this);
            ButtonSrot.Name = "ButtonSrot";
            ButtonSrot.Caption = "Šrot";
            ButtonSrot.Clicked += ButtonSrot_Clicked;
            Add(ButtonSrot);
            ButtonStorno = new AXButtonDataField(this);
            ButtonStorno.Name = "ButtonStorno";
            ButtonStorno.Caption = "Storno";
            ButtonStorno.Clicked += ButtonStorno_Clicked;
            Add(ButtonStorno);
            ButtonGenerovatProtektor = new AXButtonDataField(this);
            ButtonGenerovatProtektor.Name = "ButtonGenerovatProtektor";
            ButtonGenerovatProtektor.Caption = "Generovat";
            ButtonGenerovatProtektor.Clicked += ButtonGenerovatProtektor_Clicked;
            Add(ButtonGenerovatProtektor);

            // Filled from a scanned iEAN, or by the user. Its change handler pulls the kostra
            // product, dezén, cycle, stock, order and customer from the series.
            kostraSerieLookup = new AXLookUpControl(this, "kostraSerieLookup");
            kostraSerieLookup.Caption = "Kostra série";
            kostraSerieLookup.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(Serie));
            kostraSerieLookup.DataMemberInfo = new AXMemberInfo(typeof(Serie));
            kostraSerieLookup.AlwaysEditable = false;
            kostraSerieLookup.DataChanged += KostraSerieLookup_DataChanged;
            Add(kostraSerieLookup);

            TxtBoxOdberatelNazev = new AXTextDataField(this, "TxtBoxOdberatelNazev");
            TxtBoxOdberatelNazev.Caption = "Odběratel";
            TxtBoxOdberatelNazev.Data = "";
            Add(TxtBoxOdberatelNazev);

            // Receives the series supplier only when the series has no production order. The user
            // may also pick a subject by hand, and Vyrobit passes it on as the customer.
            LookupSubjekt = new AXLookUpControl(this, "LookupSubjekt");
            LookupSubjekt.Caption = "Subjekt";
            LookupSubjekt.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(Subjekt));
            LookupSubjekt.DataMemberInfo = new AXMemberInfo(typeof(Subjekt));
            LookupSubjekt.AlwaysEditable = true;
            Add(LookupSubjekt);

            TxtBoxKostraNazev = new AXTextDataField(this, "TxtBoxKostraNazev");
            TxtBoxKostraNazev.Caption = "Kostra název";
            TxtBoxKostraNazev.Data = "";
            Add(TxtBoxKostraNazev);

            TxtBoxProtektorNazev = new AXTextDataField(this, "TxtBoxProtektorNazev");
            TxtBoxProtektorNazev.Caption = "Protektor název";
            TxtBoxProtektorNazev.Data = "";
            Add(TxtBoxProtektorNazev);

            // Scanning a code here starts the chain. The code is resolved to an object, and only a
            // Produkt or a Serie is acted on.
            TxtBoxSerieIEAN = new AXTextDataField(this, "TxtBoxSerieIEAN");
            TxtBoxSerieIEAN.Caption = "Kostra iEAN";
            TxtBoxSerieIEAN.Data = "";
            TxtBoxSerieIEAN.AlwaysEditable = true;
            TxtBoxSerieIEAN.DataChanged += TxtBoxSerieIEAN_DataChanged;
            Add(TxtBoxSerieIEAN);

            // The offered values are limited by KostraDezenLookup_CustomCriteria. A change
            // recomputes the protektor.
            kostraDezenLookup = new AXLookUpControl(this, "kostraDezenLookup");
            kostraDezenLookup.Caption = "Dezén";
            kostraDezenLookup.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(PripustnaHodnotaParametruProduktu));
            kostraDezenLookup.DataMemberInfo = new AXMemberInfo(typeof(PripustnaHodnotaParametruProduktu));
            kostraDezenLookup.AlwaysEditable = true;
            kostraDezenLookup.CustomCriteria += KostraDezenLookup_CustomCriteria;
            kostraDezenLookup.DataChanged += KostraDezenLookup_DataChanged;
            Add(kostraDezenLookup);

            kostraProduktLookup = new AXLookUpControl(this, "kostraProduktLookup");
            kostraProduktLookup.Caption = "Kostra produkt";
            kostraProduktLookup.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(Produkt));
            kostraProduktLookup.DataMemberInfo = new AXMemberInfo(typeof(Produkt));
            kostraProduktLookup.AlwaysEditable = true;
            kostraProduktLookup.DataChanged += KostraProduktLookup_DataChanged;
            Add(kostraProduktLookup);      
            
            // Filled by NastavProtektor. When it stays empty, Vyrobit builds a new protektor
            // product.
            protektorProduktLookup = new AXLookUpControl(this, "protektorProduktLookup");
            protektorProduktLookup.Caption = "Protektor";
            protektorProduktLookup.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(Produkt));
            protektorProduktLookup.DataMemberInfo = new AXMemberInfo(typeof(Produkt));
            protektorProduktLookup.AlwaysEditable = true;
            Add(protektorProduktLookup);

            // Disabled while a series is loaded and enabled again when the series is cleared.
            // Vyrobit creates nothing unless the chosen stock has AnoNe1 set.
            protektorSkladLookup = new AXLookUpControl(this, "protektorSkladLookup");
            protektorSkladLookup.Caption = "Sklad";
            protektorSkladLookup.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(Sklad));
            protektorSkladLookup.DataMemberInfo = new AXMemberInfo(typeof(Sklad));
            protektorSkladLookup.AlwaysEditable = true;
            Add(protektorSkladLookup);

            // Used only when no series is given. A series always yields exactly one run.
            PocetVyrobkuSpin = new AXSpinControl(this, "PocetVyrobkuSpin");
            PocetVyrobkuSpin.Caption = "Počet výrobků";
            PocetVyrobkuSpin.Mask = "n0";
            PocetVyrobkuSpin.AlwaysEditable = true;
            PocetVyrobkuSpin.Data = 1;
            Add(PocetVyrobkuSpin);

            // Vyrobit accepts only an int from 1 to 3. A loaded series sets it to its RezervaInt,
            // raised to at least 1.
            PoradiCykluSpin = new AXSpinControl(this, "PoradiCykluSpin");
            PoradiCykluSpin.Caption = "Cyklus";
            PoradiCykluSpin.Mask = "n0";
            PoradiCykluSpin.AlwaysEditable = true;
            PoradiCykluSpin.Data = 1;
            Add(PoradiCykluSpin);

            ZakazkaLookup = new AXLookUpControl(this, "ZakazkaLookup");
            ZakazkaLookup.Caption = "Výrobní zakázka";
            ZakazkaLookup.LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(VyrobniZakazka));
            ZakazkaLookup.DataMemberInfo = new AXMemberInfo(typeof(VyrobniZakazka));
            ZakazkaLookup.AlwaysEditable = true;
            Add(ZakazkaLookup);

            // When checked, each production order that is saved is printed with the VP1 layout.
            checkboxTiskKarty = new AXCheckBoxControl(this, "checkboxTiskKarty");
            checkboxTiskKarty.Caption = "Tisk karty";
            checkboxTiskKarty.Checked = true;
            checkboxTiskKarty.AlwaysEditable = true;
            Add(checkboxTiskKarty);
        }

        /// <summary>
        /// Only shows a placeholder message and generates nothing.
        /// </summary>
        private void ButtonGenerovatProtektor_Clicked(object? sender, EventArgs e)
        {
            SupervisorCore.ShowDialogMessage("Připravuje se", "");
        }

        //když se načte sériový štítek
        private void TxtBoxSerieIEAN_DataChanged(object? sender, EventArgs e)
        {
            // Skipped during VynulujProDalsiKostru, where the field is set to an empty string.
            if (!pozastavenyValidace)
            {
                if (TxtBoxSerieIEAN.Data is string eanKod)
                {
                    // Najdi žádaný objekt podle ean kódu
                    DatovyObjekt? objekt = CarovyKodObjektu.DejObjektPodleCarovehoKodu(DataSpace, eanKod);

                    // Pokud je to Produkt tak dej do lookupu kostry
                    if (objekt is Produkt p)
                    {
                        // A product code fills only the kostra product and recomputes the
                        // protektor. The return keeps the series branch from running. An object
                        // that is neither a Produkt nor a Serie changes nothing.
                        kostraProduktLookup.Data = p;
                        NastavProtektor();
                        return;
                    }

                    // Pokud je to série načti kostru
                    if (objekt is Serie s)
                    {
                        // The series must be in the lookup before NastavKostruPodleSerie runs,
                        // because that method reads it back from there. The protektor is
                        // recomputed after the kostra and dezén are set.
                        kostraSerieLookup.Data = s;
                        NastavKostruPodleSerie();
                        NastavProtektor();
                    }
                }
            }
        }

        /// <summary>
        /// Copies the product name into the kostra name field. NastavProtektor runs even when the
        /// flag is set, but it checks the flag itself and then does nothing.
        /// </summary>
        private void KostraProduktLookup_DataChanged(object? sender, EventArgs e)
        {
            if (!pozastavenyValidace)
            {
                if (kostraProduktLookup.Data is Produkt p)
                {
                    TxtBoxKostraNazev.Data = p.Nazev;
                    if (p.DalsiCleneni == DalsiCleneniProduktu.Bez_dalsiho_cleneni)
                    {
                        if (kostraSerieLookup != null)
                        {
                            kostraSerieLookup.Data = null; //byl vybrán produkt a série musí být zrušena
                        }
                    }
                }
            }
            NastavProtektor();
        }

        //když se změní dezén;
        private void KostraDezenLookup_DataChanged(object? sender, EventArgs e)
        {
            NastavProtektor();
        }

        /// <summary>
        /// Offers only values of the dezén parameter whose maker has Kod SOLROZO. The two
        /// BinaryOperators joined by &amp; must both hold.
        /// </summary>
        private void KostraDezenLookup_CustomCriteria(object sender, CustomCriteriaEventArgs e)
        {
            e.Criteria = new BinaryOperator("Parametr.Oid", parametrDezenOid) & new BinaryOperator("Vyrobce.Kod", "SOLROZO");
        }

        /// <summary>
        /// The re-enabling of the stock lookup does not check pozastavenyValidace. So clearing the
        /// series by hand, or clearing it during a reset, unlocks the stock again.
        /// </summary>
        private void KostraSerieLookup_DataChanged(object? sender, EventArgs e)
        {
            if (kostraSerieLookup.Data is Serie s)
            {
                NastavKostruPodleSerie();
            }
            else
            {
                protektorSkladLookup.Enabled = true;
            }
            NastavProtektor();
        }

        /// <summary>
        /// Copies the series data into the form. The product and name always come from the series.
        /// The dezén, stock and order are replaced only when the series has them, so earlier values
        /// stay otherwise.
        /// </summary>
        private void NastavKostruPodleSerie()
        {
            if (!pozastavenyValidace)
            {
                if (kostraSerieLookup.Data is Serie s)
                {
                    kostraProduktLookup.Data = s.Produkt;
                    TxtBoxKostraNazev.Data = s.Produkt?.Nazev;
                    // Takes the selected value of the series' first dezén parameter entry. A
                    // missing entry leaves the dezén lookup as it was.
                    PripustnaHodnotaParametruProduktu? HodnotaDezenu = s.HodnotyParametru.FirstOrDefault(x => x.Parametr?.Oid == parametrDezenOid)?.HodnotaVybrana;
                    if (HodnotaDezenu != null)
                    {
                        kostraDezenLookup.Data = HodnotaDezenu;
                    }
                    // A series with RezervaInt 0 or less gives cycle 1, and one with RezervaInt 2
                    // gives cycle 2.
                    PoradiCykluSpin.Data = Math.Max(s.RezervaInt, 1);
                    if (s.NaSklade != null)
                    {
                        protektorSkladLookup.Data = s.NaSklade;
                    }
                    // A production order on the series wins, and then the subject lookup is not
                    // touched. The customer text below is still always taken from the series
                    // supplier.
                    if (s.Zakazka is VyrobniZakazka vyrobniZakazka)
                    {
                        ZakazkaLookup.Data = vyrobniZakazka;
                    }
                    else
                    {
                        Subjekt? odberatel = s.Dodavatel;
                        if (odberatel != null)
                        {
                            LookupSubjekt.Data = odberatel;
                        }           
                    }
                    TxtBoxOdberatelNazev.Data = s.Dodavatel?.ThisString;
                    // Disabled even when the series has no stock, so the stock cannot be changed
                    // until the series is cleared.
                    protektorSkladLookup.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Looks for the protektor that matches the current kostra and dezén. It writes the result
        /// into protektorProduktLookup and a name or notice into the protektor name field.
        /// </summary>
        private void NastavProtektor()
        {
            if (!pozastavenyValidace)
            {
                Produkt? kostra = kostraProduktLookup.Data as Produkt;
                PripustnaHodnotaParametruProduktu? dezen = kostraDezenLookup.Data as PripustnaHodnotaParametruProduktu;
                // The kostra code must have at least 6 characters with a dot as the third. For
                // example, 30.123 passes and 301234 does not. On failure, or with no dezén, the
                // protektor fields keep their previous values.
                if (kostra != null && kostra.Kod != null && kostra.Kod.Length >= 6 && kostra.Kod.Substring(2, 1) == "." && dezen != null)
                {
                    // These are the kostra's text values for width, height and diameter. A missing
                    // parameter gives null, which the query below then compares against.
                    string? kostraSirka = kostra.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrSirkaOid)?.Hodnota;
                    string? kostraVyska = kostra.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrVyskaOid)?.Hodnota;
                    string? kostraPrumer = kostra.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == parametrPrumerOid)?.Hodnota;

                    string kodTyp2;                    
                    // The protektor Typ2 code comes from the first two characters of the kostra
                    // code. For example, 30.123 gives 21 and 25.001 gives 20.
                    if (kostra.Kod.Substring(0, 2) == "30")
                    {
                        kodTyp2 = "21";
                    }
                    else
                    {
                        kodTyp2 = "20";
                    }

                    // All conditions must hold: Typ2 code, the same maker, equal width, height and
                    // diameter texts, and a dezén entry pointing at the chosen value. When several
                    // products match, FirstOrDefault takes one of them, and null when none do.
                    protektorProduktLookup.Data = DataSpace.Session.Query<Produkt>().Where(x => 
                    x.Typ2.Kod == kodTyp2 && 
                    x.Vyrobce == kostra.Vyrobce &&
                    x.HodnotyParametru.Any(y => y.Parametr.Oid == this.parametrSirkaOid && y.Hodnota == kostraSirka) &&
                    x.HodnotyParametru.Any(y => y.Parametr.Oid == this.parametrVyskaOid && y.Hodnota == kostraVyska) &&
                    x.HodnotyParametru.Any(y => y.Parametr.Oid == this.parametrPrumerOid && y.Hodnota == kostraPrumer) &&
                    x.HodnotyParametru.Any(y => y.Parametr.Oid == this.parametrDezenOid && y.HodnotaVybrana != null && y.HodnotaVybrana.Oid == dezen.Oid)
                    ).FirstOrDefault();
                    // An empty lookup means no protektor product exists yet, and Vyrobit will
                    // create one.
                    if (protektorProduktLookup.Data == null)
                    {
                        TxtBoxProtektorNazev.Data = "Položka protektoru bude založena";
                    }
                    else
                    {
                        TxtBoxProtektorNazev.Data = ((Produkt)protektorProduktLookup.Data).Nazev;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the kostra-related fields so the next kostra can be scanned. The reset happens
        /// only when a series is loaded. The stock lookup is enabled in every case.
        /// </summary>
        private void VynulujProDalsiKostru()
        {
            if (kostraSerieLookup.Data is Serie)
            {
                // Without the flag, each assignment below would fire handlers that refill or
                // recompute other fields in the middle of the reset.
                pozastavenyValidace = true;
                TxtBoxSerieIEAN.Data = "";
                kostraSerieLookup.Data = null;
                kostraProduktLookup.Data = null;
                TxtBoxKostraNazev.Data = "";
                kostraDezenLookup.Data = null;
                PoradiCykluSpin.Data = 1;
                protektorSkladLookup.Data = null;
                ZakazkaLookup.Data = null;
                LookupSubjekt.Data = null;
                TxtBoxOdberatelNazev.Data = "";
                pozastavenyValidace = false;
                // Cleared after the flag is lowered, since this text field has no change handler.
                TxtBoxProtektorNazev.Data = "";
            }
            if (protektorSkladLookup != null)
            {
                protektorSkladLookup.Enabled = true;
            }
        }

        /// <summary>
        /// Výdejka a příjemka na protektor
        /// </summary>
        private async void ButtonZapsat_Clicked(object? sender, EventArgs e)
        {
            string zprava = "";
            bool ok = false;
            bool zadaniKompletni = false;
            // These document type codes for the receipt and the issue are passed to BLSolrozo on
            // every call.
            string typDokladuPrijemky = "VPP";
            string typDokladuVydejky = "VYP";
            // Both the order and the customer are optional and stay null when nothing is picked.
            Zakazka? zakazka = null;
            if (ZakazkaLookup.Data is Zakazka z)
            {
                zakazka = z;
            }

            Subjekt? odberatel = null;
            if (LookupSubjekt.Data is Subjekt ss)
            {
                odberatel = ss;
            }

            // zadaniKompletni becomes true only when a kostra, a dezén, a stock and an int cycle
            // from 1 to 3 are all present. If any is missing, every other message is replaced by
            // Nekompletní zadání further down.
            Produkt? kostra = kostraProduktLookup.Data as Produkt;
            if (kostra != null)
            {
                PripustnaHodnotaParametruProduktu? dezen = kostraDezenLookup.Data as PripustnaHodnotaParametruProduktu;
                if (dezen != null)
                {
                    Sklad? sklad = protektorSkladLookup.Data as Sklad;
                    if (sklad != null)
                    {
                        if (PoradiCykluSpin.Data is int cyklus)
                        {
                            if (cyklus >= 1 && cyklus <= 3)
                            {
                                zadaniKompletni = true;
                                // A stock without AnoNe1 stops the run with a message naming the
                                // stock, and nothing is created.
                                if (sklad.AnoNe1)
                                {
                                    bool seriemuzeprojit = false;
                                    Serie? serie = null;
                                    // A kostra with no further division goes through without a
                                    // series. Any other kostra needs a series in the lookup.
                                    if (kostra.DalsiCleneni == DalsiCleneniProduktu.Bez_dalsiho_cleneni)
                                    {
                                        seriemuzeprojit = true;
                                    }
                                    else if (kostraSerieLookup.Data is Serie s)
                                    {
                                        serie = s;
                                        seriemuzeprojit = true;
                                    }
                                    if (seriemuzeprojit)
                                    {
                                        // Every new object is created in the kostra's data space,
                                        // and that data space is saved, or cancelled on failure.
                                        DatovyProstor datovyProstor = kostra.DatovyProstor;
                                        // if-else kdy protektor existuje a dezén je validní
                                        Produkt? protektor = null;
                                        if (protektorProduktLookup.Data is Produkt p)
                                        {
                                            protektor = p;
                                        }
                                        else
                                        {
                                            // Codes are fixed for a new protektor product. Typ2 is
                                            // 21 when the kostra's own Typ2 code is 30 and 20
                                            // otherwise, Typ is 3, material group is 2, and it is
                                            // series-tracked. Kod is generated before any
                                            // parameter value is attached, and Nazev only after
                                            // all of them.
                                            protektor = new Produkt(datovyProstor);
                                            if (kostra.Typ2?.Kod == "30")
                                            {
                                                protektor.Typ2 = datovyProstor.Query<Typ2Produktu>().FirstOrDefault(x => x.Kod == "21");
                                            }
                                            else
                                            {
                                                protektor.Typ2 = datovyProstor.Query<Typ2Produktu>().FirstOrDefault(x => x.Kod == "20");
                                            }
                                            protektor.Vyrobce = kostra.Vyrobce;
                                            protektor.Typ = datovyProstor.Query<TypProduktu>().FirstOrDefault(x => x.Kod == "3");
                                            protektor.DalsiCleneni = DalsiCleneniProduktu.Serie;
                                            protektor.MS = datovyProstor.Query<MaterialovaSkupina>().FirstOrDefault(x => x.Kod == "2");
                                            protektor.Jednotka = kostra.Jednotka;
                                            protektor.DruhSazbyDPH = DruhSazbyDPHEnum.Zakladni;
                                            protektor.DPHuDodaniMimoCR = DPHuDodaniMimoCR.Ne;
                                            protektor.Kod = AplikaceHelperCore.GenerujKodProduktu(protektor);
                                            // The dezén value is attached as a selected value.
                                            // This is the form the protektor query in
                                            // NastavProtektor matches on.
                                            HodnotaParametruProduktu hpp = new HodnotaParametruProduktu(datovyProstor);
                                            hpp.Parametr = datovyProstor.Query<ParametrProduktu>().FirstOrDefault(x => x.Oid == this.parametrDezenOid);
                                            hpp.HodnotaVybrana = dezen;
                                            protektor.HodnotyParametru.Add(hpp);
                                            // Copies width, height, diameter, type and season from
                                            // the kostra. A parameter the kostra lacks is simply
                                            // skipped.
                                            zkopirujParametr(kostra, protektor, this.parametrSirkaOid);
                                            zkopirujParametr(kostra, protektor, this.parametrVyskaOid);
                                            zkopirujParametr(kostra, protektor, this.parametrPrumerOid);
                                            zkopirujParametr(kostra, protektor, this.parametrTypOid);
                                            zkopirujParametr(kostra, protektor, this.parametrSezonaOid);
                                            protektor.Nazev = AplikaceHelperCore.GenerujNazevProduktu(protektor);

                                        }
                                        // A series means exactly one run. Without a series the
                                        // count comes from PocetVyrobkuSpin, so 3 gives three
                                        // orders. A count of 0 runs nothing, leaves ok false and
                                        // shows no message.
                                        int budeToKolikrat = 1;
                                        if (serie == null)
                                        {
                                            if (PocetVyrobkuSpin.Data is int pocetVyrobku)
                                            {
                                                budeToKolikrat = pocetVyrobku;
                                            }
                                        }
                                        for (int i = 0; i < budeToKolikrat; i++)
                                        {
                                            // The same protektor object is used in every run. A
                                            // newly built one is therefore stored with the first
                                            // successful save. A run where the call returns false
                                            // is skipped without saving, and any text it adds to
                                            // zprava is shown later.
                                            if (BLSolrozo.VytvorVPnaProtektor(sklad, kostra, serie, dezen, cyklus, sklad, zakazka, odberatel, protektor, typDokladuPrijemky, typDokladuVydejky, DateTime.Now, out VyrobniPrikaz vp, ref zprava))
                                            {
                                                if (zakazka != null)
                                                {
                                                    // The planned start and the actual start of the
                                                    // order are both set to the moment of each
                                                    // successful run.
                                                    zakazka.DatumZahajeniPlan = DateTime.Now;
                                                    zakazka.DatumZahajeni = zakazka.DatumZahajeniPlan;
                                                }
                                                // Each run is saved on its own. A failed save is
                                                // cancelled and its message appended, the loop goes
                                                // on, and ok is true if any run saved.
                                                if (datovyProstor.Save(true))
                                                {
                                                    formkreloadu.ReloadRequestWhenActivated = true;
                                                    if (checkboxTiskKarty.Checked)
                                                        if (vp != null)
                                                            vp.Vytisknout("VP1");
                                                    ok = true;
                                                }
                                                else
                                                {
                                                    datovyProstor.Cancel(false);
                                                    zprava += $"VP se nepodařilo uložit{Environment.NewLine}{datovyProstor.Exception?.Message}" + Environment.NewLine;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ok = false;
                                        zprava = "Nezadána série";
                                    }
                                }
                                else
                                {
                                    ok = false;
                                    zprava = $"Kostra na nevýrobním skladu {sklad}";
                                }
                            }
                        }
                    }
                }
            }

            // Checked last, so this message replaces any message from the branches above.
            if (!zadaniKompletni)
            {
                ok = false;
                zprava = "Nekompletní zadání";
            }
            if (!string.IsNullOrWhiteSpace(zprava))
            {
                SupervisorCore.ShowDialogMessage(zprava, "");
            }
            // After success, a fresh form is opened through UlohaNovyVPnaProtektor. It gets the
            // same form to reload and is shown before this one closes.
            if (ok)
            {
                if (await new UlohaNovyVPnaProtektor().RunEx() is FormNovyVPnaProtektor f)
                {
                    f.formkreloadu = this.formkreloadu;
                    f.Show();
                }
                this.Close(true);
            }
        }

        /// <summary>
        /// Closes the form without saving anything.
        /// </summary>
        private void ButtonStorno_Clicked(object? sender, EventArgs e)
        {
            this.Close(true);
        }

        /// <summary>
        /// Writes off the kostra with an issue document only. It needs just a kostra and a stock.
        /// Dezén, cycle and the AnoNe1 check play no part, but the series rule and the count rule
        /// are the same as in Vyrobit.
        /// </summary>
        private void ButtonSrot_Clicked(object? sender, EventArgs e)
        {
            string zprava = "";
            bool ok = false;
            bool zadaniKompletni = false;
            string typDokladuVydejky = "VYP";
            Zakazka? zakazka = ZakazkaLookup.Data as Zakazka;
            Subjekt? odberatel = LookupSubjekt.Data as Subjekt;

            Produkt? kostra = kostraProduktLookup.Data as Produkt;
            if (kostra != null)
            {
                Sklad? sklad = protektorSkladLookup.Data as Sklad;
                if (sklad != null)
                {
                    zadaniKompletni = true;
                    bool seriemuzeprojit = false;
                    Serie? serie = null;
                    if (kostra.DalsiCleneni == DalsiCleneniProduktu.Bez_dalsiho_cleneni)
                    {
                        seriemuzeprojit = true;
                    }
                    else if (kostraSerieLookup.Data is Serie s)
                    {
                        serie = s;
                        seriemuzeprojit = true;
                    }
                    if (seriemuzeprojit)
                    {
                        DatovyProstor datovyProstor = kostra.DatovyProstor;
                        int budeToKolikrat = 1;
                        if (serie == null)
                        {
                            if (PocetVyrobkuSpin.Data is int pocetVyrobku)
                            {
                                budeToKolikrat = pocetVyrobku;
                            }
                        }
                        for (int i = 0; i < budeToKolikrat; i++)
                        {
                            // Each write-off is saved on its own. A failed save is cancelled and
                            // its message appended, and later runs still go ahead.
                            if (BLSolrozo.OdepisKostru(sklad, kostra, serie, typDokladuVydejky, DateTime.Now, ref zprava))
                            {
                                if (datovyProstor.Save(true))
                                {
                                    ok = true;
                                }
                                else
                                {
                                    datovyProstor.Cancel(false);
                                    zprava += $"Výdejku se nepodařilo uložit{Environment.NewLine}{datovyProstor.Exception?.Message}" + Environment.NewLine;
                                }
                            }
                        }
                    }
                    else
                    {
                        ok = false;
                        zprava = "Nezadána série";
                    }
                }
            }

            if (!zadaniKompletni)
            {
                ok = false;
                zprava = "Nekompletní zadání";
            }
            if (!string.IsNullOrWhiteSpace(zprava))
            {
                SupervisorCore.ShowDialogMessage(zprava, "");
            }
            // Unlike Vyrobit, the form stays open and only its kostra fields are reset.
            if (ok)
            {
                SupervisorCore.ShowDialogMessage("OK", "");
                VynulujProDalsiKostru();
            }
        }

        public override string GetCaption()
        {
            return "Zahájení výroby";
        }

        /// <summary>
        /// Copies the kostra's first value for the given parameter Oid onto the protektor as a new
        /// value object in the kostra's data space. The parameter and all three value kinds are
        /// copied. It does nothing when the kostra is null or has no such value.
        /// </summary>
        private void zkopirujParametr(Produkt? kostra, Produkt? protektor, int oidParametru)
        {
            if (kostra != null)
            {
                DatovyProstor datovyProstor = kostra.DatovyProstor;
                HodnotaParametruProduktu? h = kostra.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == oidParametru);
                if (h != null)
                {
                    HodnotaParametruProduktu hnovy = new HodnotaParametruProduktu(datovyProstor);
                    hnovy.Parametr = h.Parametr;
                    hnovy.HodnotaVybrana = h.HodnotaVybrana;
                    hnovy.HodnotaCislo = h.HodnotaCislo;
                    hnovy.HodnotaText = h.HodnotaText;
                    protektor.HodnotyParametru.Add(hnovy);
                }
            }
        }
    }
}
