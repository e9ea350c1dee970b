/*
 * Task opening a FormKniha over ServisniZakazka records. Its caption is the same text as the task
 * opening ZakazkovyList records.
 */
using DevExpress.Xpo;
using Aplex.Framework;
using Aplex.Framework.Application;
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;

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
