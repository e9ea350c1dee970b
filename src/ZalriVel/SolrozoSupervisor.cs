/*
 * Returns the base supervisor's assembly list with two more assemblies placed at its front.
 */
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
namespace Alvilia.ZalriVel
{
    public class SolrozoSupervisor : Aplikace.SupervisorAlviliaCore
    {
        public override IList<Assembly> GetAssemblies()
        {
            // Union drops duplicates and keeps first occurrences, so these two lead and appear
            // only once.
            return new[]{typeof(Aplikace.ServisniZakazkaSolrozoValidace).Assembly,typeof(SolrozoSupervisor).Assembly}.Union(base.GetAssemblies()).ToList();
        }
    }
}
