/*
 * Loads reputation-gated trade offers from a text config, gives each faction its own offers,
 * delivers purchases into an inventory, and marks relics and mystery items through the item's
 * custom data. Load writes the built-in defaults when no file exists, appends default offers for
 * new LF_ items, then parses every line into a cached list that For filters by culture and Reload
 * clears. Deliver tags a relic with its property or a mystery item with the selling culture, and
 * Identify later turns the mystery tag into a relic tag. AffixOf is the one reader of the relic
 * tag, used by Carries, BuyMultiplier and the relic patches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// External trade: a per-culture shop behind the merchant. Ordinary goods and
    /// relics for coin, reputation-gated. Relics are ordinary items flagged through
    /// customData; a patch gives them their property. Offers live in trade.cfg in
    /// the data folder; offers of new mod items are appended to an existing file.
    /// </summary>
    internal static class Wares
    {
        /// <summary>
        /// Stored in customData with the property name as value; AffixOf returns it, so any item
        /// holding this key counts as a relic, even when the value is empty.
        /// </summary>
        public const string RelicKey = "lf_relic"; // item carries a property
        public const string MerchantAffix = "merchant";
        public const string MysteryKey = "lf_unid"; // mystery item; value is the culture id
        public const int IdentifyReputation = 30;
        /// <summary>
        /// Cached parsed offers; null means not loaded, so the next For call reads the file again.
        /// </summary>
        private static List<Ware> _all;

        /// <summary>
        /// Written as trade.cfg when none exists and scanned by AddNewItems for LF_ items; fields
        /// are split on whitespace, so the alignment spaces carry no meaning.
        /// </summary>
        private const string Defaults =
            "# Living Factions trade list. One offer per line:\r\n" +
            "#   culture  kind  item  amount  price  minReputation  [affix]\r\n" +
            "# culture: clan_raven clan_wolf clan_stag fuling_horde dvergr_hold greydwarf_brood draugr_court, or * for all\r\n" +
            "# kind:    sell    - ordinary goods for coins\r\n" +
            "#          relic   - an item with a property: keen (+25% damage), stout (+20% armour and block),\r\n" +
            "#                    light (half weight), lasting (double durability)\r\n" +
            "#          mystery - an unidentified relic; its property is revealed by the faction at reputation 30\r\n" +
            "# relic and mystery offers must have amount 1.\r\n" +
            "# item:    the game's item prefab name. Delete this file to get the defaults back.\r\n" +
            "\r\n" +
            "*            sell    ArrowFlint           20   18    0\r\n" +
            "*            sell    Torch                 1    4  -15\r\n" +
            "clan_raven   sell    ArrowFire            20   40   10\r\n" +
            "clan_raven   relic   Bow                   1  180   30  light\r\n" +
            "clan_raven   relic   LF_BlackBeak          1  460   40  light\r\n" +
            "clan_raven   relic   LF_RavenShield        1  340   40  stout\r\n" +
            "clan_raven   mystery SpearFlint            1   60    0\r\n" +
            "clan_wolf    sell    ShieldWood            1   30    0\r\n" +
            "clan_wolf    relic   LF_WolfFangAxe        1  420   40  keen\r\n" +
            "clan_wolf    relic   LF_GreyBlade          1  480   50  keen\r\n" +
            "clan_wolf    relic   LF_WolfHideShield     1  260   30  stout\r\n" +
            "clan_wolf    mystery AxeBronze             1  120    0\r\n" +
            "clan_stag    sell    Honey                10   25    0\r\n" +
            "clan_stag    sell    CapeLinen             1  120   20\r\n" +
            "clan_stag    relic   LF_StagHornAxe         1 1500   60  merchant\r\n" +
            "clan_stag    relic   ShieldBronzeBuckler   1  260   30  lasting\r\n" +
            "clan_stag    relic   LF_AntlerBlade        1  300   30  lasting\r\n" +
            "clan_stag    relic   LF_StagTrailShield    1  300   30  stout\r\n" +
            "clan_stag    mystery KnifeFlint            1   45    0\r\n" +
            "dvergr_hold  sell    Bronze                5   95    0\r\n" +
            "dvergr_hold  relic   LF_RuneSword          1  520   40  keen\r\n" +
            "dvergr_hold  relic   LF_CopperShield       1  420   40  stout\r\n" +
            "dvergr_hold  relic   HelmetIron            1  380   30  stout\r\n" +
            "dvergr_hold  mystery MaceBronze            1  140    0\r\n" +
            "fuling_horde relic   AtgeirBronze          1  360   20  keen\r\n" +
            "fuling_horde relic   HelmetBronze          1  300   20  stout\r\n" +
            "fuling_horde relic   LF_ObsidianSaber      1  380   20  keen\r\n" +
            "fuling_horde relic   LF_BoneShield         1  280   20  stout\r\n" +
            "fuling_horde mystery Club                  1   30  -30\r\n" +
            "draugr_court relic   LF_RustedBlade        1  450   10  lasting\r\n" +
            "draugr_court relic   LF_BonePlateShield    1  300   10  stout\r\n";

        /// <summary>The properties a mystery item can turn out to have.</summary>
        private static readonly string[] Affixes = { "keen", "stout", "light", "lasting" };

        private static string FilePath => Path.Combine(SimHost.DataDir, "trade.cfg");

        /// <summary>
        /// Only drops the cache; the file, with any edits made since, is read again by the next For
        /// call.
        /// </summary>
        public static void Reload() => _all = null;

        /// <summary>Appends the default offers of mod items the existing file does not mention yet, keeping a backup.</summary>
        private static void AddNewItems()
        {
            // Read as one text so the later Contains test finds an item name anywhere in the file,
            // comment lines included.
            string text = File.ReadAllText(FilePath);
            var added = new StringBuilder();
            foreach (string raw in Defaults.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Only default lines whose item starts with LF_ are candidates, so vanilla offers
                // the user deleted stay deleted; for example a file without LF_RuneSword gets its
                // dvergr_hold line appended unchanged.
                if (parts.Length >= 3 && parts[2].StartsWith("LF_") && !text.Contains(parts[2]))
                    added.AppendLine(line);
            }
            // Nothing to add: the file is left as it is and no backup is written.
            if (added.Length == 0)
                return;
            // Overwrites any earlier backup, so it holds the file as it stood just before this
            // append.
            File.Copy(FilePath, FilePath + ".bak", true);
            // Adds a line break first when the file lacks a trailing one, so the first appended
            // offer does not join the last existing line; a marker comment precedes the new lines.
            File.AppendAllText(FilePath, (text.EndsWith("\n") ? "" : Environment.NewLine) +
                "# added by Living Factions 0.8.1" + Environment.NewLine + added);
            Plugin.Log.LogInfo("trade.cfg: added the offers of new items:" + Environment.NewLine +
                added.ToString().TrimEnd());
        }

        /// <summary>
        /// Loads on first use, then returns a new list of the wildcard offers plus those of the
        /// faction's culture, in file order; callers can change it without touching the cache.
        /// </summary>
        public static List<Ware> For(Faction f)
        {
            if (_all == null)
                Load();
            var list = new List<Ware>();
            foreach (var w in _all)
                if (w.Culture == "*" || w.Culture == f.CultureId)
                    list.Add(w);
            return list;
        }

        /// <summary>
        /// Returns null for any malformed line so Load can log it and go on.
        /// </summary>
        private static Ware ParseOffer(string line)
        {
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // The kind is matched case-insensitively; culture and item names are kept exactly as
            // written.
            string kind = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
            // Six fields are required; a seventh is the optional affix and anything after it is
            // ignored.
            if (parts.Length < 6 || kind != "sell" && kind != "relic" && kind != "mystery")
                return null;
            // Amount must be positive and price non-negative, the reputation may be any integer
            // (the Torch offer uses -15), and relic or mystery offers must have amount 1 because
            // Deliver creates a single item for them.
            if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount) || amount <= 0 ||
                !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var price) || price < 0 ||
                !int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minReputation) ||
                kind != "sell" && amount != 1)
                return null;
            return new Ware
            {
                Culture = parts[0],
                Kind = kind,
                Item = parts[2],
                Amount = amount,
                Price = price,
                MinReputation = minReputation,
                Affix = parts.Length > 6 ? parts[6].ToLowerInvariant() : ""
            };
        }

        private static void Load()
        {
            // Set before reading, so a failed read leaves an empty list cached and the file is not
            // tried again until Reload.
            _all = new List<Ware>();
            try
            {
                Directory.CreateDirectory(SimHost.DataDir);
                if (!File.Exists(FilePath))
                    File.WriteAllText(FilePath, Defaults);
                // A failure while appending new offers does not stop the existing file from being
                // parsed.
                try
                {
                    AddNewItems();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not add new trade offers; reading existing trade.cfg: " + e.Message);
                }
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    var ware = ParseOffer(line);
                    if (ware == null)
                        Plugin.Log.LogWarning("trade.cfg: skipped line '" + line + "'");
                    else
                        _all.Add(ware);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not read trade.cfg: " + e.Message);
            }
        }

        /// <summary>
        /// Returns false without touching the inventory when the prefab is unknown or there is no
        /// room; ordinary goods go in as one stack of Amount, while relics and mystery items are
        /// built as a single item so custom data can be attached before it is added.
        /// </summary>
        public static bool Deliver(Ware w, Faction f, Inventory inv)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(w.Item);
            if (prefab == null || !inv.CanAddItem(prefab, w.Amount))
                return false;
            if (w.Kind == "sell")
                return inv.AddItem(prefab, w.Amount);
            // Works on a clone of the prefab's item data, then gives it its drop prefab, a stack
            // of one and full durability.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            if (w.Kind == "relic")
            {
                item.m_customData[RelicKey] = w.Affix;
                item.m_crafterName = Texts.FactionName(f);
            }
            else
            {
                // Mystery items record the selling culture, so only a faction of that culture can
                // identify them (see IsMystery).
                item.m_customData[MysteryKey] = f.CultureId;
                item.m_crafterName = "?";
            }
            // Set after the relic tag, so the maximum already includes the property, doubled for
            // a lasting item.
            item.m_durability = item.GetMaxDurability();
            bool added = inv.AddItem(item);
            Plugin.Log.LogInfo("Delivered " + w.Kind + " " + w.Item + (w.Affix != "" ? " [" + w.Affix + "]" : "") + ": " +
                               (added ? "in inventory" : "refused"));
            return added;
        }

        /// <summary>
        /// True only for a mystery item whose recorded culture matches this faction's; one sold by
        /// another culture gives false.
        /// </summary>
        public static bool IsMystery(ItemDrop.ItemData item, Faction f) =>
            item != null && item.m_customData.TryGetValue(MysteryKey, out var culture) && culture == f.CultureId;

        /// <summary>Reveals a mystery item's property, fixed by the item and the identifying faction.</summary>
        public static string Identify(ItemDrop.ItemData item, Faction f)
        {
            // Uses the prefab name, not the shown name, so every copy of the same item gets the
            // same result; without a prefab the name falls back to empty.
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            // Index is the absolute value of the name hash plus faction Id times 7919, modulo the
            // four properties, so the result depends only on the item kind and the identifying
            // faction: a second AxeBronze shown to the same faction turns out the same.
            int index = (int)(Math.Abs((long)(name.GetStableHashCode() + f.Id * 7919)) % Affixes.Length);
            string affix = Affixes[index];
            // Dropping the mystery key turns the item into an ordinary relic, so IsMystery and the
            // unknown-relic tooltip no longer apply.
            item.m_customData.Remove(MysteryKey);
            item.m_customData[RelicKey] = affix;
            item.m_crafterName = Texts.FactionName(f);
            // Set after the relic tag, so the new maximum already includes the property, doubled
            // for a lasting item.
            item.m_durability = item.GetMaxDurability();
            return affix;
        }

        /// <summary>
        /// Null means the item is not a relic; any stored value, even an empty one, is returned as
        /// is.
        /// </summary>
        public static string AffixOf(ItemDrop.ItemData item)
        {
            if (item == null || !item.m_customData.TryGetValue(RelicKey, out var affix))
                return null;
            return affix;
        }

        /// <summary>
        /// Scans the whole inventory, equipped or not, and stops at the first item whose property
        /// matches.
        /// </summary>
        public static bool Carries(Player player, string affix)
        {
            foreach (var item in player.GetInventory().GetAllItems())
                if (AffixOf(item) == affix)
                    return true;
            return false;
        }

        /// <summary>
        /// Gives a factor of 0.9, a 10% discount, only when the player ID is the local player's and
        /// that player carries a merchant relic; every other case, remote players included, returns
        /// 1.
        /// </summary>
        public static float BuyMultiplier(long playerId)
        {
            var player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != playerId || !Carries(player, MerchantAffix))
                return 1f;
            return 0.9f;
        }
    }
}
