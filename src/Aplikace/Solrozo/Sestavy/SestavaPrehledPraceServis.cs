/*
 * Task with a fixed caption that supplies its form by building a new one on request.
 */
namespace Alvilia.Aplikace.Solrozo.Sestavy
{
    public class SestavaPrehledPraceServis : Uloha
    {
        public SestavaPrehledPraceServis()
        {
            Caption = "Servisní práce";
        }

        protected override object GetFormInternal()
        {
            // Each call returns a fresh form instance; nothing is cached here.
            return new FormSestavaPrehledPraceServis();
        }
    }
}
