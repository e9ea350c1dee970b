/*
 * Records how many of four kinds of repair were done on one production order (VyrobniPrikaz) and
 * saves them as product requirements on that order. The order is held in dokladVP, which is shared
 * by all handlers: it is loaded in Init from oidVP or whenever the order number is typed, and
 * doplnUdajeVP then copies its details and any existing repair counts into the fields. Zapsat
 * finds or creates one PozadavekNaProdukt per repair product code and sets its confirmed quantity
 * from the matching spin. It saves through the order's own data space, flags formkreloadu for
 * reload and can print the card. oidVP and formkreloadu must be set by the caller before Init and
 * before saving.
 */
using Aplex.Framework;
using Aplex.Framework.Application;
using DevExpress.Xpo;
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
using System;
using System.Linq;

namespace Alvilia.ZalriVel
{
    public class FormOpravyProtektor : FormAlvilia
    {
        #region Variables

        private AXButtonDataField ButtonZapsat;
        private AXButtonDataField ButtonStorno;
        private AXTextDataField TxtBoxCisloVP;
        private AXTextDataField TxtBoxProtektorNazev;
        private AXTextDataField TxtBoxSkladKod;
        private AXTextDataField TxtBoxSkladNazev;
        private AXTextDataField TxtBoxZakazkaOdberatel;
        private AXCheckBoxControl checkboxVytisknoutKartu;
        private AXCheckBoxControl checkboxVytisknoutStitek;

        /// <summary>
        /// Spins A to D map in order to the product codes OPRZ, OPRE, OPRP and OPRB, both when
        /// loading in doplnUdajeVP and when saving in ButtonZapsat_Clicked.
        /// </summary>
        private AXSpinControl SpinPocetOpravA;
        private AXSpinControl SpinPocetOpravB;
        private AXSpinControl SpinPocetOpravC;
        private AXSpinControl SpinPocetOpravD;

        public string kodradyVP;
        /// <summary>
        /// The production order the form currently works on; null until a lookup finds one, and
        /// every handler reads and writes it.
        /// </summary>
        VyrobniPrikaz dokladVP;
        /// <summary>
        /// Read only in Init, so it has to be assigned before Init runs; a value of 0 or less means
        /// no order is preloaded.
        /// </summary>
        public int oidVP;
        #endregion

        #region Constructors

        public FormOpravyProtektor(AXFormTask task = null)
          : base(task)
        {

        }

        #endregion

        #region FormTask

        /// <summary>
        /// Form whose ReloadRequestWhenActivated is set after a successful save; it must be
        /// assigned before Zapsat can succeed.
        /// </summary>
        public AXForm formkreloadu { get; set; }

        #endregion

        #region Properties



        #endregion

        #region Methods


        /// <summary>
        /// Builds every control after base.Init, then optionally preloads the order named by oidVP,
        /// so that the fields it fills already exist.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            ButtonZapsat = new AXButtonDataField(this);
            ButtonZapsat.Name = "ButtonZapsat";
            ButtonZapsat.Caption = "Zapsat";
            ButtonZapsat.Clicked += new System.EventHandler(this.ButtonZapsat_Clicked);
            this.Add(this.ButtonZapsat);

            ButtonStorno = new AXButtonDataField(this);
            ButtonStorno.Name = "ButtonStorno";
            ButtonStorno.Caption = "Storno";
            ButtonStorno.Clicked += new System.EventHandler(this.ButtonStorno_Clicked);
            this.Add(this.ButtonStorno);


            this.TxtBoxCisloVP = new AXTextDataField(this, "TxtBoxCisloVP");
            this.TxtBoxCisloVP.Caption = "Číslo";
            // Declaring the field as int lets TxtBoxCisloVP_DataChanged match its value with the
            // `is int` pattern.
            this.TxtBoxCisloVP.SetDataType(typeof(int));
            this.TxtBoxCisloVP.Data = 0;
            this.TxtBoxCisloVP.DataChanged += new System.EventHandler(this.TxtBoxCisloVP_DataChanged);
            this.Add(this.TxtBoxCisloVP);


            this.TxtBoxProtektorNazev = new AXTextDataField(this, "TxtBoxProtektorNazev");
            this.TxtBoxProtektorNazev.Caption = "Protektor název";
            this.TxtBoxProtektorNazev.Data = "";
            this.Add(this.TxtBoxProtektorNazev);

