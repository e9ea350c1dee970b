/*
 * Adjusts how product parameter values behave on forms. A static check reports products whose
 * keywords lack the concatenated width, height and diameter values. Navigation for the
 * selected-value member is redirected to that member. The lookup for that member is narrowed by
 * parameter and manufacturer. Product cards get an extra menu button that generates parameters
 * from category assignment.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Aplex.Framework;
using Aplex.Framework.Application;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Alvilia.Aplikace.Forms;

namespace Alvilia.Aplikace;

[AXProxy(typeof(HodnotaParametruProduktu))]
public class ChovaniParametruProduktuSolrozo : ChovaniParametruProduktu
{
	[GodFunction]
	public static void SolrozoZkontrolujKlicovaSlova()
	{
		using (var session = SupervisorCore.GetSession())
		{
			// Starts as null so that "ok" is shown when no product mismatches; appending to null
			// treats it as empty.
			string? nevyhovujiciKlicovaSlova = null;
			foreach (var item in session.Query<Produkt>().Where(y => y.HodnotyParametru.Any(x => x.Parametr.Kod == "width" || x.Parametr.Kod == "height" || x.Parametr.Kod == "diameter")))
			{
				var sirkaPneu = item.HodnotyParametru.FirstOrDefault(x => x.Parametr.Kod == "width")?.Hodnota?.Trim();
				var vyskaPneu = item.HodnotyParametru.FirstOrDefault(x => x.Parametr.Kod == "height")?.Hodnota?.Trim();
				var prumerPneu = item.HodnotyParametru.FirstOrDefault(x => x.Parametr.Kod == "diameter")?.Hodnota?.Replace(",", "").Replace(",", "").Trim();
				// Missing values concatenate as empty, e.g. width "205", height "55", diameter
				// "16" give "2055516".
				var klicovaSlova = sirkaPneu + vyskaPneu + prumerPneu;
				// Only the search string is lowercased; the stored keywords are searched as they
				// are.
				if (!string.IsNullOrWhiteSpace(klicovaSlova) && !item.KlicovaSlova.Contains(klicovaSlova.ToLower()))
				{
					nevyhovujiciKlicovaSlova += item.Kod + " | " + klicovaSlova + Environment.NewLine;
				}
			}
			SupervisorCore.ShowDialogMessage(nevyhovujiciKlicovaSlova ?? "ok");
		}
	}




	public override NavigationDecision KamSkocit(DatovyObjekt data, string clen, IAXInteractive vPrvku)
	{
		if (clen == "HodnotaVybrana")
		{
			return new NavigationDecision("HodnotaVybrana", true);
		}
		else
		{
			return base.KamSkocit(data, clen, vPrvku);
		}
	}

	public override void NastavHledacek(HledacekInfo info, IAXInteractive zPrvku, string jakoClen, IAXDataDescription data)
	{
		if (jakoClen == "HodnotaVybrana" && data is HodnotaParametruProduktu hodnota)
		{
			if (hodnota.Parametr != null)
			{
				// Base filter limits choices to values of the same parameter; later conditions are
				// AND-ed onto it.
				info.Criteria = new BinaryOperator("Parametr.Oid", hodnota.Parametr.Oid);
				if (hodnota.Serie != null)
				{
					if (hodnota.Parametr.Kod == "profile")
					{
						info.Criteria &= new BinaryOperator("Vyrobce.Kod", "SOLROZO");
					}
				}
				if (hodnota.Produkt != null)
				{
					if (hodnota.Produkt?.Vyrobce == null)
					{
						// A product without a manufacturer is offered only values that have no
						// manufacturer.
						info.Criteria &= new NullOperator("Vyrobce");
					}
					else if (hodnota.Parametr.Kod == "profile")
					{
						// Type codes 30, 40, 20 and 21 take SOLROZO profiles; other types take
						// their own manufacturer's.
						if (new[] { "30", "40", "20", "21" }.Contains(hodnota.Produkt?.Typ2?.Kod))
						{
							info.Criteria &= new BinaryOperator("Vyrobce.Kod", "SOLROZO");
						}
						else
						{
							info.Criteria &= new BinaryOperator("Vyrobce.Oid", hodnota.Produkt.Vyrobce.Oid);
						}
					}

				}
			}
		}
	}



	public override List<AXMenuItem> DejMenuAkci(IAXInteractive proPrvek)
	{
		var result = base.DejMenuAkci(proPrvek);
		if (proPrvek.Form is FormKarta karta && karta.FocusedDataObject is Produkt)
		{
			var btnPridejParametryKategorie = new AXMenuButton(proPrvek.Form);
			btnPridejParametryKategorie.Caption = "Vygeneruj podle zatřízení do kategorii";
			btnPridejParametryKategorie.ImageName = "Wizard";
			// The product travels in Data so the click handler knows which product to process.
			btnPridejParametryKategorie.Data = karta.FocusedDataObject;
			btnPridejParametryKategorie.Clicked += Button_Clicked;
			btnPridejParametryKategorie.Enabled = !karta.ReadOnly;
			result.Add(btnPridejParametryKategorie);
		}
		return result;
	}

	/// <summary>
	/// Clicks from anything other than a menu item carrying a product are ignored.
	/// </summary>
	void Button_Clicked(object? sender, EventArgs e)
	{
		if (sender is AXMenuItem btn)
		{
			if (btn.Data is Produkt produkt)
			{
				produkt.PridejParametryKategorie();
			}
		}
	}
}
