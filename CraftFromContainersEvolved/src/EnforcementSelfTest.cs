/*
 * Checks by reflection that each game type and member listed in Targets can be found, and also
 * checks that the ward probe's delegates are ready. It logs a warning for each missing item and
 * ends with a summary of resolved against total.
 */
using System;
using HarmonyLib;

namespace CraftFromContainersEvolved
{
    internal static class EnforcementSelfTest
    {
        // Type.Member pairs are resolved by name so a game update that moves or renames
        // a target yields a clear warning instead of a silently incomplete enforcement layer.
        private static readonly string[,] Targets = new string[,]
        {
            { "ZDOMan", "RPC_ZDOData" },
            { "ZDO", "Deserialize" },
            { "ZDO", "set_OwnerRevision" },
            { "ZDO", "set_DataRevision" },
            { "ZDO", "SetOwnerInternal" },
            { "Container", "RPC_RequestOpen" },
            { "Container", "RPC_RequestStack" },
            { "Container", "RPC_RequestTakeAll" },
            { "PrivateArea", "IsEnabled" },
            { "PrivateArea", "IsInside" },
            { "PrivateArea", "IsPermitted" },
            { "PrivateArea", "m_allAreas" }
        };

        internal static void Run()
        {
            int total = Targets.GetLength(0);
            int ok = 0;
            for (int i = 0; i < total; i++)
            {
                string typeName = Targets[i, 0];
                string memberName = Targets[i, 1];
                Type type = AccessTools.TypeByName(typeName);
                bool found;
                // m_allAreas is the only field in the table. Every other entry is looked up as a
                // method, including the property setters by their set_ names.
                if (memberName == "m_allAreas")
                    found = type != null && AccessTools.Field(type, memberName) != null;
                else
                    found = type != null && AccessTools.Method(type, memberName) != null;

                if (found)
                    ok++;
                else
                    CraftFromContainersEvolvedPlugin.Warn("Server enforcement target missing: " + typeName + "." + memberName);
            }

            // The ward probe counts as one extra target, so the total is the table length plus
            // one: 12 rows give 13.
            total++;
            if (WardProbe.DelegatesReady)
                ok++;
            else
                CraftFromContainersEvolvedPlugin.Warn("Server enforcement target missing: ward probe delegates (PrivateArea reflection).");

            // Example: all rows found and delegates ready logs 13/13. One missing row logs 12/13
            // with the incomplete-protection warning.
            if (ok == total)
                CraftFromContainersEvolvedPlugin.LogMessage("Server enforcement targets resolved: " + ok + "/" + total + ".");
            else
                CraftFromContainersEvolvedPlugin.Warn("Server enforcement targets resolved: " + ok + "/" + total + ". Container write protection may be incomplete.");
        }
    }
}
