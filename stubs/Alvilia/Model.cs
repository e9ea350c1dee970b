// Stand-in for the Alvilia ERP's data model (Alvilia.Aplikace): the persistent classes with the members the module reads and writes.
using System.Globalization;
using Aplex.Framework;
using DevExpress.Xpo;

namespace Alvilia.Aplikace
{
    public enum DruhPrijemVydejEnum { Prijem, Vydej, PrijemNeboVydej }
    public enum SystemovyStavVPEnum { Novy, Rozpracovan, Realizovano, Ukoncen }
    public enum SystemovyDruhProduktuEnum { Material, Sluzba, Zbozi, VyradnySklad8 }
    public enum DruhSazbyDPHEnum { Zakladni, Snizena, Nulova }
    public enum DPHuDodaniMimoCR { Ne, Ano }
    public enum DalsiCleneniProduktu { Ne = 0, Zadne = 0, Bez_dalsiho_cleneni = 0, Serie = 1, SledovaneSeriemi = 1, VyrobniCislo = 1 }

    [NonPersistent]
    public class Ciselnik : DatovyObjekt
    {
        public Ciselnik(Session session) : base(session) { }
        public string Kod { get; set; }
        public string Nazev { get; set; }
        public override string ThisString => Kod ?? Nazev ?? base.ThisString;
    }

    public class Vyrobce : Ciselnik { public Vyrobce(Session s) : base(s) { } }
    public class ParametrProduktu : Ciselnik { public ParametrProduktu(Session s) : base(s) { } }
    public class Typ2Produktu : Ciselnik { public Typ2Produktu(Session s) : base(s) { } }
    public class TypProduktu : Ciselnik { public TypProduktu(Session s) : base(s) { } }
    public class Jednotka : Ciselnik { public Jednotka(Session s) : base(s) { } }
    public class SkupinaSkladu : Ciselnik { public SkupinaSkladu(Session s) : base(s) { } }
    public class DruhPohybuMaterialu : Ciselnik { public DruhPohybuMaterialu(Session s) : base(s) { } }
    public class ObchodniZastupce : Ciselnik { public ObchodniZastupce(Session s) : base(s) { } }
    public class Cinnost : Ciselnik { public Cinnost(Session s) : base(s) { } }
    public class Zeme : Ciselnik { public Zeme(Session s) : base(s) { } }
    public class ZakazkovyList : Ciselnik { public ZakazkovyList(Session s) : base(s) { } }
    public class CenikZL : Ciselnik { public CenikZL(Session s) : base(s) { } }
    public class Vozidlo : Ciselnik { public Vozidlo(Session s) : base(s) { } }
    public class TypZakazky : Ciselnik { public TypZakazky(Session s) : base(s) { } public bool MaPodzakazky { get; set; } }
    public class StavZakazky : Ciselnik { public StavZakazky(Session s) : base(s) { } public int Barva { get; set; } }
    public class StavVyrobnihoPrikazu : Ciselnik { public StavVyrobnihoPrikazu(Session s) : base(s) { } public SystemovyStavVPEnum SystemovyStav { get; set; } }
    public class DataInfo : Ciselnik { public DataInfo(Session s) : base(s) { } }

    public class Mena : Ciselnik
    {
        public Mena(Session s) : base(s) { }
        public static int OidNarodniMeny => new Session().Vse<Mena>(false).FirstOrDefault(x => x.Kod == "CZK")?.Oid ?? 0;
    }

    public class MaterialovaSkupina : Ciselnik
    {
        public MaterialovaSkupina(Session s) : base(s) { }
        public SystemovyDruhProduktuEnum SystemovyDruhProduktu { get; set; }
    }

    public class Sklad : Ciselnik
    {
        public Sklad(Session s) : base(s) { }
        public SkupinaSkladu Skupina { get; set; }
        public bool AnoNe1 { get; set; }
    }

    public class Stredisko : Ciselnik
    {
        public Stredisko(Session s) : base(s) { }
        public string KodRadyPR { get; set; }
        public string KodRadyDL { get; set; }
        public string KodRadyFV { get; set; }
    }

    public class Role : Ciselnik { public Role(Session s) : base(s) { } public Stredisko Stredisko { get; set; } }

