// Stand-in for a configured Alvilia installation: the sample database that the example and the tests start from.
using Aplex.Framework;
using DevExpress.Xpo;

namespace Alvilia.Aplikace
{
    public static class VzorovaDatabaze
    {
        public static void Napln()
        {
            Session.VymazUloziste();
            SupervisorCore.Zpravy.Clear();
            SupervisorCore.Tisky.Clear();
            AXForm.OtevreneFormy.Clear();
            using var s = new DatovyProstor();

            T Novy<T>(string kod, string nazev = null) where T : Ciselnik
            {
                var objekt = (T)Activator.CreateInstance(typeof(T), s);
                objekt.Kod = kod;
                objekt.Nazev = nazev ?? kod;
                return objekt;
            }

            var parametry = new[] { "profile", "width", "height", "diameter", "season", "tyretype" }.ToDictionary(k => k, k => Novy<ParametrProduktu>(k));
            var solrozo = Novy<Vyrobce>("SOLROZO", "Solrozo");
            var vyrobceKostry = Novy<Vyrobce>("113", "Výrobce koster");
            var typy2 = new[] { ("20", "STP"), ("21", "STPK"), ("30", "KVL"), ("40", "KEX") }.ToDictionary(t => t.Item1, t => Novy<Typ2Produktu>(t.Item1, t.Item2));
            var typ3 = Novy<TypProduktu>("3", "Výrobek");
            var ms = new[] { ("2", SystemovyDruhProduktuEnum.Zbozi), ("3", SystemovyDruhProduktuEnum.Material), ("8", SystemovyDruhProduktuEnum.Sluzba) }
                .ToDictionary(m => m.Item1, m => { var skupina = Novy<MaterialovaSkupina>(m.Item1); skupina.SystemovyDruhProduktu = m.Item2; return skupina; });
            var ks = Novy<Jednotka>("ks");
            var dp = new[] { "01", "20", "80" }.ToDictionary(k => k, k => Novy<DruhPohybuMaterialu>(k));
            Novy<StavVyrobnihoPrikazu>("R", "Rozpracován").SystemovyStav = SystemovyStavVPEnum.Rozpracovan;
            Novy<StavVyrobnihoPrikazu>("H", "Realizován").SystemovyStav = SystemovyStavVPEnum.Realizovano;
            var rok = Novy<UcetniRok>(DateTime.Today.Year.ToString());
            rok.DatumOd = new DateTime(DateTime.Today.Year, 1, 1);
            rok.DatumDo = new DateTime(DateTime.Today.Year, 12, 31);
            foreach (var typ in typeof(Doklad).Assembly.GetTypes().Where(t => typeof(Doklad).IsAssignableFrom(t)))
                Novy<DataInfo>(typ.Name);
            void Rada<T>(string kod, DruhPohybuMaterialu vychoziDP = null) where T : Doklad
            {
                var rada = Novy<RadaDokladu>(kod);
                rada.Rada = kod;
                rada.TypDokladu = s.Vse<DataInfo>(true).First(d => d.Kod == typeof(T).Name);
                rada.UcetniRok = rok;
                rada.VychoziDP = vychoziDP;
            }
            Rada<Prijemka>("PR", dp["01"]);
            Rada<Prijemka>("PRP", dp["20"]);
            Rada<Prijemka>("PS", dp["01"]);
            Rada<VyrobniPrikaz>("VPP");
            Rada<Vydejka>("VYP", dp["80"]);
            Rada<DodaciList>("DL", dp["80"]);
            Rada<FakturaVystavena>("FV");
            var stredisko = Novy<Stredisko>("S1", "Protektorovna");
            stredisko.KodRadyPR = "PR";
            stredisko.KodRadyDL = "DL";
            stredisko.KodRadyFV = "FV";
            var role = Novy<Role>("VYROBA", "Výroba");
            role.Stredisko = stredisko;
            Novy<Uzivatel>("novak", "Jan Novák").Role = role;
            Novy<Sklad>("1", "Výrobní sklad").AnoNe1 = true;
            Novy<Sklad>("2", "Sklad prodejny");
            var cenik = Novy<Cenik>("A", "Prodejní ceník");
            var cenikNaObdobi = new CenikNaObdobi(s) { Cenik = cenik, PlatnyOd = rok.DatumOd, PlatnyDo = rok.DatumDo };
            Novy<Mena>("CZK", "Koruna česká");
            Novy<Firma>("ODB1", "Autodoprava Brno s.r.o.").Ico = "12345678";

            var dezen = new PripustnaHodnotaParametruProduktu(s) { Parametr = parametry["profile"], Hodnota = "DR1", Vyrobce = solrozo };
            Produkt Pneu(string kod, string nazev, string typ2, string materialovaSkupina)
            {
                var produkt = Novy<Produkt>(kod, nazev);
                produkt.Typ2 = typy2[typ2];
                produkt.Typ = typ3;
                produkt.MS = ms[materialovaSkupina];
                produkt.Jednotka = ks;
                produkt.Vyrobce = vyrobceKostry;
                produkt.DalsiCleneni = DalsiCleneniProduktu.SledovaneSeriemi;
                produkt.KlicovaSlova = "31580225";
                foreach (var (parametr, hodnota) in new[] { ("width", "315"), ("height", "80"), ("diameter", "22,5") })
                    produkt.HodnotyParametru.Add(new HodnotaParametruProduktu(s) { Parametr = parametry[parametr], HodnotaText = hodnota });
                return produkt;
            }
            Pneu("40.113.001", "KEX 315/80 R22,5", "40", "3");
            var protektor = Pneu("20.113.001", "315/80 R22,5 DR1", "20", "2");
            protektor.HodnotyParametru.Add(new HodnotaParametruProduktu(s) { Parametr = parametry["profile"], HodnotaVybrana = dezen });
            new CenaProduktu(s) { Produkt = protektor, CenikNaObdobi = cenikNaObdobi, Cena = 8000m };
            foreach (var (kod, nazev) in new[] { ("OPRZ", "Záplata"), ("OPRE", "Extruder"), ("OPRP", "Patka"), ("OPRB", "Bindeguma") })
            {
                var oprava = Novy<Produkt>(kod, nazev);
                oprava.MS = ms["8"];
                oprava.Jednotka = ks;
            }
            s.CommitChanges();
        }
    }
}