            this.TxtBoxZakazkaOdberatel = new AXTextDataField(this, "TxtBoxZakazkaOdberatel");
            this.TxtBoxZakazkaOdberatel.Caption = "Odběratel";
            this.TxtBoxZakazkaOdberatel.Data = "";
            this.Add(this.TxtBoxZakazkaOdberatel);

            this.TxtBoxSkladKod = new AXTextDataField(this, "TxtBoxSkladKod");
            this.TxtBoxSkladKod.Caption = "Sklad";
            this.TxtBoxSkladKod.Data = "";
            this.Add(this.TxtBoxSkladKod);
            this.TxtBoxSkladNazev = new AXTextDataField(this, "TxtBoxSkladNazev");
            this.TxtBoxSkladNazev.Caption = "Sklad název";
            this.TxtBoxSkladNazev.Data = "";
            this.Add(this.TxtBoxSkladNazev);

      

            SpinPocetOpravA = new AXSpinControl(this, "SpinPocetOpravA");
            SpinPocetOpravA.Caption = "ZÁPLATA";
            // The n0 mask limits the spins to whole numbers, matching the int pattern checks in
            // ButtonZapsat_Clicked.
            SpinPocetOpravA.Mask = "n0";
            SpinPocetOpravA.AlwaysEditable = true;
            SpinPocetOpravA.Data = 0;
            this.Add(this.SpinPocetOpravA);

            SpinPocetOpravB = new AXSpinControl(this, "SpinPocetOpravB");
            SpinPocetOpravB.Caption = "EXTRUDER";
            SpinPocetOpravB.Mask = "n0";
            SpinPocetOpravB.AlwaysEditable = true;
            SpinPocetOpravB.Data = 0;
            this.Add(this.SpinPocetOpravB);

            SpinPocetOpravC = new AXSpinControl(this, "SpinPocetOpravC");
            SpinPocetOpravC.Caption = "PATKA";
            SpinPocetOpravC.Mask = "n0";
            SpinPocetOpravC.AlwaysEditable = true;
            SpinPocetOpravC.Data = 0;
            this.Add(this.SpinPocetOpravC);
            SpinPocetOpravD = new AXSpinControl(this, "SpinPocetOpravD");
            SpinPocetOpravD.Caption = "BINDEGUMA";
            SpinPocetOpravD.Mask = "n0";
            SpinPocetOpravD.AlwaysEditable = true;
            SpinPocetOpravD.Data = 0;
            this.Add(this.SpinPocetOpravD);


            this.checkboxVytisknoutKartu = new AXCheckBoxControl(this, "checkboxVytisknoutKartu");
            this.checkboxVytisknoutKartu.Caption = "Tisk karty";
            this.checkboxVytisknoutKartu.Checked = false;
            this.checkboxVytisknoutKartu.AlwaysEditable = true;
            this.Add(this.checkboxVytisknoutKartu);

            this.checkboxVytisknoutStitek = new AXCheckBoxControl(this, "checkboxVytisknoutStitek");
            this.checkboxVytisknoutStitek.Caption = "Tisk štítku";
            this.checkboxVytisknoutStitek.Checked = true;
            this.checkboxVytisknoutStitek.AlwaysEditable = true;
            this.Add(this.checkboxVytisknoutStitek);

            // Preloading happens last because doplnUdajeVP writes into the text boxes and spins
            // created above.
            if (oidVP > 0)
            {
                dokladVP = DataSpace.Session.Query<VyrobniPrikaz>().FirstOrDefault(x =>x.Oid== oidVP );
                TxtBoxCisloVP.Data = dokladVP.Cislo;
                doplnUdajeVP();
            }
        }


        /// <summary>
        /// Looks the order up again by its number each time the number changes, replacing dokladVP
        /// with the result even when no order matches.
        /// </summary>
        private void TxtBoxCisloVP_DataChanged(object sender, EventArgs e)
        {
            if (TxtBoxCisloVP.Data is int cisloVP)
            {
                // When no order has this number, dokladVP becomes null and doplnUdajeVP does
                // nothing, so the fields keep the previous order's values while saving reports
                // that no order is loaded.
                dokladVP = DataSpace.Session.Query<VyrobniPrikaz>().FirstOrDefault(x => x.Cislo == cisloVP);
                doplnUdajeVP();
            }
        }

        private void ButtonStorno_Clicked(object sender, EventArgs e)
        {
            this.Close(true);
        }

