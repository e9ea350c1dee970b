/*
 * Adds three action buttons to the action menu of a FormKniha that lists VyrobniPrikaz records.
 * Each button's handler runs a task. When the task returns the matching form, the handler passes
 * it the book form, and for two of the buttons the focused record's key, then shows it.
 */
using Aplex.Framework;
using Aplex.Framework.Application;
using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;


namespace Alvilia.ZalriVel.Data
{
    [AXProxy(typeof(VyrobniPrikaz))]
    public class ChovaniVyrobnihoPrikazuSolrozo : ChovaniDokladu
    {

        public override List<AXMenuItem> DejMenuAkci(IAXInteractive proPrvek)
        {
            // The base items are always kept. Buttons are appended only when the form is a
            // FormKniha whose DataType is VyrobniPrikaz; otherwise the base list is returned as
            // is.
            var items = base.DejMenuAkci(proPrvek);
            if ((proPrvek.Form is FormKniha kniha) && kniha.DataType == typeof(VyrobniPrikaz))
            {
                var tlacitkoZahajitVyrobu = new AXMenuButton(proPrvek.Form)
                {
                    Caption = "Zahájit výrobu",
                    Enabled = true,
                    ImageName = "Replace",
                    ImageVisibility = AXControl.AXImageVisibilityEnum.Both
                };
                tlacitkoZahajitVyrobu.Clicked += TlacitkoNovyVPpodleKostry_Clicked;
                items.Add(tlacitkoZahajitVyrobu);

                var tlacitkoOpravy = new AXMenuButton(proPrvek.Form)
                {
                    Caption = "Opravy",
                    Enabled = true,
                    ImageName = "LoadPageSetup",
                    ImageVisibility = AXControl.AXImageVisibilityEnum.Both
                };
                tlacitkoOpravy.Clicked += TlacitkOpravyVPpodleKostry_Clicked;
                items.Add(tlacitkoOpravy);

                var tlacitkoOdvodVyroby = new AXMenuButton(proPrvek.Form)
                {
                    Caption = "Odvod výroby",
                    Enabled = true,
                    ImageName = "Apply",
                    ImageVisibility = AXControl.AXImageVisibilityEnum.Both
                };
                tlacitkoOdvodVyroby.Clicked += TlacitkoUkoncitVyrobu_Clicked;
                items.Add(tlacitkoOdvodVyroby);
            }


            return items;
        }

        /// <summary>
        /// Handler for "Odvod výroby". If RunEx returns anything other than a
        /// FormOdvodVyrobyProtektor, including null, nothing is shown.
        /// </summary>
        private async void TlacitkoUkoncitVyrobu_Clicked(object sender, EventArgs e)
        {
            // Direct casts rely on sender being a button built in DejMenuAkci, whose Form is a
            // FormData.
            AXMenuItem polozkamenu = (AXMenuItem)sender;
            FormData form = (FormData)polozkamenu.Form;
            if (form is FormKniha)
            {
                if (await new UlohaOdvodVyrobyProtektor().RunEx() is FormOdvodVyrobyProtektor f)
                {
                    // With no focused record, Key is null, so oidVP becomes 0.
                    f.oidVP = (int)(form.FocusedDataObject?.Key ?? 0);
                    f.formkreloadu = form;
                    f.Show();
                }
            }

        }

        /// <summary>
        /// Handler for "Opravy". It follows the same steps as the "Odvod výroby" handler but with
        /// the repair task and form.
        /// </summary>
        private async void TlacitkOpravyVPpodleKostry_Clicked(object sender, EventArgs e)
        {
            AXMenuItem polozkamenu = (AXMenuItem)sender;
            FormData form = (FormData)polozkamenu.Form;
            if (form is FormKniha)
            {
                if (await new UlohaOpravyProtektor().RunEx() is FormOpravyProtektor f)
                {
                    f.oidVP = (int)(form.FocusedDataObject?.Key ?? 0);
                    f.formkreloadu = form;
                    f.Show();
                }
            }
        }

        /// <summary>
        /// Handler for "Zahájit výrobu". Unlike the other two, it checks sender with a pattern and
        /// passes no oidVP, so the opened form gets only the book form.
        /// </summary>
        private async void TlacitkoNovyVPpodleKostry_Clicked(object sender, EventArgs e)
        {
            if (sender is AXMenuItem polozkamenu)
            {

                FormData form = (FormData)polozkamenu.Form;
                if (await new UlohaNovyVPnaProtektor().RunEx() is FormNovyVPnaProtektor f)
                {
                    f.formkreloadu = form;
                    f.Show();
                }
            }
        }





    }



}
