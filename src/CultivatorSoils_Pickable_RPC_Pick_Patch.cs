/*
 * Adds soil-based rewards to picking a crop by patching Pickable.RPC_Pick with a prefix and a
 * postfix. The prefix acts only for the network owner of an unpicked crop that has an item prefab
 * and a soil found by CultivatorSoils.GetSoilOf. It gives extra yield, then returned seeds, then
 * bonus drops, and all three share one drop offset counter so each Drop call gets the next slot.
 * It then rolls the replant and hands the outcome to the postfix through Harmony's __state. After
 * the original pick has run, the postfix spawns the stored plant prefab at the crop's spot and
 * destroys the crop's network object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimCuisine
{
	[HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
	static class CultivatorSoils_Pickable_RPC_Pick_Patch
	{
		// Unknown item names already reported this session.
		private static readonly HashSet<string> MissingItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// The Freyr's Draught item names, parsed once and re-parsed whenever the config value changes.
		private static string _freyrItemsParsedFrom;
		/// <summary>
		/// Holds lowercased names. Because _freyrItemsParsedFrom starts as null, the first call
		/// always parses, even when the config is empty.
		/// </summary>
		private static HashSet<string> _freyrItems = new HashSet<string>();

		// State gathered in the prefix so the postfix knows whether the crop is replanted.
		private struct PickState
		{
			/// <summary>
			/// Null means no replant. The default struct leaves it null, which makes the postfix
			/// return at once.
			/// </summary>
			public GameObject Sapling;
			public Vector3 Position;
			public Quaternion Rotation;
			public string CropName;
			public string SoilName;
			/// <summary>
			/// A percentage, kept only for the postfix's trace message.
			/// </summary>
			public float Chance;
		}

		[HarmonyPrefix]
		private static void Prefix(Pickable __instance, long sender, out PickState __state)
		{
			// Every early return below leaves this default, so no replant happens on those paths.
			__state = default;

			// An already picked crop gets no bonuses, so a repeated pick RPC cannot pay out twice.
			if (__instance.m_picked || __instance.m_itemPrefab == null)
			{
				return;
			}

			ZNetView nview = __instance.m_nview;
			// Only the owner of the network object rolls and drops bonuses, and other peers skip
			// them.
			if (!nview || !nview.IsValid() || !nview.IsOwner())
			{
				return;
			}

			SoilDefinition soil = CultivatorSoils.GetSoilOf(__instance);
			if (soil == null)
			{
				return;
			}

			// Extra drops start at offset 3.
			int offset = 3;
			// The order sets which offsets each kind of drop gets, because the counter is passed
			// by ref and advanced by every drop.
			GiveExtraYield(__instance, soil, ref offset);
			GiveSeeds(__instance, nview, soil, ref offset);
			GiveBonusDrops(__instance, soil, sender, ref offset);

			__state = RollReplant(__instance, nview, soil);
		}

		[HarmonyPostfix]
		private static void Postfix(Pickable __instance, PickState __state)
		{
			if (__state.Sapling == null)
			{
				return;
			}

			// Plant the sapling where the crop was.
			UnityEngine.Object.Instantiate(__state.Sapling, __state.Position, __state.Rotation);

			// Clear the old spot so the row can be replanted.
			ZNetView nview = __instance != null ? __instance.m_nview : null;
			// Ownership is checked again because the original pick ran in between. The Unity null
			// check also covers a crop object that has already been destroyed.
			if (nview != null && nview.IsValid() && nview.IsOwner())
			{
				nview.Destroy();
			}

			DamageText.instance?.ShowText(DamageText.TextType.Heal, __state.Position + Vector3.up * 1f, CultivatorSoils.Text("$piece_vc_soil_replanted"), false);
			CultivatorSoils.Trace($"{__state.CropName} replanted as {__state.Sapling.name} in {__state.SoilName} ({__state.Chance:0.##}% chance).");
		}

		private static bool Roll(float chancePercent)
		{
			// A chance of zero or less never succeeds, and 100 or more always succeeds without
			// drawing a random number. Otherwise it compares a draw in [0,100) with the chance, so
			// 25 succeeds on draws below 25.
			return chancePercent > 0f && (chancePercent >= 100f || UnityEngine.Random.Range(0f, 100f) < chancePercent);
		}

		private static GameObject FindItemPrefab(string itemName)
		{
			// Looks in ObjectDB first and falls back to any ZNetScene prefab. Only prefabs with an
			// ItemDrop are accepted.
			GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
			if (prefab == null && ZNetScene.instance != null)
			{
				prefab = ZNetScene.instance.GetPrefab(itemName);
			}

			// The warning and early return happen only on the first miss for a name. Later misses
			// fall through to the final check, which also yields null.
			if ((prefab == null || prefab.GetComponent<ItemDrop>() == null) && MissingItems.Add(itemName))
			{
				ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning($"[Soils] The bonus drop '{itemName}' is not an item (check the prefab name in the soil's config). It is skipped.");
				return null;
			}

			return prefab != null && prefab.GetComponent<ItemDrop>() != null ? prefab : null;
		}

		// True if the crop's item is food that restores Eitr (a positive m_foodEitr).
		private static bool ProvidesEitr(GameObject itemPrefab)
		{
			ItemDrop drop = itemPrefab.GetComponent<ItemDrop>();

			return drop != null && drop.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_foodEitr > 0f;
		}

		private static void GiveExtraYield(Pickable pickable, SoilDefinition soil, ref int offset)
		{
			int amount = 0;

			// Example: with YieldChance 50, YieldAmount 2 and EitrCropYield 1 on an Eitr food
			// crop, the amount is 3 on a successful roll and 1 on a failed one.
			float chance = soil.YieldChance.Value;
			if (Roll(chance))
			{
				amount += soil.YieldAmount.Value;
			}

			int bonusCrop = soil.EitrCropYield.Value;
			bool bonusCropApplies = bonusCrop > 0 && ProvidesEitr(pickable.m_itemPrefab);
			if (bonusCropApplies)
			{
				amount += bonusCrop;
			}

			if (amount <= 0)
			{
				return;
			}

			// Drops one item per call, and each item takes its own offset.
			for (int i = 0; i < amount; i++)
			{
				pickable.Drop(pickable.m_itemPrefab, offset++, 1);
			}

			DamageText.instance?.ShowText(DamageText.TextType.Bonus, pickable.transform.position + Vector3.up * 0.5f, "+" + amount.ToString(CultureInfo.InvariantCulture), false);
			CultivatorSoils.Trace($"Picked {Utils.GetPrefabName(pickable.gameObject)} from {soil.DisplayName}: +{amount} extra " +
				$"({chance:0.##}% yield chance{(bonusCropApplies ? $", +{bonusCrop} because the crop provides eitr" : string.Empty)}).");
		}

		private static void GiveSeeds(Pickable pickable, ZNetView view, SoilDefinition soil, ref int offset)
		{
			float chance = soil.SeedReturnChance.Value;
			if (chance <= 0f)
			{
				return;
			}

			// The id of the plant the crop grew from, read from the ZDO under KeyReplantPrefab.
			// Zero means it is unknown, and then no seeds are returned.
			int plantPrefabId = view.GetZDO().GetInt(CultivatorSoils.KeyReplantPrefab, 0);
			GameObject plantPrefab = plantPrefabId != 0 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(plantPrefabId) : null;
			Piece plantPiece = plantPrefab != null ? plantPrefab.GetComponent<Piece>() : null;

			if (plantPiece == null || plantPiece.m_resources == null)
			{
				return;
			}

			string cropItem = pickable.m_itemPrefab.name;
			List<Piece.Requirement> seedSources = new List<Piece.Requirement>();
			foreach (Piece.Requirement req in plantPiece.m_resources)
			{
				// Skips empty or zero-amount requirements, so they never produce a drop.
				if (req.m_resItem == null || req.m_amount <= 0)
				{
					continue;
				}

				// Some plants are planted with the crop itself, not with a seed item.
				if (req.m_resItem.gameObject.name == cropItem)
				{
					continue;
				}

				seedSources.Add(req);
			}

			// This check comes before the roll, so a plant with no separate seed item uses no
			// random draw.
			if (seedSources.Count == 0)
			{
				CultivatorSoils.Trace($"No seeds to return for {Utils.GetPrefabName(pickable.gameObject)}: {plantPrefab.name} is planted with the crop itself.");
				return;
			}

			if (!Roll(chance))
			{
				CultivatorSoils.Trace($"Seeds of {Utils.GetPrefabName(pickable.gameObject)} not returned this time ({chance:0.##}% chance).");
				return;
			}

			foreach (Piece.Requirement req in seedSources)
			{
				// Each seed source gives back its full build requirement amount.
				pickable.Drop(req.m_resItem.gameObject, offset++, req.m_amount);
			}

			CultivatorSoils.Trace($"Picked {Utils.GetPrefabName(pickable.gameObject)} from {soil.DisplayName}: seeds returned " +
				$"({string.Join(", ", seedSources.Select(s => s.m_resItem.gameObject.name + " x" + s.m_amount))}; {chance:0.##}% chance).");
		}

		// The player behind a sender ZDO user id.
		private static Player FindPlayer(long userId)
		{
			// Matches the sender against each player's ZDO user id. It returns null when no player
			// matches, which HasFreyrDraught treats as having no draught.
			return Player.s_players.FirstOrDefault(p =>
				p != null && p.m_nview != null && p.m_nview.GetZDO() != null && p.m_nview.GetZDO().m_uid.UserID == userId);
		}

		// True if the player has the Freyr's Draught status effect (VC_FreyrDraughtEffect).
		private static bool HasFreyrDraught(Player player)
		{
			// The status effect is looked up by the stable hash of its name.
			return player != null &&
				player.GetSEMan() != null &&
				player.GetSEMan().HaveStatusEffect("VC_FreyrDraughtEffect".GetStableHashCode());
		}

		// True if the bonus pool entry is one of the configured "FreyrPickableItems",
		// compared case-insensitively against the item's name without the "$item_" prefix.
		private static bool IsFreyrPickableItem(GameObject itemPrefab)
		{
			string itemName = itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
			if (string.IsNullOrEmpty(itemName))
			{
				return false;
			}

			string configured = ValheimCuisinePlugin.FreyrPickableItems != null ? ValheimCuisinePlugin.FreyrPickableItems.Value ?? string.Empty : string.Empty;
			// Re-parses only when the config string differs from the last one parsed. Otherwise
			// the cached set is reused.
			if (_freyrItemsParsedFrom != configured)
			{
				_freyrItemsParsedFrom = configured;
				_freyrItems = new HashSet<string>(CultivatorSoils.SplitNames(configured).Select(s => s.ToLowerInvariant()));
			}

			// Strips "$item_" first, then a bare "$". For example, "$item_honey" becomes "honey"
			// and "$honey" also becomes "honey".
			string name = itemName.StartsWith("$item_", StringComparison.Ordinal) ? itemName.Substring(6) : itemName.StartsWith("$", StringComparison.Ordinal) ? itemName.Substring(1) : itemName;
			return _freyrItems.Contains(name.ToLowerInvariant());
		}

		// Rolls the Freyr's Draught bonus for one picked crop: FreyrPickableBonusAmount extra pool picks
		// with a "FreyrPickableBonusChance" chance, only while the picking player has the draught.
		private static int RollFreyrPickableBonus(long sender)
		{
			// Unlike the soil chances, this chance is compared with Random.value in [0,1], so it
			// is a fraction: 0.25 means a 25% chance.
			if (ValheimCuisinePlugin.FreyrPickableBonusChance == null ||
				ValheimCuisinePlugin.FreyrPickableBonusAmount == null ||
				ValheimCuisinePlugin.FreyrPickableBonusChance.Value <= 0f)
			{
				return 0;
			}

			if (!HasFreyrDraught(FindPlayer(sender)))
			{
				return 0;
			}

			return UnityEngine.Random.value < ValheimCuisinePlugin.FreyrPickableBonusChance.Value ? ValheimCuisinePlugin.FreyrPickableBonusAmount.Value : 0;
		}

		private static void GiveBonusDrops(Pickable pickable, SoilDefinition soil, long sender, ref int offset)
		{
			// Fixed per-item bonus drops: only the listed chance to pick the item.
			foreach (SoilDefinition.BonusDrop bonus in soil.BonusDropList)
			{
				// Each listed drop rolls on its own, so several can succeed on one pick.
				if (!Roll(bonus.Chance))
				{
					continue;
				}

				GameObject prefab = FindItemPrefab(bonus.Item);
				if (prefab == null)
				{
					continue;
				}

				pickable.Drop(prefab, offset++, bonus.Amount);
				CultivatorSoils.Trace($"Picked {Utils.GetPrefabName(pickable.gameObject)} from {soil.DisplayName}: bonus drop {bonus.Item} x{bonus.Amount} ({bonus.Chance:0.##}% chance).");
			}

			// Random pool bonus: roll the pool itself, then the min-max amount.
			if (!Roll(soil.BonusPoolChance.Value))
			{
				return;
			}

			// In the Mistlands the mistlands pool is added; the crop itself is never a bonus.
			string cropItem = pickable.m_itemPrefab.name;
			// Copies the soil's list, so adding the Mistlands entries and removing the crop do not
			// change the soil's own list.
			List<string> pool = new List<string>(soil.BonusPoolList);
			if (soil.BonusPoolMistlandsList.Length > 0 && Heightmap.FindBiome(pickable.transform.position) == Heightmap.Biome.Mistlands)
			{
				pool.AddRange(soil.BonusPoolMistlandsList);
			}
			// Removes every entry equal to the crop's prefab name, ignoring case.
			pool.RemoveAll(name => string.Equals(name, cropItem, StringComparison.OrdinalIgnoreCase));

			if (pool.Count == 0)
			{
				return;
			}

			soil.GetBonusPoolRange(out int min, out int max);
			// The integer overload of Random.Range excludes the upper bound, so the +1 makes max
			// inclusive. With min 1 and max 3, picks is 1, 2 or 3.
			int picks = UnityEngine.Random.Range(min, max + 1);

			Dictionary<string, int> drops = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < picks; i++)
			{
				string bonusItem = pool[UnityEngine.Random.Range(0, pool.Count)];
				// The same item can be drawn more than once. Repeats add up in one entry, so
				// "Honey" drawn twice becomes Honey x2.
				drops[bonusItem] = drops.TryGetValue(bonusItem, out int amount) ? amount + 1 : 1;
			}

			// Freyr's Draught: extra picks, but only among the pool's configured Freyr items.
			int freyrBonus = RollFreyrPickableBonus(sender);
			if (freyrBonus > 0)
			{
				// Only pool entries that resolve to an item and appear in the configured Freyr
				// list can receive the extra picks.
				List<string> freyrPool = pool.Where(name =>
				{
					GameObject prefab = FindItemPrefab(name);
					return prefab != null && IsFreyrPickableItem(prefab);
				}).ToList();

				// With no eligible items the bonus is dropped to zero. This keeps the loop from
				// indexing an empty list and hides the Freyr popup.
				if (freyrPool.Count == 0)
				{
					freyrBonus = 0;
				}

				for (int i = 0; i < freyrBonus; i++)
				{
					string bonusItem = freyrPool[UnityEngine.Random.Range(0, freyrPool.Count)];
					drops[bonusItem] = drops.TryGetValue(bonusItem, out int amount) ? amount + 1 : 1;
				}
			}

			// Gives one Drop call per distinct item carrying its summed count. Names that do not
			// resolve to an item are skipped.
			foreach (KeyValuePair<string, int> drop in drops)
			{
				GameObject prefab = FindItemPrefab(drop.Key);
				if (prefab == null)
				{
					continue;
				}

				pickable.Drop(prefab, offset++, drop.Value);
			}

			if (freyrBonus > 0)
			{
				// The bonus count is passed as the localization argument for the popup text.
				DamageText.instance?.ShowText(DamageText.TextType.Bonus, pickable.transform.position + Vector3.up * 0.9f, Localization.instance.Localize("$vc_freyr_pickable_bonus", freyrBonus.ToString(CultureInfo.InvariantCulture)), false);
			}

			CultivatorSoils.Trace($"Picked {Utils.GetPrefabName(pickable.gameObject)} from {soil.DisplayName}: random bonus drop " +
				$"{string.Join(", ", drops.Select(d => d.Key + " x" + d.Value))} ({soil.BonusPoolChance.Value:0.##}% chance, {min}-{max} items, " +
				$"{pool.Count} possible{(freyrBonus > 0 ? $", +{freyrBonus} from Freyr's Draught" : string.Empty)}).");
		}

		/// <summary>
		/// Decides the replant while the crop and its ZDO still exist, and stores what the postfix
		/// needs to spawn the plant afterwards.
		/// </summary>
		private static PickState RollReplant(Pickable pickable, ZNetView view, SoilDefinition soil)
		{
			float chance = soil.ReplantChance.Value;
			if (chance <= 0f)
			{
				return default;
			}

			string cropName = Utils.GetPrefabName(pickable.gameObject);
			int plantPrefabId = view.GetZDO().GetInt(CultivatorSoils.KeyReplantPrefab, 0);
			// A missing plant id or a missing ZNetScene ends the replant before any roll is made.
			if (plantPrefabId == 0 || ZNetScene.instance == null)
			{
				CultivatorSoils.Trace($"Replant skipped: {cropName} does not know which plant it grew from.");
				return default;
			}

			// Roll it here, before the crop is removed.
			if (chance < 100f && UnityEngine.Random.Range(0f, 100f) >= chance)
			{
				CultivatorSoils.Trace($"{cropName} not replanted this time ({chance:0.##}% chance).");
				return default;
			}

			GameObject plantPrefab = ZNetScene.instance.GetPrefab(plantPrefabId);
			// The stored prefab must carry a Plant component, so other prefabs are never
			// replanted.
			if (plantPrefab == null || plantPrefab.GetComponent<Plant>() == null)
			{
				CultivatorSoils.Trace($"Replant skipped: the plant prefab for {cropName} was not found.");
				return default;
			}

			// Only the crop's yaw is kept, so the new plant stands upright facing the same way.
			return new PickState
			{
				Sapling = plantPrefab,
				Position = pickable.transform.position,
				Rotation = Quaternion.Euler(0f, pickable.transform.eulerAngles.y, 0f),
				CropName = cropName,
				SoilName = soil.DisplayName,
				Chance = chance
			};
		}
	}
}
