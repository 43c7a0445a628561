/*
 * Role and job labels given to faction NPCs; plain enums with no logic.
 */
namespace LivingFactions
{
    internal enum NpcRole { Villager, Guard, Chief, Raider, Mercenary, Trader,
                            Escort, Squad, Envoy }
    internal enum Job { Woodcutter, Stonecutter, Farmer }
}
