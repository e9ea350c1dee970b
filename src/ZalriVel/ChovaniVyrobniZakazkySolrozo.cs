/*
 * Adds two actions to the production-order book and opens the matching entry forms from them. The
 * class is marked as a proxy for VyrobniZakazka and overrides DejMenuAkci. When the menu is built
 * for a FormKniha showing VyrobniZakazka, two buttons go in front of the inherited items. One runs
 * UlohaPrijemProtektoru and shows the resulting FormPrijemProtektoru, handing it the book form.
 * The other opens a FormDokladPrijemka editor for the focused order's key and starts a new
 * document in it.
 */
using Aplex.Framework;
using Aplex.Framework.Application;

using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;

namespace Alvilia.ZalriVel;

[AXProxy(typeof(VyrobniZakazka))]
public class ChovaniVyrobniZakazkySolrozo : ChovaniVyrobniZakazky
{

  #region Přepsané metody

  public override List<AXMenuItem> DejMenuAkci(IAXInteractive proPrvek)
  {
    // Start from the base menu so every inherited action stays; the new buttons are only
    // prepended.
    var menuItems = base.DejMenuAkci(proPrvek);

    if (proPrvek.Form is FormKniha kniha &&
        kniha.DataType == typeof(VyrobniZakazka))
    {
      // přidat nové tlačítko
      AXMenuButton tlacitkoNovaZakazkaProtekrory = new AXMenuButton(proPrvek.Form)
      {
        Caption = "Příjem protektorů",
        Enabled = true,
        ImageName = "Tag"
      };
      tlacitkoNovaZakazkaProtekrory.Clicked += TlacitkoNovaZakazkaProtekrory_Clicked;
      // Inserting at 0 and then at 1 keeps both buttons first, in creation order, ahead of all
      // base items.
      menuItems.Insert(0, tlacitkoNovaZakazkaProtekrory);


      AXMenuButton tlacitkoPrijmiKostry = new AXMenuButton(proPrvek.Form)
      {
        Caption = "Přijemka na kostry",
        Enabled = true,
        ImageName = "New"
      };
      tlacitkoPrijmiKostry.Clicked += TlacitkoPrijmiKostry_Clicked;
      menuItems.Insert(1, tlacitkoPrijmiKostry);


    }
    return menuItems;
  }

  private async void TlacitkoNovaZakazkaProtekrory_Clicked(object sender, EventArgs e)
  {
    if (sender is AXMenuItem menuItem)
    {
      var form = (FormData)menuItem.Form;
      if (form is FormKniha)
      {
        var taskPrijemProtekrory = new UlohaPrijemProtektoru();
        // RunEx is awaited; only a FormPrijemProtektoru result is wired and shown, any other
        // result makes the click do nothing.
        if (await taskPrijemProtekrory.RunEx() is FormPrijemProtektoru formPrijemkyProtektory)
        {
          // The book form is handed over before Show, so the receipt form gets it from its first
          // display.
          formPrijemkyProtektory.formkreloadu = form;
          formPrijemkyProtektory.Show();
        }
      } //konec-if kniha zakázek
    }
  }


  private void TlacitkoPrijmiKostry_Clicked(object sender, EventArgs e)
  {
    if (sender is AXMenuItem menuItem)
    {
      var form = (FormData)menuItem.Form;
      if (form is FormKniha)
      {
        // The as-cast yields null when the detail form is not a FormDokladPrijemka, and the click
        // then does nothing.
        var editor = ChovaniAplikace.DejFormDetailu(form,typeof(Alvilia.Aplikace.Prijemka)) as FormDokladPrijemka ;
        if (editor != null)
        {
          // The key goes in before Poridit and Show; with no focused row the parameter value is
          // null.
          editor.Parameters.Add(new NamedParameter() { Name = "klicZakazkyKNacteni", Value = form.FocusedDataObject?.Key });
          editor.Poridit();
          editor.Show();
        }
          

      } //konec-if kniha zakázek

    }

  }
  #endregion


}
