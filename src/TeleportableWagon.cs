/*
 * Lets the wagon the local player last interacted with follow that player through a teleport. It
 * does this with Harmony patches applied at startup. A prefix on Vagon.Interact records the wagon.
 * A prefix on Player.UpdateTeleport checks, on the first frame of a teleport, whether that wagon
 * is owned locally and close enough; if so, it computes targetPos and moves the wagon there. The
 * matching postfix runs once the teleport has finished. It moves the wagon again, optionally
 * clears collisions, repairs the wagon and starts a recheck coroutine. State passes between these
 * steps only through the static fields of Wagon.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Security.Permissions;
using UnityEngine;
#pragma warning disable CS0618 // msc says it's obsolete/deprected

namespace TeleportableWagon {
  [BepInPlugin("ralnodex.TeleportableWagon", "Teleportable Wagon Mod", "1.4.0")]
  public class Mod : BaseUnityPlugin {
    /// <summary>
    /// Uses the same id as the plugin, so UnpatchSelf in OnDestroy removes exactly the patches
    /// PatchAll added in Start.
    /// </summary>
    internal readonly Harmony harmony;
    internal readonly System.Reflection.Assembly assembly;

    /// <summary>
    /// Static so the patch classes can read them; they are bound in Start before any patch is
    /// applied, so patch code never sees them unbound.
    /// </summary>
    public static ConfigEntry<bool> modEnabled;
    public static ConfigEntry<bool> handsfFreeEnabled;
    public static ConfigEntry<bool> collisionFixEnabled;
    public static ConfigEntry<float> collisionRadiusCheck;
    public static ConfigEntry<bool> loopCheckEnabled;
    public static ConfigEntry<bool> repairWagonEnabled;
    public static ConfigEntry<int> handsfFreeDistance;
    public static ConfigEntry<float> cartPositionModifier;

    public static ManualLogSource log;
    /// <summary>
    /// Needed because Wagon is static and cannot start coroutines itself; TeleportToPlayer calls
    /// CheckAttachedLoop through this instance.
    /// </summary>
    public static Mod _instance;

    public Mod() {
      _instance = this;
      log = Logger;
      harmony = new Harmony("ralnodex.TeleportableWagon");
      assembly = System.Reflection.Assembly.GetExecutingAssembly();
    }

    public void Start() {
      Config.Bind<int>("General", "NexusID", 249, "Nexus mod ID");

      modEnabled = Config.Bind("General", "enabled", true, "Enable this mod");
      handsfFreeEnabled = Config.Bind("General", "handsfFreeEnabled", false, "Allows you to teleport with wagon while it's 'parked' near teleport");
      repairWagonEnabled = Config.Bind("General", "repairWagonEnabled", true, "Repairs wagon (since it takes damage after repositioning)");
      collisionFixEnabled = Config.Bind("General", "collisionFixEnabled", true, "If enabled - checks if teleported wagon position collides with players structures(wall, fence, etc.) and tries to reposition wagon to some non-colliding point around players position.");
      // Radius of the sphere that IsColliding sweeps.
      collisionRadiusCheck = Config.Bind("General", "collisionRadiusCheck", 1.0f);
      loopCheckEnabled = Config.Bind("General", "loopCheckEnabled", false, "(experimental) If enabled - turns on additional checks for teleported wagons position. Verifies that wagon is no longer than 5 dist. unit from the player.");
      handsfFreeDistance = Config.Bind("General", "handsfFreeDistance", 7, "How close should you park the wagon for handsfFree mode. (Distance between you and a wagon)");
      cartPositionModifier = Config.Bind("General", "cartPositionModifier", 2.5f, "Adjusts teleported cart position. Behind the player:<0 Ahead of player: >0 Under:=0");

      // A disabled mod applies no patches at all; each patch still checks modEnabled on every call
      // as well.
      if (!modEnabled.Value) return;
      harmony.PatchAll(assembly);
    }

    private void OnDestroy() {
      harmony.UnpatchSelf();
      Config.Reload();
    }

    /// <summary>
    /// Each call starts an independent coroutine on this plugin object.
    /// </summary>
    public void CheckAttachedLoop() {
      StartCoroutine(CheckWagonPos());
    }

    /// <summary>
    /// Up to five rechecks, one second after arrival and then every half second. It stops early
    /// once the cart is within 3 units of targetPos.
    /// </summary>
    System.Collections.IEnumerator CheckWagonPos() {
      // A missing wagon still uses up one check, and because continue skips the half-second wait,
      // the remaining checks then run in the same frame.
      int checks = 5;
      yield return new WaitForSeconds(1);

      while (checks-- > 0) {
        var wagon = Wagon.Get();
        // Unity's bool conversion is false both for null and for a destroyed object.
        var valid = (bool)wagon;
        if (!valid || !wagon.gameObject) {
          log.LogError($"{nameof(CheckWagonPos)}: wagon obj is NOT accessible {valid}");
          continue;
        }

        var playerPos = Player.m_localPlayer.transform.position;
        var wagonPos = wagon.transform.position;

        var targetPos = Wagon.targetPos;
        var delta = Vector3.Distance(wagonPos, targetPos);
        if (delta < 3) {
          yield break;
        }

        log.LogWarning($"*** RE-positioning wagon.. {delta}");
        // The delta here is at least 3, above TpToTarget's 2-unit tolerance, so the move is always
        // applied.
        Wagon.TpToTarget(wagon);
        yield return new WaitForSeconds(.5f);
      }
    }
  }

  /// <summary>
  /// Holds the state shared by the two UpdateTeleport patches, the Interact patch and the recheck
  /// coroutine.
  /// </summary>
  public static class Wagon {
    private static Vagon lastUsedWagon = null;
    /// <summary>
    /// -1 means no wagon is recorded; otherwise it is the hash of the wagon's ZDO uid, used to find
    /// the wagon again after its object is destroyed.
    /// </summary>
    private static int lastUsedWagonId = -1;
    /// <summary>
    /// Set by the UpdateTeleport prefix, possibly replaced by TryFixCollidingState, and read by
    /// every repositioning step.
    /// </summary>
    public static Vector3 targetPos;
    public static bool shouldTeleport = false;
    /// <summary>
    /// Makes the prefix act only once per teleport; only the postfix clears it, after m_teleporting
    /// has turned false.
    /// </summary>
    public static bool teleportingInProgress = false;

    /// <summary>
    /// The wagon is moved first because the collision check tests its current position, which must
    /// already be targetPos.
    /// </summary>
    public static void TeleportToPlayer(Vagon wagon) {
      shouldTeleport = false;
      TpToTargetPoint(wagon);

      if (Mod.collisionFixEnabled.Value)
        TryFixCollidingState(wagon);

      if (Mod.repairWagonEnabled.Value)
        wagon.GetComponentInChildren<WearNTear>().Repair();

      if (Mod.loopCheckEnabled.Value)
        Mod._instance.CheckAttachedLoop();
    }

    public static void TpToTarget(Vagon wagon) {
      Mod.log.LogWarning("Fixing tp pos...");
      var currentPos = wagon.transform.position;
      var delta = Vector3.Distance(currentPos, targetPos);
      // Within 2 units it leaves the wagon where it is.
      if (delta > 2) {
        TpToTargetPoint(wagon);
        Mod.log.LogError($"tp enforce delta from target: {delta} {currentPos}");
      } else {
        Mod.log.LogError($"Current position is good enough?!");
      }
    }

    public static void TpToTargetPoint(Vagon wagon) {
      // Velocity is cleared so physics does not carry the wagon away from the new spot; it is then
      // given the teleport target's rotation turned 90 degrees about its vertical axis.
      wagon.m_body.velocity = Vector3.zero;
      wagon.transform.rotation = Player.m_localPlayer.m_teleportTargetRot;
      wagon.transform.position = targetPos;
      wagon.transform.Rotate(0, 90, 0);
    }

    // allows to skip Find logic
    public static Vagon Get() {
      if (lastUsedWagonId == -1)
        return null;

      if (!lastUsedWagon || !lastUsedWagon.gameObject) { // someone destroyed object.. and now it's just a null
        lastUsedWagon = Find(lastUsedWagonId);

        if (lastUsedWagon == null)
          ResetLastUsedWagon();
      }

      return lastUsedWagon;
    }
    public static void SetLastUsedWagon(Vagon wagon) {
      lastUsedWagon = wagon;
      // Only the hash is kept, so Find can match a newly created instance of the same wagon.
      lastUsedWagonId = wagon.m_nview.GetZDO().m_uid.GetHashCode();
    }
    public static void ResetLastUsedWagon() {
      lastUsedWagon = null;
      lastUsedWagonId = -1;
    }
    private static void TryFixCollidingState(Vagon wagon) {
      Vector3 originPos = Player.m_localPlayer.transform.position;
      // Acts only when the current spot collides. It tries 9 random points on a 3-unit circle
      // around the player, not around targetPos. The first free point becomes targetPos; if none
      // is free, the wagon stays where it is.
      if (IsColliding(wagon.transform.position)) {
        Mod.log.LogInfo($"Wagon collides. trying to reposition it...");
        int triesLeft = 9;
        while (triesLeft-- > 0) {
          Vector3 newPos = GetRandomPointOnRadius(originPos, 3f);
          var isSuitable = !IsColliding(newPos);
          Mod.log.LogInfo($"collide: testing point {newPos}, suitable={isSuitable}");
          if (isSuitable) {
            targetPos = newPos;
            TpToTargetPoint(wagon);
            return;
          }
        }
      }
    }

    private static Vector3 GetRandomPointOnRadius(Vector3 center, float radius) {
      // Example with radius 3: angle π/2 gives offset (3, 0, 0), a point due +x at the centre's
      // height.
      var angle = UnityEngine.Random.value * Mathf.PI * 2f;
      var offset = new Vector3(Mathf.Sin(angle) * radius, 0.0f, Mathf.Cos(angle) * radius);
      return center + offset;
    }

    private static int terrain_Mask = LayerMask.GetMask("terrain");
    private static int piece_Mask = LayerMask.GetMask("piece");

    private static float DistToGround(Vector3 p) {
      if (Physics.Raycast(p + Vector3.up, Vector3.down, out var hit, 100.0f, terrain_Mask))
        return hit.distance;
      else
        return -1;
    }

    private static bool IsColliding(Vector3 p) {
      // this function intentionally checks only colliders close tion the ground, so that res don't intrfere with our teleport point.
      var hits = Physics.SphereCastAll(p + Vector3.up * 0.5f, Mod.collisionRadiusCheck.Value, Vector3.down, 10f, piece_Mask);
      return hits.Any(hit => hit.distance < 0.4f);
    }

    private static Vagon Find(int uidHash) {
      var wagonInstances = Vagon.m_instances;
      // Linear search; instances whose network view is invalid are skipped.
      var index = wagonInstances.FindIndex((w) => w.m_nview.IsValid() && w.m_nview.GetZDO().m_uid.GetHashCode() == uidHash);
      return index < 0 ? null : wagonInstances[index];
    }
  }

  // before execution of the method
  [HarmonyPatch(typeof(Player), "UpdateTeleport")]
  public static class PlayerUpdateTeleport_Prefix {
    /// <summary>
    /// Runs on every UpdateTeleport call but acts only on the first one in which m_teleporting is
    /// true.
    /// </summary>
    public static void Prefix(float dt) {
      if (!Mod.modEnabled.Value) return;

      Player player = Player.m_localPlayer;
      if (player != null && player.m_teleporting && !Wagon.teleportingInProgress) {
        Wagon.teleportingInProgress = true;

        Vagon wagon = Wagon.Get();
        // Only the owner's client moves the wagon.
        if (wagon != null && wagon.m_nview.IsOwner()) {
          var dist = Vector3.Distance(player.transform.position, wagon.transform.position);

          // Hands-free mode allows any wagon within handsfFreeDistance; otherwise the wagon must
          // be attached to the player and less than 6 units away.
          if ((Mod.handsfFreeEnabled.Value && (dist < Mod.handsfFreeDistance.Value)) ||
              (wagon.IsAttached(player) && dist < 6f)) {

            Wagon.shouldTeleport = true;
            Mod.log.LogInfo($"Teleporting wagon to {player.m_teleportTargetPos}");

            // This equals target + rot·forward·modifier: 2.5 puts the wagon 2.5 units ahead in the
            // arrival facing, -2.5 puts it behind, and 0 puts it on the point.
            Wagon.targetPos = player.m_teleportTargetPos - player.m_teleportTargetRot * Vector3.forward * (Mod.cartPositionModifier.Value * -1);
            Wagon.TpToTargetPoint(wagon);
          }
        }
      }
    }
  }

  // after execution of the method
  [HarmonyPatch(typeof(Player), "UpdateTeleport")]
  public static class PlayerUpdateTeleport_Postfix {
    public static void Postfix(float dt) {
      if (!Mod.modEnabled.Value) return;

      Player player = Player.m_localPlayer;
      // True only on the first call after a teleport the prefix flagged has ended.
      if (player != null && Wagon.teleportingInProgress && !player.m_teleporting) {
        if (Wagon.shouldTeleport) {
          Vagon wagon = Wagon.Get();
          if (wagon != null) {
            Mod.log.LogInfo("Teleporting wagon To Player ");
            Wagon.TeleportToPlayer(wagon);
          }
        }
        // Cleared even when no wagon was moved, so the next teleport is handled again.
        Wagon.teleportingInProgress = false;
      }
    }
  }

  [HarmonyPatch(typeof(Vagon), "Interact")]
  public static class Vagon_Interact_Patch {
    public static void Prefix(Vagon __instance, Humanoid character, bool hold) {
      if (!Mod.modEnabled.Value) return;
      // This is an exact type match, so subclasses of Player and other Humanoids never record a
      // wagon.
      if (character.GetType() == typeof(Player)) {
        if (character != Player.m_localPlayer) return;
        Wagon.SetLastUsedWagon(__instance);
      }
    }
  }
}
