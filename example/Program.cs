// The host's part: plays the Alvilia ERP and its user on the sample database (see README).
using System.Collections;
using System.Globalization;
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
using Alvilia.ZalriVel;
using Aplex.Framework;
using Aplex.Framework.Application;
using DevExpress.Xpo;

// Runs the application headlessly on the sample database. It fills the database, starts the
// supervisor and logs in the first user. With no arguments it prints the available tasks,
// behaviours and god functions; otherwise it runs each argument as one UI step. Krok runs a step
// on the current form through Proved and prints what the step changed. Proved dispatches on the
// step text, using Cil to walk property paths, Najdi to turn text into objects and Preved to
// convert scalars. Objects created during the run are listed at the end.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
VzorovaDatabaze.Napln();
var supervisor = new SolrozoSupervisor();
supervisor.Spustit();
Uzivatel.PrihlasenehyUzivatel = new DatovyProstor().Query<Uzivatel>().First();

if (args.Length == 0)
{
    Console.WriteLine("Úlohy: " + string.Join(", ", supervisor.Ulohy.Keys.Order()));
    Console.WriteLine("Chování:");
    foreach (var (typ, chovani) in supervisor.Chovani.OrderBy(c => c.Key.Name))
        Console.WriteLine($"  {typ.Name}: {chovani.GetType().FullName}");
    Console.WriteLine("God funkce: " + string.Join(", ", supervisor.GodFunkce.Keys.Order()));
    return;
}

// Objects are compared by reference, so the final report treats an instance as new only if that
// exact instance was absent before the steps ran.
var puvodni = new HashSet<object>(new Session().Vse<XPBaseObject>(true), ReferenceEqualityComparer.Instance);
var kroky = new Queue<string>(args);
var tisku = 0;
// A dialog handed to this delegate takes steps from the same queue until it reports Zavren or the
// queue empties. Any steps left fall back to the outer loop below, which runs them with no dialog.
AXForm.UzivatelDialogu = dialog =>
{
    while (!dialog.Zavren && kroky.Count > 0)
        Krok(kroky.Dequeue(), dialog);
};
while (kroky.Count > 0)
    Krok(kroky.Dequeue(), null);

var nove = new Session().Vse<XPBaseObject>(false).Where(o => !puvodni.Contains(o)).ToList();
Console.WriteLine("Nové doklady:");
foreach (var doklad in nove.OfType<Doklad>())
{
    Console.WriteLine($"  {doklad.GetType().Name} {doklad.ThisString} ze dne {doklad.Datum:yyyy-MM-dd} zakázka {doklad.Zakazka?.ThisString} subjekt {doklad.Subjekt?.ThisString}");
    foreach (var radek in doklad.PohybyProduktu)
        Console.WriteLine($"    {radek.Produkt?.Kod} {radek.Mnozstvi} ks série {radek.Serie?.ThisString} sklad {radek.Sklad?.Kod} DP {radek.DP?.Kod} cena {radek.CenaNaklad:0.####} {radek.Poznamka}");
    if (doklad is DodaciList dodaciList && dodaciList.SkupinaFaktury != null)
        Console.WriteLine($"    fakturován v {dodaciList.SkupinaFaktury.ThisString}");
    if (doklad is VyrobniPrikaz vp)
        foreach (var pozadavek in vp.PozadavkyNaProdukt)
            Console.WriteLine($"    {pozadavek.Strana} {pozadavek.Produkt?.Kod} série {pozadavek.Serie?.ThisString} {pozadavek.Mnozstvi}/{pozadavek.PotvrzeneMnozstvi}");
}
Console.WriteLine("Ostatní nové objekty: " + string.Join(", ", nove.Where(o => o is not Doklad).GroupBy(o => o.GetType().Name).Select(g => $"{g.Key} {g.Count()} ({string.Join(", ", g.Take(12))})")));

