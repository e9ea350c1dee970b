/*
 * Completes a production order (VyrobniPrikaz) found by its number, either as a finished product
 * or as scrap. The user enters an order number, which is looked up in the session, and
 * doplnUdajeVP fills the display fields from it. The "Protektor" button calls
 * BLSolrozo.VytvorPRkVPnaProtektor, and the "Zmetek" button calls BLSolrozo.UkonceniVyrobyZmetek.
 * Both require an order whose system state is Realizovano, save its data space and collect any
 * errors in one message. On success they mark formkreloadu for reload, open a fresh instance of
 * this form through a new task and close the current one. UlohaOpravyProtektor is a separate task
 * that opens FormOpravyProtektor.
 */
using Aplex.Framework;
using Aplex.Framework.Application;

using DevExpress.Xpo;

using Alvilia.Aplikace;
using Alvilia.Aplikace.Forms;



namespace Alvilia.ZalriVel;

public class UlohaOdvodVyrobyProtektor : Uloha
{
  public UlohaOdvodVyrobyProtektor()
  {
    Caption = "Odvod výroby";
  }
  protected override object GetFormInternal()
  {
    return new FormOdvodVyrobyProtektor();
  }
}
public class FormOdvodVyrobyProtektor : FormAlvilia
{

  public FormOdvodVyrobyProtektor(AXFormTask task = null) : base(task) { }
  private AXButtonDataField ButtonVytvorit;
  private AXButtonDataField ButtonSrot;
  private AXButtonDataField ButtonStorno;
  private AXTextDataField TxtBoxCisloVP;
  private AXTextDataField TxtBoxProtektorNazev;
  private AXTextDataField TxtBoxSkladKod;
  private AXTextDataField TxtBoxSkladNazev;
  private AXTextDataField TxtBoxZakazkaOdberatel;

  private AXCheckBoxControl checkboxVytisknoutKartu;
  private AXCheckBoxControl checkboxVytisknoutStitek;

  private AXLookUpControl VPLookup;
  /// <summary>
  /// Form flagged for reload after a successful save; the caller sets it before Show, and the form
  /// passes it on to each next instance.
  /// </summary>
  public AXForm formkreloadu { get; set; }


  /// <summary>
  /// Order currently loaded; while it is null, both finishing buttons only report incomplete input.
  /// </summary>
  private VyrobniPrikaz dokladVP;

  /// <summary>
  /// When above zero, Init loads the order with this Oid and fills the fields from it.
  /// </summary>
  public int oidVP = 0;
  protected override void Init()
  {
    base.Init();

    ButtonVytvorit = new AXButtonDataField(this)
    {
      Name = "ButtonZapsat",
      Caption = "Protektor",
    };
    ButtonVytvorit.Clicked += ButtonZapsat_Clicked;

    Container.Add(ButtonVytvorit);

    ButtonSrot = new AXButtonDataField(this)
    {
      Name = "ButtonSrot",
      Caption = "Zmetek",
    };
    ButtonSrot.Clicked += ButtonSrot_Clicked;

    Container.Add(ButtonSrot);

    ButtonStorno = new AXButtonDataField(this)
    {
      Name = "ButtonStorno",
      Caption = "Storno",
    };
    ButtonStorno.Clicked += ButtonStorno_Clicked;

    Container.Add(ButtonStorno);

    VPLookup = new AXLookUpControl(this, "VPLookup")
    {
      Caption = "Výrobní příkaz",
      LookupClassinfo = DataSpace.Session.GetClassInfo(typeof(VyrobniPrikaz)),
      DataMemberInfo = new AXMemberInfo(typeof(VyrobniPrikaz)),
      AlwaysEditable = true
    };
    VPLookup.DataChanged += VPLookup_DataChanged;

    TxtBoxCisloVP = new AXTextDataField(this, "TxtBoxCisloVP")
    {
      Caption = "Číslo",
    };
    // Typed as int and started at 0 so that DataChanged can pattern-match an int value.
    TxtBoxCisloVP.SetDataType(typeof(int));
    TxtBoxCisloVP.Data = 0;
    TxtBoxCisloVP.DataChanged += TxtBoxCisloVP_DataChanged;
    Container.Add(TxtBoxCisloVP);


    TxtBoxProtektorNazev = new AXTextDataField(this, "TxtBoxProtektorNazev")
    {
      Caption = "Protektor název",
      Data = "",
    };

    Container.Add(TxtBoxProtektorNazev);


    TxtBoxZakazkaOdberatel = new AXTextDataField(this, "TxtBoxZakazkaOdberatel")
    {
      Caption = "Odběratel",
      Data = "",
    };
    Container.Add(TxtBoxZakazkaOdberatel);

    TxtBoxSkladKod = new AXTextDataField(this, "TxtBoxSkladKod")
    {
      Caption = "Sklad",
      Data = "",
    };
    Container.Add(TxtBoxSkladKod);

    TxtBoxSkladNazev = new AXTextDataField(this, "TxtBoxSkladNazev")
    {
      Caption = "Sklad název",
      Data = ""
    };
    Container.Add(TxtBoxSkladNazev);


    checkboxVytisknoutKartu = new AXCheckBoxControl(this, "checkboxVytisknoutKartu")
    {
      Caption = "Tisk karty",
      Checked = false,
      AlwaysEditable = true,
    };
    Container.Add(checkboxVytisknoutKartu);

    checkboxVytisknoutStitek = new AXCheckBoxControl(this, "checkboxVytisknoutStitek")
    {
      Caption = "Tisk štítku",
      Checked = true,
      AlwaysEditable = true,

    };
    Container.Add(checkboxVytisknoutStitek);
    if (oidVP > 0)
    {
      dokladVP = DataSpace.Session.Query<VyrobniPrikaz>().FirstOrDefault(x => x.Oid == oidVP);
      TxtBoxCisloVP.Data = dokladVP.Cislo;
      doplnUdajeVP();
    }
  }

