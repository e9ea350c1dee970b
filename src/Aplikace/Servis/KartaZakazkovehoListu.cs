/*
 * Task captioned "Zakázkový list" whose form is a FormKarta for ZakazkovyList, created with this
 * task as its owner.
 */
using DevExpress.Xpo;
using Aplex.Framework;
using Aplex.Framework.Application;
using Alvilia.Aplikace.Forms;

namespace Alvilia.Aplikace
{
    public class KartaZakazkovehoListu : Uloha
    {
        public KartaZakazkovehoListu()
        {
            Caption = "Zakázkový list";
        }

        protected override object GetFormInternal()
        {
            return new FormKarta<ZakazkovyList>(this);
        }
    }
}
