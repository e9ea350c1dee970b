// Stand-in for the Alvilia ERP's forms (Alvilia.Aplikace.Forms and its document forms): books, cards, document forms and report forms.
using System.Collections;
using Alvilia.Aplikace.Forms;
using Aplex.Framework;
using Aplex.Framework.Application;
using DevExpress.Data.Filtering;

namespace Alvilia.Aplikace.Forms
{
    public class FormAlvilia : AXForm
    {
        public FormAlvilia(AXFormTask task = null) : base(task) { }
    }

    public class FormData : FormAlvilia
    {
        public FormData(AXFormTask task = null) : base(task) { }

        public virtual Type DataType => null;
        public virtual IAXDataDescription FocusedDataObject { get; set; }
        public virtual IEnumerable<IAXDataDescription> SelectedDataObjects => FocusedDataObject == null ? new List<IAXDataDescription>() : new List<IAXDataDescription> { FocusedDataObject };
        public override string GetCaption() => Caption ?? Task?.Caption ?? $"{GetType().Name.Split('`')[0]} {DataType?.Name}";
        public ChovaniDatVAplikaci Chovani => DataType == null ? null : SupervisorCore.DejChovani(DataType) as ChovaniDatVAplikaci;

        protected virtual List<AXMenuItem> VlastniMenu() => new();

        public override List<AXMenuItem> DejMenu() => VlastniMenu().Concat(Chovani?.DejMenuAkci(this) ?? new()).ToList();

        protected AXMenuButton Akce(string nazev, Action akce)
        {
            var tlacitko = new AXMenuButton(this) { Caption = nazev };
            tlacitko.Clicked += (s, e) => akce();
            return tlacitko;
        }

        public List<object> DejHledacek(IAXDataDescription data, string clen)
        {
            var info = new HledacekInfo { Typ = data.DataType.GetProperty(clen)?.PropertyType };
            (SupervisorCore.DejChovani(data.DataType) as ChovaniDatVAplikaci)?.NastavHledacek(info, this, clen, data);
            return (info.LookupInfoTypes ?? new List<Type> { info.Typ }).SelectMany(t => DataSpace.DejObjekty(t)).Distinct()
                .Where(o => ReferenceEquals(info.Criteria, null) || info.Criteria.Fit(o)).ToList();
        }
    }

    public class FormKniha : FormData
    {
        public FormKniha(AXFormTask task = null) : base(task)
        {
            Tabulka = new AXColumnsView(this);
        }

        public AXColumnsView Tabulka { get; }
        public bool FormJakoHledacek { get; set; }
        public List<IAXDataDescription> Seznam => DataSpace.DejObjekty(DataType).Cast<IAXDataDescription>().ToList();
        public override IEnumerable<IAXDataDescription> SelectedDataObjects => Tabulka.SelectedDataObjects;

        public void Vyber(params IAXDataDescription[] objekty)
        {
            FocusedDataObject = objekty.FirstOrDefault();
            Tabulka.SelectedDataObjects.Clear();
            Tabulka.SelectedDataObjects.AddRange(objekty);
        }

        protected override void Init()
        {
            base.Init();
            var prvni = Seznam.FirstOrDefault();
            if (prvni != null)
                Vyber(prvni);
        }

        public List<AXMenuItem> DejMenuTabulky() => Chovani?.DejMenuAkci(Tabulka) ?? new();

        protected override List<AXMenuItem> VlastniMenu() => new()
        {
            Akce("Otevřít", () =>
            {
                if (FocusedDataObject != null && ChovaniAplikace.DejFormDetailu(this, DataType) is FormEditovatelneData detail)
                {
                    detail.Data = FocusedDataObject.GetDataObject(detail.DataSpace);
                    detail.Show();
                }
            }),
            Akce("Nový", () =>
            {
                if (ChovaniAplikace.DejFormDetailu(this, DataType) is FormEditovatelneData detail)
                {
                    (detail as FormDoklad)?.Poridit();
                    detail.Data ??= Activator.CreateInstance(DataType, detail.DataSpace);
                    detail.StavEditace = TypPraceSDatyEnum.NovyZaznam;
                    detail.Show();
                }
            })
        };
    }

    public class FormKniha<T> : FormKniha
    {
        public FormKniha(AXFormTask task = null) : base(task) { }
        public override Type DataType => typeof(T);
    }

    public class FormCiselnik<T> : FormKniha<T>
    {
        public FormCiselnik(AXFormTask task = null) : base(task) { }
    }

    public class FormEditovatelneData : FormData
    {
        public FormEditovatelneData(AXFormTask task = null) : base(task) { }