  private void VPLookup_DataChanged(object sender, EventArgs e)
  {
  }

  private void TxtBoxCisloVP_DataChanged(object sender, EventArgs e)
  {
    // Only int values trigger a lookup; a number with no matching order sets dokladVP to null, and
    // doplnUdajeVP then clears every field.
    if (TxtBoxCisloVP.Data is int cisloVP)
    {
      dokladVP = DataSpace.Session.Query<VyrobniPrikaz>().FirstOrDefault(x => x.Cislo == cisloVP);
      doplnUdajeVP();
    }


  }

  private void ButtonStorno_Clicked(object sender, EventArgs e)
  {
    Close(true, false);
  }

  private async void ButtonSrot_Clicked(object sender, EventArgs e)
  {
    string chyba = "";
    var ok = false;

    if (dokladVP != null)
    {
      // A null state falls to the else branch, and its message includes the state.
      if (dokladVP.Stav != null && dokladVP.Stav.SystemovyStav == SystemovyStavVPEnum.Realizovano)
      {
        var space = dokladVP.DatovyProstor;

        if (dokladVP.ProduktyBezKusovniku)
        {
          dokladVP.ProduktyBezKusovniku = true;
        }

        // When the call returns false, nothing is saved and ok stays false; any text it wrote into
        // chyba is shown below, and the form stays open.
        if (BLSolrozo.UkonceniVyrobyZmetek(dokladVP, DateTime.Today, ref chyba))
        {
          dokladVP.DatumDokonceni = DateTime.Now;
          // Save commits the order's data space; on failure Cancel discards the pending changes
          // and the exception message is appended.
          if (space.Save())
          {

            ok = true;

            // The reload flag is set only after a successful save.
            formkreloadu.ReloadRequestWhenActivated = true;

          }
          else
          {
            space.Cancel();
            chyba += $"Nepodařilo se uložit{Environment.NewLine}{space.Exception?.Message}" + Environment.NewLine;
          }

        }
      }
      else
      {
        ok = false;
        chyba = $"VP ve stavu {dokladVP.Stav} - nelze zapsat";
      }
    }
    else
    {
      ok = false;
      chyba = $"Nekompletní zadání";
    }
    // The message is shown even on success, before the next form opens, if the business call left
    // text in chyba.
    if (!string.IsNullOrWhiteSpace(chyba))
    {
      SupervisorCore.ShowDialogMessage(chyba, "");
    }
    // On success a new task opens a fresh copy of this form with the same formkreloadu, so the
    // next order can be entered; then this copy closes.
    if (ok)
    {
      var taskFormVP = new UlohaOdvodVyrobyProtektor();
      if (await taskFormVP.RunEx() is FormOdvodVyrobyProtektor formPrijemkyProtektory)
      {
        formPrijemkyProtektory.formkreloadu = formkreloadu;
        formPrijemkyProtektory.Show();
      }
      Close(true, false);
    }

  }

