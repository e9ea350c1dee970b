/*
 * Checks that, once a Hostitel-based test runs, SupervisorAlviliaCore.DejChovani returns the
 * listed Chovani type for each entity type, Supervisor.Ulohy holds KartaZakazkyTask, and
 * Supervisor.GodFunkce holds a fixed set of entries.
 */
using Alvilia.Aplikace;

namespace Alvilia.ZalriVel.Testy;

public class StartTests : Hostitel
{
    [Fact]
    public void Modul_se_registruje_v_hostiteli()
    {
        Assert.IsType<ChovaniPrijemkySolrozo>(SupervisorAlviliaCore.DejChovani(typeof(Prijemka)));
        Assert.IsType<ChovaniVyrobniZakazkySolrozo>(SupervisorAlviliaCore.DejChovani(typeof(VyrobniZakazka)));
        Assert.IsType<Data.ChovaniVyrobnihoPrikazuSolrozo>(SupervisorAlviliaCore.DejChovani(typeof(VyrobniPrikaz)));
        Assert.IsType<Data.ChovaniPrevodek>(SupervisorAlviliaCore.DejChovani(typeof(Prevodka)));
        Assert.IsType<ChovaniZakazekSolrozo>(SupervisorAlviliaCore.DejChovani(typeof(ServisniZakazka)));
        Assert.IsType<ChovaniParametruProduktuSolrozo>(SupervisorAlviliaCore.DejChovani(typeof(HodnotaParametruProduktu)));
        Assert.Contains("KartaZakazkyTask", Supervisor.Ulohy.Keys);
        // The exact count of 23 makes this test fail whenever any GodFunkce entry is added or
        // removed, not only when one of the two named keys is missing.
        Assert.Equal(23, Supervisor.GodFunkce.Count);
        Assert.Contains("SolrozoZkontrolujKlicovaSlova", Supervisor.GodFunkce.Keys);
        Assert.Contains("OpravZlosyny2", Supervisor.GodFunkce.Keys);
    }
}
