/*
 * Turns a successful manual repair by the local player into a repair that spreads outward through
 * touching building pieces. Patches on Player.Repair and WearNTear.Repair share static flags. The
 * Player prefix records the hovered damaged piece as the target, the WearNTear postfix marks
 * success only when that same component reports a repair, and the Player postfix then starts a
 * coroutine on the plugin instance. The coroutine walks outward in delayed waves and finds
 * neighbours through padded physics overlaps. It keeps only pieces with the same crafting station
 * name and repairs the damaged ones, optionally paying stamina for each.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ContagiousRepair
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ContagiousRepairPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "jalbetra.contagiousrepair";
        public const string PluginName = "Contagious Repair";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Set in Awake. The static patch classes need it to start coroutines, and they skip the
        /// cascade while it is null.
        /// </summary>
        internal static ContagiousRepairPlugin Instance;

        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<float> PropagationDelay;
        internal static ConfigEntry<float> TouchPadding;
        internal static ConfigEntry<int> MaxPieces;
        internal static ConfigEntry<bool> UseStamina;
        internal static ConfigEntry<float> StaminaPerRepair;

        /// <summary>
        /// These flags only mean something during a single Player.Repair call. The prefix sets the
        /// target, the WearNTear postfix sets the success flag, and the Player postfix reads both
        /// flags and then clears them.
        /// </summary>
        internal static bool ManualRepairInProgress;
        internal static WearNTear ManualRepairTarget;
        internal static bool ManualRepairSucceeded;

        private Harmony _harmony;

        /// <summary>
        /// Called at the start and end of every Player.Repair and when it throws, so a target left
        /// over from an earlier call can never trigger a cascade.
        /// </summary>
        internal static void ResetManualRepairTracking()
        {
            ManualRepairInProgress = false;
            ManualRepairTarget = null;
            ManualRepairSucceeded = false;
        }

        private void Awake()
        {
            Instance = this;

            ModEnabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Enable or disable Contagious Repair."
            );

            PropagationDelay = Config.Bind(
                "General",
                "PropagationDelay",
                0.12f,
                "Delay in seconds between repair waves."
            );

            TouchPadding = Config.Bind(
                "General",
                "TouchPadding",
                0.09f,
                "Extra distance around each piece used to detect touching pieces."
            );

            MaxPieces = Config.Bind(
                "General",
                "MaxPiecesPerCascade",
                250,
                "Maximum number of pieces that can be checked in one repair cascade."
            );

            UseStamina = Config.Bind(
                "Stamina",
                "UseStamina",
                true,
                "If enabled, each contagious repair consumes stamina."
            );

            StaminaPerRepair = Config.Bind(
                "Stamina",
                "StaminaPerRepair",
                1f,
                "Stamina consumed for each contagious repair."
            );

            // PatchAll applies every HarmonyPatch class in this assembly under this id, and
            // UnpatchSelf in OnDestroy removes only those patches.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        internal void BeginCascade(Piece startingPiece)
        {
            if (!ModEnabled.Value)
            {
                return;
            }

            if (startingPiece == null)
            {
                return;
            }

            Logger.LogDebug($"Contagion started from: {startingPiece.name}");
            StartCoroutine(RepairCascade(startingPiece));
        }

        /// <summary>
        /// Breadth-first walk: each outer pass handles one wave of pieces and collects the next.
        /// Pieces are tracked by Unity instance id, so each piece is examined at most once per
        /// cascade.
        /// </summary>
        private IEnumerator RepairCascade(Piece startingPiece)
        {
            Queue<Piece> currentWave = new Queue<Piece>();
            Queue<Piece> nextWave = new Queue<Piece>();
            HashSet<int> visited = new HashSet<int>();

            // The starting piece's station decides which neighbours may join. Pieces needing a
            // different station are neither repaired nor passed through.
            CraftingStation requiredStation = startingPiece.m_craftingStation;

            currentWave.Enqueue(startingPiece);
            visited.Add(startingPiece.GetInstanceID());

            // The starting piece counts as 1, and only station-matching neighbours add to the
            // count. With MaxPieces at 250, the neighbour that would make 251 ends the cascade
            // before it is repaired, so at most 249 neighbours are handled.
            int checkedPieces = 1;

            while (currentWave.Count > 0)
            {
                // The wait comes before every wave, including the first. All pieces of one wave
                // are then handled within a single frame.
                yield return new WaitForSeconds(PropagationDelay.Value);

                nextWave.Clear();

                while (currentWave.Count > 0)
                {
                    Piece piece = currentWave.Dequeue();

                    // A queued piece may have been destroyed during the wait, and Unity's null
                    // check catches that.
                    if (piece == null)
                    {
                        continue;
                    }

                    foreach (Piece touchingPiece in FindTouchingPieces(piece))
                    {
                        if (touchingPiece == null)
                        {
                            continue;
                        }

                        int instanceID = touchingPiece.GetInstanceID();

                        if (visited.Contains(instanceID))
                        {
                            continue;
                        }

                        // The piece is marked visited before the station test, so a mismatched
                        // piece is never tested again and never enters the next wave.
                        visited.Add(instanceID);

                        if (!UsesSameRepairStation(requiredStation, touchingPiece.m_craftingStation))
                        {
                            continue;
                        }

                        checkedPieces++;

                        if (checkedPieces > MaxPieces.Value)
                        {
                            Logger.LogDebug(
                                $"Repair cascade reached limit of {MaxPieces.Value} pieces."
                            );
                            yield break;
                        }

                        WearNTear wearNTear = touchingPiece.GetComponent<WearNTear>();
                        // Uses the same 0.9999 threshold as the Player prefix, so nearly full
                        // pieces are treated as undamaged and cost no stamina.
                        if (wearNTear != null && wearNTear.GetHealthPercentage() < 0.9999f)
                        {
                            // Pay stamina exactly once for this neighbor, and only if
                            // we are actually going to perform a repair.
                            if (UseStamina.Value)
                            {
                                Player player = Player.m_localPlayer;

                                if (player == null)
                                {
                                    // Without a local player there is no one to charge, so the
                                    // whole cascade stops.
                                    yield break;
                                }

                                // A negative configured cost is clamped to 0, so it can never add
                                // stamina.
                                float cost = Mathf.Max(0f, StaminaPerRepair.Value);

                                if (player.GetStamina() < cost)
                                {
                                    Logger.LogDebug(
                                        "Contagious repair stopped: not enough stamina."
                                    );
                                    // Running short of stamina ends the whole cascade, not just
                                    // this piece.
                                    yield break;
                                }

                                player.UseStamina(cost);
                            }

                            bool repaired = wearNTear.Repair();

                            // The place effect plays only when Repair reports that it actually
                            // repaired the piece.
                            if (repaired && touchingPiece.m_placeEffect != null)
                            {
                                touchingPiece.m_placeEffect.Create(
                                    touchingPiece.transform.position,
                                    touchingPiece.transform.rotation,
                                    null,
                                    1f,
                                    -1,
                                    new ZDOID()
                                );
                            }
                        }

                        // Always continue the cascade through this neighbor, even if it
                        // did not need repair this tick, so deeper unrepaired structures
                        // can still be reached.
                        nextWave.Enqueue(touchingPiece);
                    }
                }

                // The queues are swapped so the emptied current queue is reused and cleared at the
                // top of the next pass. The loop ends once a wave adds no new pieces.
                Queue<Piece> temp = currentWave;
                currentWave = nextWave;
                nextWave = temp;
            }
        }

        private static bool UsesSameRepairStation(
            CraftingStation stationA,
            CraftingStation stationB
        )
        {
            // Two pieces without a station count as a match, so station-less pieces only spread to
            // other station-less pieces. Station names are compared ordinally, so separate station
            // objects with the same m_name match.
            if (stationA == null && stationB == null)
            {
                return true;
            }

            if (stationA == null || stationB == null)
            {
                return false;
            }

            return string.Equals(
                stationA.m_name,
                stationB.m_name,
                System.StringComparison.Ordinal
            );
        }

        /// <summary>
        /// Each enabled collider of the source piece gets its own box query. The HashSet merges a
        /// neighbour found by several colliders into one entry, so callers see each touching piece
        /// once.
        /// </summary>
        private IEnumerable<Piece> FindTouchingPieces(Piece sourcePiece)
        {
            HashSet<Piece> foundPieces = new HashSet<Piece>();

            foreach (Collider sourceCollider in sourcePiece.GetComponentsInChildren<Collider>())
            {
                if (sourceCollider == null || !sourceCollider.enabled)
                {
                    continue;
                }

                // OverlapBox detects any collider-to-collider intersection around the
                // padded bounds of the source collider.

                Bounds bounds = sourceCollider.bounds;
                // Padding widens the box on every axis. For example, extents (1, 0.5, 1) with
                // padding 0.09 give half extents (1.09, 0.59, 1.09).
                Vector3 halfExtents = bounds.extents + Vector3.one * TouchPadding.Value;

                // Bounds are world axis-aligned, hence the identity rotation. The ~0 mask searches
                // every layer, and trigger colliders are ignored.
                Collider[] overlaps = Physics.OverlapBox(
                    bounds.center,
                    halfExtents,
                    Quaternion.identity,
                    ~0,
                    QueryTriggerInteraction.Ignore
                );

                foreach (Collider overlap in overlaps)
                {
                    if (overlap == null)
                    {
                        continue;
                    }

                    // Maps a child collider to the Piece that owns it. Hits on the source piece's
                    // own colliders are dropped.
                    Piece neighbor = overlap.GetComponentInParent<Piece>();

                    if (neighbor == null || neighbor == sourcePiece)
                    {
                        continue;
                    }

                    foundPieces.Add(neighbor);
                }
            }

            return foundPieces;
        }
    }

    [HarmonyPatch(typeof(Player), "Repair")]
    internal static class PlayerRepairPatch
    {
        /// <summary>
        /// Always clears the tracking flags first, then arms them only for the local player
        /// hovering a damaged piece that has WearNTear. The hovered piece is passed to Postfix
        /// through __state.
        /// </summary>
        private static void Prefix(Player __instance, out Piece __state)
        {
            __state = null;
            ContagiousRepairPlugin.ResetManualRepairTracking();

            if (ContagiousRepairPlugin.Instance == null)
            {
                return;
            }

            if (!ContagiousRepairPlugin.ModEnabled.Value)
            {
                return;
            }

            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            Piece hoveredPiece = __instance.GetHoveringPiece();

            if (hoveredPiece == null)
            {
                return;
            }

            WearNTear wearNTear = hoveredPiece.GetComponent<WearNTear>();
            if (wearNTear == null)
            {
                return;
            }

            if (wearNTear.GetHealthPercentage() >= 0.9999f)
            {
                return;
            }

            __state = hoveredPiece;
            ContagiousRepairPlugin.ManualRepairTarget = wearNTear;
            ContagiousRepairPlugin.ManualRepairSucceeded = false;
            ContagiousRepairPlugin.ManualRepairInProgress = true;
        }

        /// <summary>
        /// A cascade starts only if the prefix armed tracking and the hovered piece's own
        /// WearNTear.Repair returned true during this call.
        /// </summary>
        private static void Postfix(Piece __state)
        {
            bool shouldCascade =
                ContagiousRepairPlugin.ManualRepairInProgress
                && ContagiousRepairPlugin.ManualRepairSucceeded;

            // The flags are read before the reset below clears them.
            ContagiousRepairPlugin.ResetManualRepairTracking();

            if (!shouldCascade)
            {
                return;
            }

            if (__state == null)
            {
                return;
            }

            if (ContagiousRepairPlugin.Instance == null)
            {
                return;
            }

            ContagiousRepairPlugin.Instance.BeginCascade(__state);
        }

        /// <summary>
        /// If Player.Repair throws, the flags are cleared so they cannot leak into a later call.
        /// Returning the exception unchanged lets it propagate as usual.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            if (__exception != null)
            {
                ContagiousRepairPlugin.ResetManualRepairTracking();
            }

            return __exception;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Repair")]
    internal static class WearNTearRepairPatch
    {
        /// <summary>
        /// Only counts while a manual repair is armed, and only for the exact WearNTear chosen by
        /// the prefix. Other WearNTear.Repair calls in the same Player.Repair, and repairs made
        /// later by the cascade, are ignored.
        /// </summary>
        private static void Postfix(WearNTear __instance, bool __result)
        {
            if (!ContagiousRepairPlugin.ManualRepairInProgress)
            {
                return;
            }

            if (!__result)
            {
                return;
            }

            if (__instance != ContagiousRepairPlugin.ManualRepairTarget)
            {
                return;
            }

            ContagiousRepairPlugin.ManualRepairSucceeded = true;
        }
    }
}
