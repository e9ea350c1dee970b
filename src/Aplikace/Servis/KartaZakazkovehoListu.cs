using DevExpress.Xpo;
using Aplex.Framework;
using Aplex.Framework.Application;
using Aplex.Framework.Conveyors;
using Aplex.Framework.Graphics;
using Alvilia.Aplikace.Forms;
using Alvilia.ZalriVel.Props.Kod;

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
