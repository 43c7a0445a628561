/*
 * Terrain queries that founding, raids and pathing call, so the same logic can run against the
 * game world or a headless simulation. Implementations judge a site's playability and biome,
 * report whether it is already claimed, and decide whether a leg between two points counts as a
 * gentle causeway.
 */
namespace LivingFactions.Core
{
    /// <summary>
    /// Terrain queries, abstracted so a headless simulation
    /// can drive founding and raids without the game.
    /// </summary>
    public interface IWorldQuery
    {
        float WorldRadius { get; }
        /// <summary>False = submerged or out of play -- reject the site.</summary>
        bool ProbeSite(Vec2 pos, float radius, out Core.Biome biome);
        /// <summary>Already spoken for by a faction (settlement ring) or a
        /// placed claim banner's fence.</summary>
        bool IsReserved(Vec2 pos, float radius);
        /// <summary>The gentle causeway local paths may use over land the
        /// path scan otherwise rules sealed: <paramref name="lenient"/> admits
        /// mountain crossings and swamp channels -- for guests (neutral
        /// causeways they allow), never war routes.</summary>
        bool GentleWay(Vec2 from, Vec2 to, bool lenient);
    }
}
