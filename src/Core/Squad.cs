/*
 * One moving band of a faction, tied by id to its faction, home settlement, campaign and target,
 * carrying people, supplies and cargo as it travels from Pos toward Target.
 */
namespace LivingFactions.Core
{
    /// <summary>
    /// A body of a faction moving across the world.
    /// </summary>
    public class Squad
    {
        public int Id;
        public SquadKind Kind;
        public SquadState State;
        public int FactionId;

        // Which campaign this squad belongs to.
        public int CampaignId;

        // The settlement that raised it.
        public int HomeId;

        // Where it's headed (Settlement id), or 0 for wandering kinds.
        public int TargetSettlementId;

        // Where it is, and where it's headed.
        public Vec2 Pos;
        public Vec2 Target;

        public Biome TargetBiome;
        /// <summary>
        /// Men counts everyone and Soldiers is the fighting part, so Men 30 with Soldiers 12 means
        /// 18 civilians.
        /// </summary>
        public float Men;        // total people, soldiers + civilians
        public float Soldiers;   // of those, fighters
        public float Supplies;
        public Res Goal;
        public double StateSinceDay;
        public double ReadyDay;
        public bool Civilians;
        public bool Carrier;
        public float[] Cargo = new float[5];

        public float StartMen;
        public float Gear;
    }
}
