/*
 * Extends the base ChovaniPrevodek for Prevodka documents by adding a "Doplnit cenu protektoru"
 * item to the action menu of a FormDokladPrevodka. Clicking the item walks the open document's
 * PohybyProduktu and passes each selected movement to BLSolrozo.NastavVyrobniCenuProtektoru.
 */
using System;
using System.Collections.Generic;

using DevExpress.Xpo;

using Alvilia.Aplikace;
using Aplex.Framework;
using Aplex.Framework.Application;

namespace Alvilia.ZalriVel.Data
{
    [AXProxy(typeof(Prevodka))]
    public partial class ChovaniPrevodek : Alvilia.Aplikace.ChovaniPrevodek
    {
        public override List<AXMenuItem> DejMenuAkci(IAXInteractive proPrvek)
        {
            var menuItems= base.DejMenuAkci(proPrvek);
            // Only a FormDokladPrevodka gets the extra item; for any other element the base menu
            // comes back unchanged.
            if(proPrvek is  FormDokladPrevodka form)
            {
                AXMenuButton btnDoplnicenu=new(proPrvek.Form)
                {
                    Caption = "Doplnit cenu protektoru"
                };
                btnDoplnicenu.Clicked +=Tlacitko_Clicked;
                btnDoplnicenu.Enabled = true;
                btnDoplnicenu.ImageName = "Action";

                menuItems.Add(btnDoplnicenu);
 
            }



            return menuItems;
        }

        private void Tlacitko_Clicked(object sender, EventArgs e)
        {
            // The sender is the clicked menu item, so its Form is the document form; for any other
            // form the as-cast gives null and nothing happens.
            FormDokladPrevodka dok = ((AXMenuItem)sender).Form as FormDokladPrevodka;

            if (dok != null)
            {
                Prevodka doklad = dok.Doklad;

                if (doklad != null)
                {
                    // Only movements whose DP has Kod "20" and whose CenaNaklad is exactly 0 are
                    // priced, so a movement that already has a cost keeps it, and one without a DP
                    // is skipped.
                    foreach (PohybProduktu item in doklad.PohybyProduktu.Where(x => x.DP?.Kod == "20" && x.CenaNaklad == 0))
                    {
                        BLSolrozo.NastavVyrobniCenuProtektoru(item);
                    }
                }
            }
        }
    }
}
