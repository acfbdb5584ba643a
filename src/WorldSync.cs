/*
 * Mirrors world changes between players in a shared room: broken glass and fragile walls, skulls
 * put on or taken off altars, cleared waves, hook points, lifts, and doors. Harmony prefix and
 * postfix pairs compare an object's state before and after a game method runs, and only a real
 * change is sent as a Broke message holding a kind byte, the object's EnemySync.PathId and any
 * extra data. Handle reads that kind and id, and the matching handler finds the local object with
 * the same path id and redoes the change with applying set, so the patches don't send it back.
 * Frame takes the other players' positions each call, holds doors open near them and lets the
 * local player through locked arena doors. LevelChanged empties every cache that still points at
 * the old level's objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Torrara
{
    // The world around the fight: glass and fragile walls another player breaks, the skull they put on an altar, a wave they cleared, a hook
    // they grab or a lift they send, and the doors held or passed for the others.
    internal static class WorldSync
    {
        /// <summary>
        /// The first byte written after the id's kind slot in every message; Handle routes on it,
        /// and Glass and Breakable are the only kinds that reach the generic Lookup path.
        /// </summary>
        const byte KindGlass = 0, KindBreakable = 1, KindPlaced = 2, KindTaken = 3, KindWave = 4, KindHook = 5, KindLift = 6;
        /// <summary>
        /// What happened at a hook point, written after its id in a KindHook message and switched
        /// on in HandleHook.
        /// </summary>
        const byte HookGrabbed = 0, HookLetGo = 1, HookReached = 2, HookSwitch = 3;
        /// <summary>
        /// The message code every send here goes under; public, so code outside this class can
        /// refer to it.
        /// </summary>
        public const byte Broke = 21;

        /// <summary>
        /// Path id to Glass, Breakable, HookPoint or Elevator, filled by Lookup; a destroyed entry
        /// compares equal to null through Unity's ==, which sends Lookup into a rescan.
        /// </summary>
        static readonly Dictionary<uint, Component> things = new Dictionary<uint, Component>();
        /// <summary>
        /// Time of Lookup's last rescan; -100 lets the very first miss rescan at once.
        /// </summary>
        static float rescanAt = -100f;
        /// <summary>
        /// True while a handler redoes another player's action; the send paths return early on it,
        /// so a redone Shatter, Break, MoveToFloor or PlaceHeldObject isn't echoed back and bounced
        /// between players.
        /// </summary>
        static bool applying;

        // a level's doors held open for other players
        static DoorController[] doors = new DoorController[0];
        /// <summary>
        /// When the door list was last refreshed; Frame refreshes it once more than 4 seconds have
        /// passed.
        /// </summary>
        static float doorsAt = -100f;
        /// <summary>
        /// Doors this class is holding open, so they can be let go once nobody else is near.
        /// </summary>
        static readonly HashSet<DoorController> openedForOthers = new HashSet<DoorController>();
        /// <summary>
        /// The last time another player was near each held door; a door is let go 1.5 seconds after
        /// this.
        /// </summary>
        static readonly Dictionary<DoorController, float> nearAt = new Dictionary<DoorController, float>();

        // a level's skulls, and its altars
        static readonly Dictionary<ItemIdentifier, uint> itemIds = new Dictionary<ItemIdentifier, uint>();
        /// <summary>
        /// Altar path id to altar, filled and refilled by Zone.
        /// </summary>
        static readonly Dictionary<uint, ItemPlaceZone> zones = new Dictionary<uint, ItemPlaceZone>();

        /// <summary>
        /// Private DoorController fields reached by reference: Frame sets enemyIn to hold a door
        /// open, and Release clears it only while doorUsers is empty.
        /// </summary>
        static readonly AccessTools.FieldRef<DoorController, bool> enemyIn = AccessTools.FieldRefAccess<DoorController, bool>("enemyIn");
        static readonly AccessTools.FieldRef<DoorController, List<EnemyIdentifier>> doorUsers = AccessTools.FieldRefAccess<DoorController, List<EnemyIdentifier>>("doorUsers");

        // the waves other players cleared
        static readonly HashSet<ActivateNextWave> wavesFromOthers = new HashSet<ActivateNextWave>();

        // a level's arena doors, with the middle of the arena each one belongs to
        static readonly Dictionary<Door, Vector3> arenaInside = new Dictionary<Door, Vector3>();
        /// <summary>
        /// When the arena door map was last refreshed, at most every 4 seconds.
        /// </summary>
        static float arenasAt = -100f;
        /// <summary>
        /// When the local player was last moved through an arena door; ArenaDoors waits 1 second
        /// after it before moving them again.
        /// </summary>
        static float passedAt = -100f;

        // the layers a spot past an arena door is checked against
        const int LevelGeometry = (1 << 6) | (1 << 7) | (1 << 8) | (1 << 24);

        /// <summary>
        /// Called on a level change: empties every cache of the old level's objects and resets the
        /// door and arena timers so the next Frame scans the new level at once.
        /// </summary>
        public static void LevelChanged()
        {
            things.Clear();
            openedForOthers.Clear();
            nearAt.Clear();
            itemIds.Clear();
            zones.Clear();
            wavesFromOthers.Clear();
            arenaInside.Clear();
            doors = new DoorController[0];
            doorsAt = -100f;
            arenasAt = -100f;
        }

        /// <summary>
        /// Each method is patched on its own, so one that can't be found is logged and the rest are
        /// still patched.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            Hook(harmony, typeof(Glass), nameof(Glass.Shatter), nameof(GlassBefore), nameof(GlassAfter));
            Hook(harmony, typeof(Breakable), nameof(Breakable.Break), nameof(BreakableBefore), nameof(BreakableAfter), new[] { typeof(float) });
            Hook(harmony, typeof(Punch), nameof(Punch.PlaceHeldObject), nameof(PlaceBefore), nameof(PlaceAfter));
            Hook(harmony, typeof(Punch), nameof(Punch.ForceHold), nameof(HoldBefore), nameof(HoldAfter));
            Hook(harmony, typeof(ActivateNextWave), "FixedUpdate", nameof(WaveBefore), nameof(WaveAfter));
            After(harmony, typeof(HookPoint), nameof(HookPoint.Hooked), nameof(HookGrabbedAfter));
            After(harmony, typeof(HookPoint), nameof(HookPoint.Unhooked), nameof(HookLetGoAfter));
            After(harmony, typeof(HookPoint), nameof(HookPoint.Reached), nameof(HookReachedAfter), new[] { typeof(Vector3) });
            After(harmony, typeof(HookPoint), nameof(HookPoint.SwitchPulled), nameof(HookSwitchAfter));
            Hook(harmony, typeof(Elevator), nameof(Elevator.MoveToFloor), nameof(LiftBefore), nameof(LiftAfter));
        }

        /// <summary>
        /// Patches with a postfix only; used for hook points, which need no before-state.
        /// </summary>
        static void After(Harmony harmony, Type type, string method, string postfix, Type[] args = null)
        {
            try
            {
                harmony.Patch(AccessTools.Method(type, method, args), postfix: new HarmonyMethod(typeof(WorldSync), postfix));
            }
            catch (Exception e) { Plugin.Log.LogError($"KillNet: couldn't hook ULTRAKILL's {type.Name}.{method} ({e.Message}); it won't happen for other players"); }
        }

        static void HookGrabbedAfter(HookPoint __instance) { TellHook(__instance, HookGrabbed); }
        static void HookLetGoAfter(HookPoint __instance) { TellHook(__instance, HookLetGo); }
        static void HookReachedAfter(HookPoint __instance) { TellHook(__instance, HookReached); }
        static void HookSwitchAfter(HookPoint __instance) { TellHook(__instance, HookSwitch); }

        /// <summary>
        /// Sends nothing while redoing another player's action, outside a shared room, or during a
        /// replay.
        /// </summary>
        static void TellHook(HookPoint hook, byte what)
        {
            if (applying || hook == null || !Room.Sharing || ReplayPlayer.Active) return;
            var id = EnemySync.PathId(hook.transform);
            KillNet.Send(Broke, KillNet.ToRoom, writer =>
            {
                writer.Write(KindHook);
                writer.Write(id);
                writer.Write(what);
            });
        }

        // A hook point another player hooked onto, let go of, reached, or pulled as a switch: its events run here too, and a switch that's
        // still active is pulled here as well.
        static void HandleHook(uint id, BinaryReader r)
        {
            // The sub-kind is read first, so the reader is past it even when no hook point is
            // found here.
            var what = r.ReadByte();
            var hook = Lookup(KindHook, id) as HookPoint;
            if (hook == null) return;
            // Set so the hook point's events and SwitchPulled, running here, don't go out again
            // through the postfixes.
            applying = true;
            try
            {
                switch (what)
                {
                    case HookGrabbed:
                        hook.onHook?.Invoke("");
                        break;
                    case HookLetGo:
                        hook.onUnhook?.Invoke("");
                        break;
                    case HookReached:
                        hook.onReach?.Invoke(""); break;
                    case HookSwitch:
                        // Pulled only while still active here, so a switch already pulled locally
                        // isn't pulled a second time.
                        if (hook.active) { hook.SwitchPulled(); Plugin.Log.LogInfo($"KillNet: another player pulled {hook.name}: pulled here too"); }
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"KillNet: couldn't do {hook.name}'s hook point as another player did ({e.Message})"); }
            finally { applying = false; }
        }

        // A lift sent to another floor, sent there for the others too.
        static void LiftBefore(Elevator __instance, out int __state) { __state = __instance != null ? __instance.targetStop : -1; }
        /// <summary>
        /// Sends only when the call really moved the lift: targetStop had another value before and
        /// equals target after. With targetStop 0, MoveToFloor(2) leaving it at 2 is sent;
        /// MoveToFloor(0) while already at 0 is not.
        /// </summary>
        static void LiftAfter(Elevator __instance, int target, int __state)
        {
            if (applying || __instance == null || __state == target || __instance.targetStop != target || !Room.Sharing || ReplayPlayer.Active) return;
            var id = EnemySync.PathId(__instance.transform);
            KillNet.Send(Broke, KillNet.ToRoom, writer =>
            {
                writer.Write(KindLift);
                writer.Write(id);
                writer.Write(target);
            });
        }

        static void HandleLift(uint id, BinaryReader r)
        {
            var target = r.ReadInt32();
            var lift = Lookup(KindLift, id) as Elevator;
            // The received floor must index into stops: with three stops, target 3 or -1 is
            // dropped, as is a lift already heading there.
            if (lift == null || lift.stops == null || target < 0 || target >= lift.stops.Length || lift.targetStop == target) return;
            applying = true;
            try { lift.MoveToFloor(target); Plugin.Log.LogInfo($"KillNet: another player sent {lift.name} to floor {target}: here too"); }
            catch (Exception e) { Plugin.Log.LogWarning($"KillNet: couldn't move {lift.name} as another player did ({e.Message})"); }
            finally { applying = false; }
        }

        // A wave that's been cleared here is told to the others, who count its enemies as dead so it clears for them too.
        static void WaveBefore(ActivateNextWave __instance, out bool __state) { __state = __instance != null && __instance.activated; }
        /// <summary>
        /// Sends only on the FixedUpdate where activated turned from false to true; waves cleared
        /// because of another player are in wavesFromOthers and aren't sent back. Any exception is
        /// swallowed so the game's FixedUpdate isn't disturbed.
        /// </summary>
        static void WaveAfter(ActivateNextWave __instance, bool __state)
        {
            try
            {
                if (__state || __instance == null || !__instance.activated || wavesFromOthers.Contains(__instance) || !Room.Sharing || ReplayPlayer.Active) return;
                var id = EnemySync.PathId(__instance.transform);
                // Several ActivateNextWave components can share one object and so one path id;
                // their position in GetComponents tells them apart.
                var index = (byte)Array.IndexOf(__instance.GetComponents<ActivateNextWave>(), __instance);
                KillNet.Send(Broke, KillNet.ToRoom, writer =>
                {
                    writer.Write(KindWave);
                    writer.Write(id);
                    writer.Write(index);
                });
            }
            catch { }
        }

        /// <summary>
        /// Searches all loaded ActivateNextWave components on each message, matching both path id
        /// and component index.
        /// </summary>
        static void HandleWave(uint id, BinaryReader r)
        {
            var index = r.ReadByte();
            foreach (var found in Resources.FindObjectsOfTypeAll<ActivateNextWave>())
            {
                if (found == null || !found.gameObject.scene.IsValid() || EnemySync.PathId(found.transform) != id || Array.IndexOf(found.GetComponents<ActivateNextWave>(), found) != index) continue;
                if (!found.activated)
                {
                    // Recorded before its enemies are counted dead, so when it activates here
                    // WaveAfter doesn't send it back.
                    wavesFromOthers.Add(found);
                    // Mathf.Max keeps a count already above enemyCount unchanged.
                    found.deadEnemies = Mathf.Max(found.deadEnemies, found.enemyCount);
                    Plugin.Log.LogInfo($"KillNet: another player cleared {found.name}'s wave: cleared here too");
                }
                // Stops at the first match, whether or not it needed clearing.
                break;
            }
        }

        // A skull on an altar, picked up and put back.
        static uint ItemId(ItemIdentifier item)
        {
            // An item's id is its path the first time it's seen and is kept from then on, so the
            // same skull keeps one id after it's moved onto or off an altar.
            if (!itemIds.TryGetValue(item, out var id)) { id = EnemySync.PathId(item.transform); itemIds[item] = id; }
            return id;
        }

        static void PlaceBefore(Punch __instance, out ItemIdentifier __state) { __state = __instance != null ? __instance.heldItem : null; }
        /// <summary>
        /// The held item is read in the prefix, before placing can change it; only a placement onto
        /// an object with an ItemPlaceZone is sent.
        /// </summary>
        static void PlaceAfter(Transform target, ItemIdentifier __state)
        {
            if (applying || !Room.Sharing || __state == null || target == null || target.GetComponent<ItemPlaceZone>() == null) return;
            var zone = EnemySync.PathId(target);
            var item = ItemId(__state);
            var type = (int)__state.itemType;
            KillNet.Send(Broke, KillNet.ToRoom, w => { w.Write(KindPlaced); w.Write(zone); w.Write(item); w.Write(type); });
        }

        /// <summary>
        /// Records whether the item sat under an altar before being taken, since it's no longer
        /// there once ForceHold has run.
        /// </summary>
        static void HoldBefore(ItemIdentifier itid, out bool __state)
        {
            __state = false;
            if (itid == null) return;
            ItemId(itid); // pinned down, before they can be taken off the altar
            __state = itid.GetComponentInParent<ItemPlaceZone>() != null;
        }

        static void HoldAfter(ItemIdentifier itid, bool __state)
        {
            if (applying || !Room.Sharing || !__state || itid == null) return;
            var item = ItemId(itid);
            var type = (int)itid.itemType;
            // A zone id of 0 fills the id slot; HandleItem doesn't use it for a skull taken off an
            // altar.
            KillNet.Send(Broke, KillNet.ToRoom, w => { w.Write(KindTaken); w.Write(0u); w.Write(item); w.Write(type); });
        }

        // The altar at one place, found again if whatever held it has been rebuilt since.
        static ItemPlaceZone Zone(uint id)
        {
            // A cached altar is used while it still exists; otherwise every loaded altar is
            // rescanned and the map refilled.
            if (zones.TryGetValue(id, out var zone) && zone != null) return zone;
            foreach (var found in Resources.FindObjectsOfTypeAll<ItemPlaceZone>())
            {
                if (found != null && found.gameObject.scene.IsValid() && found.gameObject.scene.isLoaded) zones[EnemySync.PathId(found.transform)] = found;
            }
            return zones.TryGetValue(id, out zone) ? zone : null;
        }

        // The skull with that id, or else a loose one of the same type
        static ItemIdentifier Item(uint id, int type, Punch punch)
        {
            // Only items of the sent type are considered; the one with the exact id wins, else the
            // first loose one is returned.
            ItemIdentifier fallback = null;
            foreach (var found in Resources.FindObjectsOfTypeAll<ItemIdentifier>())
            {
                if (found == null || !found.gameObject.scene.IsValid() || !found.gameObject.scene.isLoaded || (int)found.itemType != type) continue;
                var mine = punch != null && punch.heldItem == found;
                // Loose items not yet seen get their id pinned from where they are now, so one
                // lying here under its first path can still match.
                if (!mine && !itemIds.ContainsKey(found) && !found.pickedUp) ItemId(found);
                if (itemIds.TryGetValue(found, out var knownId) && knownId == id) return found;
                // A fallback must not be in our hand, not an infinite source, and not already on
                // an altar.
                if (fallback == null && !mine && !found.infiniteSource && found.GetComponentInParent<ItemPlaceZone>() == null) fallback = found;
            }
            return fallback;
        }

        static void HandleItem(byte kind, uint zoneId, BinaryReader r)
        {
            var itemId = r.ReadUInt32();
            var type = r.ReadInt32();
            // The local player's current punch, used to tell whether the skull is in our own hand.
            var fist = MonoSingleton.GetInstance(typeof(FistControl)) as FistControl;
            var punch = fist != null ? fist.currentPunch : null;
            var item = Item(itemId, type, punch);
            if (item == null) { Plugin.Log.LogInfo($"KillNet: another player {(kind == KindPlaced ? "put a skull on an altar" : "took a skull")}, and there's no such skull here"); return; }
            applying = true;
            try
            {
                var itsAltars = item.GetComponentsInParent<ItemPlaceZone>(true);
                if (kind == KindTaken)
                {
                    // Nothing to do when the skull isn't on an altar here, or is already in our
                    // hand.
                    if (itsAltars.Length == 0 || (punch != null && punch.heldItem == item)) return; // ours already
                    // Detached and hidden, then each altar it was under recounts, so they see it
                    // gone.
                    item.transform.SetParent(null, true);
                    item.gameObject.SetActive(false);
                    foreach (var zone in itsAltars) zone.CheckItem();
                    Plugin.Log.LogInfo($"KillNet: another player took {item.name} off its altar");
                    return;
                }
                var altar = Zone(zoneId);
                if (altar == null) return;
                var target = altar.transform;
                // Already on that altar: nothing to redo.
                if (item.transform.parent == target) return;
                var onIt = target.GetComponents<ItemPlaceZone>();
                // Placed through PlaceHeldObject so our hand lets go of it; applying stops
                // PlaceAfter from sending it again.
                if (punch != null && punch.heldItem == item) punch.PlaceHeldObject(onIt, target); // held by us: placed through our own hand
                else
                {
                    // PutDown's own steps, without taking hold of the item.
                    // Shown, on layer 22, kinematic, with its colliders on.
                    item.gameObject.SetActive(true);
                    item.transform.SetParent(target);
                    item.pickedUp = false;
                    if (item.reverseTransformSettings)
                    {
                        item.transform.localPosition = Vector3.zero;
                        item.transform.localScale = Vector3.one;
                        item.transform.localRotation = Quaternion.identity;
                    }
                    else
                    {
                        item.transform.localPosition = item.putDownPosition;
                        item.transform.localScale = item.putDownScale;
                        item.transform.localRotation = Quaternion.Euler(item.putDownRotation);
                    }
                    foreach (var t in item.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 22;
                    foreach (var body in item.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
                    foreach (var c in item.GetComponentsInChildren<Collider>(true)) c.enabled = true;
                    // Lets any script on the item with a PutDown method run, and none is required.
                    item.SendMessage("PutDown", SendMessageOptions.DontRequireReceiver);
                    // The altars it left and the one it's on now count their skulls again.
                    foreach (var zone in itsAltars) if (zone != null && zone.transform != target) zone.CheckItem();
                    foreach (var zone in onIt) zone.CheckItem();
                }
                Plugin.Log.LogInfo($"KillNet: another player put {item.name} on {altar.name}: here too");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"KillNet: couldn't move a skull as another player did ({e.Message})"); }
            finally { applying = false; }
        }

        /// <summary>
        /// Patches with a prefix and a postfix; a failure is logged and the rest of Install carries
        /// on.
        /// </summary>
        static void Hook(Harmony harmony, Type type, string method, string prefix, string postfix, Type[] args = null)
        {
            try
            {
                harmony.Patch(AccessTools.Method(type, method, args),
                    prefix: new HarmonyMethod(typeof(WorldSync), prefix), postfix: new HarmonyMethod(typeof(WorldSync), postfix));
            }
            catch (Exception e) { Plugin.Log.LogError($"KillNet: couldn't hook ULTRAKILL's {type.Name}.{method} ({e.Message}); it won't break for other players"); }
        }

        /// <summary>
        /// The prefix records that the glass wasn't broken yet, so the postfix sends only when this
        /// very call broke it; shattering broken glass sends nothing.
        /// </summary>
        static void GlassBefore(Glass __instance, out bool __state) { __state = __instance != null && !__instance.broken; }
        static void GlassAfter(Glass __instance, bool __state) { if (__state && __instance.broken) Tell(KindGlass, __instance); }

        static void BreakableBefore(Breakable __instance, out bool __state) { __state = __instance != null && !__instance.broken; }
        static void BreakableAfter(Breakable __instance, bool __state) { if (__state && __instance.broken) Tell(KindBreakable, __instance); }

        /// <summary>
        /// Sends just the kind and path id; the receiver finds the object by that id.
        /// </summary>
        static void Tell(byte kind, Component thing)
        {
            if (applying || !Room.Sharing) return;
            var id = EnemySync.PathId(thing.transform);
            KillNet.Send(Broke, KillNet.ToRoom, writer => { writer.Write(kind); writer.Write(id); });
        }

        /// <summary>
        /// Message layout is a kind byte and a uint id, then kind-specific data: a hook sub-kind
        /// byte, a lift floor int, a wave index byte, or an item id and type for skulls.
        /// </summary>
        public static void Handle(BinaryReader r)
        {
            var kind = r.ReadByte();
            var id = r.ReadUInt32();
            if (kind == KindWave) { HandleWave(id, r); return; }
            if (kind == KindPlaced || kind == KindTaken) { HandleItem(kind, id, r); return; }
            if (kind == KindHook) { HandleHook(id, r); return; }
            if (kind == KindLift) { HandleLift(id, r); return; }
            var thing = Lookup(kind, id);
            if (thing == null) return;
            applying = true;
            // The id may resolve to a hook point or lift here; only Glass and Breakable are acted
            // on.
            try { if (thing is Glass glass) glass.Shatter(); else if (thing is Breakable fragile) fragile.Break(); }
            catch (Exception e) { Plugin.Log.LogWarning($"KillNet: couldn't break {thing.name} as another player did ({e.Message})"); }
            finally { applying = false; }
        }

        /// <summary>
        /// One map holds all four types keyed by path id, so the id alone picks the object.
        /// </summary>
        static Component Lookup(byte kind, uint id)
        {
            if (things.TryGetValue(id, out var thing) && thing != null) return thing;
            // A miss rescans at most every 5 seconds: after a rescan at 10.0, a miss at 12.0
            // returns null and the message is dropped, while a miss at 15.1 rescans.
            if (Time.unscaledTime - rescanAt < 5f) return null;
            rescanAt = Time.unscaledTime;
            foreach (var found in Resources.FindObjectsOfTypeAll<Glass>())
            {
                if (found != null && found.gameObject.scene.IsValid() && found.gameObject.scene.isLoaded) things[EnemySync.PathId(found.transform)] = found;
            }
            foreach (var found in Resources.FindObjectsOfTypeAll<Breakable>())
            {
                if (found != null && found.gameObject.scene.IsValid() && found.gameObject.scene.isLoaded) things[EnemySync.PathId(found.transform)] = found;
            }
            foreach (var found in Resources.FindObjectsOfTypeAll<HookPoint>())
            {
                if (found != null && found.gameObject.scene.IsValid() && found.gameObject.scene.isLoaded) things[EnemySync.PathId(found.transform)] = found;
            }
            foreach (var found in Resources.FindObjectsOfTypeAll<Elevator>())
            {
                if (found != null && found.gameObject.scene.IsValid() && found.gameObject.scene.isLoaded) things[EnemySync.PathId(found.transform)] = found;
            }
            return things.TryGetValue(id, out thing) ? thing : null;
        }

        // Doors are held open while another player is near them, and let go once they've been away for a moment.
        // Doors of type 2 aren't part of this.
        public static void Frame(List<Vector3> others)
        {
            // Arena doors are handled first, and only while someone else is in the room.
            if (Room.Shared && others.Count > 0) ArenaDoors(others);
            if (!Room.Shared || others.Count == 0)
            {
                // With nobody else around, every held door is let go at once.
                if (openedForOthers.Count > 0) { foreach (var held in openedForOthers) Release(held); openedForOthers.Clear(); }
                return;
            }
            // FindObjectsOfType returns active objects only, so a door switched on later is picked
            // up at the next 4-second refresh.
            if (Time.unscaledTime - doorsAt > 4f) { doorsAt = Time.unscaledTime; doors = UnityEngine.Object.FindObjectsOfType<DoorController>(); }
            foreach (var door in doors)
            {
                if (door == null || !door.isActiveAndEnabled || door.type == 2) continue;
                var collider = door.GetComponent<Collider>();
                if (collider == null) continue;
                // Opened when they come close, and held open over a wider reach once it is.
                var around = collider.bounds;
                // Bounds.Expand grows the size, so each side moves out by half: 0.5 units to open
                // the door, 1.5 to keep it open, which stops a player on the edge flickering it.
                around.Expand(openedForOthers.Contains(door) ? 3f : 1f);
                var near = false;
                foreach (var other in others) { if (around.Contains(other)) { near = true; break; } }
                var now = Time.unscaledTime;
                if (near)
                {
                    nearAt[door] = now;
                    openedForOthers.Add(door);
                    // Set again on every frame another player is near.
                    enemyIn(door) = true;
                }
                else if (openedForOthers.Contains(door) && (!nearAt.TryGetValue(door, out var seen) || now - seen > 1.5f))
                {
                    openedForOthers.Remove(door);
                    nearAt.Remove(door);
                    Release(door);
                }
            }
        }

        // An arena's doors, locked while its fight goes on. A player standing just outside one while others are around is moved through it,
        // to the arena's side of the doorway.
        static void ArenaDoors(List<Vector3> others)
        {
            // Inactive arenas are included; a door's entry is never replaced, so the first arena
            // found with it fixes its middle.
            if (Time.unscaledTime - arenasAt > 4f)
            {
                arenasAt = Time.unscaledTime;
                foreach (var arena in UnityEngine.Object.FindObjectsOfType<ActivateArena>(true))
                {
                    var collider = arena != null && arena.doors != null ? arena.GetComponent<Collider>() : null;
                    if (collider == null) continue;
                    // Which side of a door the arena is on is found from the middle of the arena it's part of.
                    foreach (var door in arena.doors) if (door != null && !arenaInside.ContainsKey(door)) arenaInside[door] = collider.bounds.center;
                }
            }
            // Moves the player at most once a second.
            if (!Room.Shared || others.Count == 0 || Time.unscaledTime - passedAt < 1f) return;
            var movement = MonoSingleton.GetInstance(typeof(NewMovement)) as NewMovement;
            // Only a live, active local player is moved.
            if (movement == null || movement.dead || !movement.activated) return;
            var player = movement.transform.position;
            foreach (var kv in arenaInside)
            {
                var door = kv.Key;
                // Only locked doors that are active in the scene count.
                if (door == null || !door.locked || !door.gameObject.activeInHierarchy) continue;
                // Its solid parts.
                var parts = new Bounds();
                var have = false;
                // The union of the door's enabled, non-trigger colliders; a door with none is
                // skipped.
                foreach (var collider in door.GetComponentsInChildren<Collider>()) { if (collider == null || !collider.enabled || collider.isTrigger) continue; if (!have) { parts = collider.bounds; have = true; } else parts.Encapsulate(collider.bounds); }
                if (!have) continue;
                var around = parts;
                // 2.5 units out on each horizontal side and 1 up and down.
                around.Expand(new Vector3(5f, 2f, 5f));
                if (!around.Contains(player)) continue;
                // Across the doorway, toward the middle of the arena.
                var center = parts.center;
                // The door's thinner horizontal side is the way through: size x 0.5 and z 6 gives
                // Vector3.right.
                var across = parts.size.x < parts.size.z ? Vector3.right : Vector3.forward;
                var side = Vector3.Dot(kv.Value - center, across);
                if (Mathf.Abs(side) < 0.5f) continue;
                var toTheirSide = across * Mathf.Sign(side);
                // A positive dot means the player is already on the arena's side.
                if (Vector3.Dot(player - center, toTheirSide) > 0f) continue; // already on the arena's side of it
                // Just past the door, and further on if that spot is blocked.
                var through = Mathf.Abs(Vector3.Dot(parts.extents, across));
                // Placed at the player's height, 3 units past the door's face along the crossing:
                // extents 0.25 puts it 3.25 units from the door's middle.
                var spot = new Vector3(center.x, player.y, center.z) + toTheirSide * (through + 3f);
                // If a 0.9 sphere there overlaps level geometry, the spot moves 3 units further
                // without another check.
                if (Physics.CheckSphere(spot, 0.9f, LevelGeometry, QueryTriggerInteraction.Ignore)) spot += toTheirSide * 3f;
                passedAt = Time.unscaledTime;
                movement.transform.position = spot;
                // Transform and rigidbody are both set and the velocity cleared, so the player
                // arrives standing still.
                movement.rb.position = spot;
                movement.rb.velocity = Vector3.zero;
                Plugin.Log.LogInfo($"KillNet: let in through {door.name}, locked for a fight going on");
                return;
            }
        }

        static void Release(DoorController door)
        {
            // A door still used by enemies keeps enemyIn set.
            if (door != null && doorUsers(door).Count == 0) enemyIn(door) = false;
        }
    }
}
