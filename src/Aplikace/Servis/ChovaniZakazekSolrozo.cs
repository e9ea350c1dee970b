/*
 * Customizes how the application handles orders (Zakazka and ServisniZakazka): the serialization
 * name, the categorization filter, lookup criteria and the action menu. DejMenuAkci builds the
 * buttons, and each handler reads the focused or selected orders from the button's form. Most
 * handlers open a detail form for a new document, pass the order key as the named parameter
 * klicZakazkyKNacteni, pick a document series from the order's centre, then call Poridit. For grid
 * views where the user may add to every selected order, a "Typ" submenu is built from StavyDict.
 * Its click handler sets the chosen state on those orders and saves the form's DataSpace.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Aplex.Framework;
using Aplex.Framework.Application;

namespace Alvilia.Aplikace;

[AXProxy(typeof(ServisniZakazka))]
public class ChovaniZakazekSolrozo : ChovaniDatVAplikaci
{

    /// <summary>
    /// Returns "Rodic" for an order that at least one other order names as its Parent; any other
    /// data falls back to the base name. The check runs in a short-lived session of its own, not in
    /// a form's DataSpace. proData.Key is cast to int, so this path expects integer order keys.
    /// </summary>
    public override string DejNazevSerializace(IAXDataDescription proData)
    {
        if (proData is Zakazka)
        {
            using (Session session = SupervisorCore.GetSession())
            {
                if (session.Query<Zakazka>().Where(x => x.Parent.Oid == (int)proData.Key).Any())
                {
                    return "Rodic";
                }
            }
        }
        return base.DejNazevSerializace(proData);
    }
    /// <summary>
    /// Builds the categorization from Zakazka for Zakazka, restricted to orders whose Typ has
    /// MaPodzakazky set to true; forControl is passed through and nazev is not used.
    /// </summary>
    public override AXCategorizationInfo DejKategorizaci(IAXInteractive forControl, string nazev)
    {
        return new AXKategorizaceInfoPodelTypu<Zakazka, Zakazka>(forControl,
            new BinaryOperator($"Typ.MaPodzakazky", true));
    }

    /// <summary>
    /// Adds nothing of its own; the default report comes entirely from the base implementation.
    /// </summary>
    public override string DejVychoziSestavu(IAXDataDescription proData, string nazev = null)
    {
        return base.DejVychoziSestavu(proData, nazev);
    }
    /// <summary>
    /// Customizes lookups by member name. The lookup types for Odberatel are set before the base
    /// call, so the base sees them. The Criteria branches run after the base call, so they replace
    /// any Criteria the base assigned for those members.
    /// </summary>
    public override void NastavHledacek(HledacekInfo info, IAXInteractive zPrvku, string jakoClen, IAXDataDescription data)
    {
        if (jakoClen == "Odberatel")
        {
            info.LookupInfoTypes = new List<Type>()
                        { typeof(Firma), typeof(Pobocka) };
        }
        base.NastavHledacek(info, zPrvku, jakoClen, data);
        if (jakoClen == "ZastupceOdberatele")
        {
            if (data is Zakazka zakazka && zakazka.Odberatel != null)
            {
                Subjekt odberatel = zakazka.Odberatel;
                // Offers only representatives whose default link points to the chosen customer as
                // its parent subject; with no customer, the criteria from the base call stay as
                // they were.
                info.Criteria = new BinaryOperator("VychoziVazba.Nadsubjekt.Oid", odberatel.Oid);
            }
        }
        if (jakoClen == "Zadavatel")
        {
            // Limits Zadavatel lookups to subjects whose Firma is not null.
            info.Criteria = new NullOperator("Firma").Not();
        }
        if (jakoClen == "Balicek")
        {
            // Applies only when the data is a ServisniZakazka; for other order types the Balicek
            // criteria from the base call stay as they were.
            if (data is ServisniZakazka zakazka)
            {
                CriteriaOperator criteria = null;
                if (zakazka.Stredisko != null)
                {
                    // Allows packages of the order's centre as well as packages with no centre.
                    // For example, centre Oid 5 gives Stredisko.Oid = 5 Or Stredisko Is Null.
                    criteria = new BinaryOperator("Stredisko.Oid", zakazka.Stredisko.Oid) | new NullOperator("Stredisko");
                }

                if (zakazka.ZakazkovyList != null)
                {
                    // Combining with &= starting from null yields just the list condition when the
                    // order has no centre. With both centre 5 and list 7 set, the result is
                    // (Stredisko.Oid = 5 Or Stredisko Is Null) And ZakazkovyList.Oid = 7.
                    criteria &= new BinaryOperator("ZakazkovyList.Oid", zakazka.ZakazkovyList.Oid);
                }

                // When the order has neither a centre nor a list, criteria is still null here, and
                // that null is assigned to Criteria.
                info.Criteria = criteria;
            }
        }
    }
    /// <summary>
    /// Collects the selected rows whose data type is Zakazka or derives from it, loading each one
    /// in the form's DataSpace. Rows that do not yield a Zakazka are skipped. The result is a list,
    /// so the menu Tag built from it holds a fixed set of orders.
    /// </summary>
    public IEnumerable<Zakazka> DejZakazkyZPrvku(AXColumnsView tabulka)
    {
        List<Zakazka> results = new List<Zakazka>();
        foreach (IAXDataDescription item in tabulka.SelectedDataObjects)
        {
            if (typeof(Zakazka).IsAssignableFrom(item.DataType))
            {
                var zakazka = item.GetDataObject(tabulka.Form.DataSpace) as Zakazka;
                if (zakazka != null)
                {
                    results.Add(zakazka);
                }
            }
        }
        return results;
    }
    /// <summary>
    /// Backing store for StavyDict; it is static, so every instance of this class shares one cache.
    /// </summary>
    private static Dictionary<int, Tuple<string, System.Drawing.Image>> _KategorieDict;
    /// <summary>
    /// Maps each StavZakazky Oid to its Nazev and a small image generated from its Barva colour.
    /// The map is filled on first access from a separate session; after that the same dictionary is
    /// returned, and nothing in this class resets it.
    /// </summary>
    private static Dictionary<int, Tuple<string, System.Drawing.Image>> StavyDict
    {
        get
        {
            if (_KategorieDict == null)
            {
                var kategorie = new Dictionary<int, Tuple<string, System.Drawing.Image>>();
                using (Session ses = SupervisorCore.GetSession())
                {
                    foreach (var itm in ses.Query<StavZakazky>())
                    {
                        kategorie.Add(itm.Oid,
                        new Tuple<string, System.Drawing.Image>(itm.Nazev,
                        Supervisor.SmallImages.GetColorImage(itm.Barva.ToColor(), 255)));
                    }
                }
                // The field is assigned only after the loop completes, so a failure while loading
                // leaves the cache empty and the next access tries again.
                _KategorieDict = kategorie;
            }
            return _KategorieDict;
        }
    }

    public override List<AXMenuItem> DejMenuAkci(IAXInteractive proPrvek)
    {
        // Starts from the base menu and appends to it; the same list is returned.
        List<AXMenuItem> results = base.DejMenuAkci(proPrvek);

        // && binds tighter than ||, so this reads as (a FormKniha not opened as a lookup) or any
        // FormDoklad. A FormKniha used as a lookup gets no document buttons.
        if (proPrvek.Form is Forms.FormKniha kniha && kniha.FormJakoHledacek == false || proPrvek.Form is Forms.FormDoklad)
        {
            var zmenaPrijezduMenuButton = new AXMenuButton(proPrvek.Form, "prijezdTed")
            {
                Caption = "Příjezd nyní",
                Enabled = true,
                ImageName = "Status",
            };
            zmenaPrijezduMenuButton.Clicked += PrijezdTed_Clicked;
            results.Add(zmenaPrijezduMenuButton);

            var vystavitPRMenuButton = new AXMenuButton(proPrvek.Form, "vystavitPR")
            {
                Caption = "Nová příjemka",
                Enabled = true,
                ImageName = "TextBox",
                ImageVisibility = AXControl.AXImageVisibilityEnum.Checked
            };
            vystavitPRMenuButton.Clicked += VystavPR_Clicked;
            results.Add(vystavitPRMenuButton);

            var vystavitDLMenuButtonPrace = new AXMenuButton(proPrvek.Form, "vystavitDL")
            {
                Caption = "Nový DL práce",
                Enabled = true,
                ImageName = "TextBox",
                ImageVisibility = AXControl.AXImageVisibilityEnum.Checked
            };
            vystavitDLMenuButtonPrace.Clicked += VystavDLprace_Clicked;
            results.Add(vystavitDLMenuButtonPrace);



            var vystavitDLMenuButtonProdej = new AXMenuButton(proPrvek.Form, "vystavDLprodej")
            {
                Caption = "Nový DL prodej",
                Enabled = true,
                ImageName = "TextBox",
                ImageVisibility = AXControl.AXImageVisibilityEnum.Checked
            };
            vystavitDLMenuButtonProdej.Clicked += VystavDLprodej_Clicked;

            results.Add(vystavitDLMenuButtonProdej);

            var vystavitODMenuButton = new AXMenuButton(proPrvek.Form, "vystavitOD")
            {
                Caption = "Nová objednávka došlá",
                Enabled = true,
                ImageName = "TextBox",
                ImageVisibility = AXControl.AXImageVisibilityEnum.Checked
            };
            vystavitODMenuButton.Clicked += VystavitOD_Clicked;
            results.Add(vystavitODMenuButton);

            var vystavitFakturuMenuButton = new AXMenuButton(proPrvek.Form, "vystavfakturu")
            {
                Caption = "Fakturovat",
                Enabled = true,
                ImageName = "Summary",
            };
            vystavitFakturuMenuButton.Clicked += Vystavfakturu_Clicked;
            results.Add(vystavitFakturuMenuButton);
        }

        // Read-only forms still get the "Typ" submenu for grids, even outside Tabulka mode.
        bool readOnly = proPrvek.Form.ReadOnly;

        if (proPrvek is AXColumnsView tabulka)
        {
            if (tabulka.ViewerMode == AXViewerControl.ViewerModeEnum.Tabulka || readOnly == true)
            {


                IEnumerable<Zakazka> zakazky = DejZakazkyZPrvku(tabulka);
                if (zakazky.Any())
                {
                    // One selected order without the Add right is enough to hide the whole "Typ"
                    // submenu.
                    bool vsechnyMajiPravoPridat = true;
                    foreach (var item in zakazky)
                    {

                        if (!item.HasUserRight(RightEnum.Add))
                        { vsechnyMajiPravoPridat = false; break; }
                    }

                    if (vsechnyMajiPravoPridat)
                    {
                        var nastaveniKategorie = new AXMenu(tabulka.Form, null)
                        {
                            Caption = "Typ",
                            Enabled = true
                        };
                        results.Add(nastaveniKategorie);
                        nastaveniKategorie.ShowMode = AXMenuItem.MenuShowModeEnum.ShowText;
                        foreach (var kat in StavyDict)
                        {
                            var uloha = new AXMenuButton(tabulka.Form, null)
                            {
                                Caption = kat.Value.Item1,
                                Enabled = true
                            };
                            uloha.SmallImage = kat.Value.Item2;
                            uloha.Clicked += pridejkategoriiclick;
                            // The Tag carries the selected orders and the state key;
                            // pridejkategoriiclick reads both back when the entry is clicked.
                            uloha.Tag = new Tuple<IEnumerable<Zakazka>, int>(zakazky, kat.Key);
                            nastaveniKategorie.Items.Add(uloha);
                        }
                    }
                }
            }
        }

        return results;
    }
    /// <summary>
    /// Stamps DatumPrijezdu with the current time, but only while the form is editing or creating a
    /// record and its data is a ServisniZakazka; otherwise nothing happens. The change is not saved
    /// here.
    /// </summary>
    private void PrijezdTed_Clicked(object sender, EventArgs e)
    {
        if (sender is AXMenuItem mnu)
        {
            Forms.FormData form = (Forms.FormData)mnu.Form;
            if (form is Forms.FormEditovatelneData editovatelnyForm)
            {
                if (editovatelnyForm.StavEditace == TypPraceSDatyEnum.EditujeSe ||
                    editovatelnyForm.StavEditace == TypPraceSDatyEnum.NovyZaznam)
                {
                    if (editovatelnyForm.Data is ServisniZakazka zakazka)
                    {
                        zakazka.DatumPrijezdu = DateTime.Now;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Creates an incoming order for the focused order. An editable form must be in browse mode,
    /// otherwise the handler returns; non-editable forms pass. DejFormDetailuAUkaz is used here,
    /// and no series is chosen: Poridit gets null.
    /// </summary>
    private void VystavitOD_Clicked(object sender, EventArgs e)
    {
        if (sender is AXMenuItem mnu)
        {
            Forms.FormData form = (Forms.FormData)mnu.Form;
            if (form is Forms.FormEditovatelneData editovatelnyForm)
            {
                if (editovatelnyForm.StavEditace != TypPraceSDatyEnum.Prohlizeni)
                {
                    return;
                }
            }
            IAXInteractive iaxFormdokladOD = ChovaniAplikace.DejFormDetailuAUkaz(form, typeof(ObjednavkaDosla));
            if (iaxFormdokladOD is FormDokladObjednavkyDosle formOD)
            {
                formOD.Parameters.Add(new NamedParameter() { Name = "klicZakazkyKNacteni", Value = form.FocusedDataObject.Key });
                formOD.Poridit(null);
            }
        }
    }

    /// <summary>
    /// Opens a new delivery note for the focused order with klicDopravniDispozice set to "Servis",
    /// with no edit-state check. The centre comes from the focused object if it is a Zakazka.
    /// Otherwise an int key is used to load the ServisniZakazka, falling back to the logged-in
    /// user's role centre when none is found. A non-int key leaves the centre null.
    /// </summary>
    private void VystavDLprace_Clicked(object sender, EventArgs e)
    {
        if (sender is AXMenuItem mnu)
        {
            Forms.FormData form = (Forms.FormData)mnu.Form;
            IAXInteractive iaxFormdokladDL = ChovaniAplikace.DejFormDetailu(form, typeof(DodaciList));
            if (iaxFormdokladDL is FormDokladDodListu formDL)
            {
                formDL.Parameters.Add(new NamedParameter() { Name = "klicZakazkyKNacteni", Value = form.FocusedDataObject.Key });
                formDL.Parameters.Add(new NamedParameter() { Name = "klicDopravniDispozice", Value = "Servis" });
                var focusedDataObject = form.FocusedDataObject;
                Stredisko stredisko = null;
                //nactu zakazku
                if (focusedDataObject is Zakazka vybranaZakazka)
                {
                    stredisko = vybranaZakazka.Stredisko;
                }
                else if (focusedDataObject.Key is Int32)
                {
                    var zakazka = formDL.DataSpace.Session.GetObjectByKey<ServisniZakazka>((int)focusedDataObject.Key);
                    if (zakazka != null)
                    {
                        stredisko = zakazka.Stredisko;
                    }
                    else
                    {
                        stredisko = Uzivatel.PrihlasenehyUzivatel?.Role?.Stredisko;
                    }
                }
                RadaDokladu rada = null;
                
                if (stredisko != null)
                {
                    //najdu radu z fakticke organizacniho strediska zakazky
                    if (stredisko != null)
                    {
                        // The centre's KodRadyDL selects a delivery-note series of the current
                        // accounting year; a blank code skips the query and rada stays null.
                        string kodRady = stredisko.KodRadyDL;
                        int datainfoOid = SupervisorAlviliaCore.DejKlicDataInfa(typeof(DodaciList));
                        if (!string.IsNullOrWhiteSpace(kodRady))
                        {
                            rada = formDL.DataSpace.Query<RadaDokladu>().FirstOrDefault(x => x.TypDokladu.Oid == datainfoOid &&
                            x.UcetniRok.Oid == UcetniRok.AktualniRok.Oid && x.Rada == kodRady);
                        }
                    }
                }
                // Without a matching series, Poridit is called with null; in both cases the
                // document is started before the form is shown.
                if (rada != null)
                {
                    formDL.Poridit(rada);
                }
                else
                {
                    formDL.Poridit(null);
                }
                formDL.Show();
            }
        }
    }
    /// <summary>
    /// Same flow as VystavDLprace_Clicked, differing only in the klicDopravniDispozice value
    /// "Prodej".
    /// </summary>
    private void VystavDLprodej_Clicked(object sender, EventArgs e)
    {
        if (sender is AXMenuItem mnu)
        {
            Forms.FormData form = (Forms.FormData)mnu.Form;
            IAXInteractive iaxFormdokladDL = ChovaniAplikace.DejFormDetailu(form, typeof(DodaciList));
            if (iaxFormdokladDL is FormDokladDodListu formDL)
            {
                formDL.Parameters.Add(new NamedParameter() { Name = "klicZakazkyKNacteni", Value = form.FocusedDataObject.Key });
                formDL.Parameters.Add(new NamedParameter() { Name = "klicDopravniDispozice", Value = "Prodej" });
                var focusedDataObject = form.FocusedDataObject;
                Stredisko stredisko = null;
                //nactu zakazku
                if (focusedDataObject is Zakazka vybranaZakazka)
                {
                    stredisko = vybranaZakazka.Stredisko;
                }
                else if (focusedDataObject.Key is Int32)
                {
                    var zakazka = formDL.DataSpace.Session.GetObjectByKey<ServisniZakazka>((int)focusedDataObject.Key);
                    if (zakazka != null)
                    {
                        stredisko = zakazka.Stredisko;
                    }
                    else
                    {
                        stredisko = Uzivatel.PrihlasenehyUzivatel?.Role?.Stredisko;
                    }
                }
                RadaDokladu rada = null;

                if (stredisko != null)
                {
                    //najdu radu z fakticke organizacniho strediska zakazky
                    if (stredisko != null)
                    {
                        string kodRady = stredisko.KodRadyDL;
                        int datainfoOid = SupervisorAlviliaCore.DejKlicDataInfa(typeof(DodaciList));
                        if (!string.IsNullOrWhiteSpace(kodRady))
                        {
                            rada = formDL.DataSpace.Query<RadaDokladu>().FirstOrDefault(x => x.TypDokladu.Oid == datainfoOid &&
                            x.UcetniRok.Oid == UcetniRok.AktualniRok.Oid && x.Rada == kodRady);
                        }
                    }
                }
                if (rada != null)
                {
                    formDL.Poridit(rada);
                }
                else
                {
                    formDL.Poridit(null);
                }
                formDL.Show();
            }
        }
    }
    /// <summary>
    /// Creates a receipt for the focused order. Like VystavitOD_Clicked, it returns when an
    /// editable form is not in browse mode. The series comes from the centre's KodRadyPR for
    /// Prijemka in the current accounting year, with the same centre fallback as the delivery-note
    /// handlers.
    /// </summary>
    private void VystavPR_Clicked(object sender, EventArgs e)
    {
        if (sender is AXMenuItem mnu)
        {
            Forms.FormData form = (Forms.FormData)mnu.Form;
            if (form is Forms.FormEditovatelneData editovatelnyForm)
            {
                if (editovatelnyForm.StavEditace != TypPraceSDatyEnum.Prohlizeni)
                {
                    return;
                }
            }
            IAXInteractive iaxFormdokladPR = ChovaniAplikace.DejFormDetailu(form, typeof(Prijemka));
            if (iaxFormdokladPR is FormDokladPrijemka formPR)
            {
                formPR.Parameters.Add(new NamedParameter() { Name = "klicZakazkyKNacteni", Value = form.FocusedDataObject.Key });
                var focusedDataObject = form.FocusedDataObject;
                Stredisko stredisko = null;
                //nactu zakazku
                if (focusedDataObject is Zakazka vybranaZakazka)
                {
                    stredisko = vybranaZakazka.Stredisko;
                }
                else if (focusedDataObject.Key is Int32)
                {
                    var zakazka = formPR.DataSpace.Session.GetObjectByKey<ServisniZakazka>((int)focusedDataObject.Key);
                    if (zakazka != null)
                    {
                        stredisko = zakazka.Stredisko;
                    }
                    else
                    {
                        stredisko = Uzivatel.PrihlasenehyUzivatel?.Role?.Stredisko;
                    }
                }

                RadaDokladu rada = null;

                if (stredisko != null)
                {
                    //najdu radu z fakticke organizacniho strediska zakazky
                    if (stredisko != null)
                    {
                        string kodRady = stredisko.KodRadyPR;
                        int datainfoOid = SupervisorAlviliaCore.DejKlicDataInfa(typeof(Prijemka));
                        if (!string.IsNullOrWhiteSpace(kodRady))
                        {
                            rada = formPR.DataSpace.Query<RadaDokladu>().FirstOrDefault(x => x.TypDokladu.Oid == datainfoOid &&
                            x.UcetniRok.Oid == UcetniRok.AktualniRok.Oid && x.Rada == kodRady);
                        }
                    }
                }
                if (rada != null)
                {
                    formPR.Poridit(rada);
                }
                else
                {
                    formPR.Poridit(null);
                }
                formPR.Show();
            }
        }
    }
    /// <summary>
    /// Opens a new issued invoice for every selected order, not only the focused one, and prefills
    /// it with their delivery notes. The series is then chosen from the focused order's centre.
    /// </summary>
    private void Vystavfakturu_Clicked(object sender, EventArgs e)
    {
        if (sender is AXMenuItem mnu)
        {
            Forms.FormData form = (Forms.FormData)mnu.Form;
            // Each selected key is cast to int, so a non-int key throws. The Select is lazy and is
            // enumerated only when the query that uses it runs.
            IEnumerable<int> klice = form.SelectedDataObjects.Select(x => (Int32)x.Key);

            // Picks delivery notes that are not yet in an invoice group and have at least one
            // product movement belonging to a selected order. It stays an unexecuted IQueryable of
            // Oids handed to the invoice form.
            IQueryable<int> dlProKliceZakazek = form.DataSpace.Query<DodaciList>().Where(x => x.SkupinaFaktury == null &&
             x.PohybyProduktu.Any(y => klice.Contains(y.Zakazka.Oid))).Select(x => x.Oid);

            IAXInteractive iaxFormdokladFV = ChovaniAplikace.DejFormDetailu(form, typeof(FakturaVystavena));

            if (iaxFormdokladFV is FormDokladFakturaVystavena formFV)
            {
                formFV.KliceDodacichListuKNacteni = dlProKliceZakazek;

                var focusedDataObject = form.FocusedDataObject;
                Stredisko stredisko = null;
                //nactu zakazku
                System.DateTime datum = DateTime.Now; 
                if (focusedDataObject is Zakazka vybranaZakazka)
                {
                    stredisko = vybranaZakazka.Stredisko;
                    if (vybranaZakazka.DatumUkonceni.HasValue)
                    {
                        datum = vybranaZakazka.DatumUkonceni.Value;
                    }
                }
                else if (focusedDataObject.Key is Int32)
                {
                    var zakazka = formFV.DataSpace.Session.GetObjectByKey<ServisniZakazka>((int)focusedDataObject.Key);
                    if (zakazka != null)
                    {
                        stredisko = zakazka.Stredisko;
                        if(zakazka.DatumUkonceni.HasValue)
                        {
                            datum = zakazka.DatumUkonceni.Value;
                        }
                    }
                    else
                    {
                        stredisko = Uzivatel.PrihlasenehyUzivatel?.Role?.Stredisko;
                    }
                }
                RadaDokladu rada = null;

                if (stredisko != null)
                {
                    //najdu radu z fakticke organizacniho strediska zakazky
                    if (stredisko != null)
                    {
                        string kodRady = stredisko.KodRadyFV;
                        int datainfoOid = SupervisorAlviliaCore.DejKlicDataInfa(typeof(FakturaVystavena));
                        if (!string.IsNullOrWhiteSpace(kodRady))
                        {
                            // The accounting-year window is inclusive on both ends, DatumOd <=
                            // datum <= DatumDo.
                            rada = formFV.DataSpace.Query<RadaDokladu>().FirstOrDefault(x => x.TypDokladu.Oid == datainfoOid &&
                            x.UcetniRok.DatumOd <= datum && datum <= x.UcetniRok.DatumDo
                            && x.Rada == kodRady);
                        }
                    }
                }
                if (rada != null)
                {
                    formFV.Poridit(rada);
                }
                else
                {
                    formFV.Poridit(null);
                }
                formFV.Show();
            }
        }
    }
    /// <summary>
    /// Applies the state stored in the Tag to each tagged order, loading the StavZakazky by key in
    /// that order's own session. The form's DataSpace is then saved. If the save reports failure,
    /// the DataSpace exception is logged and rethrown, so ReloadData runs only after a successful
    /// save.
    /// </summary>
    private void pridejkategoriiclick(object sender, EventArgs e)
    {
        if (sender is AXMenuItem mnu)
        {
            Tuple<IEnumerable<Zakazka>, int> itm = mnu.Tag as Tuple<IEnumerable<Zakazka>, int>;
            if (itm.Item1 != null)
            {
                foreach (Zakazka zak in itm.Item1)
                {
                    zak.Stav = zak.Session.GetObjectByKey<StavZakazky>(itm.Item2);
                }
                if (!mnu.Form.DataSpace.Save(true))
                {
                    SupervisorCore.LogException(mnu.Form.DataSpace.Exception);
                    throw mnu.Form.DataSpace.Exception;
                }
                mnu.Form.ReloadData(false);
            }
        }
    }
}
