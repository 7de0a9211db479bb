/*
 * Decides whether wards block a player at a point by walking the game's static list of wards
 * through delegates bound once at type initialization. Probe checks each enabled ward that covers
 * the point and stops at the first one the player may use. HasAccess grants access to a ward's
 * creator or to a permitted player. When the list or any delegate cannot be bound, Probe uses
 * Fallback, which defers to the game's own check only for the local player and otherwise denies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using CraftFromContainersEvolved.Core;

namespace CraftFromContainersEvolved
{
    /// <summary>
    /// Client-side ward probe. Reimplements PrivateArea.CheckAccess against
    /// delegates resolved once via AccessTools, without emitting the game's
    /// warning; falls back to a reduced check when they are unavailable.
    /// </summary>
    internal static class WardProbe
    {
        /// <summary>
        /// Static field holding every ward. AllAreasRef reads it through a direct accessor when
        /// that can be built, and GetAreas otherwise falls back to FieldInfo.GetValue.
        /// </summary>
        private static readonly FieldInfo AllAreasField =
            AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly AccessTools.FieldRef<List<PrivateArea>> AllAreasRef =
            AllAreasField != null ? AccessTools.StaticFieldRefAccess<List<PrivateArea>>(AllAreasField) : null;

        /// <summary>
        /// Instance methods bound as open delegates whose first parameter is the ward.
        /// </summary>
        private static readonly Func<PrivateArea, bool> IsEnabledDelegate =
            CreateDelegate<Func<PrivateArea, bool>>("IsEnabled");
        private static readonly Func<PrivateArea, Vector3, float, bool> IsInsideDelegate =
            CreateDelegate<Func<PrivateArea, Vector3, float, bool>>("IsInside");
        private static readonly Func<PrivateArea, long, bool> IsPermittedDelegate =
            CreateDelegate<Func<PrivateArea, long, bool>>("IsPermitted");

        /// <summary>
        /// Limits the fallback warning to one log line per process.
        /// </summary>
        private static bool _fallbackLogged;

        /// <summary>True when the exact (non-logging) ward path is available.</summary>
        internal static bool DelegatesReady =>
            (AllAreasRef != null || AllAreasField != null) &&
            IsEnabledDelegate != null && IsInsideDelegate != null && IsPermittedDelegate != null;

        /// <summary>
        /// Mirrors PrivateArea.CheckAccess(point, 0, false, false) minus the
        /// warning: wardAllows = no ward over the point blocks playerId;
        /// insideWard = some ward covers the point (deny even with no player id).
        /// </summary>
        internal static void Probe(Vector3 point, long playerId, out bool wardAllows, out bool insideWard)
        {
            insideWard = false;
            wardAllows = true;

            List<PrivateArea> areas = GetAreas();
            if (areas == null || IsEnabledDelegate == null || IsInsideDelegate == null || IsPermittedDelegate == null)
            {
                Fallback(point, playerId, out wardAllows, out insideWard);
                return;
            }

            bool blocked = false;
            bool allowed = false;
            for (int i = 0; i < areas.Count; i++)
            {
                PrivateArea area = areas[i];
                if (area == null)
                    continue;
                // A radius of 0 tests the point itself. Disabled wards and wards that do not cover
                // the point neither block nor grant access.
                if (!IsEnabledDelegate(area) || !IsInsideDelegate(area, point, 0f))
                    continue;

                blocked = true;
                insideWard = true;
                // One covering ward that grants access is enough. Example: with two overlapping
                // wards where the player is permitted only in the second, the first sets blocked,
                // the second sets allowed, and wardAllows stays true.
                if (HasAccess(area, playerId))
                {
                    allowed = true;
                    break;
                }
            }

            if (blocked && !allowed)
                wardAllows = false;
        }

        private static List<PrivateArea> GetAreas() =>
            AllAreasRef != null ? AllAreasRef() : AllAreasField?.GetValue(null) as List<PrivateArea>;

        /// <summary>PrivateArea.HasAccess(playerId) without its shared logger.</summary>
        private static bool HasAccess(PrivateArea area, long playerId)
        {
            // A zero player id never has access, so any enabled ward covering the point denies it.
            if (playerId == 0L)
                return false;
            Piece piece = area.GetComponent<Piece>();
            if (piece != null && piece.GetCreator() == playerId)
                return true;
            return IsPermittedDelegate(area, playerId);
        }

        /// <summary>Reduced check when the game's delegates are unavailable.</summary>
        private static void Fallback(Vector3 point, long playerId, out bool wardAllows, out bool insideWard)
        {
            Player local = Player.m_localPlayer;
            long localId = local != null ? local.GetPlayerID() : 0L;
            if (!_fallbackLogged)
            {
                _fallbackLogged = true;
                CraftFromContainersEvolvedPlugin.Warn("Ward reflection unavailable; using reduced ward checks. Container access may be denied more strictly than intended.");
            }
            // The game's CheckAccess is used only when playerId is the local player's id. Any
            // other id, or zero, is denied and treated as inside a ward.
            if (playerId != 0L && playerId == localId)
            {
                wardAllows = PrivateArea.CheckAccess(point, 0f, false, false);
                insideWard = !wardAllows;
            }
            else
            {
                wardAllows = false;
                insideWard = true;
            }
        }

        /// <summary>
        /// Uses the same open-instance binding as the other helpers: the method is looked up by
        /// name on PrivateArea, and a missing method or mismatched signature gives null.
        /// </summary>
        private static T CreateDelegate<T>(string methodName)
            where T : class
        {
            MethodInfo method = AccessTools.Method(typeof(PrivateArea), methodName);
            if (method == null)
                return null;
            try
            {
                return method.CreateDelegate(typeof(T)) as T;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
