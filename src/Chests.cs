/*
 * Keeps chests in faction buildings in step with a settlement simulation, and buys from players'
 * own chests nearby. Every container joins one shared list on Awake. Update runs on the simulation
 * host every four seconds and groups the chests this machine owns by settlement and building. It
 * then syncs storehouse chests as shelves and other chests as worker caches. Each sync compares
 * the chest with counts stored on its ZDO and turns any difference into stock, credit or theft
 * only when MarkOpened flagged the chest since the last pass; it then restocks and writes new
 * counts. Deliver lets carriers add goods while keeping those counts in step.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    // Living containers. A faction building's chest is stocked from the faction:
    // a storehouse's chests hold that settlement's goods near their sale price,
    // a worked building's own chest holds a worker's small personal cache.
    // What a player puts in becomes the settlement's stock, what is taken out
    // is charged, and a player's own chests near a settlement are bought from.
    internal static class Chests
    {
        /// <summary>
        /// Set once a worker's chest has been given its starting cache, so FillPersonal runs only
        /// once for that chest.
        /// </summary>
        static readonly int HashFilled = "lf_filled".GetStableHashCode();
        /// <summary>
        /// Last recorded count for each shelf good, indexed by the good's place in its role; a role
        /// holds at most two goods, hence two slots. A worker's chest keeps its total item count in
        /// slot 0.
        /// </summary>
        static readonly int[] HashCount = { "lf_n0".GetStableHashCode(), "lf_n1".GetStableHashCode() };
        /// <summary>
        /// Written after a storehouse chest's first sync. Until then there is no baseline, so the
        /// first pass only stocks the chest and records its counts.
        /// </summary>
        static readonly int HashCountSet = "lf_nset".GetStableHashCode();
        /// <summary>
        /// Every registered container, player-built ones included. Destroyed entries compare equal
        /// to null and are pruned in Update.
        /// </summary>
        static readonly List<Container> All = new List<Container>();

        // a storehouse's chests take on roles in order
        static readonly Res[][] StoreRoles =
        {
            new[] { Res.Wood, Res.Stone },
            new[] { Res.Food },
            new[] { Res.Metal, Res.Coins }
        };
        /// <summary>
        /// Ceiling on the free share of a shelf for each good, indexed by the good's numeric Res
        /// value.
        /// </summary>
        static readonly int[] StoreCaps = { 100, 100, 40, 30, 200 };
        /// <summary>
        /// Chests marked by MarkOpened on this machine. The stored time is never read, and the next
        /// sync of that chest consumes the entry.
        /// </summary>
        static readonly Dictionary<ZDOID, float> OpenedHere = new Dictionary<ZDOID, float>();

        // extra shelf stock per good, above the free share; `hauled` keeps a
        // storehouse's carriers' own deliveries separate from the shelf count
        static readonly int[] HashExtra = { "lf_x0".GetStableHashCode(), "lf_x1".GetStableHashCode() };
        /// <summary>
        /// Stored as "prefab=count;..." text written by Join and read by Parse.
        /// </summary>
        static readonly int HashHauled = "lf_haul".GetStableHashCode();
        /// <summary>
        /// A worker chest's item counts by name from its last sync, in the same text form; an empty
        /// string means none has been written.
        /// </summary>
        static readonly int HashSnap = "lf_snap".GetStableHashCode();
        /// <summary>
        /// Units of each item put into a worker's chest while watched, which may come back out
        /// uncharged. Unlike RecentGifts, this has no time limit.
        /// </summary>
        static readonly int HashLeft = "lf_left".GetStableHashCode();
        /// <summary>
        /// Keyed by chest id and good: x holds the units given, y the credit received and z the
        /// time of the latest gift. It lives in memory only, so Reset drops it.
        /// </summary>
        static readonly Dictionary<string, Vector3> RecentGifts = new Dictionary<string, Vector3>();
        const float MostShown = 0.5f;  // a storehouse displays no more than this stake in any one good
        const float TakeBackSeconds = 600f;  // a bag you hand over and take back within this is returned as lent

        public static void Register(Container container) => All.Add(container);

        /// <summary>
        /// Clears the shared collections; the two timers keep their values.
        /// </summary>
        public static void Reset()
        {
            All.Clear();
            OpenedHere.Clear();
            RecentGifts.Clear();
        }

        static float _next;
        static float _nextPlayerChests;

        public static void Update()
        {
            // Only the simulation host syncs, at most every four seconds, and only while chests
            // are enabled.
            if (!SimHost.Active || Time.time < _next || !ModConfig.ChestsOn.Value) return;
            _next = Time.time + 4f;
            var byBuilding = new Dictionary<long, List<Container>>();
            // Walks backwards so that RemoveAt does not skip the entry after a removed one.
            for (var i = All.Count - 1; i >= 0; i--)
            {
                var chest = All[i];
                if (chest == null) { All.RemoveAt(i); continue; }
                var nview = chest.GetComponent<ZNetView>();
                // This machine writes only to chests whose ZDO it owns; other chests are left to
                // their owners.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
                var sid = nview.GetZDO().GetInt(Materializer.HashSettlement, 0);
                if (sid == 0) continue;
                // Packs the settlement id into the high 32 bits and the building id into the low
                // 32. The uint cast stops a negative building id from sign-extending over the
                // settlement bits. Settlement 3 and building 5 give 12884901893, which is split
                // back into 3 and 5 below.
                var key = ((long)sid << 32) | (uint)nview.GetZDO().GetInt(Materializer.HashBuilding, 0);
                if (!byBuilding.TryGetValue(key, out var list)) byBuilding[key] = list = new List<Container>();
                list.Add(chest);
            }
            // The trade pass runs every 20 seconds but is only checked on the four-second tick.
            if (ModConfig.TradeOn.Value && Time.time >= _nextPlayerChests)
            {
                _nextPlayerChests = Time.time + 20f;
                TradeWithPlayerChests();
            }
            foreach (var kv in byBuilding)
            {
                var s = SimHost.Sim.State.GetSettlement((int)(kv.Key >> 32));
                if (s == null) continue;
                var bid = (int)kv.Key;
                Building b = null;
                foreach (var x in s.Buildings) if (x.Id == bid) b = x;
                if (b == null) continue;
                if (b.Kind == BuildingKind.Storehouse)
                {
                    // Sorting by Order gives every machine the same role for the same chest.
                    // Chests past the third get no role and are not synced.
                    kv.Value.Sort((x, y) => Order(x).CompareTo(Order(y)));
                    for (var n = 0; n < kv.Value.Count && n < StoreRoles.Length; n++)
                        SyncStore(s, kv.Value[n], StoreRoles[n]);
                }
                else foreach (var c in kv.Value) SyncPersonal(s, b, c);
            }
        }

        // a player's own chests within a settlement's rings: each kind of
        // valued item a chest holds is sold to the settlement, at most 20 a
        // pass, and the coins it pays are put in the chest
        static void TradeWithPlayerChests()
        {
            // Sales are made for the local player, whose id is paid and credited.
            var player = Player.m_localPlayer;
            if (player == null) return;
            var coins = ObjectDB.instance.GetItemPrefab("Coins");
            foreach (var chest in All)
            {
                if (chest == null || chest.IsInUse()) continue;
                var zn = chest.GetComponent<ZNetView>();
                var piece = chest.GetComponent<Piece>();
                // Only player-built chests, meaning those with a creator, that this machine owns;
                // settlement chests are excluded on the next line.
                if (zn == null || !zn.IsValid() || !zn.IsOwner() || piece == null || piece.GetCreator() == 0L) continue;
                if (zn.GetZDO().GetInt(Materializer.HashSettlement, 0) != 0) continue;
                Settlement s = null;
                foreach (var x in SimHost.Sim.State.Settlements)
                {
                    if (x.Destroyed) continue;
                    // Reach is the outermost ring radius for the settlement's tier plus 8,
                    // measured in the XZ plane. The first settlement in reach takes the chest.
                    var reach = Defs.RingRadius[Defs.RingsByTier[(int)x.Tier] - 1] + 8f;
                    if (Utils.DistanceXZ(chest.transform.position, new Vector3(x.Pos.X, 0, x.Pos.Z)) <= reach) { s = x; break; }
                }
                if (s == null) continue;
                var f = SimHost.Sim.State.GetFaction(s.FactionId);
                if (f == null || !SimHost.Sim.WillTrade(f, player.GetPlayerID())) continue;
                var inv = chest.GetInventory();
                var earned = 0;
                // Copied with ToArray because RemoveItem changes the list being walked.
                foreach (var item in inv.GetAllItems().ToArray())
                {
                    if (!Items.TryValue(item, out var res, out var value) || res == Res.Coins) continue;
                    var take = Mathf.Min(item.m_stack, 20);   // at most 20 of a kind a pass
                    // Converts items to the good's units, never below 1. A stack of 35 at value
                    // 0.5 sells 20 items as 10 units.
                    var units = Mathf.Max(1, Mathf.RoundToInt(take * value));
                    var paid = Net.PlayerSell(s, res, units, player.GetPlayerID());
                    // Items leave the chest only when the sale paid something, so a refused sale
                    // leaves them in place.
                    if (paid <= 0) continue;
                    inv.RemoveItem(item, take); earned += paid;
                }
                if (earned <= 0) continue;
                // Coins that do not fit in the chest go to the player who was paid, or at their feet.
                if (coins != null && !inv.AddItem(coins, earned) && !player.GetInventory().AddItem(coins, earned))
                    ItemDrop.DropItem(coins.GetComponent<ItemDrop>().m_itemData.Clone(), earned, player.transform.position + Vector3.up, Quaternion.identity);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    Texts.Get("msg_chest_trade", Texts.Name(s.Name), earned));
            }
        }

        /// <summary>
        /// Sort key for chests: a weighted sum of x and z, so chests in a row along either axis get
        /// distinct keys. Chests at x 10, z 5 and at x 5, z 12 score 18.7 and 18.85.
        /// </summary>
        static float Order(Container c)
        {
            var pos = c.transform.position;
            return pos.x * 1.37f + pos.z;
        }

        // the display name under which a prefab stacks in a chest
        static string SharedName(GameObject prefab) => prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

        // a player opened a faction chest — only such a chest's changes are
        // read as the player's deposits and withdrawals
        public static void MarkOpened(Container chest)
        {
            // Only settlement chests are marked; a player's own chests never are.
            var nview = chest != null ? chest.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid() || nview.GetZDO().GetInt(Materializer.HashSettlement, 0) == 0) return;
            OpenedHere[nview.GetZDO().m_uid] = Time.time;
        }

        /// <summary>
        /// Removing the mark means each opening is examined by exactly one sync.
        /// </summary>
        static bool OpenedByMe(ZDO zdo) => OpenedHere.Remove(zdo.m_uid);

        // recount what the chest holds: a deposit becomes stock, a withdrawal
        // removes that much; then the shelf is set to what the stock shows
        static void SyncStore(Settlement s, Container chest, Res[] goods)
        {
            // A chest in use may be mid-change, so it is compared on a later pass.
            if (chest.IsInUse()) return;
            var zdo = chest.GetComponent<ZNetView>().GetZDO();
            var inv = chest.GetInventory();
            var watch = OpenedByMe(zdo);
            // Changes are read only when a baseline exists and the chest was opened here.
            // Otherwise the restock below overwrites them without credit or charge.
            var counted = zdo.GetBool(HashCountSet, false) && watch;
            var tookAny = false;
            for (var i = 0; i < goods.Length; i++)
            {
                var res = goods[i];
                // SalePrefab names the prefab shown for this good and gives its value in units per
                // item. The shelf counts that prefab by its shared name.
                var saleName = Items.SalePrefab(res, s, out var value);
                var prefab = ObjectDB.instance.GetItemPrefab(saleName);
                if (prefab == null) continue;
                var name = SharedName(prefab);
                var held = inv.CountItems(name);
                if (counted)
                {
                    // A withdrawal goes through TakeBackGift, which returns only the part not
                    // covered by a recent deposit. A deposit is passed to Given and remembered by
                    // RecordGift. Both happen before the shelf size below is read from s.Stock.
                    var before = zdo.GetInt(HashCount[i], 0);
                    if (held < before)
                    {
                        // what was placed in here comes back lent rather than
                        // being charged; only what was never returned is taken
                        var charged = TakeBackGift(s, zdo, res, (before - held) * value);
                        Taken(s, res, charged);
                        tookAny |= charged > 0f;
                    }
                    else if (held > before) RecordGift(zdo, res, (held - before) * value, Given(s, res, (held - before) * value));
                }
                // The free share is a quarter of the stock, capped by StoreCaps. Extra from
                // deliveries may raise the shelf to half the stock. With stock 80, value 2 and cap
                // 100, share is 10 and most is 20, so extra is held between 0 and 10.
                var share = Mathf.FloorToInt(s.Stock[(int)res] * 0.25f / value);
                var most = Mathf.FloorToInt(s.Stock[(int)res] * MostShown / value);
                var freeCap = Mathf.Min(StoreCaps[(int)res], share);
                var extra = Mathf.Clamp(zdo.GetInt(HashExtra[i], 0), 0, Mathf.Max(0, most - freeCap));
                zdo.Set(HashExtra[i], extra);
                // A destroyed settlement's shelf is neither restocked nor trimmed.
                var target = s.Destroyed ? held : freeCap + extra;
                if (target > held) inv.AddItem(prefab, target - held);
                else if (target < held) inv.RemoveItem(name, held - target);
                // Records the count actually present, so a full chest that refused part of a
                // restock is not read as a withdrawal on the next pass.
                zdo.Set(HashCount[i], inv.CountItems(name));
            }
            // Goods hauled into this chest are checked with the same tracked flag.
            tookAny |= SyncHauled(s, zdo, inv, counted);
            // From now on this chest has a baseline to compare against.
            zdo.Set(HashCountSet, true);
            // only a chest opened here is proof either way of a theft
            if (counted) NightThief.Checked(s.Id, tookAny);
        }

        // carriers' deliveries kept apart from the shelves: what is taken is
        // charged, and what the stock no longer covers is removed
        static bool SyncHauled(Settlement s, ZDO zdo, Inventory inv, bool tracked)
        {
            // An empty string means no carrier has delivered here; after a delivery, Join leaves
            // at least ";".
            var text = zdo.GetString(HashHauled, "");
            if (text.Length == 0) return false;
            var counts = Parse(text);
            var room = new float[s.Stock.Length];
            // Each good may hold hauled stock worth a quarter of the settlement's stock. Room is
            // drawn down as prefabs of the same good are kept.
            for (var i = 0; i < room.Length; i++) room[i] = s.Stock[i] * 0.25f;
            var charged = false;
            // Iterates a copy of the keys because entries are removed and rewritten inside the
            // loop.
            foreach (var prefab in new List<string>(counts.Keys))
            {
                var drop = DropOf(prefab);
                if (drop == null || !Items.TryValue(drop.m_itemData, out var res, out var value) || value <= 0f)
                { counts.Remove(prefab); continue; }
                var name = drop.m_itemData.m_shared.m_name;
                var held = inv.CountItems(name);
                var before = counts[prefab];
                // Only a drop below the recorded count is charged, and only when the chest was
                // opened here.
                if (held < before && tracked) { Taken(s, res, (before - held) * value); charged = true; }
                // Items above the recorded count are not treated as hauled.
                var allowed = Mathf.Min(held, before);
                // With stock 40, room is 10. Seven items of value 2 keep floor(10 / 2) = 5, so two
                // are removed and room falls to 0.
                var kept = s.Destroyed ? allowed : Mathf.Min(allowed, Mathf.FloorToInt(Mathf.Max(0, room[(int)res]) / value));
                if (kept < allowed) inv.RemoveItem(name, allowed - kept);
                room[(int)res] -= kept * value;
                counts[prefab] = kept;
            }
            zdo.Set(HashHauled, Join(counts));
            return charged;
        }

        // the hauled list is keyed by the delivered prefab
        static ItemDrop DropOf(string prefabName)
        {
            // Returns null when the item database or the prefab is missing; callers treat that as
            // an unknown good.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        // where a carried good belongs: a storehouse chest whose shelf stocks
        // it, otherwise the worker's own chest if that is what it wants
        public static Container DeliveryChest(Settlement s, int workedAt, Res res)
        {
            var stores = new Dictionary<int, List<Container>>();
            Container personal = null;
            foreach (var chest in All)
            {
                if (chest == null) continue;
                var nview = chest.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || nview.GetZDO().GetInt(Materializer.HashSettlement, 0) != s.Id) continue;
                var bid = nview.GetZDO().GetInt(Materializer.HashBuilding, 0);
                var b = s.Buildings.Find(x => x.Id == bid);
                // Only completed buildings receive deliveries.
                if (b == null || b.State != BuildingState.Complete) continue;
                // A worker's chest is the first one found in the building they work at.
                if (b.Kind == BuildingKind.Storehouse)
                {
                    if (!stores.TryGetValue(bid, out var group)) stores[bid] = group = new List<Container>();
                    group.Add(chest);
                }
                else if (bid == workedAt && personal == null) personal = chest;
            }
            if (stores.Count > 0)
            {
                // the storehouse chest whose shelf takes this good
                // Sorted like Update within each storehouse, so index i is the chest given role i.
                // With only two chests in a storehouse, Metal (the third role) finds none there
                // and may fall back to the worker's chest, which may be null.
                foreach (var group in stores.Values)
                {
                    group.Sort((x, y) => Order(x).CompareTo(Order(y)));
                    for (var i = 0; i < group.Count && i < StoreRoles.Length; i++)
                        if (System.Array.IndexOf(StoreRoles[i], res) >= 0) return group[i];
                }
            }
            return personal;
        }

        // a carried good put into a chest, with the chest's counts kept in
        // step so the delivery is not read as a deposit or a theft; a
        // storehouse's other goods live in `hauled`, apart from the shelf
        public static int Deliver(Settlement s, Container chest, Res res, string prefabName, int count)
        {
            // Returns how many items went in; 0 means none did.
            if (chest == null || chest.IsInUse() || count <= 0) return 0;
            var nview = chest.GetComponent<ZNetView>();
            var drop = DropOf(prefabName);
            if (nview == null || !nview.IsValid() || drop == null) return 0;
            var zdo = nview.GetZDO();
            var b = s.Buildings.Find(x => x.Id == zdo.GetInt(Materializer.HashBuilding, 0));
            if (b == null) return 0;
            // the deliverer takes ownership of the chest before stocking it
            if (!nview.IsOwner()) nview.ClaimOwnership();
            var inv = chest.GetInventory();
            var name = drop.m_itemData.m_shared.m_name;
            if (b.Kind != BuildingKind.Storehouse)
            {
                // Deliveries fill a worker's chest to at most 20 of any one item.
                count = Mathf.Min(count, 20 - inv.CountItems(name));
                if (count <= 0 || !inv.CanAddItem(drop.gameObject, count) || !inv.AddItem(drop.gameObject, count)) return 0;
                // keep the snapshot in step, so what the deliverer put in is
                // not read as someone's deposit
                var snap = zdo.GetString(HashSnap, "");
                // Without a snapshot, only the total in slot 0 is compared, so only that total is
                // raised.
                if (snap.Length > 0)
                {
                    var counts = Parse(snap);
                    counts[name] = Get(counts, name) + count;
                    zdo.Set(HashSnap, Join(counts));
                }
                zdo.Set(HashCount[0], zdo.GetInt(HashCount[0], 0) + count);
                return count;
            }
            var shelf = -1;
            // The roles share no good, so at most one shelf matches.
            for (var i = 0; i < StoreRoles.Length; i++)
                if (System.Array.IndexOf(StoreRoles[i], res) >= 0) shelf = i;
            if (shelf < 0) return 0;
            var saleName = Items.SalePrefab(res, s, out var priceValue);
            var goodIndex = System.Array.IndexOf(StoreRoles[shelf], res);
            // Only the shelf's own sale prefab stocks the shelf. Other prefabs, of this good or of
            // others, go to the hauled list.
            if (saleName == prefabName)
            {
                // the shelf's own goods: stock it up to its share of the stock
                var shelfRoom = Mathf.FloorToInt(s.Stock[(int)res] * MostShown / priceValue);
                // Stock 60 at value 1 allows 30 on the shelf; with 25 already there, at most 5 are
                // added.
                count = Mathf.Min(count, shelfRoom - inv.CountItems(name));
                if (count <= 0 || !inv.CanAddItem(drop.gameObject, count) || !inv.AddItem(drop.gameObject, count)) return 0;
                // Raising extra and the recorded count together makes SyncStore read the delivery
                // as neither deposit nor theft, and keep it on show within its clamp.
                zdo.Set(HashExtra[goodIndex], zdo.GetInt(HashExtra[goodIndex], 0) + count);
                zdo.Set(HashCount[goodIndex], zdo.GetInt(HashCount[goodIndex], 0) + count);
                return count;
            }
            // any other delivered good is kept as it was carried, up to a
            // quarter of the stock of its kind
            if (!Items.TryValue(drop.m_itemData, out var itemRes, out var units) || units <= 0f) return 0;
            var hauled = Parse(zdo.GetString(HashHauled, ""));
            // Sums the value already hauled into this chest for that good, across all its prefabs.
            var held = 0f;
            foreach (var kv in hauled)
            {
                var d = DropOf(kv.Key);
                if (d != null && Items.TryValue(d.m_itemData, out var r, out var v) && r == itemRes) held += kv.Value * v;
            }
            // Stock 100 gives a quarter of 25; with 20 already held at 2 units per item, floor(5 /
            // 2) = 2 more fit.
            count = Mathf.Min(count, Mathf.FloorToInt((s.Stock[(int)itemRes] * 0.25f - held) / units));
            if (count <= 0 || !inv.CanAddItem(drop.gameObject, count) || !inv.AddItem(drop.gameObject, count)) return 0;
            hauled[prefabName] = Get(hauled, prefabName) + count;
            zdo.Set(HashHauled, Join(hauled));
            return count;
        }

        // a worker's chest: filled once, then compared with its last snapshot;
        // what was put in while opened may be taken back, and anything else
        // that is gone was taken
        static void SyncPersonal(Settlement s, Building b, Container chest)
        {
            if (chest.IsInUse()) return;
            var zdo = chest.GetComponent<ZNetView>().GetZDO();
            var inv = chest.GetInventory();
            // A new worker's chest is filled and recorded without any comparison, so its starting
            // cache is never read as a deposit.
            if (!zdo.GetBool(HashFilled))
            {
                zdo.Set(HashFilled, true);
                FillPersonal(s, b, inv);
                zdo.Set(HashCount[0], Total(inv)); zdo.Set(HashSnap, Join(Counts(inv)));
                return;
            }
            var now = Total(inv);
            var counted = zdo.GetInt(HashCount[0], 0);
            var watch = OpenedByMe(zdo);
            var counts = Counts(inv);
            var before = zdo.GetString(HashSnap, "");
            // A chest with a count but no snapshot is judged by its total: each missing item is
            // charged as 2 coin units.
            if (before.Length == 0)
            {
                if (now < counted && watch) Taken(s, Res.Coins, (counted - now) * 2f);
                if (watch) NightThief.Checked(s.Id, now < counted);
            }
            else
            {
                var snap = Parse(before);
                var left = Parse(zdo.GetString(HashLeft, ""));
                var taken = 0;
                // Additions are remembered only while watched. Nothing put into a worker's chest
                // is credited to the player or added to stock.
                foreach (var kv in counts)
                {
                    snap.TryGetValue(kv.Key, out var was);
                    if (kv.Value > was && watch) left[kv.Key] = Get(left, kv.Key) + kv.Value - was;  // what was put in
                }
                foreach (var kv in snap)
                {
                    // A removal is first set against what the player had put in; the rest is
                    // charged at 2 coin units per item, whatever its kind. If Honey stood at 7
                    // after the player added 3 and then 5 are taken, 3 count as lent and 2 are
                    // charged as 4 coin units.
                    var gone = kv.Value - Get(counts, kv.Key);
                    if (gone <= 0) continue;
                    if (watch)
                    {
                        var lent = Mathf.Min(gone, Get(left, kv.Key));
                        if (lent > 0) left[kv.Key] = Get(left, kv.Key) - lent;
                        taken += gone - lent;
                    }
                }
                if (taken > 0) Taken(s, Res.Coins, taken * 2f);
                if (watch) NightThief.Checked(s.Id, taken > 0);
                // This also lowers the lent amount for items removed while unwatched.
                foreach (var key in new List<string>(left.Keys)) left[key] = Mathf.Min(left[key], Get(counts, key));  // what was taken back is no longer to be blamed
                zdo.Set(HashLeft, Join(left));
            }
            // The snapshot is rewritten on every pass, so unwatched changes become the new
            // baseline.
            zdo.Set(HashSnap, Join(counts));
            zdo.Set(HashCount[0], now);
        }

        static Dictionary<string, int> Counts(Inventory inv)
        {
            var counts = new Dictionary<string, int>();
            // Adds up every stack that shares a name.
            foreach (var item in inv.GetAllItems()) counts[item.m_shared.m_name] = Get(counts, item.m_shared.m_name) + item.m_stack;
            return counts;
        }

        static int Get(Dictionary<string, int> counts, string key) => counts.TryGetValue(key, out var n) ? n : 0;

        /// <summary>
        /// Writes only positive counts. An empty map becomes ";" so it can be told apart from "",
        /// which means never written.
        /// </summary>
        static string Join(Dictionary<string, int> counts)
        {
            var text = new StringBuilder();
            foreach (var kv in counts) if (kv.Value > 0)
            {
                if (text.Length > 0) text.Append(';');
                text.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return text.Length > 0 ? text.ToString() : ";";
        }

        /// <summary>
        /// Splits each part at its last '=' and drops parts without a key or a number, so ";"
        /// yields an empty map.
        /// </summary>
        static Dictionary<string, int> Parse(string text)
        {
            var dict = new Dictionary<string, int>();
            foreach (var part in text.Split(';'))
            {
                var eq = part.LastIndexOf('=');
                if (eq > 0 && int.TryParse(part.Substring(eq + 1), out var n)) dict[part.Substring(0, eq)] = n;
            }
            return dict;
        }

        // what went into a chest, per chest and kind of good: the units and
        // what the player was credited for them, so a bag taken back within
        // TakeBackSeconds is returned as lent rather than charged
        static void RecordGift(ZDO zdo, Res res, float units, float gain)
        {
            var key = zdo.m_uid.ToString() + "/" + ((int)res);
            // An expired entry starts over from zero, and each new gift moves the timestamp, so
            // the window runs from the latest deposit. Giving 10 units for 5 credit and then 4
            // units for 2 gives (14, 7, time of the second gift).
            if (!RecentGifts.TryGetValue(key, out var left) || Time.time - left.z > TakeBackSeconds) left = Vector3.zero;
            RecentGifts[key] = new Vector3(left.x + units, left.y + gain, Time.time);
        }

        // what was recently put into this chest comes back out as lent: the
        // stock gives it up and the credit is taken back; returns the part
        // that counts as taken
        static float TakeBackGift(Settlement s, ZDO zdo, Res res, float units)
        {
            var key = zdo.m_uid.ToString() + "/" + ((int)res);
            // With no live entry, the whole withdrawal is charged.
            if (!RecentGifts.TryGetValue(key, out var left) || Time.time - left.z > TakeBackSeconds || left.x <= 0f) return units;
            var lent = Mathf.Min(units, left.x);
            // Credit is taken back in proportion: from (14, 7), taking 7 units repays 3.5 and
            // leaves (7, 3.5).
            var repaid = left.y * lent / left.x;
            // The lent part leaves stock here and Taken removes the rest, so the stock falls by
            // the whole withdrawal.
            Net.AddStock(s, res, -lent);
            var f = SimHost.Sim.State.GetFaction(s.FactionId);
            var player = Player.m_localPlayer;
            if (f != null && player != null && repaid > 0f) Net.AddReputation(f, player.GetPlayerID(), -repaid, "gift");
            // The timestamp is kept, so taking goods back does not extend the window.
            RecentGifts[key] = new Vector3(left.x - lent, left.y - repaid, left.z);
            return units - lent;
        }

        static int Total(Inventory inv) { var n = 0; foreach (var item in inv.GetAllItems()) n += item.m_stack; return n; }

        // a worker's starting cache: coins, food, materials and arrows, with
        // metals at higher tiers and valuables in a Great Hall — small, so
        // the village stays the real chest
        static void FillPersonal(Settlement s, Building b, Inventory inv)
        {
            // Seeded from the settlement seed and the building id, so a given chest always rolls
            // the same cache, and the order of the rolls below fixes every later pick. Coins come
            // to 4–13 times one plus the tier, for example 12–39 at tier 2.
            var rnd = new System.Random(s.Seed * 31 + b.Id);
            var tier = (int)s.Tier;
            Add(inv, "Coins", rnd.Next(4, 14) * (1 + tier));
            Add(inv, Pick(rnd, "CookedMeat", "Raspberry", "Honey", "CookedDeerMeat", "Mushroom"), rnd.Next(2, 6));
            Add(inv, Pick(rnd, "LeatherScraps", "DeerHide", "Flint", "Resin", "Feathers"), rnd.Next(2, 8));
            if (rnd.Next(100) < 60) Add(inv, tier >= (int)Tier.Hamlet ? "ArrowFlint" : "ArrowWood", rnd.Next(8, 21));
            if (tier >= (int)Tier.Hamlet && rnd.Next(100) < 50) Add(inv, Pick(rnd, "Bronze", "Copper", "Tin"), rnd.Next(1, 4));
            if (tier >= (int)Tier.Town && rnd.Next(100) < 50) Add(inv, Pick(rnd, "Iron", "Amber", "AmberPearl"), rnd.Next(1, 3));
            if (b.Kind == BuildingKind.GreatHall) Add(inv, Pick(rnd, "Ruby", "AmberPearl", "SilverNecklace"), rnd.Next(1, 3));
        }

        static string Pick(System.Random rnd, params string[] options) => options[rnd.Next(options.Length)];

        static void Add(Inventory inv, string prefabName, int amount)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            // Unknown prefabs and non-positive amounts are skipped.
            if (prefab != null && amount > 0) inv.AddItem(prefab, amount);
        }

        // what a visitor takes: the settlement loses it and the player is
        // charged with a theft
        static void Taken(Settlement s, Res res, float units)
        {
            if (units <= 0f) return;
            // Stock is removed even when no player or faction is found or the settlement is
            // destroyed; only the charge depends on those.
            Net.AddStock(s, res, -units);
            var player = Player.m_localPlayer;
            var f = SimHost.Sim.State.GetFaction(s.FactionId);
            if (player == null || f == null || s.Destroyed) return;
            Net.NamePlayer(f, player.GetPlayerID(), player.GetPlayerName());
            // The theft is valued in coins through Balance.CoinValue, and the message shows only
            // when PlayerStole returns true.
            if (Net.PlayerStole(f, player.GetPlayerID(), units * Balance.CoinValue[(int)res]))
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, Texts.Get("msg_theft", Texts.Name(s.Name)));
        }

        // and what a player puts in is the faction's stock, given by that
        // player. Returns what the player was credited for, so it can be
        // taken back if the bag comes straight back out.
        static float Given(Settlement s, Res res, float units)
        {
            var player = Player.m_localPlayer;
            // With no local player, the goods go straight to stock and no credit is recorded, so
            // nothing can be taken back as lent.
            if (player == null) { Net.AddStock(s, res, units); return 0f; }
            Net.NamePlayer(SimHost.Sim.State.GetFaction(s.FactionId), player.GetPlayerID(), player.GetPlayerName());
            return Net.PlayerGift(s, player.GetPlayerID(), res, units);
        }

        /// <summary>
        /// Debug text with one line for each settlement chest loaded here, owned or not, listing
        /// prefab names and stack sizes, followed by the carriers' delivery count.
        /// </summary>
        public static string Describe()
        {
            var text = new System.Text.StringBuilder();
            foreach (var c in All)
            {
                if (c == null) continue;
                var nview = c.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                var sid = nview.GetZDO().GetInt(Materializer.HashSettlement, 0);
                if (sid == 0) continue;
                text.Append("s" + sid + " b" + nview.GetZDO().GetInt(Materializer.HashBuilding, 0) + ":");
                foreach (var item in c.GetInventory().GetAllItems()) text.Append(" " + item.m_dropPrefab.name + "x" + item.m_stack);
                text.AppendLine();
            }
            text.Append("carriers put " + FactionMember.Delivered + " loads into chests this session");
            return text.ToString();
        }
    }

    // every container registers itself as it wakes
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        /// <summary>
        /// Registers every container, player-built ones too, which is how the trade pass finds a
        /// player's chests.
        /// </summary>
        static void Postfix(Container __instance) => Chests.Register(__instance);
    }
}
