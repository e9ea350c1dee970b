// Stand-in for the Aplex framework's application layer (Aplex.Framework.Application): menu actions, grids, navigation and categorization.
namespace Aplex.Framework.Application
{
    public class AXMenuItem : AXControl
    {
        public enum MenuShowModeEnum { ShowText, ShowImage, ShowTextAndImage }

        public AXMenuItem(AXForm form, string name = null) : base(form, name) { }

        public string ImageName { get; set; }
        public AXImageVisibilityEnum ImageVisibility { get; set; }
        public MenuShowModeEnum ShowMode { get; set; }
        public System.Drawing.Image SmallImage { get; set; }
        public object Tag { get; set; }
        public event EventHandler Clicked;

        public void Stiskni() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class AXMenuButton : AXMenuItem
    {
        public AXMenuButton(AXForm form, string name = null) : base(form, name) { }
    }

    public class AXMenu : AXMenuItem
    {
        public AXMenu(AXForm form, string name) : base(form, name) { }

        public List<AXMenuItem> Items { get; } = new();
    }

    public class NamedParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class NavigationDecision
    {
        public NavigationDecision(string clen, bool skocit)
        {
            Clen = clen;
            Skocit = skocit;
        }

        public string Clen { get; }
        public bool Skocit { get; }
    }

    public class AXCategorizationInfo
    {
    }

    public class AXViewerControl
    {
        public enum ViewerModeEnum { Tabulka, Karty }

        public ViewerModeEnum ViewerMode { get; set; }
    }

    public class AXColumnsView : AXViewerControl, IAXInteractive
    {
        public AXColumnsView(AXForm form) { Form = form; }

        public AXForm Form { get; }
        public List<IAXDataDescription> SelectedDataObjects { get; } = new();
    }
}
