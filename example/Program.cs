// The loader's and the game's part for the mod.
using System;
using UnityEngine;

// The loader starts the plug-in.
var mod = new GameObject().AddComponent<TeleportableWagon.Mod>();
mod.Start();

// A player at the origin, a damaged cart two units behind.
var player = new GameObject().AddComponent<Player>();
Player.m_localPlayer = player;
var cartObject = new GameObject();
var cart = cartObject.AddComponent<Vagon>();
cart.m_nview = cartObject.AddComponent<ZNetView>();
cart.m_nview.m_zdo = new ZDO { m_uid = new ZDOID(1, 1) };
cart.m_body = cartObject.AddComponent<Rigidbody>();
var wear = cartObject.AddComponent<WearNTear>();
wear.m_healthNow = 40;
cart.transform.position = new Vector3(0, 0, -2);

void Teleport(Vector3 target, float facing) {
  Console.WriteLine($"Teleporting to {target}");
  player.m_teleportTargetPos = target;
  player.m_teleportTargetRot = Quaternion.Euler(0, facing, 0);
  player.m_teleporting = true;
  for (int frame = 0; frame < 50; frame++) {
    player.UpdateTeleport(0.1f);
    MonoBehaviour.UpdateCoroutines(0.1f);
  }
  Console.WriteLine($"Player at {player.transform.position}, cart at {cart.transform.position}, cart health {wear.m_healthNow}");
}

// The player takes the cart; a building piece stands where the cart would land.
cart.Interact(player, false, false);
var piece = new GameObject { layer = LayerMask.NameToLayer("piece") };
piece.transform.position = new Vector3(102.5f, 0, 200);
piece.AddComponent<SphereCollider>();
Teleport(new Vector3(100, 0, 200), 90);

// The player lets go of the cart beside them and teleports back.
cart.Interact(player, false, false);
Teleport(Vector3.zero, 0);

// The loader unloads the plug-in.
UnityEngine.Object.Destroy(mod);
