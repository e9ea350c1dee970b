// Stand-in for the Alvilia ERP's services (Alvilia.Aplikace): tasks, supervisor, base behaviours, document numbering, product helpers.
using Alvilia.Aplikace.Forms;
using Aplex.Framework;
using Aplex.Framework.Application;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;

namespace Alvilia.Aplikace
{
    public abstract class Uloha : AXFormTask
    {
    }

    public class SupervisorAlviliaCore : SupervisorCore
    {
        public static DataInfo DejDataInfo(Type typ, Session session) => session.Query<DataInfo>().FirstOrDefault(x => x.Kod == typ.Name);

        public static int DejKlicDataInfa(Type typ) => DejDataInfo(typ, GetSession())?.Oid ?? 0;
    }

    public class HledacekInfo
    {
        public Type Typ { get; set; }
        public List<Type> LookupInfoTypes { get; set; }
        public CriteriaOperator Criteria { get; set; }
    }

    public class AXKategorizaceInfoPodelTypu<TData, TKategorie> : AXCategorizationInfo
    {
        public AXKategorizaceInfoPodelTypu(IAXInteractive prvek, CriteriaOperator kriterium) => Kriterium = kriterium;

        public CriteriaOperator Kriterium { get; }

        public IEnumerable<IGrouping<object, TData>> Seskup(IEnumerable<TData> data) =>
            data.Where(x => Kriterium.Fit(x)).GroupBy(x => typeof(TData).GetProperty("Typ")?.GetValue(x));
    }

    public class ChovaniDatVAplikaci
    {
        public virtual List<AXMenuItem> DejMenuAkci(IAXInteractive proPrvek) => new();
        public virtual string DejNazevSerializace(IAXDataDescription proData) => proData.DataType.Name;
        public virtual AXCategorizationInfo DejKategorizaci(IAXInteractive forControl, string nazev) => null;
        public virtual string DejVychoziSestavu(IAXDataDescription proData, string nazev = null) => null;
        public virtual void NastavHledacek(HledacekInfo info, IAXInteractive zPrvku, string jakoClen, IAXDataDescription data) { }
        public virtual NavigationDecision KamSkocit(DatovyObjekt data, string clen, IAXInteractive vPrvku) => null;
    }

    [AXProxy(typeof(Doklad))]
    public class ChovaniDokladu : ChovaniDatVAplikaci { }

    [AXProxy(typeof(Prijemka))]
    public class ChovaniPrijemek : ChovaniDokladu { }

    [AXProxy(typeof(Prevodka))]
    public class ChovaniPrevodek : ChovaniDokladu { }

    [AXProxy(typeof(VyrobniZakazka))]
    public class ChovaniVyrobniZakazky : ChovaniDatVAplikaci { }

    [AXProxy(typeof(HodnotaParametruProduktu))]
    public class ChovaniParametruProduktu : ChovaniDatVAplikaci { }

    public static class ChovaniAplikace
    {
        public static IAXInteractive DejFormDetailu(FormData form, Type typ)
        {
            var detail = typ == typeof(Prijemka) ? new FormDokladPrijemka()
                : typ == typeof(Prevodka) ? new FormDokladPrevodka()
                : typ == typeof(DodaciList) ? new FormDokladDodListu()
                : typ == typeof(FakturaVystavena) ? new FormDokladFakturaVystavena()
                : typ == typeof(ObjednavkaDosla) ? new FormDokladObjednavkyDosle()
                : typ == typeof(ServisniZakazka) ? new KartaServisniZakazkaForm()
                : (FormData)Activator.CreateInstance((typeof(Doklad).IsAssignableFrom(typ) ? typeof(FormDoklad<>) : typeof(FormKarta<>)).MakeGenericType(typ), new object[] { null });
            return detail;
        }

        public static IAXInteractive DejFormDetailuAUkaz(FormData form, Type typ)
        {
            var detail = DejFormDetailu(form, typ);
            ((AXForm)detail).Show();
            return detail;
        }
    }

    public static class BlokovaneCisloDokladu
    {
        public static object Poridit(AXSpace space, Type typ)
        {
            var objekt = Activator.CreateInstance(typ, space);
            if (objekt is Ciselnik ciselnik)
                ciselnik.Kod = $"{space.DejObjekty(typ).Count() + 1:D5}";
            return objekt;
        }
    }

    public static class CarovyKodObjektu
    {
        public static DatovyObjekt DejObjektPodleCarovehoKodu(AXSpace space, string kod) =>
            (DatovyObjekt)space.Query<Serie>().FirstOrDefault(x => x.InterniCarovyKod == kod) ?? space.Query<Produkt>().FirstOrDefault(x => x.Kod == kod);
    }

    public static class AplikaceHelperCore
    {
        public static string GenerujKodProduktu(Produkt produkt)
        {
            var predpona = $"{produkt.Typ2?.Kod}.{produkt.Vyrobce?.Kod}.";
            var posledni = produkt.Session.Vse<Produkt>(true)
                .Where(p => p.Kod != null && p.Kod.StartsWith(predpona) && int.TryParse(p.Kod.Substring(predpona.Length), out _))
                .Select(p => int.Parse(p.Kod.Substring(predpona.Length))).DefaultIfEmpty().Max();
            return $"{predpona}{posledni + 1:D3}";
        }

        public static string GenerujNazevProduktu(Produkt produkt)
        {
            string Hodnota(string kod) => produkt.HodnotyParametru.FirstOrDefault(h => h.Parametr?.Kod == kod)?.Hodnota;
            return $"{Hodnota("width")}/{Hodnota("height")} R{Hodnota("diameter")} {Hodnota("profile")}".Trim();
        }
    }
}
