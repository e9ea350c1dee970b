/*
 * Defines a task named KartaZakazkyTask with the caption "Zakázka", whose form is a new
 * KartaZakazkySolrozoForm bound to the task.
 */
using Aplex.Framework;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;

namespace Alvilia.Aplikace;

public class KartaZakazkyTask : Uloha
{
    public KartaZakazkyTask()
        : base()
    {
        Name = "KartaZakazkyTask";
        Caption = "Zakázka";
    }

    protected override AXForm GetFormInternal()
    {
        return new KartaZakazkySolrozoForm(this);
    }
}