void Krok(string krok, AXForm dialog)
{
    Console.WriteLine($"> {krok}");
    // An explicit dialog wins; otherwise the step uses the last opened form, or no form at all,
    // which leaves only the global steps usable.
    var form = dialog ?? AXForm.OtevreneFormy.LastOrDefault();
    var texty = form?.Ovladace.OfType<AXTextDataField>().ToDictionary(o => o, o => o.Data);
    try
    {
        Proved(krok, form);
    }
    catch (Exception chyba)
    {
        // A failing step is reported by its innermost exception's message, and the run goes on
        // with the next step.
        Console.WriteLine($"  chyba: {chyba.GetBaseException().Message}");
    }
    // tisku holds how many prints were already shown, so with 3 prints before the step and 5
    // after, only the last two are listed.
    foreach (var tisk in SupervisorCore.Tisky.Skip(tisku))
        Console.WriteLine($"  tisk: {tisk}");
    tisku = SupervisorCore.Tisky.Count;
    // Text fields changed by the step are shown, except the one named by the text before the
    // step's first '=', since setting that field was the step itself.
    foreach (var (pole, hodnota) in texty ?? new())
        if (!Equals(pole.Data, hodnota) && pole.Name != krok.Split('=')[0])
            Console.WriteLine($"  {pole.Caption}: {pole.Data}");
    var aktualni = AXForm.OtevreneFormy.LastOrDefault();
    if (aktualni != null && aktualni != form)
        Console.WriteLine($"  otevřen formulář: {aktualni.GetCaption()}");
}

