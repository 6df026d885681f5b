/*
 * Implements the berserker elixir and its Hamask roar. A key press in Player.Update on the owning
 * client goes through TryTriggerBerserkRoar, which checks for the elixir status and a per-player
 * cooldown. TriggerBerserkRoar then plays the roar emote, broadcasts the roar sound by RPC and
 * spawns VFX. It applies the Hamask stat effect, staggers nearby enemies and turns their aggro
 * onto the player. Separate patches scale the local player's attacks by missing health while the
 * elixir is active and hold the elixir's tick timer while Hamask lasts. They also heal an elixir
 * user on kills, routed by RPC to the killer's owner, and block stagger RPCs on the local player
 * during Hamask.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static ValheimCuisine.ValheimCuisinePlugin;

namespace ValheimCuisine
{
    public partial class ValheimCuisinePlugin
    {
        [HarmonyPatch(typeof(Player))]
        public static class BerserkRoar_ActivePower_Patch
        {
            public const string ELIXIR_SE_NAME = "VC_FulingBerserkerElixirEffect";
            public const string HAMASK_SE_NAME = "VC_FulingBerserkerElixirDamageEffect";
            /// <summary>
            /// Maps player ID to the Time.time of that player's last successful roar; entries are
            /// only written when a roar fires and are never removed.
            /// </summary>
            private static readonly Dictionary<long, float> playerCooldowns = new Dictionary<long, float>();

            public static bool IsElixirActive(Player player)
            {
                if (player == null) return false;
                return player.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode(ELIXIR_SE_NAME)) != null;
            }

            public static bool IsHamaskActive(Player player)
            {
                if (player == null) return false;
                return player.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode(HAMASK_SE_NAME)) != null;
            }

            [HarmonyPostfix]
            [HarmonyPatch("Update")]
            private static void Update_Postfix(Player __instance)
            {
                // Only the owning client reacts to the key, so other players' copies of this
                // Player never trigger a roar.
                if (!__instance.IsOwner()) return;

                if (UnityEngine.Input.GetKeyDown(BerserkRoarActivationKey.Value))
                {
                    TryTriggerBerserkRoar(__instance);
                }
            }

            private static void TryTriggerBerserkRoar(Player player)
            {
                // Without the elixir active, the hint is shown only if the player carries an
                // elixir; otherwise the key press is silently ignored.
                if (!IsElixirActive(player))
                {
                    if (player.GetInventory().HaveItem("$item_vc_fulingberserkerelixir", true))
                    {
                        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$vc_hamask_needpotion"));
                    }
                    return;
                }

                long playerID = player.GetPlayerID();
                float currentTime = Time.time;

                // A player's first roar has no entry and skips the cooldown check. With a cooldown
                // of 300, a last roar at 100 and a current time of 250, 150 s remain, shown as "2m
                // 30s"; 45.7 s remaining is shown as "45s".
                if (playerCooldowns.TryGetValue(playerID, out float lastActivationTime))
                {
                    float elapsedTime = currentTime - lastActivationTime;
                    float remainingCooldown = BerserkRoarCooldown.Value - elapsedTime;

                    if (remainingCooldown > 0f)
                    {
                        int minutes = Mathf.FloorToInt(remainingCooldown / 60f);
                        int seconds = Mathf.FloorToInt(remainingCooldown % 60f);
                        string cooldownMsg = Localization.instance.Localize("$vc_hamask_cooldown");
                        
                        if (minutes > 0)
                            cooldownMsg += $" {minutes}m {seconds}s";
                        else
                            cooldownMsg += $" {seconds}s";
                            
                        player.Message(MessageHud.MessageType.Center, cooldownMsg);
                        return;
                    }
                }

                // The timestamp is stored before the roar runs, so a roar whose emote fails still
                // starts the cooldown.
                playerCooldowns[playerID] = currentTime;
                TriggerBerserkRoar(player);
            }

            private static void TriggerBerserkRoar(Player player)
            {
                // Player model 0 selects the male sound; any other value selects the female one.
                string sfxName = player.GetPlayerModel() == 0 ? "VC_sfx_BerserkergangMale" : "VC_sfx_BerserkergangFemale";
                
                bool emoteSuccess = player.StartEmote("roar", false);
                
                if (emoteSuccess)
                {
                    // The sound RPC and VFX only accompany a successful emote, while the roar
                    // effects are applied in both branches. The RPC goes to everybody, and each
                    // client spawns the sound prefab at its own copy of the player.
                    player.m_nview.InvokeRPC(ZNetView.Everybody, "VC_PlayBerserkRoar", sfxName);
                    SpawnHamaskVFX(player);
                    ApplyRoarEffects(player);
                }
                else
                {
                    ApplyRoarEffects(player);
                    player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$vc_hamask_noanimation"));
                }
            }

            private static void SpawnHamaskVFX(Player player)
            {
                if (ZNetScene.instance == null) return;

                GameObject hamaskVFX = ZNetScene.instance.GetPrefab("VC_vfx_Hamask");
                if (hamaskVFX != null)
                {
                    UnityEngine.Object.Instantiate(hamaskVFX, player.transform.position, Quaternion.identity);
                }
            }

            private static void ApplyRoarEffects(Player player)
            {
                if (player == null) return;

                ApplyHamaskEffect(player);
                StaggerNearbyEnemies(player);
                TauntNearbyEnemies(player);
            }

            /// <summary>
            /// Percent settings become fractions: an adrenaline bonus of 50 gives 0.5, and a
            /// stamina reduction of 30 gives -0.3. The stagger modifier is fixed at -1.
            /// </summary>
            private static void ConfigureHamaskStats(SE_Stats stats)
            {
                stats.m_ttl = BerserkRoarBoostDuration.Value;
                stats.m_adrenalineModifier = BerserkRoarAdrenalineBonusPercent.Value / 100f;
                stats.m_attackStaminaUseModifier = -BerserkRoarStaminaReductionPercent.Value / 100f;
                stats.m_staggerModifier = -1f;
            }

            private static void ApplyHamaskEffect(Player player)
            {
                StatusEffect prefabEffect = ObjectDB.instance?.GetStatusEffect(StringExtensionMethods.GetStableHashCode(HAMASK_SE_NAME));

                if (prefabEffect != null)
                {
                    // When ObjectDB holds a registered SE_Stats for Hamask, that registered object
                    // itself is reconfigured from current config on every roar and then added.
                    SE_Stats modifiableEffect = prefabEffect as SE_Stats;
                    if (modifiableEffect != null)
                    {
                        ConfigureHamaskStats(modifiableEffect);
                        player.GetSEMan().AddStatusEffect(modifiableEffect);
                        return;
                    }
                }

                // Without a registered effect, one is built at runtime with the same stats.
                SE_Stats hamaskEffect = ScriptableObject.CreateInstance<SE_Stats>();
                hamaskEffect.name = HAMASK_SE_NAME;
                string localizedName = Localization.instance.Localize("$vc_fulinghamask_damage");
                // "Hamask" is used when localization returns the key unchanged or a bracketed
                // string; the tooltip below follows the same rule.
                hamaskEffect.m_name = (localizedName.Contains("[") || localizedName == "$vc_fulinghamask_damage") ? "Hamask" : localizedName;
                string localizedTooltip = Localization.instance.Localize("$vc_fulinghamask_damage_tooltip");
                hamaskEffect.m_tooltip = (localizedTooltip.Contains("[") || localizedTooltip == "$vc_fulinghamask_damage_tooltip") ? "Hamask" : localizedTooltip;
                
                ConfigureHamaskStats(hamaskEffect);

                // The icon is borrowed from the Eikthyr power if the player has it, else from
                // Rested; with neither, the effect has no icon.
                StatusEffect eikthyrEffect = player.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("GP_Eikthyr"));
                if (eikthyrEffect != null && eikthyrEffect.m_icon != null)
                {
                    hamaskEffect.m_icon = eikthyrEffect.m_icon;
                }
                else
                {
                    StatusEffect restedEffect = player.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("Rested"));
                    if (restedEffect != null && restedEffect.m_icon != null)
                    {
                        hamaskEffect.m_icon = restedEffect.m_icon;
                    }
                }

                player.GetSEMan().AddStatusEffect(hamaskEffect);
            }

            /// <summary>
            /// Each living enemy in range is staggered along the direction from itself to the
            /// player. It also gets a fresh debuff that doubles its stagger modifier for
            /// BerserkRoarStaggerDuration.
            /// </summary>
            private static void StaggerNearbyEnemies(Player player)
            {
                float radius = BerserkRoarStaggerRadius.Value;
                List<Character> targets = new List<Character>();
                Character.GetCharactersInRange(player.transform.position, radius, targets);

                foreach (Character target in targets)
                {
                    if (target == player || target.IsDead() || !BaseAI.IsEnemy(player, target))
                        continue;

                    target.Stagger(player.transform.position - target.transform.position);

                    SE_Stats staggerDebuff = ScriptableObject.CreateInstance<SE_Stats>();
                    staggerDebuff.m_name = "Berserk Stagger";
                    staggerDebuff.m_ttl = BerserkRoarStaggerDuration.Value;
                    staggerDebuff.m_staggerModifier = 2f;
                    target.GetSEMan().AddStatusEffect(staggerDebuff);
                }
            }

            /// <summary>
            /// Only enemies with a MonsterAI are taunted: they target the roaring player and become
            /// alerted. Other enemies in range are unaffected.
            /// </summary>
            private static void TauntNearbyEnemies(Player player)
            {
                float radius = BerserkRoarTauntRadius.Value;
                List<Character> targets = new List<Character>();
                Character.GetCharactersInRange(player.transform.position, radius, targets);

                foreach (Character target in targets)
                {
                    if (target == player || target.IsDead())
                        continue;

                    if (!BaseAI.IsEnemy(player, target))
                        continue;

                    MonsterAI monsterAI = target.GetComponent<MonsterAI>();
                    if (monsterAI != null)
                    {
                        monsterAI.SetTarget(player);
                        monsterAI.SetAlerted(true);
                    }
                }
            }
        }

        /// <summary>
        /// Before the local player's attack is applied, damage is multiplied by 1 + missingHealth ×
        /// percent / 100. With 100 max health, 40 current and 1 percent, 60 is missing, so damage
        /// is scaled by 1.6. The bonus grows with absolute missing health, not with the missing
        /// fraction of maximum health.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
        public static class Elixir_MissingHealthDamage_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(Character ___m_character, ref HitData hitData)
            {
                Player player = ___m_character as Player;
                if (player == null || player != Player.m_localPlayer) return;
                if (!BerserkRoar_ActivePower_Patch.IsElixirActive(player)) return;

                float maxHealth = player.GetMaxHealth();
                // A zero or negative maximum health skips the bonus.
                if (maxHealth <= 0f) return;

                float missingHealth = Mathf.Max(0f, maxHealth - player.GetHealth());
                float bonusDamage = missingHealth * BerserkRoarMissingHealthDamagePercent.Value / 100f;

                if (bonusDamage > 0f)
                {
                    hitData.m_damage.Modify(1f + bonusDamage);
                }
            }
        }

        [HarmonyPatch(typeof(SE_Stats), "UpdateStatusEffect")]
        public static class Elixir_SuspendHealthDrain_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(SE_Stats __instance, Character ___m_character)
            {
                // While Hamask is active, the elixir's tick timer is reset to zero before each
                // update, so the elixir's periodic tick is held back for as long as Hamask lasts.
                if (__instance.NameHash() != StringExtensionMethods.GetStableHashCode("VC_FulingBerserkerElixirEffect")) return;

                Player player = ___m_character as Player;
                if (player == null || player != Player.m_localPlayer) return;

                if (!BerserkRoar_ActivePower_Patch.IsHamaskActive(player)) return;

                __instance.m_tickTimer = 0f;
            }
        }

        [HarmonyPatch(typeof(Character))]
        public static class Elixir_KillHeal_Patch
        {
            [HarmonyPostfix]
            [HarmonyPatch("OnDeath")]
            private static void OnDeath_Postfix(Character __instance, HitData ___m_lastHit)
            {
                // A kill heals only when the victim is not a player, the last hit came from a
                // player, and that player is an enemy of the victim.
                if (__instance is Player) return;

                Character attacker = ___m_lastHit?.GetAttacker();
                Player playerAttacker = attacker as Player;
                
                if (playerAttacker == null) return;
                if (!BaseAI.IsEnemy(playerAttacker, __instance)) return;

                float healAmount = BerserkRoarKillHealAmount.Value;
                if (healAmount <= 0f) return;

                // A local killer is healed directly; any other killer gets an RPC sent to the
                // owner of its ZDO. The receiving side then checks for the elixir before healing.
                if (playerAttacker == Player.m_localPlayer)
                {
                    BerserkRoar_Player_RPC_Patch.ApplyKillHeal(playerAttacker, healAmount);
                }
                else if (playerAttacker.m_nview != null && playerAttacker.m_nview.IsValid())
                {
                    playerAttacker.m_nview.InvokeRPC(playerAttacker.m_nview.GetZDO().GetOwner(), "VC_ElixirKillHeal", healAmount);
                }
            }
        }

        [HarmonyPatch(typeof(Player))]
        public static class BerserkRoar_Player_RPC_Patch
        {
            [HarmonyPostfix]
            [HarmonyPatch("Awake")]
            private static void Awake_Postfix(Player __instance)
            {
                // Both handlers are registered on every Player's view at Awake, so each client can
                // receive the sound and kill-heal RPCs for any player.
                if (__instance.m_nview != null && __instance.m_nview.IsValid())
                {
                    __instance.m_nview.Register<string>("VC_PlayBerserkRoar", delegate(long sender, string sfxName)
                    {
                        RPC_PlayBerserkRoar(__instance, sender, sfxName);
                    });

                    __instance.m_nview.Register<float>("VC_ElixirKillHeal", delegate(long sender, float amount)
                    {
                        RPC_ElixirKillHeal(__instance, sender, amount);
                    });
                }
            }

            private static void RPC_PlayBerserkRoar(Player player, long sender, string sfxName)
            {
                if (ZNetScene.instance == null) return;

                GameObject sfxPrefab = ZNetScene.instance.GetPrefab(sfxName);
                if (sfxPrefab != null)
                {
                    UnityEngine.Object.Instantiate(sfxPrefab, player.transform.position, Quaternion.identity);
                }
            }

            private static void RPC_ElixirKillHeal(Player player, long sender, float amount)
            {
                // Only the owning client applies the heal.
                if (!player.IsOwner()) return;
                ApplyKillHeal(player, amount);
            }

            public static void ApplyKillHeal(Player player, float amount)
            {
                if (player == null || player.IsDead()) return;
                // Players without the elixir active get no kill heal.
                if (!BerserkRoar_ActivePower_Patch.IsElixirActive(player)) return;

                player.Heal(amount, true);
            }

            /// <summary>
            /// Returning false skips Character.RPC_Stagger, so the local player cannot be staggered
            /// while Hamask is active; every other character is staggered as usual.
            /// </summary>
            [HarmonyPatch(typeof(Character), "RPC_Stagger")]
            public static class Hamask_ForcedStaggerImmunity_Patch
            {
                [HarmonyPrefix]
                private static bool Prefix(Character __instance)
                {
                    Player player = __instance as Player;
                    if (player != null && player == Player.m_localPlayer && BerserkRoar_ActivePower_Patch.IsHamaskActive(player))
                    {
                        return false;
                    }
                    return true;
                }
            }
        }
    }
}
