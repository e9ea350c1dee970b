using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
using Alvilia.ZalriVel;
using Aplex.Framework;
using Aplex.Framework.Application;
using DevExpress.Xpo;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alvilia.ZalriVel.Testy;

public abstract class Hostitel
{
    protected readonly SolrozoSupervisor Supervisor = new();
    protected readonly DatovyProstor S = new();

    protected Hostitel()
    {
        VzorovaDatabaze.Napln();
        BLSolrozo.CenikNaObdobi = null;
        AXForm.UzivatelDialogu = null;
        SupervisorCore.Vyjimky.Clear();
        Supervisor.Spustit();
        Uzivatel.PrihlasenehyUzivatel = S.Query<Uzivatel>().First();
    }

    protected T Dej<T>(string kod) where T : Ciselnik => S.Query<T>().First(x => x.Kod == kod);

    protected static FormKniha<T> Kniha<T>(params IAXDataDescription[] vyber)
    {
        var kniha = new FormKniha<T>();
        kniha.Show();
        if (vyber.Length > 0)
            kniha.Vyber(vyber);
        return kniha;
    }

    protected static AXForm Aktualni => AXForm.OtevreneFormy.Last();

    protected static void Menu(AXForm form, string akce)
    {
        var menu = form.DejMenu().Concat(form is FormKniha kniha ? kniha.DejMenuTabulky() : new()).ToList();
        menu.Concat(menu.OfType<AXMenu>().SelectMany(m => m.Items)).First(p => p.Caption == akce).Stiskni();
    }

    protected static void Vypln(AXForm form, string pole, object hodnota) => form.DejOvladac(pole).Data = hodnota;

    protected static void Stiskni(AXForm form, string tlacitko) => ((AXButtonDataField)form.DejOvladac(tlacitko)).Stiskni();

    protected static string PosledniZprava => SupervisorCore.Zpravy.LastOrDefault();

    protected List<T> Nove<T>() where T : XPBaseObject => S.Vse<T>(false).ToList();
}