        public object Data { get; set; }
        public TypPraceSDatyEnum StavEditace { get; set; }

        public override IAXDataDescription FocusedDataObject
        {
            get => Data as IAXDataDescription;
            set => Data = value;
        }

        protected override List<AXMenuItem> VlastniMenu() => new()
        {
            Akce("Upravit", () => StavEditace = TypPraceSDatyEnum.EditujeSe),
            Akce("Uložit", () =>
            {
                if (DataSpace.Save(true))
                    StavEditace = TypPraceSDatyEnum.Prohlizeni;
            })
        };
    }

    public class FormKarta : FormEditovatelneData
    {
        public FormKarta(AXFormTask task = null) : base(task) { }

        public override List<AXMenuItem> DejMenu()
        {
            var tabulky = (DataType?.GetProperties() ?? Array.Empty<System.Reflection.PropertyInfo>())
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DevExpress.Xpo.XPCollection<>))
                .Select(p => SupervisorCore.DejChovani(p.PropertyType.GetGenericArguments()[0]) as ChovaniDatVAplikaci)
                .Where(c => c != null && c != Chovani).Distinct();
            return base.DejMenu().Concat(tabulky.SelectMany(c => c.DejMenuAkci(new AXColumnsView(this)))).ToList();
        }

        public FormEditovatelneData Skoc(DatovyObjekt radek, string clen)
        {
            var rozhodnuti = (SupervisorCore.DejChovani(radek.DataType) as ChovaniDatVAplikaci)?.KamSkocit(radek, clen, this);
            if (rozhodnuti?.Skocit != true || radek.DataType.GetProperty(rozhodnuti.Clen)?.GetValue(radek) is not IAXDataDescription cil)
            {
                SupervisorCore.ShowDialogMessage($"Z {clen} není kam skočit");
                return null;
            }
            var detail = (FormEditovatelneData)ChovaniAplikace.DejFormDetailu(this, cil.DataType);
            detail.Data = cil.GetDataObject(detail.DataSpace);
            detail.Show();
            return detail;
        }
    }

    public class FormKarta<T> : FormKarta
    {
        public FormKarta(AXFormTask task = null) : base(task) { }
        public override Type DataType => typeof(T);
    }

    public class FormDoklad : FormEditovatelneData
    {
        public FormDoklad(AXFormTask task = null) : base(task) { }

        public virtual void Poridit(RadaDokladu rada = null) { }
    }

    public class FormDoklad<T> : FormDoklad where T : Doklad
    {
        public FormDoklad(AXFormTask task = null) : base(task) { }

        public override Type DataType => typeof(T);
        public T Doklad => Data as T;

        public override void Poridit(RadaDokladu rada = null)
        {
            var rok = UcetniRok.DejRokProDatum(DateTime.Today, DataSpace);
            rada ??= DataSpace.Query<RadaDokladu>().FirstOrDefault(x => x.TypDokladu.Kod == typeof(T).Name && x.UcetniRok == rok);
            if (rada == null || Aplikace.Doklad.Poridit(rada) is not T doklad)
                return;
            var zakazka = Parameters.FirstOrDefault(p => p.Name == "klicZakazkyKNacteni")?.Value;
            if (zakazka != null)
                doklad.Zakazka = DataSpace.GetObjectByKey<Zakazka>(zakazka);
            doklad.DopravniDispozice = Parameters.FirstOrDefault(p => p.Name == "klicDopravniDispozice")?.Value as string;
            Data = doklad;
            StavEditace = TypPraceSDatyEnum.NovyZaznam;
        }
    }

    public enum OperatorPodminkyEnum { Rovno, NeniRovno }

    public interface IPodminkaSestavy
    {
        string Nazev { get; }
        string Cesta { get; }
        string Popis { get; }
        Type TypHodnoty { get; }
        bool Vybrana { get; set; }
        object Hodnota { get; set; }
        OperatorPodminkyEnum TypOperatoru { get; set; }
        CriteriaOperator DejKriterium();
    }

    public class PodminkaSestavy<TV> : IPodminkaSestavy
    {
        public string Nazev { get; init; }
        public string Cesta { get; init; }
        public string Popis { get; init; }
        public Type TypHodnoty => typeof(TV);
        public bool Vybrana { get; set; }
        public object Hodnota { get; set; }
        public OperatorPodminkyEnum TypOperatoru { get; set; }
        public event EventHandler<CustomCriteriaEventArgs> CustomCriteria;

        public CriteriaOperator DejKriterium()
        {
            var argumenty = new CustomCriteriaEventArgs();
            CustomCriteria?.Invoke(this, argumenty);
            return argumenty.Criteria as CriteriaOperator
                ?? new BinaryOperator(Cesta, Hodnota, TypOperatoru == OperatorPodminkyEnum.NeniRovno ? BinaryOperatorType.NotEqual : BinaryOperatorType.Equal);
        }
    }

    public class PodminkySestavy
    {
        public List<IPodminkaSestavy> Seznam { get; } = new();
        public IEnumerable<IPodminkaSestavy> Vybrane => Seznam.Where(p => p.Vybrana);

        public PodminkaSestavy<TV> PridejPodminku<TV>(string nazev, string cesta, string popis)
        {
            var podminka = new PodminkaSestavy<TV> { Nazev = nazev, Cesta = cesta, Popis = popis };
            Seznam.Add(podminka);
            return podminka;
        }

        public IPodminkaSestavy Dej(string nazev) => Seznam.FirstOrDefault(p => p.Nazev == nazev);
        public bool JePodminkaVybrana(string nazev) => Dej(nazev)?.Vybrana == true;
        public TV DejHotnotuPodminy<TV>(string nazev) => Dej(nazev)?.Hodnota is TV hodnota ? hodnota : default;

        public void Vyber(string nazev, object hodnota, OperatorPodminkyEnum typOperatoru = OperatorPodminkyEnum.Rovno)
        {
            var podminka = Dej(nazev);
            podminka.Vybrana = true;
            podminka.Hodnota = hodnota;
            podminka.TypOperatoru = typOperatoru;
        }
    }

    public class FormSestavaTyp2<T> : FormData
    {
        public FormSestavaTyp2(AXFormTask task) : base(task) { }

        public override Type DataType => typeof(T);
        public PodminkySestavy Podminky { get; } = new();
        public IList Vysledek { get; private set; }
        public string ZvolenaVarianta => DejOvladac("Varianta")?.Data as string;

        protected override void Init()
        {
            base.Init();
            Add(new AXTextDataField(this, "Varianta") { Caption = "Varianta", Data = DejVarianty().FirstOrDefault() });
            var zobrazit = new AXButtonDataField(this) { Name = "ButtonZobrazit", Caption = "Zobrazit" };
            zobrazit.Clicked += (s, e) => Vysledek = DejData();
            Add(zobrazit);
        }

        public virtual List<string> DejVarianty() => new();
        public virtual IList DejData() => DejQuery().ToList();
        public virtual object DejObjektPopisu() => null;

        public string DejPopisCriteria() => string.Join(" And ", Podminky.Vybrane.Select(p => p.DejKriterium().ToString()));

        public IQueryable<T> DejQuery()
        {
            var dotaz = DataSpace.Query<T>();
            foreach (var kriterium in Podminky.Vybrane.Select(p => p.DejKriterium()).ToList())
                dotaz = dotaz.Where(x => kriterium.Fit(x));
            return dotaz;
        }
    }
}

