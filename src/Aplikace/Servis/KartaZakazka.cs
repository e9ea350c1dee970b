/*
 * Service order card form that keeps the base Init unchanged. Once a data space is assigned, it
 * runs the base handling first. It then queries product movements whose order, cast to
 * ServisniZakazka, has a non-null SPZ and whose order Kod is non-null.
 */
using Aplex.Framework;
using Aplex.Framework.Application;
using System.Linq;
using Alvilia.Aplikace.Forms;
using DevExpress.Xpo;

namespace Alvilia.Aplikace
{
    public class KartaZakazkySolrozoForm : KartaServisniZakazkaForm
    {
        public KartaZakazkySolrozoForm(AXFormTask task = null)
            : base(task)
        {
        }

        protected override void Init()
        {
            base.Init();            
        }
        protected override void AfterDataSpaceSet(AXSpace dataSpace)
        {
            base.AfterDataSpaceSet(dataSpace);
            var pohyby = DataSpace.Session.Query<PohybProduktu>()
                .Where(x => ((ServisniZakazka)x.Zakazka).SPZ != null
                && x.Zakazka.Kod != null
                ).ToList();
        }
    }
}
