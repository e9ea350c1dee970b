using DevExpress.Xpo;
using Aplex.Framework;
using Aplex.Framework.Application;
using Aplex.Framework.Conveyors;
using Aplex.Framework.Graphics;
using Alvilia.Aplikace.Forms;

namespace Alvilia.Aplikace
{
    [AXProxy]
    public class KnihaZakazkovychListu : Uloha
    {
        public KnihaZakazkovychListu()
        {
            Caption = "Zakázkové listy";
        }

        protected override object GetFormInternal()
        {
            return new FormKniha<ZakazkovyList>(this);
        }
    }
}
