/*
 * Holds a game mod's networked state and keeps it in step between the server and clients: per-moon
 * settings, a list of client ids marked with a ransom, and gameplay settings. Awake seeds the
 * settings from Plugin's config entries and publishes the component through the static Instance. A
 * client calls RequestConfigsRpc, which runs on the server and packs MoonConfigs and the defaults
 * into strings. It then broadcasts SendConfigsRpc, and each receiver parses those strings and
 * overwrites its own values. SetPlayerRansomRpc mirrors ransom changes on every peer, and
 * DespawnItemRpc lets any client ask the server to despawn a network object.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;
using System.Text;
using System.Globalization;


namespace RansomLC
{
    public class RansomNetworkManager : NetworkBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it is null before this component wakes and
        /// after it is destroyed.
        /// </summary>
        public static RansomNetworkManager Instance;

        /// <summary>
        /// Adding the same id twice stores it twice, and a single removal takes out only one copy.
        /// </summary>
        public List<ulong> clientsWithRansom = new List<ulong>();

        /// <summary>
        /// Read only when serializing on the server; its keys must match moonUsables keys on
        /// receivers or entries are skipped.
        /// </summary>
        public Dictionary<String, MoonConfig> MoonConfigs = new Dictionary<String, MoonConfig>();
        /// <summary>
        /// Live per-moon values that SendConfigsRpc overwrites on each receiver.
        /// </summary>
        public Dictionary<String, MoonInstance> moonUsables = new Dictionary<String, MoonInstance>();
        public bool killsPlayer = true;
        public bool scanNodes = false;
        public int damageAmount = 90;
        public int defaultRarity;
        public int defaultCooldownMin;
        public int defaultCooldownMax;
        public float defaultGoldMultiplier;

        private void Awake()
        {
            Instance = this;

            killsPlayer = Plugin.killsPlayer.Value;
            scanNodes = Plugin.scanNodes.Value;
            damageAmount = Plugin.damageAmount.Value;

            defaultRarity = Plugin.defaultRarity.Value;
            defaultCooldownMin = Plugin.defaultCooldownMin.Value;
            defaultCooldownMax = Plugin.defaultCooldownMax.Value;
            defaultGoldMultiplier = Plugin.defaultGoldMultiplier.Value;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            Instance = null;
        }

        /// <summary>
        /// For example, one moon produces "Name|50|2|5|1.5", and several are joined with ';'. The
        /// invariant culture writes 1.5 rather than 1,5, so the receiver's invariant parse reads it
        /// back.
        /// </summary>
        private String SerializeMoonConfigs()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kvp in MoonConfigs)
            {
                if (sb.Length > 0) sb.Append(";");
                sb.Append(kvp.Key);
                sb.Append("|");
                sb.Append(kvp.Value.Rarity.Value);
                sb.Append("|");
                sb.Append(kvp.Value.CooldownMin.Value);
                sb.Append("|");
                sb.Append(kvp.Value.CooldownMax.Value);
                sb.Append("|");
                sb.Append(kvp.Value.GoldMultiplier.Value.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// RequireOwnership is false, so any client may trigger the broadcast, not just the owner.
        /// </summary>
        [Rpc(SendTo.Server, RequireOwnership = false)]
        public void RequestConfigsRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;

            // Four '|'-separated fields in the order the receiver reads them back, e.g.
            // "20|1|3|1.5".
            string defaults = FormattableString.Invariant($"{defaultRarity}|{defaultCooldownMin}|{defaultCooldownMax}|{defaultGoldMultiplier}");

            // Serialize all moons, get all keys and values
            string data = SerializeMoonConfigs();

            // Goes to the host as well, so the host re-applies its own values through the same
            // parsing path.
            SendConfigsRpc(defaults, data, killsPlayer, scanNodes, damageAmount);
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void SendConfigsRpc(String defaultData, String data, bool kPlayer, bool sNodes, int dmgAmount)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            Plugin.logger.LogInfo($"Received configs: {data} + {defaultData} + {kPlayer} + {sNodes} + {dmgAmount}");

            string[] entries = data.Split(';');

            foreach (string entry in entries)
            {
                string[] parts = entry.Split('|');
                // An empty MoonConfigs serializes to "", which splits into one empty entry; that
                // entry and any key containing '|' fail this count and are skipped.
                if (parts.Length != 5)
                {
                    continue;
                }

                string key = parts[0];

                // If any field fails to parse, the whole entry is dropped and that moon keeps its
                // previous values.
                if (!int.TryParse(parts[1], out int newRarity)) continue;
                if (!int.TryParse(parts[2], out int newCooldownMin)) continue;
                if (!int.TryParse(parts[3], out int newCooldownMax)) continue;
                if (!float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float newGoldMultiplier)) continue;

                // Keys unknown on this peer are logged and ignored rather than added.
                if (!moonUsables.TryGetValue(key, out var moon))
                {
                    Plugin.logger.LogWarning($"Received config for unknown moon: {key}");
                    continue;
                }

                moon.rarity = newRarity;
                moon.cooldownMin = newCooldownMin;
                moon.cooldownMax = newCooldownMax;
                moon.goldMultiplier = newGoldMultiplier;
                Plugin.logger.LogInfo($"Applied {key}: " +
                    $"Rarity={newRarity}, " +
                    $"CooldownMin={newCooldownMin}, " +
                    $"CooldownMax={newCooldownMax}");
            }

            string[] defaultValues = defaultData.Split('|');

            // The parse results are not checked, so a field that fails to parse is stored as 0 in
            // the assignments below.
            int.TryParse(defaultValues[0], out int defRarity);
            int.TryParse(defaultValues[1], out int defCooldownMin);
            int.TryParse(defaultValues[2], out int defCooldownMax);
            float.TryParse(defaultValues[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float defGoldMultiplier);

            killsPlayer = kPlayer;
            scanNodes = sNodes;
            damageAmount = dmgAmount;
            defaultRarity = defRarity;
            defaultCooldownMin = defCooldownMin;
            defaultCooldownMax = defCooldownMax;
            defaultGoldMultiplier = defGoldMultiplier;
            Plugin.logger.LogInfo($"killsPlayer={killsPlayer}" +
                $"defRarity={defaultRarity}" +
                $"defCooldownMin={defaultCooldownMin}" +
                $"defCooldownMax={defaultCooldownMax}" +
                $"defGoldMultiplier={defaultGoldMultiplier}");
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void SetPlayerRansomRpc(ulong clientId, bool value)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // True adds the id and false removes it, applied identically on every receiving peer.
            if (value)
            {
                clientsWithRansom.Add(clientId);
            }
            else
            {
                clientsWithRansom.Remove(clientId);
            }
        }


        [Rpc(SendTo.Server, RequireOwnership = false)]
        public void DespawnItemRpc(NetworkObjectReference Ref)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // If the reference no longer resolves to a spawned object on the server, the request
            // is silently ignored.
            if (Ref.TryGet(out NetworkObject netObj))
            {
                netObj.Despawn();
            }
        }
    }

}