// Cases are tried in a fixed order: god function names, task names, 'kniha:', then steps that need
// a form. A step matching nothing throws a message listing the valid choices.
void Proved(string krok, AXForm form)
{
    if (supervisor.GodFunkce.TryGetValue(krok, out var god))
    {
        god.Invoke(null, null);
        return;
    }
    // Blocks on the task's result, which must be an AXForm to be shown.
    if (supervisor.Ulohy.TryGetValue(krok, out var uloha))
    {
        ((AXForm)((AXFormTask)Activator.CreateInstance(uloha)).RunEx().Result).Show();
        return;
    }
    if (krok.StartsWith("kniha:"))
    {
        // Takes the first DatovyObjekt type in Doklad's assembly with that simple name, so
        // 'kniha:X' opens FormKniha<X>.
        var typ = typeof(Doklad).Assembly.GetTypes().FirstOrDefault(t => t.Name == krok[6..] && typeof(DatovyObjekt).IsAssignableFrom(t))
            ?? throw new Exception($"neznámý typ dat {krok[6..]}");
        var kniha = (FormKniha)Activator.CreateInstance(typeof(FormKniha<>).MakeGenericType(typ), new object[] { null });
        kniha.Show();
        Console.WriteLine($"  {kniha.Seznam.Count} záznamů: {string.Join(", ", kniha.Seznam.Take(20))}");
        return;
    }
    if (form == null)
        throw new Exception($"neznámý krok {krok}; úlohy: {string.Join(", ", supervisor.Ulohy.Keys)}; god funkce: {string.Join(", ", supervisor.GodFunkce.Keys)}");
    if (krok.StartsWith("vyber:"))
    {
        var data = form as FormData;
        // Each key is resolved through Najdi among the form's objects of its DataType. A book
        // selects all of them; any other data form only focuses the first.
        var vybrane = krok[6..].Split(',').Select(x => Najdi(form.DataSpace.DejObjekty(data.DataType), x)).Cast<IAXDataDescription>().ToArray();
        if (form is FormKniha kniha)
            kniha.Vyber(vybrane);
        else
            data.FocusedDataObject = vybrane[0];
        return;
    }
    if (krok.StartsWith("menu:"))
    {
        // Covers the form menu, a book's table menu, and submenu items one level deep.
        var menu = form.DejMenu().Concat(form is FormKniha kniha ? kniha.DejMenuTabulky() : new()).ToList();
        var polozky = menu.Concat(menu.OfType<AXMenu>().SelectMany(m => m.Items)).ToList();
        var polozka = polozky.FirstOrDefault(p => p.Caption == krok[5..])
            ?? throw new Exception($"neznámá akce; menu: {string.Join(", ", polozky.Select(p => p.Caption))}");
        if (!polozka.Enabled)
            throw new Exception("akce není povolena");
        polozka.Stiskni();
        return;
    }
    if (krok.StartsWith("seznam:"))
    {
        Console.WriteLine("  " + string.Join(", ", Seznam(form, krok[7..])));
        return;
    }
    if (krok == "zavřít")
    {
        form.Close();
        return;
    }
    if (krok == "kategorie" && form is FormKniha skupiny)
    {
        // Seskup is called dynamically, with the book's list cast through Enumerable.Cast to the
        // categorization's first generic argument.
        dynamic info = skupiny.Chovani.DejKategorizaci(skupiny.Tabulka, null);
        foreach (IGrouping<object, object> skupina in info.Seskup((dynamic)typeof(Enumerable).GetMethod("Cast").MakeGenericMethod(info.GetType().GetGenericArguments()[0]).Invoke(null, new object[] { skupiny.Seznam })))
            Console.WriteLine($"  {skupina.Key}: {string.Join(", ", skupina)}");
        return;
    }
    // When the form type or path doesn't fit, these prefixed steps fall through to the assignment
    // and button cases below.
    if (krok.StartsWith("ukaž:") && form is FormEditovatelneData ukazovana && Cil(ukazovana, krok[5..], out var ukazany) is { } objekt)
    {
        Console.WriteLine($"  {krok[5..]} = {ukazany.GetValue(objekt)}");
        return;
    }
    if (krok.StartsWith("skok:") && form is FormKarta skokova && Cil(skokova, krok[5..], out var skokovy) is DatovyObjekt odkud)
    {
        skokova.Skoc(odkud, skokovy.Name);
        return;
    }
    if (krok == "serializace" && form is FormData serializace)
    {
        Console.WriteLine($"  {serializace.Chovani.DejNazevSerializace(serializace.FocusedDataObject)}");
        return;
    }
    // For example, 'Stav!=Novy' gives rovnitko 5, nerovno true, nazev 'Stav' and hodnota 'Novy'. A
    // leading '=' is not an assignment. The negation only matters for report conditions.
    var rovnitko = krok.IndexOf('=');
    if (rovnitko > 0)
    {
        var nerovno = krok[rovnitko - 1] == '!';
        var nazev = krok[..(nerovno ? rovnitko - 1 : rovnitko)];
        var hodnota = krok[(rovnitko + 1)..];
        // Targets are tried in order: a control (lookups take the matching object from their own
        // list), then a condition in a Podminky property, then a path on the edited data.
        // Reference members on that path resolve from the row's finder list or from the data
        // space.
        if (form.DejOvladac(nazev) is AXControl ovladac)
            ovladac.Data = ovladac is AXLookUpControl lookup ? Najdi(lookup.DejSeznam(), hodnota) : hodnota;
        else if (form.GetType().GetProperty("Podminky")?.GetValue(form) is PodminkySestavy podminky && podminky.Dej(nazev) is IPodminkaSestavy podminka)
            podminky.Vyber(nazev, typeof(DatovyObjekt).IsAssignableFrom(podminka.TypHodnoty) ? Najdi(form.DataSpace.DejObjekty(podminka.TypHodnoty), hodnota)
                : Preved(hodnota, podminka.TypHodnoty), nerovno ? OperatorPodminkyEnum.NeniRovno : OperatorPodminkyEnum.Rovno);
        else if (form is FormEditovatelneData karta && Cil(karta, nazev, out var clen) is { } cil)
            clen.SetValue(cil, typeof(DatovyObjekt).IsAssignableFrom(clen.PropertyType) ? Najdi(cil is IAXDataDescription radek ? karta.DejHledacek(radek, clen.Name) : form.DataSpace.DejObjekty(clen.PropertyType), hodnota)
                : Preved(hodnota, Nullable.GetUnderlyingType(clen.PropertyType) ?? clen.PropertyType));
        else
            throw new Exception($"neznámé pole {nazev}; pole: {string.Join(", ", form.Ovladace.Where(o => o is not AXButtonDataField).Select(o => o.Name))}");
        return;
    }
    // If the form exposes an IList Vysledek, its rows are printed after the press.
    if (form.DejOvladac(krok) is AXButtonDataField tlacitko)
    {
        tlacitko.Stiskni();
        if (form.GetType().GetProperty("Vysledek")?.GetValue(form) is IList vysledek)
            foreach (var radek in vysledek)
                Console.WriteLine($"  {radek}");
        return;
    }
    throw new Exception($"neznámý krok {krok}; tlačítka: {string.Join(", ", form.Ovladace.OfType<AXButtonDataField>().Select(o => o.Name))}");
}

