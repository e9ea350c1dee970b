/*
 * Registers a task captioned for receiving tyre casings for retreading; when the task opens,
 * GetFormInternal returns a new FormPrijemProtektoru.
 */
using Aplex.Framework.Application;
using Aplex.Framework;
using DevExpress.Xpo;
using DevExpress.Data.Filtering;

using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
    

namespace Alvilia.ZalriVel
{
    public class UlohaPrijemProtektoru : Uloha
    {
        public UlohaPrijemProtektoru() : base()
        {
            Caption = "Příjem koster na protektory";
        }

        protected override object GetFormInternal()
        {
           
                return new FormPrijemProtektoru();
        }

    }
}
