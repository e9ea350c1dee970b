/*
 * Task captioned "Zakázkové listy" that opens a FormKniha over ZakazkovyList records and passes
 * itself to the form as its owner.
 */
using DevExpress.Xpo;
using Aplex.Framework;
using Aplex.Framework.Application;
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
