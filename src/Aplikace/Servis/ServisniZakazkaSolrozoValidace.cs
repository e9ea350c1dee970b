/*
 * Declares ServisniZakazkaSolrozoValidace as a public class in Alvilia.Aplikace with no members.
 */
namespace Alvilia.Aplikace;

public class ServisniZakazkaSolrozoValidace
{
}
