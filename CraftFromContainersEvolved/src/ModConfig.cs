/*
 * Binds all user settings to the BepInEx config file and keeps two derived values current: UI
 * colours parsed from hex strings, and a case-insensitive set of item names ignored for stations.
 * Every ConfigEntry field stays null until Init runs, so Init must come before they are read. The
 * derived values are computed during Init and again on each SettingChanged event of the file. Code
 * reads the parsed fields instead of the raw strings.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CraftFromContainersEvolved.Core;
using UnityEngine;

namespace CraftFromContainersEvolved
{
    internal static class ModConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Debug;
        internal static ConfigEntry<AccessMode> Mode;
        internal static ConfigEntry<bool> IncludeWardPermitted;
        internal static ConfigEntry<float> ContainerRange;
        internal static ConfigEntry<bool> ApplyToCrafting;
        internal static ConfigEntry<bool> ApplyToBuilding;
        internal static ConfigEntry<bool> PullByDistance;
        internal static ConfigEntry<bool> LeaveOne;

        internal static ConfigEntry<bool> IgnoreShipContainers;
        internal static ConfigEntry<bool> IgnoreWagonContainers;
        internal static ConfigEntry<bool> IgnoreWoodChests;
        internal static ConfigEntry<bool> IgnoreReinforcedChests;
        internal static ConfigEntry<bool> IgnoreBlackMetalChests;
        internal static ConfigEntry<bool> IgnorePrivateChests;
        internal static ConfigEntry<bool> IgnoreTombstones;

        internal static ConfigEntry<bool> ShowContainerCounts;
        internal static ConfigEntry<string> ResourceCostString;
        internal static ConfigEntry<string> ContainerAvailableColor;
        internal static ConfigEntry<string> InsufficientColor;

        internal static ConfigEntry<bool> EnforceServerPolicy;
        internal static ConfigEntry<bool> ServerEnforcement;
        /// <summary>
        /// ServerAccess reads this entry directly to decide whether the configured mode, rather
        /// than vanilla checks, applies to containers that have a creator.
        /// </summary>
        internal static ConfigEntry<bool> EnforceModeOnWrites;
        internal static ConfigEntry<bool> LogDeniedAttempts;
        internal static ConfigEntry<bool> NotifyDeniedPlayers;

        internal static ConfigEntry<bool> PullOre;
        internal static ConfigEntry<bool> PullFuel;
        internal static ConfigEntry<bool> PullCooking;
        internal static ConfigEntry<bool> PullAmmo;
        internal static ConfigEntry<string> StationIgnoreTypes;

        /// <summary>
        /// These starting values equal the fallbacks in RefreshColors, so the colours are usable
        /// before Init and whenever parsing fails.
        /// </summary>
        internal static Color AvailableColor = new Color(1f, 0.92f, 0.02f, 1f);
        internal static Color MissingColor = new Color(1f, 0.25f, 0.25f, 1f);

        /// <summary>
        /// RefreshStationIgnores replaces the set as a whole rather than changing it, so readers
        /// see either the old set or the new one.
        /// </summary>
        private static HashSet<string> _ignoredStationTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static void Init(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "Enable this mod.");
            Debug = config.Bind("General", "Debug", false, "Log verbose diagnostics.");
            // The default is OwnerStrict. The description string is the text shown in the config
            // file.
            Mode = config.Bind(
                "Security",
                "AccessMode",
                AccessMode.OwnerStrict,
                "Vanilla: only mirror the game's own container access checks.\nWardStrict: additionally never use containers inside an enabled ward without permission.\nOwnerStrict: only use containers created by you (plus ward-shared containers when enabled below).");
            IncludeWardPermitted = config.Bind("Security", "IncludeWardPermitted", true, "In OwnerStrict mode, also allow containers inside an enabled ward you have permission in.");
            // If the effective range ends up zero or less, ContainerRegistry.Collect applies no
            // distance limit.
            ContainerRange = config.Bind("General", "ContainerRange", 10f, "Maximum distance to pull from.");
            ApplyToCrafting = config.Bind("General", "ApplyToCrafting", true, "Use container resources when crafting and upgrading.");
            ApplyToBuilding = config.Bind("General", "ApplyToBuilding", true, "Use container resources when building.");
            PullByDistance = config.Bind("General", "PullByDistance", true, "Pull from closest containers first.");
            // CountUsable and the consume paths read this through their leaveOne argument and keep
            // one item in each container stack.
            LeaveOne = config.Bind("General", "LeaveOne", false, "Keep at least one item in every container stack. Recipes that would need the last item of a stack are treated as not craftable.");

            IgnoreShipContainers = config.Bind("Container Types", "IgnoreShipContainers", false, "Ignore containers on ships.");
            IgnoreWagonContainers = config.Bind("Container Types", "IgnoreWagonContainers", false, "Ignore containers on carts.");
            IgnoreWoodChests = config.Bind("Container Types", "IgnoreWoodChests", false, "Ignore wood chests.");
            IgnoreReinforcedChests = config.Bind("Container Types", "IgnoreReinforcedChests", false, "Ignore reinforced chests.");
            IgnoreBlackMetalChests = config.Bind("Container Types", "IgnoreBlackMetalChests", false, "Ignore black metal chests.");
            IgnorePrivateChests = config.Bind("Container Types", "IgnorePrivateChests", false, "Ignore personal chests.");
            IgnoreTombstones = config.Bind("Container Types", "IgnoreTombstones", true, "Ignore tombstones.");

            ShowContainerCounts = config.Bind("UI", "ShowContainerCounts", true, "Show combined player and container resource counts in the crafting UI.");
            // The two placeholders take the available and the required amount. With the default
            // format, 7 available and 10 required read as 7/10.
            ResourceCostString = config.Bind("UI", "ResourceCostString", "{0}/{1}", "{0} is the available amount including containers, {1} is the required amount.");
            // A hex value without a leading # is accepted, because ParseColor adds one.
            ContainerAvailableColor = config.Bind("UI", "ContainerAvailableColor", "FFEB04", "Hex colour used when a resource is only available in containers.");
            InsufficientColor = config.Bind("UI", "InsufficientColor", "FF4040", "Hex colour used when a resource is missing entirely.");

            EnforceServerPolicy = config.Bind(
                "Server",
                "EnforceServerPolicy",
                true,
                "When connected to a server running this mod, apply the server's security policy (clients may only be stricter, never looser).");
            ServerEnforcement = config.Bind(
                "Server",
                "ServerEnforcement",
                true,
                "When running on a server (host or dedicated), validate container writes and container RPCs server-side so modified clients cannot bypass access rules.");
            EnforceModeOnWrites = config.Bind(
                "Server",
                "EnforceModeOnWrites",
                true,
                "Apply the AccessMode policy to container writes, not just the game's own checks. With OwnerStrict, only creators (and ward-permitted players) can modify a container. Set false for pure vanilla access parity.");
            LogDeniedAttempts = config.Bind(
                "Server",
                "LogDeniedAttempts",
                true,
                "Log denied container writes and RPCs with player, position and reason (rate limited).");
            NotifyDeniedPlayers = config.Bind(
                "Server",
                "NotifyDeniedPlayers",
                true,
                "Send a message to modded clients when the server denies access to a container. Clients without the mod still get no message.");

            PullOre = config.Bind("Stations", "PullOre", true, "Use containers to add ore or wood to smelters, kilns and blast furnaces.");
            PullFuel = config.Bind("Stations", "PullFuel", true, "Use containers to add fuel to smelters, cooking stations, fires and torches.");
            PullCooking = config.Bind("Stations", "PullCooking", true, "Use containers to add food to cooking stations.");
            PullAmmo = config.Bind("Stations", "PullAmmo", true, "Use containers to reload ballista turrets.");
            // The empty default leaves the ignore set empty, so no station item is skipped.
            StationIgnoreTypes = config.Bind("Stations", "IgnoreTypes", "", "Comma-separated item names that are never pulled for stations. Empty allows everything a station accepts.");

            // Both derived values are computed right after binding, so they match the loaded file
            // before any change event fires.
            RefreshColors();
            RefreshStationIgnores();

            // SettingChanged fires for any entry in the file, so both derived values are
            // recomputed even when an unrelated setting changes.
            config.SettingChanged += delegate
            {
                RefreshColors();
                RefreshStationIgnores();
            };
        }

        internal static bool IsStationTypeIgnored(string sharedName)
        {
            // Null or empty names are never ignored. Matching ignores case, so Wood matches a
            // configured wood.
            return !string.IsNullOrEmpty(sharedName) && _ignoredStationTypes.Contains(sharedName);
        }

        internal static void RefreshStationIgnores()
        {
            HashSet<string> parsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The null check lets this run safely before Init has bound the entry.
            if (StationIgnoreTypes != null && !string.IsNullOrEmpty(StationIgnoreTypes.Value))
            {
                // Example: " Wood , ,Coal" splits into three parts. Trimming gives Wood, an empty
                // string and Coal, and the empty one is dropped.
                string[] parts = StationIgnoreTypes.Value.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    string value = parts[i].Trim();
                    if (value.Length > 0)
                        parsed.Add(value);
                }
            }

            // The new set is assigned only after parsing finishes, so IsStationTypeIgnored never
            // sees a half-built set.
            _ignoredStationTypes = parsed;
        }

        internal static void RefreshColors()
        {
            // An unbound entry, an empty string or hex that fails to parse falls back to the
            // built-in colour.
            AvailableColor = ParseColor(ContainerAvailableColor != null ? ContainerAvailableColor.Value : null, new Color(1f, 0.92f, 0.02f, 1f));
            MissingColor = ParseColor(InsufficientColor != null ? InsufficientColor.Value : null, new Color(1f, 0.25f, 0.25f, 1f));
        }

        private static Color ParseColor(string value, Color fallback)
        {
            if (string.IsNullOrEmpty(value))
                return fallback;

            Color parsed;
            // TryParseHtmlString expects a leading #, so FF4040 becomes #FF4040. A value already
            // starting with # is passed as is.
            string normalized = value[0] == '#' ? value : "#" + value;
            return ColorUtility.TryParseHtmlString(normalized, out parsed) ? parsed : fallback;
        }
    }
}
