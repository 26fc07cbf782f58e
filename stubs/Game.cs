// Stand-in for the game's own classes that the mod reads and patches: the player and its
// teleport, the cart, its wear and its network object.
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : MonoBehaviour {
}

public class Player : Humanoid {
  public static Player m_localPlayer;
  public bool m_teleporting;
  public Vector3 m_teleportTargetPos;
  public Quaternion m_teleportTargetRot;
  float m_teleportTimer;

  // The game calls this every frame: a teleport puts the player at its target once the area has
  // had a short time to load.
  public void UpdateTeleport(float dt) {
    if (!m_teleporting) {
      m_teleportTimer = 0;
      return;
    }
    m_teleportTimer += dt;
    if (m_teleportTimer > 2f) {
      transform.position = m_teleportTargetPos;
      transform.rotation = m_teleportTargetRot;
      m_teleporting = false;
    }
  }
}

public class Vagon : MonoBehaviour {
  public static List<Vagon> m_instances = new List<Vagon>();
  public ZNetView m_nview;
  public Rigidbody m_body;
  Humanoid m_attachedTo;

  public Vagon() {
    m_instances.Add(this);
  }

  void OnDestroy() {
    m_instances.Remove(this);
  }

  // Attaches the cart to its user, or lets go when it is attached to them already.
  public bool Interact(Humanoid character, bool hold, bool alt) {
    m_attachedTo = IsAttached(character) ? null : character;
    return true;
  }

  public bool IsAttached(Humanoid character) => m_attachedTo && m_attachedTo == character;
}

public class WearNTear : MonoBehaviour {
  public float m_health = 100f;
  public float m_healthNow = 100f;

  public void Repair() {
    m_healthNow = m_health;
  }
}

public class ZNetView : MonoBehaviour {
  public ZDO m_zdo;

  public bool IsValid() => m_zdo != null;
  public bool IsOwner() => IsValid() && m_zdo.m_owner == ZDO.m_localOwner;
  public ZDO GetZDO() => m_zdo;
}

public class ZDO {
  // The id of this client, as the owner of the objects it simulates.
  public static long m_localOwner = 1;
  public ZDOID m_uid;
  public long m_owner = m_localOwner;
}

// The network id of an object: equal ids give equal hashes.
public record struct ZDOID(long m_userID, uint m_id);