List<object> Seznam(AXForm form, string cesta)
{
    if (form.DejOvladac(cesta) is AXLookUpControl lookup)
        return lookup.DejSeznam();
    var karta = (FormEditovatelneData)form;
    return karta.DejHledacek((IAXDataDescription)Cil(karta, cesta, out var clen), clen.Name);
}

// Returns the object that owns the path's last member and sets clen to that member, or returns
// null if the member is missing. Each earlier segment either reads a property, takes 'A[#n]'
// (counting from 1), takes 'A[key]' (via Najdi), or with 'A+' adds a new item built with the
// form's DataSpace and continues into it. For example, 'A[#2].B' gives member B of A's second
// item. A null reached before the last segment throws.
object Cil(FormEditovatelneData karta, string cesta, out System.Reflection.PropertyInfo clen)
{
    object data = karta.Data;
    var casti = cesta.Split('.');
    foreach (var cast in casti[..^1])
    {
        var konec = cast.IndexOfAny(new[] { '[', '+' });
        if (konec < 0)
        {
            data = data.GetType().GetProperty(cast).GetValue(data);
            continue;
        }
        var kolekce = (IList)data.GetType().GetProperty(cast[..konec]).GetValue(data);
        if (cast[konec] == '+')
            kolekce.Add(data = Activator.CreateInstance(kolekce.GetType().GetGenericArguments()[0], karta.DataSpace));
        else
        {
            var klic = cast[(konec + 1)..^1];
            data = klic.StartsWith('#') ? kolekce[int.Parse(klic[1..]) - 1] : Najdi(kolekce.Cast<object>(), klic);
        }
    }
    clen = data?.GetType().GetProperty(casti[^1]);
    return clen == null ? null : data;
}

// Enums parse by name or number; other types use the invariant culture, so '1.5' converts to one
// and a half.
object Preved(string hodnota, Type typ) =>
    typ.IsEnum ? Enum.Parse(typ, hodnota) : Convert.ChangeType(hodnota, typ, CultureInfo.InvariantCulture);

// The text matches an object if it equals the string form of the object's Kod, Cislo, Nazev,
// Hodnota, InterniCarovyKod or Oid, its ToString, or the Kod of a Ciselnik Parametr. The first
// match in list order wins, and no match throws.
object Najdi(IEnumerable<object> seznam, string hodnota)
{
    string[] Klice(object o) => new[] { "Kod", "Cislo", "Nazev", "Hodnota", "InterniCarovyKod", "Oid" }
        .Select(n => o.GetType().GetProperty(n)?.GetValue(o)?.ToString()).Append(o.ToString())
        .Append((o.GetType().GetProperty("Parametr")?.GetValue(o) as Ciselnik)?.Kod).ToArray();
    var seznamObjektu = seznam.ToList();
    return seznamObjektu.FirstOrDefault(o => Klice(o).Contains(hodnota))
        ?? throw new Exception($"{hodnota} není v seznamu: {string.Join(", ", seznamObjektu.Take(20))}");
}