    public class Uzivatel : Ciselnik
    {
        public Uzivatel(Session s) : base(s) { }
        public Role Role { get; set; }
        public static Uzivatel PrihlasenehyUzivatel { get; set; }
    }

    public class Adresa
    {
        public string Ulice { get; set; }
        public string PSC { get; set; }
        public string Obec { get; set; }
        public Zeme Zeme { get; set; }
    }

    public class VazbaSubjektu
    {
        public Subjekt Nadsubjekt { get; set; }
    }

    public class Subjekt : Ciselnik
    {
        public Subjekt(Session s) : base(s) { }
        public string Ico { get; set; }
        public Adresa Sidlo { get; set; }
        public Subjekt PravniSubjekt { get; set; }
        public Firma Firma { get; set; }
        public VazbaSubjektu VychoziVazba { get; set; } = new();
        public override string ThisString => Nazev ?? base.ThisString;
    }

    public class Firma : Subjekt { public Firma(Session s) : base(s) { } }
    public class Pobocka : Subjekt { public Pobocka(Session s) : base(s) { } }
    public class Osoba : Subjekt { public Osoba(Session s) : base(s) { } }

    public class UcetniRok : Ciselnik
    {
        public UcetniRok(Session s) : base(s) { }
        public DateTime DatumOd { get; set; }
        public DateTime DatumDo { get; set; }

        public static UcetniRok DejRokProDatum(DateTime datum, Session session) =>
            session.Query<UcetniRok>().FirstOrDefault(x => x.DatumOd <= datum && x.DatumDo >= datum);

        public static UcetniRok AktualniRok => DejRokProDatum(DateTime.Today, new DatovyProstor());
    }

    public class RadaDokladu : Ciselnik
    {
        public RadaDokladu(Session s) : base(s) { }
        public DataInfo TypDokladu { get; set; }
        public UcetniRok UcetniRok { get; set; }
        public string Rada { get; set; }
        public DruhPohybuMaterialu VychoziDP { get; set; }

        public static RadaDokladu DejRadu(Type typDokladu, UcetniRok rok, string kod, Session session) =>
            session.Query<RadaDokladu>().FirstOrDefault(x => x.TypDokladu.Kod == typDokladu.Name && x.UcetniRok == rok && x.Rada == kod);
    }

    public class Cenik : Ciselnik
    {
        public Cenik(Session s) : base(s) { }
        public static bool operator ==(Cenik cenik, string kod) => cenik?.Kod == kod;
        public static bool operator !=(Cenik cenik, string kod) => cenik?.Kod != kod;
    }

    public class CenikNaObdobi : DatovyObjekt
    {
        public CenikNaObdobi(Session s) : base(s) { }
        public Cenik Cenik { get; set; }
        public DateTime PlatnyOd { get; set; }
        public DateTime PlatnyDo { get; set; }
    }

    public class CenaProduktu : DatovyObjekt
    {
        public CenaProduktu(Session s) : base(s) { }
        public Produkt Produkt { get; set; }
        public CenikNaObdobi CenikNaObdobi { get; set; }
        public Cenik Cenik => CenikNaObdobi?.Cenik;
        public decimal Cena { get; set; }
    }

    public class CenaZL : DatovyObjekt
    {
        public CenaZL(Session s) : base(s) { }
        public Produkt Produkt { get; set; }
        public ZakazkovyList ZakazkovyList { get; set; }
        public decimal Cena { get; set; }
    }

    public class BalicekZL : Ciselnik
    {
        public BalicekZL(Session s) : base(s) { }
        public Produkt Sada { get; set; }
        public Stredisko Stredisko { get; set; }
        public ZakazkovyList ZakazkovyList { get; set; }
    }

    public class PolozkaSady : DatovyObjekt
    {
        public PolozkaSady(Session s) : base(s) { }
        public Produkt Sada { get; set; }
        public Produkt Polozka { get; set; }
    }

    public class KategorieProduktu : Ciselnik
    {
        public KategorieProduktu(Session s) : base(s) { }
        public KategorieProduktu Parent { get; set; }
        public XPCollection<ParametrKategorie> Parametry => GetCollection<ParametrKategorie>(nameof(ParametrKategorie.Kategorie));
    }

