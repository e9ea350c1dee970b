using DevExpress.Xpo;
using Aplex.Framework;
using Aplex.Framework.Application;
using Aplex.Framework.Conveyors;
using Aplex.Framework.Graphics;
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
using Alvilia.ZalriVel.Props.Kod;

namespace Alvilia.Aplikace
{
    [AXProxy]
    public class knihaServisniZakazka : Uloha
    {
        public knihaServisniZakazka()
        {
            Caption = "Zakázkové listy";
        }

        protected override object GetFormInternal()
        {
            return new FormKniha<ServisniZakazka>(this);
        }
    }
}