  private async void ButtonZapsat_Clicked(object sender, EventArgs e)
  {
    string chyba = "";
    var ok = false;
    // Procedure code passed unchanged to BLSolrozo.VytvorPRkVPnaProtektor.
    string postup = "PRP";

    if (dokladVP != null)
    {
      if (dokladVP.Stav != null && dokladVP.Stav.SystemovyStav == SystemovyStavVPEnum.Realizovano)
      {

        if (dokladVP.ProduktyBezKusovniku)
        {
          dokladVP.ProduktyBezKusovniku = true;
        }
        var space = dokladVP.DatovyProstor;
        if (BLSolrozo.VytvorPRkVPnaProtektor(dokladVP,postup,DateTime.Today, ref chyba))
        {
          // The completion time uses DateTime.Now, while the business call received
          // DateTime.Today; the order's Zakazka gets the same end time.
          dokladVP.DatumDokonceni = DateTime.Now;
          if (dokladVP.Zakazka != null)
          {
            dokladVP.Zakazka.DatumUkonceni = dokladVP.DatumDokonceni;
          }

          if (space.Save())
          {

            ok = true;

            formkreloadu.ReloadRequestWhenActivated = true;

            // Printing runs only after a successful save: the label checkbox, checked by default,
            // prints "VP2", and the card checkbox, unchecked by default, prints "VP1".
            if (checkboxVytisknoutStitek.Checked)
            {
              dokladVP.Vytisknout("VP2");
            }

            if (checkboxVytisknoutKartu.Checked)
            {
              dokladVP.Vytisknout("VP1");
            }

          }
          else
          {
            space.Cancel();
            chyba += $"Příjemku se nepodařilo uložit{Environment.NewLine}{space.Exception?.Message}" + Environment.NewLine;
          }

        }
      }
      else
      {
        ok = false;
        chyba = $"VP ve stavu {dokladVP.Stav} - nelze zapsat";
      }
    }
    else
    {
      ok = false;
      chyba = $"Nekompletní zadání";
    }
    if (!string.IsNullOrWhiteSpace(chyba))
    {
      SupervisorCore.ShowDialogMessage(chyba, "");
    }
    if (ok)
    {
      var taskFormVP = new UlohaOdvodVyrobyProtektor();
      if (await taskFormVP.RunEx() is FormOdvodVyrobyProtektor formPrijemkyProtektory)
      {
        formPrijemkyProtektory.formkreloadu = formkreloadu;
        formPrijemkyProtektory.Show();
      }
      Close(true, false);

    }
  }
  /// <summary>
  /// Each field falls back to an empty string when the related product, store or order is missing.
  /// </summary>
  private void doplnUdajeVP()
  {
    if (dokladVP != null)
    {
      TxtBoxProtektorNazev.Data = dokladVP.PrvniVyrobek?.Nazev ?? "";
      TxtBoxSkladKod.Data = dokladVP.NaSklad?.Kod ?? "";
      TxtBoxSkladNazev.Data = dokladVP.NaSklad?.Nazev ?? "";
      if (dokladVP.Zakazka != null)
      {
        TxtBoxZakazkaOdberatel.Data = dokladVP.Zakazka?.NazevOdberatele ?? "";
      }
      else
      {
        // Without a Zakazka, the customer field shows the order's PravniSubjektJmeno instead.
        TxtBoxZakazkaOdberatel.Data = dokladVP.PravniSubjektJmeno;
      }

    }
    else
    {
      // The chained assignment clears all four display fields when no order is loaded.
      TxtBoxProtektorNazev.Data = TxtBoxSkladKod.Data = TxtBoxSkladNazev.Data = TxtBoxZakazkaOdberatel.Data = "";
    }
  }

  public override string GetCaption()
  {
    return "Odvod výroby";
  }
}
//----------------------------------------------------------------------------
public class UlohaOpravyProtektor : Uloha
{
  public UlohaOpravyProtektor()
  {
    Caption = "Opravy ve výrobě";
  }
  /// <summary>
  /// Each run creates a new form instance, as UlohaOdvodVyrobyProtektor does for its form.
  /// </summary>
  protected override object GetFormInternal()
  {
    return new FormOpravyProtektor();
  }
}
