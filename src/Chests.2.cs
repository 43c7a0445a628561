/*
 * Mirrors settlement-built chests against the simulation's stock and lets player-made chests sell
 * to nearby settlements. A Harmony postfix on Container.Awake adds every container to a shared
 * list, and Update runs every four seconds on the simulation host. It groups the chests this peer
 * owns by settlement and building. Storehouse crates are sorted by position, given a role in that
 * order, and then synced both ways with the stock; chests in other buildings are filled once and
 * watched for losses. Each chest keeps its last item count in its ZDO so the next pass can tell
 * what a player took or added.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Keeps chest containers built by a settlement in step with its economy.
    /// Storehouses are the market, with a crate per role. Whatever you take from or add to a
    /// crate changes the settlement's stock. Any other settlement building gets a personal
    /// chest you can raid, and the faction notices.
    /// </summary>
    internal static class Chests
    {
        // Crate roles: 0 = Wood+Stone, 1 = Food, 2 = Metal+Coins.
        private static readonly int[] HashCount = new int[] { StringExtensionMethods.GetStableHashCode("lf_n0"), StringExtensionMethods.GetStableHashCode("lf_n1") };
        /// <summary>
        /// Set once a market crate has a stored baseline, so its first sync restocks without
        /// booking anything.
        /// </summary>
        private static readonly int HashCountSet = StringExtensionMethods.GetStableHashCode("lf_nset");
        /// <summary>
        /// Marks a personal chest as already filled so it is filled only once.
        /// </summary>
        private static readonly int HashFilled = StringExtensionMethods.GetStableHashCode("lf_filled");
        /// <summary>
        /// Indexed by role, in the order the sorted storehouse crates are assigned.
        /// </summary>
        private static readonly Res[][] StoreRoles = { new[] { Res.Wood, Res.Stone }, new[] { Res.Food }, new[] { Res.Metal, Res.Coins } };
        /// <summary>
        /// Indexed by the Res value cast to int, and caps how many items a market crate holds.
        /// </summary>
        private static readonly int[] StoreCaps = { 100, 100, 40, 30, 200 };

        /// <summary>
        /// Holds every container that has woken, including players' own chests; destroyed entries
        /// are pruned in Update.
        /// </summary>
        private static readonly List<Container> All = new List<Container>();
        private static float _next;
        private static float _nextPlayerChests;

        public static void Register(Container container)
        {
            // Called from the Awake postfix for every container, so no duplicate check is needed.
            All.Add(container);
        }

        public static void Reset()
        {
            // Clears stale Unity references when the world changes, since All is static.
            All.Clear();
        }

        public static void Update()
        {
            // Runs at most once every four seconds, and only on the simulation host with chests
            // enabled.
            if (!SimHost.Active || Time.time < _next || !ModConfig.ChestsOn.Value) return;
            _next = Time.time + 4f;

            // Only chests this peer owns may be rewritten.
            var crates = new Dictionary<long, List<Container>>();
            // Iterates backwards so RemoveAt does not skip the element after a removed one; a
            // Unity-destroyed container compares equal to null.
            for (int index = All.Count - 1; index >= 0; index--)
            {
                Container container = All[index];
                if (container == null) { All.RemoveAt(index); continue; }
                ZNetView view = container.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                // A settlement id of 0 means the chest was not built by a settlement.
                int settlementId = view.GetZDO().GetInt(Materializer.HashSettlement, 0);
                if (settlementId == 0) continue;
                // Packs both ids into one key, with the settlement in the high 32 bits; the uint
                // cast stops a negative building id from sign-extending over them. For example,
                // settlement 3 and building 7 give (3 << 32) | 7.
                long key = ((long)settlementId << 32) | (uint)view.GetZDO().GetInt(Materializer.HashBuilding, 0);
                List<Container> list;
                if (!crates.TryGetValue(key, out list)) { list = new List<Container>(); crates[key] = list; }
                list.Add(container);
            }

            // Player-made chests sell to nearby settlements every twenty seconds.
            if (ModConfig.TradeOn.Value && Time.time >= _nextPlayerChests)
            {
                _nextPlayerChests = Time.time + 20f;
                TradeWithPlayerChests();
            }

            foreach (KeyValuePair<long, List<Container>> entry in crates)
            {
                Settlement settlement = SimHost.Sim.State.GetSettlement((int)(entry.Key >> 32));
                if (settlement == null) continue;
                // The mask recovers the low 32 bits, and the cast back to int restores a negative
                // building id.
                int buildingId = (int)(entry.Key & 0xFFFFFFFF);
                Building building = null;
                foreach (Building found in settlement.Buildings)
                {
                    if (found.Id == buildingId) building = found;
                }
                if (building == null) continue;
                if (building.Kind == BuildingKind.Storehouse)
                {
                    // Sorts crates by a fixed position key so the same crate gets the same role on
                    // every pass and every peer. Only the first three crates get a role; any extra
                    // ones are left alone.
                    entry.Value.Sort((x, y) => Order(x).CompareTo(Order(y)));
                    for (int role = 0; role < entry.Value.Count && role < StoreRoles.Length; role++)
                        SyncStore(settlement, entry.Value[role], StoreRoles[role]);
                }
                else
                {
                    foreach (Container container in entry.Value) SyncPersonal(settlement, building, container);
                }
            }
        }

        /// <summary>
        /// Player-made chests near a settlement sell their goods to it for coin.
        /// Chests built by a settlement are left out.
        /// </summary>
        private static void TradeWithPlayerChests()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            GameObject coin = ObjectDB.instance.GetItemPrefab("Coins");

            // Chests count as player-made only if they have a creator and no settlement id;
            // settlement chests are synced in Update instead.
            foreach (Container container in All)
            {
                if (container == null || container.IsInUse()) continue;
                ZNetView view = container.GetComponent<ZNetView>();
                Piece piece = container.GetComponent<Piece>();
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                if (piece == null || piece.GetCreator() == 0) continue;
                if (view.GetZDO().GetInt(Materializer.HashSettlement, 0) != 0) continue; // ours sync in Update()

                Settlement near = null;
                foreach (Settlement candidate in SimHost.Sim.State.Settlements)
                {
                    if (candidate.Destroyed) continue;
                    // The radius is taken from RingRadius at index RingsByTier[tier] - 1, with an
                    // 8 m margin. The first settlement in list order that is in range gets the
                    // trade.
                    float ring = Defs.RingRadius[Defs.RingsByTier[(int)candidate.Tier] - 1] + 8f;
                    if (Utils.DistanceXZ(container.transform.position, new Vector3(candidate.Pos.X, 0f, candidate.Pos.Z)) <= ring) { near = candidate; break; }
                }
                if (near == null) continue;
                Faction faction = SimHost.Sim.State.GetFaction(near.FactionId);
                if (faction == null) continue;
                if (!SimHost.Sim.WillTrade(faction, player.GetPlayerID())) continue;

                Inventory inv = container.GetInventory();
                int paid = 0;
                // Iterates over a copy because RemoveItem changes the inventory's list during the
                // loop.
                foreach (ItemDrop.ItemData item in inv.GetAllItems().ToArray()) // copy: we mutate
                {
                    if (!Items.TryValue(item, out Res res, out float units) || res == Res.Coins) continue;
                    // Sells at most 20 of each stack per pass, worth at least one unit. For
                    // example, 30 items at 0.5 units each sell 20 for 10 units, and the other 10
                    // wait for a later pass.
                    int amount = Mathf.Min(item.m_stack, 20);
                    int earned = Net.PlayerSell(near, res, Mathf.Max(1, Mathf.RoundToInt(amount * units)), player.GetPlayerID());
                    // If the settlement pays nothing, the items stay in the chest.
                    if (earned <= 0) continue;
                    inv.RemoveItem(item, amount);
                    paid += earned;
                }
                if (paid <= 0) continue;
                // Pays the coins into the chest, or drops them as a stack just above it when they
                // do not fit.
                if (coin != null && inv.CanAddItem(coin, paid)) inv.AddItem(coin, paid);
                else if (coin != null) UnityEngine.Object.Instantiate(coin, container.transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>().SetStack(paid);
                if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Texts.Get("msg_chest_trade", Texts.Name(near.Name), paid));
            }
        }

        private static float Order(Container container)
        {
            Vector3 pos = container.transform.position;
            // For example, a crate at (10, 0) scores 13.7 and one at (0, 10) scores 10. The second
            // crate sorts first and takes role 0.
            return pos.x * 1.37f + pos.z;
        }

        private static string SharedName(GameObject prefab)
        {
            // The shared name is the key that CountItems and RemoveItem match on.
            return prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }

        /// <summary>Keeps a market crate at a quarter of the settlement's stock and books what players took or added.</summary>
        private static void SyncStore(Settlement settlement, Container chest, Res[] goods)
        {
            // Skips crates a player has open, so their contents are never rewritten mid-use.
            if (chest.IsInUse()) return;
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            Inventory inv = chest.GetInventory();
            bool seeded = zdo.GetBool(HashCountSet);
            for (int index = 0; index < goods.Length; index++)
            {
                Res res = goods[index];
                // Resolves which prefab stands for this good and how many stock units one item is
                // worth.
                GameObject sellPrefab = ObjectDB.instance.GetItemPrefab(Items.SalePrefab(res, settlement, out float unitsPerItem));
                if (sellPrefab == null) continue;
                string shared = SharedName(sellPrefab);
                int now = inv.CountItems(shared);
                // Books any change before restocking, since the restock would overwrite it. For
                // example, a baseline of 10, a count of 7 and 2 units per item book 6 units as
                // taken.
                if (seeded)
                {
                    int before = zdo.GetInt(HashCount[index]);
                    if (now < before) Taken(settlement, res, (before - now) * unitsPerItem);
                    else if (now > before) Given(settlement, res, (now - before) * unitsPerItem);
                }
                // The target is a quarter of the stock in items, capped per good. For example, 80
                // stock at 2 units per item gives 10. A destroyed settlement keeps the current
                // count, so nothing is added or removed.
                int target = settlement.Destroyed ? now : Mathf.Min(StoreCaps[(int)res], Mathf.FloorToInt(settlement.Stock[(int)res] * 0.25f / unitsPerItem));
                if (target > now) inv.AddItem(sellPrefab, target - now);
                else if (target < now) inv.RemoveItem(shared, now - target);
                // Stores the count after restocking, so the next pass compares against what the
                // sync left.
                zdo.Set(HashCount[index], inv.CountItems(shared));
            }
            zdo.Set(HashCountSet, true);
        }

        /// <summary>A personal chest is filled once; the faction notices losses.</summary>
        private static void SyncPersonal(Settlement settlement, Building building, Container chest)
        {
            if (chest.IsInUse()) return;
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            Inventory inv = chest.GetInventory();
            if (!zdo.GetBool(HashFilled))
            {
                // Sets the flag before filling, so a later pass never fills the chest again.
                zdo.Set(HashFilled, true);
                FillPersonal(settlement, building, inv);
                // Records the filled total as the baseline; only later decreases are booked.
                zdo.Set(HashCount[0], Total(inv));
                return;
            }
            int now = Total(inv);
            int before = zdo.GetInt(HashCount[0]);
            // Each missing item, whatever it is, is booked as 2 units of coin. For example, 5
            // missing items remove 10.
            if (now < before) Taken(settlement, Res.Coins, (before - now) * 2f);
            zdo.Set(HashCount[0], now);
        }

        private static int Total(Inventory inv)
        {
            int total = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems()) total += item.m_stack;
            return total;
        }

        private static void FillPersonal(Settlement settlement, Building building, Inventory inv)
        {
            // Seeds from the settlement and building, so a chest gets the same contents every
            // time. Reordering the rnd calls below changes every chest's contents.
            System.Random rnd = new System.Random(settlement.Seed * 31 + building.Id);
            int tier = (int)settlement.Tier;
            Add(inv, "Coins", rnd.Next(4, 14) * (1 + tier));
            Add(inv, Pick(rnd, "CookedMeat", "Raspberry", "Honey", "CookedDeerMeat", "Mushroom"), rnd.Next(2, 6));
            Add(inv, Pick(rnd, "LeatherScraps", "DeerHide", "Flint", "Resin", "Feathers"), rnd.Next(2, 8));
            // The Tier comparisons use the enum's int order, so higher tiers unlock the later
            // extras.
            if (rnd.Next(100) < 60) Add(inv, tier >= (int)Tier.Camp ? "ArrowFlint" : "ArrowWood", rnd.Next(8, 21));
            if (tier >= (int)Tier.Camp && rnd.Next(100) < 50) Add(inv, Pick(rnd, "Bronze", "Copper", "Tin"), rnd.Next(1, 4));
            if (tier >= (int)Tier.Hold && rnd.Next(100) < 50) Add(inv, Pick(rnd, "Iron", "Amber", "AmberPearl"), rnd.Next(1, 3));
            if (building.Kind == BuildingKind.GreatHall) Add(inv, Pick(rnd, "Ruby", "AmberPearl", "SilverNecklace"), rnd.Next(1, 3));
        }

        private static string Pick(System.Random rnd, params string[] options)
        {
            return options[rnd.Next(options.Length)];
        }

        private static void Add(Inventory inv, string prefabName, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            // Skips prefabs ObjectDB does not know and amounts that are not positive.
            if (prefab != null && amount > 0) inv.AddItem(prefab, amount);
        }

        /// <summary>
        /// A player took items from a chest: the stock drops, and the faction may count it as theft.
        /// </summary>
        private static void Taken(Settlement settlement, Res res, float units)
        {
            if (res != Res.Coins || units > 0)
                Net.AddStock(settlement, res, -units);
            // Treats the local player as the one who took the items, since syncs run only on the
            // peer that owns the chest.
            Player thief = Player.m_localPlayer;
            Faction faction = SimHost.Sim.State.GetFaction(settlement.FactionId);
            // A destroyed settlement still loses stock, but no theft is charged.
            if (thief == null || faction == null || settlement.Destroyed) return;
            Net.NamePlayer(faction, thief.GetPlayerID(), thief.GetPlayerName());
            // The theft is valued in coin at units times the good's CoinValue. The message is
            // shown only when PlayerStole returns true.
            if (Net.PlayerStole(faction, thief.GetPlayerID(), units * Balance.CoinValue[(int)res]) && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Texts.Get("msg_theft", Texts.Name(settlement.Name)));
            }
        }

        /// <summary>A player deposited into a market crate: it is booked as their gift.</summary>
        private static void Given(Settlement settlement, Res res, float units)
        {
            Player giver = Player.m_localPlayer;
            // With no local player there is nobody to credit, so the goods go straight into stock.
            if (giver == null) { Net.AddStock(settlement, res, units); return; }
            Net.PlayerGift(settlement, giver.GetPlayerID(), res, units);
        }

        /// <summary>
        /// Builds a debug listing with one line per loaded settlement chest, as
        /// "s&lt;settlement&gt; b&lt;building&gt;:" followed by prefab x stack pairs.
        /// </summary>
        public static string Describe()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Container container in All)
            {
                if (container == null) continue;
                ZNetView view = container.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                if (view.GetZDO().GetInt(Materializer.HashSettlement, 0) == 0) continue;
                sb.Append("s" + view.GetZDO().GetInt(Materializer.HashSettlement, 0) + " b" + view.GetZDO().GetInt(Materializer.HashBuilding, 0) + ":");
                foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
                    sb.Append(" " + item.m_dropPrefab.name + "x" + item.m_stack);
                sb.AppendLine();
            }
            // The trim drops the final line break, and a fixed message stands in for an empty
            // result.
            return sb.Length > 0 ? sb.ToString().TrimEnd() : "no settlement chests loaded";
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            // Registers every container at spawn, so Update and the player trade can reach it
            // later.
            Chests.Register(__instance);
        }
    }
}
