// Stand-in for the Aplex framework (Aplex.Framework): supervisor and registry, data spaces, data objects, helpers.
using System.Reflection;
using System.Text;
using DevExpress.Xpo;

namespace Aplex.Framework
{
    [AttributeUsage(AttributeTargets.Method)]
    public class GodFunctionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class AXProxyAttribute : Attribute
    {
        public AXProxyAttribute() { }
        public AXProxyAttribute(Type typ) { Typ = typ; }
        public Type Typ { get; }
    }

    public interface IAXInteractive
    {
        AXForm Form { get; }
    }

    public interface IAXDataDescription
    {
        object Key { get; }
        Type DataType { get; }
        object GetDataObject(AXSpace space);
    }

    public enum RightEnum { View, Add, Edit, Delete }

    public enum TypPraceSDatyEnum { Prohlizeni, EditujeSe, NovyZaznam }

    public class SupervisorCore
    {
        public enum AXDialogButtons { OK, OKCancel, YesNo }

        public static SupervisorCore Aktualni { get; private set; }
        public static List<string> Zpravy { get; } = new();
        public static List<string> Tisky { get; } = new();
        public static List<Exception> Vyjimky { get; } = new();

        public Dictionary<Type, object> Chovani { get; } = new();
        public Dictionary<string, Type> Ulohy { get; } = new();
        public Dictionary<string, MethodInfo> GodFunkce { get; } = new();

        public virtual IList<Assembly> GetAssemblies() => new List<Assembly> { typeof(SupervisorCore).Assembly };

        public void Spustit()
        {
            Aktualni = this;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            foreach (var typ in GetAssemblies().SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition))
            {
                var proxy = typ.GetCustomAttribute<AXProxyAttribute>(false);
                if (proxy?.Typ != null && (!Chovani.TryGetValue(proxy.Typ, out var puvodni) || typ.IsSubclassOf(puvodni.GetType())))
                    Chovani[proxy.Typ] = Activator.CreateInstance(typ);
                if (typeof(AXFormTask).IsAssignableFrom(typ) && typ.GetConstructor(Type.EmptyTypes) != null)
                    Ulohy[typ.Name] = typ;
                foreach (var metoda in typ.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.IsDefined(typeof(GodFunctionAttribute))))
                    GodFunkce[metoda.Name] = metoda;
            }
        }

        public static object DejChovani(Type typDat)
        {
            for (var t = typDat; t != null && Aktualni != null; t = t.BaseType)
                if (Aktualni.Chovani.TryGetValue(t, out var chovani))
                    return chovani;
            return null;
        }

        public static void ShowDialogMessage(string zprava, string titulek = "", AXDialogButtons tlacitka = AXDialogButtons.OK)
        {
            Zpravy.Add(zprava);
            Console.WriteLine($"[zpráva] {zprava}");
        }

        public static void LogException(Exception vyjimka)
        {
            Vyjimky.Add(vyjimka);
        }

        public static Session GetSession() => new DatovyProstor();
    }

    public class AXImages
    {
        public System.Drawing.Image GetColorImage(System.Drawing.Color barva, int alfa) => null;
    }

    public static class Supervisor
    {
        public static AXImages SmallImages { get; } = new();

        public static void LogException(Exception vyjimka) => SupervisorCore.LogException(vyjimka);
    }

    public static class AXExtensionsCore
    {
        public static System.Drawing.Color ToColor(this int barva) => System.Drawing.Color.FromArgb(barva);
    }

    public static class AXMath
    {
        public static decimal Round(decimal hodnota, int mist) => Math.Round(hodnota, mist, MidpointRounding.AwayFromZero);
    }

    public class AXSpace : UnitOfWork
    {
        public Session Session => this;
        public Exception Exception { get; private set; }
        public List<Type> ValidacniLogika { get; } = new();

        public bool Save(bool ukoncitEditaci = false)
        {
            try
            {
                CommitChanges();
                Exception = null;
                return true;
            }
            catch (Exception vyjimka)
            {
                Exception = vyjimka;
                return false;
            }
        }

        public void Cancel(bool ukoncitEditaci = false) => RollbackTransaction();

        public void PridejValidacniLogiku(Type typ) => ValidacniLogika.Add(typ);

        public IEnumerable<object> DejObjekty(Type typ) =>
            ((System.Collections.IEnumerable)typeof(Session).GetMethod(nameof(Query)).MakeGenericMethod(typ).Invoke(this, null)).Cast<object>().ToList();
    }

    public class DatovyProstor : AXSpace
    {
    }

    public class DatovyProstor<T> : DatovyProstor
    {
        public DatovyProstor(object data, bool novy) { }
    }

    [NonPersistent]
    public class DatovyObjekt : XPObject, IAXDataDescription
    {
        public DatovyObjekt(Session session) : base(session) { }

        public DatovyProstor DatovyProstor => Session as DatovyProstor;
        public object Key => Oid;
        public Type DataType => GetType();
        public object GetDataObject(AXSpace space) => space.GetObjectByKey(GetType(), Oid);
        public virtual string ThisString => Oid.ToString();
        public override string ToString() => ThisString;
        public bool HasUserRight(RightEnum pravo) => true;

        public void Vytisknout(string sestava)
        {
            SupervisorCore.Tisky.Add($"{sestava}: {ThisString}");
        }
    }

    public class UniqueCaseInsensitiveIndex<T> where T : class
    {
        private readonly Dictionary<string, T> polozky = new(StringComparer.OrdinalIgnoreCase);

        public UniqueCaseInsensitiveIndex(Session session, Func<T, string> klic)
        {
            foreach (var polozka in session.Query<T>().ToList())
                if (klic(polozka) != null)
                    polozky.TryAdd(klic(polozka), polozka);
        }

        public bool TryGetValue(string klic, out T hodnota) => polozky.TryGetValue(klic ?? "", out hodnota);
        public void Add(string klic, T hodnota) => polozky.Add(klic, hodnota);
        public T Find(string klic) => TryGetValue(klic, out var hodnota) ? hodnota : null;
    }

    public abstract class AXFormTask
    {
        public string Name { get; set; }
        public string Caption { get; set; }

        protected virtual object GetFormInternal() => null;

        public Task<object> RunEx()
        {
            var formular = GetFormInternal();
            if (formular is AXForm form)
                form.Task ??= this;
            return Task.FromResult(formular);
        }
    }
}
