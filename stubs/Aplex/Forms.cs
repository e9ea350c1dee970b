// Stand-in for the Aplex framework's forms and controls (Aplex.Framework): a form holds named controls that a host or test can fill and press.
using System.Globalization;
using Aplex.Framework.Application;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata;

namespace Aplex.Framework
{
    public class AXForm : IAXInteractive, IDisposable
    {
        public static List<AXForm> OtevreneFormy { get; } = new();
        public static Action<AXForm> UzivatelDialogu { get; set; }

        private AXSpace dataSpace;
        private bool inicializovan;

        public AXForm(AXFormTask task = null)
        {
            Task = task;
            Container = new AXContainer(this);
        }

        public AXFormTask Task { get; set; }
        public AXForm Form => this;
        public AXContainer Container { get; }
        public List<AXControl> Ovladace { get; } = new();
        public List<NamedParameter> Parameters { get; } = new();
        public List<AXMenuItem> MenuAkci { get; private set; } = new();
        public string Name { get; set; }
        public string Caption { get; set; }
        public bool ReadOnly { get; set; }
        public bool ReloadRequestWhenActivated { get; set; }
        public bool IsNested { get; set; }
        public bool ShowOKButton { get; set; } = true;
        public bool Zavren { get; private set; }

        public AXSpace DataSpace
        {
            get
            {
                if (dataSpace == null)
                    DataSpace = new DatovyProstor();
                return dataSpace;
            }
            set
            {
                dataSpace = value;
                AfterDataSpaceSet(value);
            }
        }

        protected virtual void Init() { }
        protected virtual void AfterDataSpaceSet(AXSpace dataSpace) { }
        public virtual string GetCaption() => Caption ?? Task?.Caption ?? GetType().Name;
        public virtual List<AXMenuItem> DejMenu() => new();

        public void Add(AXControl ovladac) => Ovladace.Add(ovladac);

        public AXControl DejOvladac(string nazev) => Ovladace.FirstOrDefault(o => o.Name == nazev);

        public void Show()
        {
            if (!inicializovan)
            {
                inicializovan = true;
                _ = DataSpace;
                Init();
                MenuAkci = DejMenu();
            }
            Zavren = false;
            if (!OtevreneFormy.Contains(this))
                OtevreneFormy.Add(this);
        }

        public bool ShowDialog()
        {
            Show();
            UzivatelDialogu?.Invoke(this);
            return Zavren;
        }

        public void Close(bool ulozit = true, bool dotaz = false)
        {
            Zavren = true;
            OtevreneFormy.Remove(this);
        }

        public void ReloadData(bool zachovatFokus = true) => ReloadRequestWhenActivated = false;

        public void Dispose() { }
    }

    public class AXContainer
    {
        private readonly AXForm form;

        public AXContainer(AXForm form) { this.form = form; }

        public void Add(AXControl ovladac) => form.Add(ovladac);
    }

    public class AXMemberInfo
    {
        public AXMemberInfo(Type typ) { Typ = typ; }
        public Type Typ { get; }
    }

    public class CustomCriteriaEventArgs : EventArgs
    {
        public object Criteria { get; set; }
    }

    public class AXControl
    {
        public enum AXImageVisibilityEnum { Both, Checked, Image, Text }

        private object data;

        public AXControl(AXForm form, string name = null)
        {
            Form = form;
            Name = name;
        }

        public AXForm Form { get; }
        public string Name { get; set; }
        public string Caption { get; set; }
        public bool Enabled { get; set; } = true;
        public bool AlwaysEditable { get; set; }
        public event EventHandler DataChanged;

        public object Data
        {
            get => data;
            set
            {
                var nova = Preved(value);
                if (Equals(nova, data))
                    return;
                data = nova;
                DataChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected virtual object Preved(object hodnota) => hodnota;
    }

    public class AXButtonDataField : AXControl
    {
        public AXButtonDataField(AXForm form) : base(form) { }

        public event EventHandler Clicked;

        public void Stiskni() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class AXTextDataField : AXControl
    {
        private Type typDat;

        public AXTextDataField(AXForm form, string name) : base(form, name) { }

        public void SetDataType(Type typ) => typDat = typ;

        protected override object Preved(object hodnota) =>
            typDat == null || hodnota == null || typDat.IsInstanceOfType(hodnota) ? hodnota : Convert.ChangeType(hodnota, typDat, CultureInfo.InvariantCulture);
    }

    public class AXCheckBoxControl : AXControl
    {
        public AXCheckBoxControl(AXForm form, string name) : base(form, name) { }

        public bool Checked
        {
            get => Data is true;
            set => Data = value;
        }

        protected override object Preved(object hodnota) => hodnota is string text ? bool.Parse(text) : hodnota;
    }

    public class AXSpinControl : AXControl
    {
        public AXSpinControl(AXForm form, string name) : base(form, name) { }

        public string Mask { get; set; }

        protected override object Preved(object hodnota) =>
            Mask == "n0" && hodnota != null ? Convert.ToInt32(hodnota, CultureInfo.InvariantCulture) : hodnota;
    }

    public class AXDateTimeDataField : AXControl
    {
        public AXDateTimeDataField(AXForm form, string name) : base(form, name) { }

        protected override object Preved(object hodnota) => hodnota is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture) : hodnota;
    }

    public class AXLookUpControl : AXControl
    {
        public AXLookUpControl(AXForm form, string name) : base(form, name) { }

        public XPClassInfo LookupClassinfo { get; set; }
        public AXMemberInfo DataMemberInfo { get; set; }
        public event EventHandler<CustomCriteriaEventArgs> CustomCriteria;

        public List<object> DejSeznam()
        {
            var argumenty = new CustomCriteriaEventArgs();
            CustomCriteria?.Invoke(this, argumenty);
            var kriterium = argumenty.Criteria as CriteriaOperator;
            return Form.DataSpace.DejObjekty(LookupClassinfo.ClassType).Where(o => kriterium == null || kriterium.Fit(o)).ToList();
        }
    }
}
