/*
 * Holds three static maintenance routines. Each one opens its own DatovyProstor, queries and
 * changes data, and commits. On any exception it rolls back and shows the message through
 * SupervisorCore.ShowDialogMessage instead of the success text. The first routine finds delivery
 * notes from the fourth quarter of 2017 that carry a movement with DP code "80", logs the receipts
 * linked to them and deletes those links. The other two routines fill in missing Vyrobce
 * references: one on products and one on the selected "profile" parameter values. The routines
 * share no state and need no calling order.
 */
namespace Alvilia.ZalriVel;

using Aplex.Framework;
using DevExpress.Xpo;
using Alvilia.Aplikace;
using System;
using System.Collections.ObjectModel;
using System.Linq;

public partial class BLSolrozo
{
	/// <summary>
	/// Builds one KontrolaVazeb row for each distinct receipt number linked to a qualifying
	/// delivery note, writes all rows to two log files, then deletes the links behind the rows that
	/// carry a linked receipt number.
	/// </summary>
	[GodFunction]
	public static void OpravaPrevodekSolrozo()
	{
		using (DatovyProstor prostor = new DatovyProstor())
		{

			DateTime datumOd = new DateTime(2017, 10, 1);
			DateTime datumDo = new DateTime(2017, 12, 31);
			String logOk = "";
			String logChyba = "";
			String UserInfo = "";

			Collection<KontrolaVazeb> kontrolaDokladu = new Collection<KontrolaVazeb>();

			try
			{

				// A delivery note qualifies when at least one of its product movements has DP code
				// "80". The projection keeps only the Oid, number and CiziID used later.
				var vydejky = (from x in prostor.Query<DodaciList>()
							   where
							   x.Datum >= datumOd
							   && x.Datum <= datumDo
							   && x.PohybyProduktu.Any(y => y.DP.Kod == "80")
							   select new { oid = x.Oid, cislo = x.Cislo, cizidi = x.CiziID });

				foreach (var item in vydejky)
				{
					Boolean OK = false;

					var vazeb1 = from x in prostor.Query<VazbaRadkuPrevodky>()
								 where x.Vydej.Doklad.Oid == item.oid
								 select x;

					// Grouping by receipt number merges links that point to the same receipt:
					// three link rows to receipt 12 give one key, 12, and so one check row.
					var grolist = from y in vazeb1
								  group y by y.Prijem.Doklad.Cislo;

					foreach (Int64 cisloPrijemky in from x in grolist
										  select x.Key)
					{
						KontrolaVazeb row = new KontrolaVazeb();
						row.VydejkaOid = item.oid;
						row.VydejkaCislo = item.cislo;
						row.VydejkaGT = item.cizidi;
						row.VydejPrijemkaZVazby = (Int32)cisloPrijemky;

						OK = true;

						kontrolaDokladu.Add(row);
					}

					// The HS_Obj lookup runs only when no link was found and CiziID is not blank.
					// Any matching receipt sets OK, so the default row below is skipped for that
					// delivery note.
					if(!OK && !string.IsNullOrWhiteSpace(item.cizidi))
					{
						var prijemkyZHS = from x in prostor.Query<Prijemka>()
								 where x.HS_Obj == item.cizidi
								 select x;

						foreach(var p in prijemkyZHS)
						{
							KontrolaVazeb row = new KontrolaVazeb();
							row.VydejkaOid = item.oid;
							row.VydejkaCislo = item.cislo;
							row.VydejkaGT = item.cizidi;
							row.VydejPrijemkaZHS = p.Cislo;
							OK = true;
						}
					}

					// A delivery note with neither a link nor an HS_Obj match still gets one row
					// with no receipt numbers set, which sends it to the error log.
					if (!OK)
					{
						KontrolaVazeb row = new KontrolaVazeb();
						row.VydejkaOid = item.oid;
						row.VydejkaCislo = item.cislo;
						row.VydejkaGT = item.cizidi;
						kontrolaDokladu.Add(row);
					}

				}

				// Rows whose linked receipt number is positive go to the OK log. All other rows go
				// to the error log with the delivery number and CiziID.
				foreach(KontrolaVazeb kont in kontrolaDokladu)
				{
					if(kont.VydejPrijemkaZVazby > 0)
					{
						logOk = logOk + String.Format("VY {0} PRzVAZBY {1}  PRzHSOBJ{2}", kont.VydejkaCislo, kont.VydejPrijemkaZVazby, kont.VydejPrijemkaZHS) + Environment.NewLine;
					}
					else
					{
						logChyba = logChyba + String.Format("VY {0} GT {1}", kont.VydejkaCislo, kont.VydejkaGT) + Environment.NewLine;
					}
				}

				System.IO.File.WriteAllText(@"c:\zrus\VydejkyOK.txt", logOk);
				System.IO.File.WriteAllText(@"c:\zrus\VydejkyCHYBA.txt", logChyba);

				// For each row with a linked receipt, every link between that delivery note and
				// that receipt number is deleted, and the deletions are committed once per row.
				var kont2Delete = from x in kontrolaDokladu where x.VydejPrijemkaZVazby > 0 select x;
				foreach(KontrolaVazeb kont in kont2Delete)
				{

					var vazby2delete = from x in prostor.Query<VazbaRadkuPrevodky>()
									   where x.Vydej.Doklad.Oid == kont.VydejkaOid && x.Prijem.Doklad.Cislo == kont.VydejPrijemkaZVazby
									   select x;

					foreach(VazbaRadkuPrevodky vaz in vazby2delete)
						vaz.Delete();

					prostor.CommitChanges();
				}

			}
			catch (System.Exception ex)
			{
				prostor.RollbackTransaction();
				UserInfo = UserInfo + Environment.NewLine + ex.Message + Environment.NewLine;
			}



			if (!String.IsNullOrEmpty(UserInfo))
			{
				SupervisorCore.ShowDialogMessage(UserInfo);
				return;
			}

			SupervisorCore.ShowDialogMessage("OK");

		}
	}

