/*
 * Task captioned "Ceníky ZL" whose form is a FormCiselnik over CenikZL records, created with this
 * task as its owner.
 */
using DevExpress.Xpo;
using Aplex.Framework;
using Aplex.Framework.Application;
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;

namespace Alvilia.Aplikace
{
    [AXProxy]
    public class CiselnikCenikuZL : Uloha
    {
        public CiselnikCenikuZL()
        {
            Caption = "Ceníky ZL";
        }

        protected override object GetFormInternal()
        {
            return new FormCiselnik<CenikZL>(this);
        }
    }
}
