/*
 * Task captioned "Zahájení výroby" that creates FormNovyVPnaProtektor without passing itself to
 * the form.
 */
using DevExpress.Data.Filtering;
using Aplex.Framework.Application;

namespace Alvilia.Aplikace
{
    public class UlohaNovyVPnaProtektor : Uloha
    {
        public UlohaNovyVPnaProtektor()
        {
            Caption = "Zahájení výroby";
        }

        protected override object GetFormInternal()
        {
            return new FormNovyVPnaProtektor();
        }
    }
}
