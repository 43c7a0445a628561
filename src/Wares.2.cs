using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace LivingFactions
{
    // One offer on a faction's trade list.
    internal class Ware
    {
        public string Culture, Kind, Item, Affix;
        public int Amount, Price, MinReputation;
    }

    internal static class Wares
    {
        // Custom data key that marks a relic and holds its property.
        public const string RelicKey = "lf_relic";

        // A relic whose property is not yet known. The faction that forged it knows: their
        // reputation with the finder reveals it past this one.
        public const string MysteryKey = "lf_unid";
        public const int IdentifyReputation = 30;
        private static readonly string[] Affixes = { "keen", "stout", "light", "lasting" };

        // Carried by the player, it lowers what things cost him.
        public const string MerchantAffix = "merchant";

        // A line with culture `*` is on the list of every faction.
        private const string Defaults = @"# Living Factions trade list. One offer per line:
#   culture  kind  item  amount  price  minReputation  [affix]
# culture: clan_raven clan_wolf clan_stag fuling_horde dvergr_hold greydwarf_brood draugr_court, or * for all
# kind:    sell    - ordinary goods for coins
#          relic   - an item with a property: keen (+25% damage), stout (+20% armour and block),
#                    light (half weight), lasting (double durability)
#          mystery - an unidentified relic; its property is revealed by the faction at reputation 30
# item:    the game's item prefab name. Delete this file to get the defaults back.

*            sell    ArrowFlint           20   18    0
*            sell    Torch                 1    4  -15
clan_raven   sell    ArrowFire            20   40   10
clan_raven   relic   Bow                   1  180   30  light
clan_raven   relic   LF_BlackBeak          1  460   40  light
clan_raven   mystery SpearFlint            1   60    0
clan_wolf    sell    ShieldWood            1   30    0
clan_wolf    relic   LF_WolfFangAxe        1  420   40  keen
clan_wolf    relic   LF_GreyBlade          1  480   50  keen
clan_wolf    mystery AxeBronze             1  120    0
clan_stag    sell    Honey                10   25    0
clan_stag    sell    CapeLinen             1  120   20
clan_stag    relic   LF_StagHornAxe         1 1500   60  merchant
clan_stag    relic   ShieldBronzeBuckler   1  260   30  lasting
clan_stag    relic   LF_AntlerBlade        1  300   30  lasting
clan_stag    mystery KnifeFlint            1   45    0
dvergr_hold  sell    Bronze                5   95    0
dvergr_hold  relic   LF_RuneSword          1  520   40  keen
dvergr_hold  relic   HelmetIron            1  380   30  stout
dvergr_hold  mystery MaceBronze            1  140    0
fuling_horde relic   AtgeirBronze          1  360   20  keen
fuling_horde relic   HelmetBronze          1  300   20  stout
fuling_horde relic   LF_ObsidianSaber      1  380   20  keen
fuling_horde mystery Club                  1   30  -30
draugr_court relic   LF_RustedBlade        1  450   10  lasting
";

        private static string FilePath => Path.Combine(SimHost.DataDir, "trade.cfg");
        private static List<Ware> _all;

        public static void Reload() { _all = null; }

        // The defaults are only written when the file does not exist, so the mod's own LF_
        // items of a new release are appended here. Only additive: a line whose item is already
        // in the file is taken as a choice to keep.
        private static void AddNewItems()
        {
            string existing = File.ReadAllText(FilePath);
            var added = new StringBuilder();
            foreach (string raw in Defaults.Split('\n'))
            {
                string l = raw.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                var f = l.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 3 || !f[2].StartsWith("LF_") || existing.Contains(f[2])) continue;
                added.AppendLine(l);
            }
            if (added.Length == 0) return;
            File.Copy(FilePath, FilePath + ".bak", true);
            File.AppendAllText(FilePath, (existing.EndsWith("\n") ? "" : System.Environment.NewLine) + "# added by Living Factions 0.6.5" + System.Environment.NewLine + added);
            Plugin.Log.LogInfo("trade.cfg: added the offers of new items:" + System.Environment.NewLine + added.ToString().TrimEnd());
        }

        public static List<Ware> For(LivingFactions.Core.Faction f)
        {
            if (_all == null) Load();
            var list = new List<Ware>();
            foreach (var w in _all)
                if (w.Culture == "*" || w.Culture == f.CultureId)
                    list.Add(w);
            return list;
        }

        private static void Load()
        {
            _all = new List<Ware>();
            try
            {
                Directory.CreateDirectory(SimHost.DataDir);
                if (!File.Exists(FilePath)) File.WriteAllText(FilePath, Defaults);
                AddNewItems();
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    var f = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                    int amount, price, minRep;
                    if (f.Length < 6
                        || !int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)
                        || !int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out price)
                        || !int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out minRep))
                    { Plugin.Log.LogWarning("trade.cfg: skipped line '" + line + "'"); continue; }
                    _all.Add(new Ware
                    {
                        Culture = f[0],
                        Kind = f[1].ToLowerInvariant(),
                        Item = f[2],
                        Amount = amount,
                        Price = price,
                        MinReputation = minRep,
                        Affix = f.Length > 6 ? f[6].ToLowerInvariant() : ""
                    });
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError("Could not read trade.cfg: " + e.Message); }
        }

        // Puts one delivery into an inventory. False when the item is unknown or does not fit,
        // so the caller can tell the player.
        public static bool Deliver(Ware w, LivingFactions.Core.Faction f, Inventory inv)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(w.Item);
            if (prefab == null || !inv.CanAddItem(prefab, w.Amount)) return false;
            if (w.Kind == "sell") return inv.AddItem(prefab, w.Amount);

            // A unique instance: clone so the prefab stays untouched.
            var drop = prefab.GetComponent<ItemDrop>();
            var inst = drop.m_itemData.Clone();
            inst.m_dropPrefab = prefab;
            inst.m_stack = 1;
            if (w.Kind == "relic")
            {
                inst.m_customData[RelicKey] = w.Affix;
                inst.m_crafterName = LivingFactions.Core.Texts.FactionName(f); // shown on the tooltip
            }
            else // mystery
            {
                inst.m_customData[MysteryKey] = f.CultureId;
                inst.m_crafterName = "?";
            }
            inst.m_durability = inst.GetMaxDurability(); // after the tag, so a lasting relic is whole
            bool ok = inv.AddItem(inst);
            Plugin.Log.LogInfo("Delivered " + w.Kind + " " + w.Item + (w.Affix != "" ? " [" + w.Affix + "]" : "") + ": " + (ok ? "in inventory" : "refused"));
            return ok;
        }

        public static bool IsMystery(ItemDrop.ItemData item, LivingFactions.Core.Faction f)
        {
            string v;
            return item != null && item.m_customData.TryGetValue(MysteryKey, out v) && v == f.CultureId;
        }

        // The property a mystery relic hides, derived from the item and the faction, after
        // which it is an ordinary relic.
        public static string Identify(ItemDrop.ItemData item, LivingFactions.Core.Faction f)
        {
            int h = Mathf.Abs(StringExtensionMethods.GetStableHashCode(item.m_dropPrefab != null ? item.m_dropPrefab.name : "") + f.Id * 7919);
            string a = Affixes[h % Affixes.Length];
            item.m_customData.Remove(MysteryKey);
            item.m_customData[RelicKey] = a;
            // The revealing faction is shown as its maker.
            item.m_crafterName = LivingFactions.Core.Texts.FactionName(f);
            item.m_durability = item.GetMaxDurability(); // the higher max shows at once, not after the next repair
            return a;
        }

        // The property a relic carries, or null for an ordinary item.
        public static string AffixOf(ItemDrop.ItemData item)
        {
            string v;
            return item != null && item.m_customData.TryGetValue(RelicKey, out v) ? v : null;
        }

        // Whether any inventory item on the player carries a given relic property.
        public static bool Carries(Player player, string affix)
        {
            foreach (var item in player.GetInventory().GetAllItems())
                if (AffixOf(item) == affix) return true;
            return false;
        }

        // What things cost a player: less while the local player carries a merchant relic.
        public static float BuyMultiplier(long playerId)
        {
            var me = Player.m_localPlayer;
            return me != null && me.GetPlayerID() == playerId && Carries(me, MerchantAffix) ? 0.9f : 1f;
        }
    }
}
