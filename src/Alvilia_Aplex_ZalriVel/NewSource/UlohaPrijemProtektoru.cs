using Aplex.Framework.Application;
using Aplex.Framework.Core;
using Aplex.Framework;
using Alvilia.Aplikace.Properties;
using DevExpress.Xpo;
using Aplex.Framework.Data;
using Aplex.Framework.Database;
using Aplex.Graphics;
using Aplex.Model;
using Aplex.Framework.Accessibility;
using DevExpress.Data.Filtering;
using Aplex.Framework.ExpressionEvaluation;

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