namespace Alvilia.Aplikace
{
    public class FormDokladPrijemka : FormDoklad<Prijemka> { public FormDokladPrijemka(AXFormTask task = null) : base(task) { } }
    public class FormDokladPrevodka : FormDoklad<Prevodka> { public FormDokladPrevodka(AXFormTask task = null) : base(task) { } }
    public class FormDokladDodListu : FormDoklad<DodaciList> { public FormDokladDodListu(AXFormTask task = null) : base(task) { } }
    public class FormDokladObjednavkyDosle : FormDoklad<ObjednavkaDosla> { public FormDokladObjednavkyDosle(AXFormTask task = null) : base(task) { } }

    public class FormDokladFakturaVystavena : FormDoklad<FakturaVystavena>
    {
        public FormDokladFakturaVystavena(AXFormTask task = null) : base(task) { }

        public IQueryable<int> KliceDodacichListuKNacteni { get; set; }

        public override void Poridit(RadaDokladu rada = null)
        {
            base.Poridit(rada);
            if (Doklad != null && KliceDodacichListuKNacteni != null)
                foreach (var klic in KliceDodacichListuKNacteni.ToList())
                    DataSpace.GetObjectByKey<DodaciList>(klic).SkupinaFaktury = Doklad;
        }
    }

    public class KartaServisniZakazkaForm : FormDoklad
    {
        public KartaServisniZakazkaForm(AXFormTask task = null) : base(task) { }
        public override Type DataType => typeof(ServisniZakazka);
    }

    public class FormTiskStitkuPrijemky : FormAlvilia
    {
        public void Run() { }

        public new void Show() { }

        public void NastavData(List<Doklad> doklady)
        {
            SupervisorCore.Tisky.Add($"Štítky příjemky: {string.Join(", ", doklady.Select(d => d.ThisString))}");
        }
    }
}
