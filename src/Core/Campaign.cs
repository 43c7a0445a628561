/*
 * Plain data records for a faction's campaign against a target and the squads its allies add; they
 * hold no logic of their own.
 */
using System.Collections.Generic;

namespace LivingFactions.Core
{
    /// <summary>
    /// An ongoing campaign of a faction against a target, tracked through its stages.
    /// </summary>
    public class Campaign
    {
        public int Id;
        public int FactionId;
        public int EnemyId;
        public int HomeId;
        public int TargetId;
        public CampaignStage Stage;
        /// <summary>
        /// Day the current stage began, kept apart from BegunDay, the day the whole campaign began.
        /// </summary>
        public double StageSinceDay;
        public double BegunDay;
        public int CampId;
        /// <summary>
        /// Count of tries at the target so far.
        /// </summary>
        public int Attempts;
        public int SquadId;
        public int CounterSquadId;
        public float EnemyEstimate = -1;   // -1 until measured
        public double CounterDay = -1;     // -1 until then
        public bool Countered;
        public List<AllyShare> Allies = new List<AllyShare>(); // ally contributions
        public string Why;           // why the campaign was undertaken
    }

    public class AllyShare
    {
        /// <summary>
        /// The squad an ally sent, and how many men it brings.
        /// </summary>
        public int SquadId;
        public float Men;
    }
}
