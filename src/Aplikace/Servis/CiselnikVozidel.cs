/*
 * Registers a task captioned "Vozidla" that opens a generic code-list form for Vozidlo records.
 */
using Aplex.Framework;
using Alvilia.Aplikace.Forms;
namespace Alvilia.Aplikace;
public class CiselnikVozidel : Uloha
{
    public CiselnikVozidel()
        : base()
    {
        Caption = "Vozidla";
   }

    protected override object GetFormInternal()
    {
        return new FormCiselnik<Vozidlo>(this);
    }
}