	/// <summary>
	/// Assigns a manufacturer to products that have none and counts matched (OK) and unmatched
	/// (CHYBA) products.
	/// </summary>
	[GodFunction]
	public static void DoplnVyrobceNaKarty()
	{
		using (DatovyProstor prostor = new DatovyProstor())
		{
			String UserInfo = "";

			int OK = 0;
			int CHYBA = 0;

			try
			{

				XPCollection<Vyrobce> vyrobci = new XPCollection<Vyrobce>(prostor, true);

				// Only codes of at least six characters are selected, so the Substring(3, 3) call
				// below stays within the string.
				var produkty = from x in prostor.Query<Produkt>()
							   where 
							   ((x.Kod.Length >= 6) && (x.Kod.Substring(0,3) == "20." || x.Kod.Substring(0, 3) == "21." || x.Kod.Substring(0, 3) == "30." || x.Kod.Substring(0, 3) == "40.")) && x.Vyrobce == null
							   select x;

				foreach(Produkt p in produkty)
				{
					// For code "20.ABC123" the key is "ABC", which is matched against Kod in the
					// preloaded Vyrobce collection. A miss or a blank key leaves Vyrobce null and
					// counts as CHYBA.
					String firmaId = p.Kod.Substring(3, 3);

					if (!String.IsNullOrWhiteSpace(firmaId))
					{
						p.Vyrobce = vyrobci.FirstOrDefault(x => x.Kod == firmaId);
					}

					if (p.Vyrobce != null)
						OK = OK + 1;
					else
						CHYBA = CHYBA + 1;
				}

				// A single commit after the loop saves all assignments together.
				prostor.CommitChanges();

			}
			catch (System.Exception ex)
			{
				prostor.RollbackTransaction();
				UserInfo = UserInfo + ex.Message + Environment.NewLine;
			}

			if (!String.IsNullOrEmpty(UserInfo))
			{
				SupervisorCore.ShowDialogMessage(UserInfo);
				return;
			}

			SupervisorCore.ShowDialogMessage(String.Format("OK {0} Chyba {1}", OK, CHYBA));
		}
	}

	[GodFunction]
	public static void DoplnVyrobceNaDezenProtektory()
	{
		using (DatovyProstor prostor = new DatovyProstor())
		{
			String UserInfo = "";

			int OK = 0;
			int CHYBA = 0;

			try
			{

				XPCollection<PripustnaHodnotaParametruProduktu> pripustneHodnoty = new XPCollection<PripustnaHodnotaParametruProduktu>(prostor, true);

				// If the "profile" parameter or the "SOLROZO" manufacturer is missing, the method
				// sets a message and changes nothing.
				Int32? DezenOid = prostor.Query<ParametrProduktu>().FirstOrDefault(x => x.Kod == "profile")?.Oid;

				if (!DezenOid.HasValue)
				{
					UserInfo = "Nenalezen parametr kod=profile";
				}
				else
				{

					Vyrobce v = prostor.Query<Vyrobce>().FirstOrDefault(x => x.Kod == "SOLROZO");
					if (v == null)
					{
						UserInfo = "Nenalezen vyrobce kod=SOLROZO";
					}
					else
					{

						var produkty = from x in prostor.Query<Produkt>()
									   where
									   (x.Kod.Substring(0, 3) == "20." || x.Kod.Substring(0, 3) == "21.")
									   select x;

						foreach (Produkt p in produkty)
						{
							// Takes the selected value of the product's first "profile" parameter
							// entry. OK counts only values that had no manufacturer before; CHYBA
							// is never incremented here.
							PripustnaHodnotaParametruProduktu PHP = p.HodnotyParametru.FirstOrDefault(x => x.Parametr.Oid == DezenOid)?.HodnotaVybrana;
							if (PHP != null)
							{
								if(PHP.Vyrobce == null)
								{
									PHP.Vyrobce = v;
									OK++;
								}
							}
						}

						prostor.CommitChanges();

					}

				}

			}
			catch (System.Exception ex)
			{
				prostor.RollbackTransaction();
				UserInfo = UserInfo + ex.Message + Environment.NewLine;
			}

			if (!String.IsNullOrEmpty(UserInfo))
			{
				SupervisorCore.ShowDialogMessage(UserInfo);
				return;
			}

			SupervisorCore.ShowDialogMessage(String.Format("OK {0} Chyba {1}", OK, CHYBA));
		}
	}


}
