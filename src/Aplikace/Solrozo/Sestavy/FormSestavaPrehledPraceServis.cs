/*
 * Builds a report of service work from product movements (PohybProduktu) within a chosen date
 * range. Init adds two date fields and registers the user-selectable filter conditions. Three of
 * those conditions get CustomCriteria handlers, which replace the default criterion with one built
 * from the selected value and invert it for the NeniRovno operator. DejData reads both dates,
 * applies fixed service filters to the query from DejQuery and shapes rows according to the
 * variant picked from DejVarianty. DejObjektPopisu returns the condition description with the same
 * dates, and both methods rely on the fields that Init creates.
 */
namespace Alvilia.Aplikace.Solrozo.Sestavy
{
    using DevExpress.Data.Filtering;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Aplex.Framework.Application;
    using Alvilia.Aplikace;
    using Alvilia.Aplikace.Forms;
    using Aplex.Framework;
    using System.Linq;

    /// <summary>
    /// Form whose rows are PohybProduktu movements, narrowed by the date range held in the two
    /// fields below and by whichever conditions the user selects.
    /// </summary>
    public class FormSestavaPrehledPraceServis : FormSestavaTyp2<PohybProduktu>
    {
        /// <summary>
        /// Start of the range; DejData compares it by calendar day only, inclusively.
        /// </summary>
        private AXDateTimeDataField datetimeEditControlOd;

        /// <summary>
        /// End of the range, also inclusive: a document dated at any time on this day still passes.
        /// </summary>
        private AXDateTimeDataField datetimeEditControlDo;

        /// <summary>
        /// Passes a null task to the base form; controls and conditions are created in Init, not
        /// here.
        /// </summary>
        public FormSestavaPrehledPraceServis() : base((AXFormTask)null)
        {
        }