        private void ButtonSrot_Clicked(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Writes the four repair counts into the order's requirements, stopping at the first
        /// repair product that cannot be found. It then saves or cancels the order's data space and
        /// reports any errors in one dialog.
        /// </summary>
        private void ButtonZapsat_Clicked(object sender, EventArgs e)
        {
            var chyba = "";
            var ok = false;
            if (dokladVP != null)
            {
                // All new rows and product lookups go through the order's own data space, so a
                // single Save or Cancel covers every change.
                var space = dokladVP.DatovyProstor;

                var vstupOK = true;
                var chybaDopln = "";


                if (dokladVP.ProduktyBezKusovniku)
                {
                    dokladVP.ProduktyBezKusovniku = true;
                }
                // Because the spins start at 0, this test normally matches. With no existing rows
                // and all spins at 0, one save adds four requirement rows, each with quantity 0.
                if (SpinPocetOpravA.Data is int opravaPocetA)
                {
                    // Reusing an existing OPRZ row means that saving again updates its quantity
                    // instead of adding a second row.
                    var oprava = dokladVP.PozadavkyNaProdukt.FirstOrDefault(x => x.Produkt !=null && x.Produkt.Kod == "OPRZ");
                    if (oprava == null)
                    {
                        // The row is added to the order before its product is looked up, so a
                        // missing product leaves a row without a product that only the Cancel
                        // below discards.
                        oprava = new PozadavekNaProdukt(space);
                        // Definice strany pro příjem/výdej

                        oprava.Strana = DruhPrijemVydejEnum.PrijemNeboVydej;

                        dokladVP.PozadavkyNaProdukt.Add(oprava);
                        oprava.Produkt = space.Query<Produkt>().FirstOrDefault(x => x.Kod == "OPRZ");
                        if (oprava.Produkt == null)
                        {
                            chybaDopln = "Nenalezena položka záplaty - kód OPRZ";
                            vstupOK = false;
                        }
                    }

                    oprava.PotvrzeneMnozstvi = opravaPocetA;
                }

                // Once vstupOK is false, the remaining repair kinds are skipped and chybaDopln
                // keeps the first missing code.
                if (vstupOK)
                {
                    if (SpinPocetOpravB.Data is int opravaPocetB)
                    {
                        var oprava = dokladVP.PozadavkyNaProdukt.FirstOrDefault(x => x.Produkt != null && x.Produkt.Kod == "OPRE");
                        if (oprava == null)
                        {
                            oprava = new PozadavekNaProdukt(space);
                            oprava.Strana = DruhPrijemVydejEnum.PrijemNeboVydej;
                            dokladVP.PozadavkyNaProdukt.Add(oprava);
                            oprava.Produkt = space.Query<Produkt>().FirstOrDefault(x => x.Kod == "OPRE");
                            if (oprava.Produkt == null)
                            {
                                chybaDopln = "Nenalezena položka extruder - kód OPRE";
                                vstupOK = false;
                            }
                        }

                        oprava.PotvrzeneMnozstvi = opravaPocetB;

                    }
                }

                if (vstupOK)
                {
                    if (SpinPocetOpravC.Data is int opravaPocetC)
                    {
                        var oprava = dokladVP.PozadavkyNaProdukt.FirstOrDefault(x => x.Produkt != null && x.Produkt.Kod == "OPRP");
                        if (oprava == null)
                        {
                            oprava = new PozadavekNaProdukt(space);
                            oprava.Strana = DruhPrijemVydejEnum.PrijemNeboVydej;
                            dokladVP.PozadavkyNaProdukt.Add(oprava);
                            oprava.Produkt = space.Query<Produkt>().FirstOrDefault(x => x.Kod == "OPRP");
                            if (oprava.Produkt == null)
                            {
                                chybaDopln = "Nenalezena položka patka - kód OPRP";
                                vstupOK = false;
                            }
                        }

                        oprava.PotvrzeneMnozstvi = opravaPocetC;
                    }
                }

                if (vstupOK)
                {
                    if (SpinPocetOpravD.Data is int opravaPocetD)
                    {
                        var oprava = dokladVP.PozadavkyNaProdukt.FirstOrDefault(x => x.Produkt != null && x.Produkt.Kod == "OPRB");
                        if (oprava == null)
                        {
                            oprava = new PozadavekNaProdukt(space);
                            oprava.Strana = DruhPrijemVydejEnum.PrijemNeboVydej;
                            dokladVP.PozadavkyNaProdukt.Add(oprava);
                            oprava.Produkt = space.Query<Produkt>().FirstOrDefault(x => x.Kod == "OPRB");
                            if (oprava.Produkt == null)
                            {
                                chybaDopln = "Nenalezena položka binceguma - kód OPRB";
                                vstupOK = false;
                            }
                        }

                        oprava.PotvrzeneMnozstvi = opravaPocetD;
                    }
                }

                if (vstupOK)
                {
                    // Printing and the reload flag are reached only after a successful save, so
                    // the card reflects the stored counts.
                    if (space.Save(true))
                    {
                        ok= true;
                        formkreloadu.ReloadRequestWhenActivated = true;
                        if (this.checkboxVytisknoutKartu.Checked)
                        {
                            dokladVP.Vytisknout("SOLROZO - karta protektoru");
                        }
                    }
                    else
                    {
                        // Discards the pending changes in the data space so that the failed
                        // requirement edits do not stay in memory; the save exception text, if
                        // any, is added to the message.
                        space.Cancel(false);
                        chyba += string.Format("Opravy se nepodařilo uložit{0}{1}", Environment.NewLine, space.Exception?.Message) + Environment.NewLine;
                    }
                }
                else
                {
                    // Same discard path for a missing repair product, reporting chybaDopln instead
                    // of a save exception.
                    space.Cancel(false);
                    chyba += string.Format("Opravy se nepodařilo uložit{0}{1}", Environment.NewLine, chybaDopln) + Environment.NewLine;
                }
            }
            else
            {
                chyba += string.Format("Nenačten výrobní příkaz{0}", Environment.NewLine);
            }

            // Every failure path above appends to chyba, so a single dialog shows the reason.
            if (!string.IsNullOrWhiteSpace(chyba))
            {
                SupervisorCore.ShowDialogMessage(chyba);
            }

            // The form closes only after a successful save; on any error it stays open so the user
            // can correct the input.
            if (ok)
            {
                this.Close(true);
            }
        }

     


        /// <summary>
        /// Copies the loaded order's product name, warehouse, customer and existing repair
        /// quantities into the fields, using empty text for missing related objects.
        /// </summary>
        void doplnUdajeVP()
        {
            if (dokladVP != null)
            {
                this.TxtBoxProtektorNazev.Data = dokladVP.PrvniVyrobek?.Nazev ?? "";
                this.TxtBoxSkladKod.Data = dokladVP.NaSklad?.Kod ?? "";
                this.TxtBoxSkladNazev.Data = dokladVP.NaSklad?.Nazev ?? "";
                this.TxtBoxZakazkaOdberatel.Data = dokladVP.Zakazka?.NazevOdberatele ?? "";
                var opravaA = dokladVP.PozadavkyNaProdukt.FirstOrDefault(x => x.Produkt != null && x.Produkt.Kod == "OPRZ");
                var pocetA= opravaA?.PotvrzeneMnozstvi ?? 0.0;
                // A spin is overwritten only for a positive quantity. For example, an order with
                // an OPRZ quantity of 3 sets spin A to 3, while an order without an OPRE row
                // leaves spin B at whatever value it already showed.
                if (pocetA>0)
                {
                    this.SpinPocetOpravA.Data = pocetA;
                }
                var opravaB = dokladVP.PozadavkyNaProdukt.FirstOrDefault(x => x.Produkt != null && x.Produkt.Kod == "OPRE");
                var pocetB = opravaB?.PotvrzeneMnozstvi ?? 0.0;
                if (pocetB > 0)
                {
                    this.SpinPocetOpravB.Data = pocetB;
                }
                var opravaC = dokladVP.PozadavkyNaProdukt.FirstOrDefault(x => x.Produkt != null && x.Produkt.Kod == "OPRP");
                var pocetC = opravaC?.PotvrzeneMnozstvi ?? 0.0;
                if (pocetC > 0)
                {
                    this.SpinPocetOpravC.Data = pocetC;
                }
                var opravaD= dokladVP.PozadavkyNaProdukt.FirstOrDefault(x => x.Produkt != null && x.Produkt.Kod == "OPRB");
                var pocetD = opravaD?.PotvrzeneMnozstvi ?? 0.0;
                if (pocetD > 0)
                {
                    this.SpinPocetOpravD.Data = pocetD;
                }

            }
        }




        #endregion

        #region Capitons

        /// <summary>
        /// Title shown for the form.
        /// </summary>
        public override string GetCaption()
        {
            return ("Opravy na protektoru");
        }

        #endregion



    }
}