    public class ParametrKategorie : DatovyObjekt
    {
        public ParametrKategorie(Session s) : base(s) { }
        public KategorieProduktu Kategorie { get; set; }
        public ParametrProduktu Parametr { get; set; }
    }

    public class ZatrideniProduktu : DatovyObjekt
    {
        public ZatrideniProduktu(Session s) : base(s) { }
        public Produkt Produkt { get; set; }
        public KategorieProduktu Kategorie { get; set; }
    }

    public class PripustnaHodnotaParametruProduktu : DatovyObjekt
    {
        public PripustnaHodnotaParametruProduktu(Session s) : base(s) { }
        public ParametrProduktu Parametr { get; set; }
        public string Hodnota { get; set; }
        public Vyrobce Vyrobce { get; set; }
        public override string ThisString => Hodnota ?? base.ThisString;
    }

    public class HodnotaParametruProduktu : DatovyObjekt
    {
        public HodnotaParametruProduktu(Session s) : base(s) { }
        public Produkt Produkt { get; set; }
        public Serie Serie { get; set; }
        public ParametrProduktu Parametr { get; set; }
        public PripustnaHodnotaParametruProduktu HodnotaVybrana { get; set; }
        public string HodnotaText { get; set; }
        public decimal? HodnotaCislo { get; set; }
        public string Hodnota => HodnotaVybrana?.Hodnota ?? HodnotaText ?? HodnotaCislo?.ToString(CultureInfo.InvariantCulture);
    }

    public class Produkt : Ciselnik
    {
        public Produkt(Session s) : base(s) { }
        public string Nazev2 { get; set; }
        public string KlicovaSlova { get; set; } = "";
        public Typ2Produktu Typ2 { get; set; }
        public TypProduktu Typ { get; set; }
        public MaterialovaSkupina MS { get; set; }
        public Jednotka Jednotka { get; set; }
        public Vyrobce Vyrobce { get; set; }
        public Subjekt Dodavatel { get; set; }
        public DalsiCleneniProduktu DalsiCleneni { get; set; }
        public bool JeSkladovaPolozka { get; set; } = true;
        public DruhSazbyDPHEnum DruhSazbyDPH { get; set; }
        public DPHuDodaniMimoCR DPHuDodaniMimoCR { get; set; }
        public XPCollection<HodnotaParametruProduktu> HodnotyParametru => GetCollection<HodnotaParametruProduktu>(nameof(HodnotaParametruProduktu.Produkt));
        public XPCollection<Serie> Serie => GetCollection<Serie>(nameof(Aplikace.Serie.Produkt));
        public XPCollection<ZatrideniProduktu> Kategorie => GetCollection<ZatrideniProduktu>(nameof(ZatrideniProduktu.Produkt));
        public XPCollection<PolozkaSady> PolozkavSadach => GetCollection<PolozkaSady>(nameof(PolozkaSady.Polozka));

        public void PridejParametryKategorie()
        {
            foreach (var parametr in Kategorie.SelectMany(z => z.Kategorie.Parametry).Select(p => p.Parametr).Distinct().ToList())
                if (!HodnotyParametru.Any(h => h.Parametr == parametr))
                    HodnotyParametru.Add(new HodnotaParametruProduktu(Session) { Parametr = parametr });
        }
    }

    public class Serie : DatovyObjekt
    {
        public Serie(Session s) : base(s) { InterniCarovyKod = $"S{Oid}"; }
        public string Cislo { get; set; }
        public string InterniCarovyKod { get; set; }
        public Produkt Produkt { get; set; }
        public Zakazka Zakazka { get; set; }
        public Subjekt Dodavatel { get; set; }
        public int RezervaInt { get; set; }
        public string Poznamka { get; set; }
        public XPCollection<HodnotaParametruProduktu> HodnotyParametru => GetCollection<HodnotaParametruProduktu>(nameof(HodnotaParametruProduktu.Serie));
        public XPCollection<PozadavekNaProdukt> Pozadavky => GetCollection<PozadavekNaProdukt>(nameof(PozadavekNaProdukt.Serie));
        public override string ThisString => Cislo ?? InterniCarovyKod;