        protected override void Init()
        {
            // Base initialisation runs before the date fields and conditions are added to this
            // form.
            base.Init();
            this.datetimeEditControlOd = new AXDateTimeDataField((Aplex.Framework.AXForm)this, "datetimeEditControlOdeDne");
            this.datetimeEditControlOd.Caption = "Ode dne";
            // Defaults to today with the time stripped, so a report run without touching the
            // fields covers today only.
            this.datetimeEditControlOd.Data = System.DateTime.Now.Date;
            this.datetimeEditControlOd.Enabled = true;

            this.Add(this.datetimeEditControlOd);
            this.datetimeEditControlOd.DataChanged += this.DatetimeEditControlOd_DataChanged;

            this.datetimeEditControlDo = new AXDateTimeDataField((AXForm)this, "datetimeEditControlPoDen");
            this.datetimeEditControlDo.Caption = "Po den";
            this.datetimeEditControlDo.Data = System.DateTime.Now.Date;
            this.datetimeEditControlDo.Enabled = true;

            this.Add(this.datetimeEditControlDo);

            // Each condition is registered with a key, the property path it filters on and a
            // caption. The handlers below look their condition up by that key through
            // JePodminkaVybrana and DejHotnotuPodminy, so renaming a key here detaches its handler
            // from the value.
            this.Podminky.PridejPodminku<Produkt>("Produkt", "Produkt", "Produkt");
            this.Podminky.PridejPodminku<string>("ProduktNazev", "Produkt.Nazev", "Název produktu");
            this.Podminky.PridejPodminku<MaterialovaSkupina>("ProduktMS", "Produkt.MS", "MS"); ;
            this.Podminky.PridejPodminku<TypProduktu>("ProduktTyp", "Produkt.Typ", "Typ produktu");
            // SestavaDodavatelSubjekt_CustomCriteria replaces the plain path comparison so that
            // subjects linked to the chosen supplier through PravniSubjekt also match.
            this.Podminky.PridejPodminku<Subjekt>("ProduktDodavatel", "Produkt.Dodavatel", "Dodavatel").CustomCriteria += this.SestavaDodavatelSubjekt_CustomCriteria;
            this.Podminky.PridejPodminku<Subjekt>("PohybOdberatel", "Doklad.Subjekt", "Odběratel subjekt").CustomCriteria += this.SestavaOdberatelSubjekt_CustomCriteria;
            this.Podminky.PridejPodminku<string>("PohybJmenoOdberatele", "Doklad.PravniSubjektJmeno", "Jméno odběratele");
            this.Podminky.PridejPodminku<ObchodniZastupce>("PohybObchodniZastupce", "Doklad.ObchodniZastupce", "Obch. zástupce");
            this.Podminky.PridejPodminku<Sklad>("SKlad", "Sklad", "Sklad");
            this.Podminky.PridejPodminku<SkupinaSkladu>("SkladSkupina", "Sklad.Skupina", "Skupina skladů");
            this.Podminky.PridejPodminku<int>("ČísloDokladu", "Doklad.Cislo", "Číslo DL/prodejky");
            this.Podminky.PridejPodminku<RadaDokladu>("RadaDokladu", "Doklad.Rada", "Řada DL/prodejek");
            this.Podminky.PridejPodminku<string>("KodRadyDokladu", "Doklad.Rada.Rada", "Kód řady DL/prodejek");
            this.Podminky.PridejPodminku<DruhPohybuMaterialu>("DP", "DP", "Druh pohybu");
            this.Podminky.PridejPodminku<Stredisko>("Stredisko", "Stredisko", "Středisko");
            this.Podminky.PridejPodminku<Cinnost>("Cinnost", "Cinnost", "Činnost");
            this.Podminky.PridejPodminku<Zakazka>("Zakazka", "Zakazka", "Zakázka");
            // ZakazkovyList exists only on ServisniZakazka, so a plain path comparison on Zakazka
            // cannot be used and this condition builds its criterion in a handler.
            this.Podminky.PridejPodminku<ZakazkovyList>("ZakazkaZL", "Zakazka.ZakazkovyList", "Zakázka typ ZL").CustomCriteria += FormSestavaPrehledPraceServis_CustomCriteria; ;
        }
        /// <summary>
        /// Sets e.Criteria only when the ZakazkaZL condition is selected and holds a value;
        /// otherwise e.Criteria is left as it was.
        /// </summary>
        private void FormSestavaPrehledPraceServis_CustomCriteria(object sender, CustomCriteriaEventArgs e)
        {
            if (this.Podminky.JePodminkaVybrana("ZakazkaZL"))
            {
                var zakazkovyList = this.Podminky.DejHotnotuPodminy<ZakazkovyList>("ZakazkaZL");
                if(zakazkovyList != null)
                {
                    // IsInstanceOfType keeps only service orders, and the <ServisniZakazka> upcast
                    // lets the criteria language reach ZakazkovyList.Oid. The two ? placeholders
                    // take the type's full name and the selected list's Oid, in that order.
                    e.Criteria = CriteriaOperator.Parse("[Zakazka] Is Not Null And IsInstanceOfType([Zakazka], ?) And [Zakazka.<ServisniZakazka>ZakazkovyList.Oid] = ?", typeof(ServisniZakazka).FullName, zakazkovyList.Oid);
                    var predikat = sender as IPodminkaSestavy;

                    // For NeniRovno the whole expression is negated, so movements that fail any
                    // part of it pass, including those with no order at all.
                    if (predikat != null && predikat.TypOperatoru == OperatorPodminkyEnum.NeniRovno)
                    {
                        e.Criteria = ((CriteriaOperator)e.Criteria).Not();
                    }

                }
                

            }
            
        }

