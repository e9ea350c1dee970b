/*
 * Gives each test a freshly filled sample database, a started supervisor and a logged-in user,
 * plus helpers to open forms, press menu items and buttons, fill fields and read results. The
 * constructor resets static caches before starting the supervisor. Parallel test runs are disabled
 * for the whole assembly because that static state is shared.
 */
using System.Reflection;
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
    private readonly HashSet<object> vzorova;

    protected Hostitel()
    {
        VzorovaDatabaze.Napln();
        BLSolrozo.CenikNaObdobi = null;
        AXForm.UzivatelDialogu = null;
        SupervisorCore.Vyjimky.Clear();
        // Clears a private static field through reflection so that category data cached by an
        // earlier test is not reused.
        typeof(ChovaniZakazekSolrozo).GetField("_KategorieDict", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Supervisor.Spustit();
        Uzivatel.PrihlasenehyUzivatel = S.Query<Uzivatel>().First();
        // A reference-based snapshot of every object present after setup. Nove returns only
        // objects outside it, meaning those created by the test or the routine.
        vzorova = new HashSet<object>(S.Vse<XPBaseObject>(true), ReferenceEqualityComparer.Instance);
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
        // Searches the top-level items first, then each submenu's items, and presses the first
        // item with the given caption.
        menu.Concat(menu.OfType<AXMenu>().SelectMany(m => m.Items)).First(p => p.Caption == akce).Stiskni();
    }

    protected static void Vypln(AXForm form, string pole, object hodnota)
    {
        var ovladac = form.DejOvladac(pole);
        // For a lookup, the item with the same key is taken from the control's own list instead of
        // the object passed in.
        ovladac.Data = ovladac is AXLookUpControl lookup && hodnota is IAXDataDescription objekt
            ? lookup.DejSeznam().Cast<IAXDataDescription>().Single(o => Equals(o.Key, objekt.Key)) : hodnota;
    }

    protected static void Stiskni(AXForm form, string tlacitko) => ((AXButtonDataField)form.DejOvladac(tlacitko)).Stiskni();

    protected static string PosledniZprava => SupervisorCore.Zpravy.LastOrDefault();

    protected List<T> Nove<T>() where T : XPBaseObject => S.Vse<T>(false).Where(o => !vzorova.Contains(o)).ToList();
}