        private IEnumerable<PohybProduktu> Pohyby => Session.Vse<PohybProduktu>(true).Where(p => p.Serie == this && !p.NeskladovyPohyb);
        public decimal ZustatekCena => Pohyby.Sum(p => p.Strana == DruhPrijemVydejEnum.Vydej ? -p.CastkaNaklad : p.CastkaNaklad);
        public Sklad NaSklade => Pohyby.GroupBy(p => p.Sklad).LastOrDefault(g => g.Sum(p => p.Strana == DruhPrijemVydejEnum.Vydej ? -p.Mnozstvi : p.Mnozstvi) > 0)?.Key;
    }

    public class Zakazka : Ciselnik
    {
        public Zakazka(Session s) : base(s) { }
        public Subjekt Odberatel { get; set; }
        public Subjekt ZastupceOdberatele { get; set; }
        public Subjekt Zadavatel { get; set; }
        public Stredisko Stredisko { get; set; }
        public Zakazka Parent { get; set; }
        public StavZakazky Stav { get; set; }
        public TypZakazky Typ { get; set; }
        public DateTime? DatumZahajeniPlan { get; set; }
        public DateTime? DatumZahajeni { get; set; }
        public DateTime? DatumUkonceni { get; set; }
        public string NazevOdberatele => Odberatel?.Nazev;
    }

    public class VyrobniZakazka : Zakazka { public VyrobniZakazka(Session s) : base(s) { } }

    public class ServisniZakazka : Zakazka
    {
        public ServisniZakazka(Session s) : base(s) { }
        public string SPZ { get; set; }
        public ZakazkovyList ZakazkovyList { get; set; }
        public BalicekZL Balicek { get; set; }
        public DateTime? DatumPrijezdu { get; set; }
    }

    public class Doklad : DatovyObjekt
    {
        public Doklad(Session s) : base(s) { }
        public RadaDokladu Rada { get; set; }
        public int Cislo { get; set; }
        public DateTime Datum { get; set; }
        public Subjekt Subjekt { get; set; }
        public Zakazka Zakazka { get; set; }
        public ObchodniZastupce ObchodniZastupce { get; set; }
        public Mena Mena { get; set; }
        public string DopravniDispozice { get; set; }
        public string CiziID { get; set; }
        public string HS_Obj { get; set; }
        public bool JeRozpracovan { get; set; }
        public bool JeZuctovan { get; set; }
        public XPCollection<PohybProduktu> PohybyProduktu => GetCollection<PohybProduktu>(nameof(PohybProduktu.Doklad), null, p => p.Strana = StranaPohybu ?? p.Strana);
        protected virtual DruhPrijemVydejEnum? StranaPohybu => null;
        public override string ThisString => $"{Rada?.Rada}{Cislo}";
        public string PravniSubjektJmeno => (Subjekt?.PravniSubjekt ?? Subjekt)?.Nazev;
        public string Ico => Subjekt?.Ico;
        public Adresa SubjektSidlo => Subjekt?.Sidlo;

        public static Doklad Poridit(RadaDokladu rada, object zdroj = null)
        {
            var typ = typeof(Doklad).Assembly.GetTypes().FirstOrDefault(t => t.Name == rada?.TypDokladu?.Kod && typeof(Doklad).IsAssignableFrom(t));
            if (typ == null)
                return null;
            var doklad = (Doklad)Activator.CreateInstance(typ, rada.Session);
            doklad.Rada = rada;
            doklad.Cislo = rada.Session.Vse<Doklad>(true).Where(d => d.Rada == rada).Select(d => d.Cislo).DefaultIfEmpty().Max() + 1;
            doklad.Datum = DateTime.Today;
            return doklad;
        }
    }

    public class Prijemka : Doklad { public Prijemka(Session s) : base(s) { } protected override DruhPrijemVydejEnum? StranaPohybu => DruhPrijemVydejEnum.Prijem; }
    public class Vydejka : Doklad { public Vydejka(Session s) : base(s) { } protected override DruhPrijemVydejEnum? StranaPohybu => DruhPrijemVydejEnum.Vydej; }
    public class Prevodka : Doklad { public Prevodka(Session s) : base(s) { } }
    public class FakturaVystavena : Doklad { public FakturaVystavena(Session s) : base(s) { } }
    public class ObjednavkaDosla : Doklad { public ObjednavkaDosla(Session s) : base(s) { } }