        /// <summary>
        /// Handles the customer condition the same way as the supplier one, but on the document's
        /// subject.
        /// </summary>
        private void SestavaOdberatelSubjekt_CustomCriteria(object sender, CustomCriteriaEventArgs e)
        {
            if (this.Podminky.JePodminkaVybrana("PohybOdberatel"))
            {
                var subjekt = this.Podminky.DejHotnotuPodminy<Subjekt>("PohybOdberatel");
                if (subjekt != null)
                {
                    // Matches documents issued to the chosen subject or to a subject whose
                    // PravniSubjekt is that subject. For example, choosing a parent subject S also
                    // returns documents issued to any subject that names S as its PravniSubjekt.
                    e.Criteria = new BinaryOperator("Doklad.Subjekt", subjekt) | new BinaryOperator("Doklad.Subjekt.PravniSubjekt", subjekt);
                    var predikat = sender as IPodminkaSestavy;

                    // Negation covers both alternatives, so NeniRovno excludes the subject and
                    // every subject linked to it.
                    if (predikat != null && predikat.TypOperatoru == OperatorPodminkyEnum.NeniRovno)
                    {
                        e.Criteria = ((CriteriaOperator)e.Criteria).Not();
                    }
                }
            }
        }

        /// <summary>
        /// Builds the same two-way match as the customer handler, applied to the product's
        /// supplier.
        /// </summary>
        private void SestavaDodavatelSubjekt_CustomCriteria(object sender, CustomCriteriaEventArgs e)
        {
            if (this.Podminky.JePodminkaVybrana("ProduktDodavatel"))
            {
                var dodavatel = this.Podminky.DejHotnotuPodminy<Subjekt>("ProduktDodavatel");
                if (dodavatel != null)
                {
                    e.Criteria = new BinaryOperator("Produkt.Dodavatel", dodavatel) | new BinaryOperator("Produkt.Dodavatel.PravniSubjekt", dodavatel);
                    var predikat = sender as IPodminkaSestavy;

                    if (predikat != null && predikat.TypOperatoru == OperatorPodminkyEnum.NeniRovno)
                    {
                        e.Criteria = ((CriteriaOperator)e.Criteria).Not();
                    }
                }
            }
        }        

        private void DatetimeEditControlOd_DataChanged(object sender, EventArgs e)
        {
            var hodnota = this.datetimeEditControlOd.Data;
            if ((hodnota is DateTime))
            {
            }
        }

        /// <summary>
        /// These strings also serve as the case labels in DejData and must match them character for
        /// character; an unmatched choice makes DejData return null.
        /// </summary>
        public override List<string> DejVarianty()
        {
            return new List<string>() { "Za středisko, druh zakázky, produkt, datum","Za řádek dokladu" };
        }