    public class DodaciList : Doklad
    {
        public DodaciList(Session s) : base(s) { }
        public FakturaVystavena SkupinaFaktury { get; set; }
        protected override DruhPrijemVydejEnum? StranaPohybu => DruhPrijemVydejEnum.Vydej;
    }

    public class VyrobniPrikaz : Doklad
    {
        public VyrobniPrikaz(Session s) : base(s) { }
        public bool ProduktyBezKusovniku { get; set; }
        public Sklad NaSklad { get; set; }
        public StavVyrobnihoPrikazu Stav { get; set; }
        public DateTime? DatumDokonceni { get; set; }
        public XPCollection<PozadavekNaProdukt> PozadavkyNaProdukt => GetCollection<PozadavekNaProdukt>(nameof(PozadavekNaProdukt.Doklad));
        public XPCollection<PozadavekNaProdukt> Komponenty => GetCollection<PozadavekNaProdukt>(nameof(PozadavekNaProdukt.Doklad), p => p.Strana == DruhPrijemVydejEnum.Vydej, p => p.Strana = DruhPrijemVydejEnum.Vydej);
        public XPCollection<PozadavekNaProdukt> Vyrobky => GetCollection<PozadavekNaProdukt>(nameof(PozadavekNaProdukt.Doklad), p => p.Strana == DruhPrijemVydejEnum.Prijem, p => p.Strana = DruhPrijemVydejEnum.Prijem);
        public Produkt PrvniVyrobek => Vyrobky.FirstOrDefault()?.Produkt;
    }

    public class PozadavekNaProdukt : DatovyObjekt
    {
        public PozadavekNaProdukt(Session s) : base(s) { }
        public Doklad Doklad { get; set; }
        public DruhPrijemVydejEnum Strana { get; set; } = DruhPrijemVydejEnum.PrijemNeboVydej;
        public Produkt Produkt { get; set; }
        public Serie Serie { get; set; }
        public Sklad Sklad { get; set; }
        public Zakazka Zakazka { get; set; }
        public double Mnozstvi { get; set; }
        public double PotvrzeneMnozstvi { get; set; }
        public bool Uzavreno { get; set; }
    }

    public class PohybProduktu : DatovyObjekt
    {
        private DruhPohybuMaterialu dp;

        public PohybProduktu(Session s) : base(s) { }
        public Doklad Doklad { get; set; }
        public DruhPrijemVydejEnum Strana { get; set; }
        public DruhPohybuMaterialu DP { get => dp ?? Doklad?.Rada?.VychoziDP; set => dp = value; }
        public DateTime Datum { get; set; }
        public Produkt Produkt { get; set; }
        public Serie Serie { get; set; }
        public Sklad Sklad { get; set; }
        public Zakazka Zakazka { get; set; }
        public Stredisko Stredisko { get; set; }
        public Cinnost Cinnost { get; set; }
        public PozadavekNaProdukt Pozadavek { get; set; }
        public double Mnozstvi { get; set; }
        public decimal CenaNaklad { get; set; }
        public decimal CastkaNaklad { get; set; }
        public decimal CenaVynos { get; set; }
        public decimal CastkaVynos { get; set; }
        public float Sleva { get; set; }
        public float Sleva2 { get; set; }
        public bool PevnaCenaNaklad { get; set; }
        public bool NeskladovyPohyb { get; set; }
        public string Poznamka { get; set; }
        public string Text1 { get; set; }
        public string Text2 { get; set; }
        public Jednotka Jednotka => Produkt?.Jednotka;
        public decimal CastkaPredSlevou => Convert.ToDecimal(Mnozstvi) * CenaVynos;
        public decimal VynosKc => CastkaVynos;
        public XPCollection<VazbaRadkuPrevodky> VazbyPrijmuNaVydeje => GetCollection<VazbaRadkuPrevodky>(nameof(VazbaRadkuPrevodky.Prijem));
    }

    public class VazbaRadkuPrevodky : DatovyObjekt
    {
        public VazbaRadkuPrevodky(Session s) : base(s) { }
        public PohybProduktu Vydej { get; set; }
        public PohybProduktu Prijem { get; set; }
    }

    public class RadekFakturyVystavene : DatovyObjekt
    {
        public RadekFakturyVystavene(Session s) : base(s) { }
        public Doklad Doklad { get; set; }
        public Serie Serie { get; set; }
    }
}