        public override IList DejData()
        {
            // Unboxing throws if a field's Data is null or is not a DateTime, so both fields must
            // hold dates before the report runs.
            DateTime datumOd = (DateTime)this.datetimeEditControlOd.Data;
            DateTime datumDo = (DateTime)this.datetimeEditControlDo.Data;

            IList vysledek = null;
            switch (this.ZvolenaVarianta)
            {
                case "Za středisko, druh zakázky, produkt, datum":
                    // Keeps only delivery notes with DopravniDispozice "Servis" whose product's
                    // material group is a service and whose code is not "7", dated between the two
                    // days inclusive. It then groups by cost centre, product, document Datum and
                    // the service order's template name. Datum is grouped with its time part, so
                    // two notes on the same day at different times form separate rows. Names and
                    // units are taken with Max because each group needs one value, while
                    // quantities and amounts are summed.
                    vysledek = (from p in this.DejQuery()
                         where p.Doklad is DodaciList
                             && p.Doklad.DopravniDispozice == "Servis"
                             && p.Doklad.Datum.Date >= datumOd.Date
                             && p.Doklad.Datum.Date <= datumDo.Date
                             && p.Produkt != null
                             && p.Produkt.MS != null
                             && p.Produkt.MS.SystemovyDruhProduktu == SystemovyDruhProduktuEnum.Sluzba
                             && p.Produkt.MS.Kod != "7"
                         group p by new { StrediskoKod = p.Stredisko.Kod, ProduktKod = p.Produkt.Kod, p.Doklad.Datum, DruhZakazky = ((ServisniZakazka)p.Zakazka).ZakazkovyList.Nazev } into g
                         select new { g.Key.DruhZakazky, g.Key.Datum, g.Key.StrediskoKod, StrediskoNazev = g.Max(x => x.Stredisko.Nazev), g.Key.ProduktKod, ProduktNazev = g.Max(x => x.Produkt.Nazev), Jednotka = g.Max(x => x.Jednotka.Kod), Mnozstvi = g.Sum(x => x.Mnozstvi), CastkaPredSlevou = g.Sum(x => x.CastkaPredSlevou), CastkaPoSleve = g.Sum(x => x.VynosKc) }).ToList();
                    break;
                case "Za řádek dokladu":
                    // Applies the same filters without grouping, giving one row per movement. Each
                    // row is flattened into document, customer address, product, price, discount,
                    // salesperson, cost centre, activity, order, movement type and warehouse
                    // columns.
                    vysledek = (from p in this.DejQuery()
                         where p.Doklad is DodaciList
                             && p.Doklad.DopravniDispozice == "Servis"
                             && p.Doklad.Datum.Date >= datumOd.Date
                             && p.Doklad.Datum.Date <= datumDo.Date
                             && p.Produkt != null
                             && p.Produkt.MS != null
                             && p.Produkt.MS.SystemovyDruhProduktu == SystemovyDruhProduktuEnum.Sluzba
                             && p.Produkt.MS.Kod != "7"
                         select new {
                             // ThisString of the document supplies its display text for the row.
                             Doklad = p.Doklad.ThisString,
                             DokladCislo = p.Doklad.Cislo,
                             p.Doklad.Datum,
                             OdberatelNazev = p.Doklad.PravniSubjektJmeno,
                             OdberatelIco = p.Doklad.Ico,
                             OdberatelUlice = p.Doklad.SubjektSidlo.Ulice,
                             OdberatelPsc = p.Doklad.SubjektSidlo.PSC,
                             OdberatelObec = p.Doklad.SubjektSidlo.Obec,
                             OdberatelZemeKod = p.Doklad.SubjektSidlo.Zeme.Kod,
                             OdberatelZemeNazev = p.Doklad.SubjektSidlo.Zeme.Nazev,
                             ProduktKod = p.Produkt.Kod,
                             ProduktNazev = p.Produkt.Nazev,
                             Jednotka = p.Jednotka.Kod,
                             p.Text1,
                             p.Text2,
                             p.Mnozstvi,
                             CenaNaklad=p.CenaNaklad,
                             p.CastkaPredSlevou,
                             CenaVynos=p.CenaVynos,
                             MenaKod = p.Doklad.Mena.Kod,
                             p.Sleva,
                             p.Sleva2,
                             CastkaVynos=p.VynosKc,
                             ObchodniZastupceJmeno = p.Doklad.ObchodniZastupce.Nazev,
                             StrediskoKod = p.Stredisko.Kod,
                             StrediskoNazev = p.Stredisko.Nazev,
                             Cinnost=p.Cinnost.Kod,
                             ZakazkaKod=p.Zakazka.Kod,
                             SablonaZakazky=((ServisniZakazka)p.Zakazka).ZakazkovyList.Nazev,
                             DPKod=p.DP.Kod,
                             SkladKod=p.Sklad.Kod
                         }).ToList();
                    break;
            }

            // Stays null when ZvolenaVarianta matches neither case label.
            return vysledek;
        }

        public override object DejObjektPopisu()
        {
            // Uses the same casts as DejData, so it needs the same date fields to hold dates.
            var datumOd = (DateTime)this.datetimeEditControlOd.Data;
            var datumDo = (DateTime)this.datetimeEditControlDo.Data;

            // The anonymous object carries the condition description and the date range, so the
            // range appears alongside the filters.
            return new { Popis = this.DejPopisCriteria(), DatumOd = datumOd, DatumDo = datumDo };
        }
    }
}
