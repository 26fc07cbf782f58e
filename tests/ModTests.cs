// The mod as the loader and the game join it; the tests of one class run one at a time.
using System;
using System.IO;
using TeleportableWagon;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class ModTests : IDisposable {
  /// <summary>
  /// The BaseUnityPlugin stub builds this path from BepInEx/config and the plug-in's GUID, so the
  /// name must match the id that Patched checks.
  /// </summary>
  const string cfg = "BepInEx/config/ralnodex.TeleportableWagon.cfg";
  /// <summary>
  /// landing lies 2.5 units past target along +x, because Euler(0, 90, 0) turns +z to +x and 2.5 is
  /// cartPositionModifier's default.
  /// </summary>
  static readonly Vector3 target = new Vector3(3, 0, 0), landing = new Vector3(5.5f, 0, 0);
  /// <summary>
  /// ManualLogSource writes to Console, so once the constructor redirects output, this holds the
  /// mod's log lines.
  /// </summary>
  readonly StringWriter log = new StringWriter();
  readonly Player player = new GameObject().AddComponent<Player>();
  Mod mod;
  GameObject piece;

  /// <summary>
  /// xUnit builds a new instance for each test. The static cart list is cleared so that carts from
  /// earlier tests drop out of it.
  /// </summary>
  public ModTests() {
    Console.SetOut(log);
    Vagon.m_instances.Clear();
    Player.m_localPlayer = player;
  }

  /// <summary>
  /// Destroy returns early on null, so this also runs when a test never started the mod or never
  /// made a piece. A destroyed piece's collider stays in SphereCollider.all but counts as false, so
  /// casts skip it.
  /// </summary>
  public void Dispose() {
    Object.Destroy(mod);
    Object.Destroy(piece);
  }

  /// <summary>
  /// The file must be written before the component is made, because the BaseUnityPlugin constructor
  /// reads it. Keys that are not given keep their defaults.
  /// </summary>
  void Start(string settings = "") {
    Directory.CreateDirectory("BepInEx/config");
    File.WriteAllText(cfg, "[General]\n" + settings);
    mod = new GameObject().AddComponent<Mod>();
    mod.Start();
  }

  /// <summary>
  /// The cart stands at health 40 of 100 so that a repair shows, and it is placed on -z, behind a
  /// player at the origin.
  /// </summary>
  static Vagon Cart(uint id, float behind = 2) {
    var go = new GameObject();
    var cart = go.AddComponent<Vagon>();
    cart.m_nview = go.AddComponent<ZNetView>();
    cart.m_nview.m_zdo = new ZDO { m_uid = new ZDOID(1, id) };
    cart.m_body = go.AddComponent<Rigidbody>();
    go.AddComponent<WearNTear>().m_healthNow = 40;
    cart.transform.position = new Vector3(0, 0, -behind);
    return cart;
  }

  /// <summary>
  /// Interact toggles the cart, so a second call on the result lets it go.
  /// </summary>
  Vagon Attached(float behind = 2) {
    var cart = Cart(1, behind);
    cart.Interact(player, false, false);
    return cart;
  }

  /// <summary>
  /// The step is 0.1 s, and a float sum can add one more frame. Teleport updates run before
  /// coroutines in each frame.
  /// </summary>
  void Frames(float seconds) {
    for (float t = 0; t < seconds; t += 0.1f) {
      player.UpdateTeleport(0.1f);
      MonoBehaviour.UpdateCoroutines(0.1f);
    }
  }

  // To the target, facing +x, until the player has arrived; the cart lands within 6 units of the
  // start, in reach of a prefix that would move it again.
  void Teleport() {
    player.m_teleportTargetPos = target;
    player.m_teleportTargetRot = Quaternion.Euler(0, 90, 0);
    // The player stub arrives only once its timer passes 2 s, so about 21 frames run.
    player.m_teleporting = true;
    while (player.m_teleporting) Frames(0.1f);
  }

  static bool Patched => HarmonyLib.Harmony.HasAnyPatches("ralnodex.TeleportableWagon");

  static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{actual}");

  [Fact]
  public void StartWritesDefaultsAndDestroyUnpatches() {
    Start();
    var text = File.ReadAllText(cfg);
    // The trailing newline makes each value match whole, so "= 2.5" cannot match a longer number.
    foreach (var line in new[] { "NexusID = 249", "enabled = true", "handsfFreeEnabled = false", "repairWagonEnabled = true",
        "collisionFixEnabled = true", "collisionRadiusCheck = 1", "loopCheckEnabled = false", "handsfFreeDistance = 7", "cartPositionModifier = 2.5" })
      Assert.Contains(line + "\n", text);
    Assert.True(Patched);
    // Destroy calls the mod's OnDestroy through reflection.
    Object.Destroy(mod);
    Assert.False(Patched);
  }

  [Fact]
  public void DisabledInFileAppliesNoPatch() {
    Start("enabled = false\n");
    Assert.False(Patched);
    var cart = Attached();
    Teleport();
    Near(new Vector3(0, 0, -2), cart.transform.position);
  }

  [Fact]
  public void OnlyTheLocalPlayersUseTracksTheCart() {
    Start();
    var cart = Attached();
    var other = Cart(2, 1);
    // The second cart is held by a player that is not m_localPlayer.
    other.Interact(new GameObject().AddComponent<Player>(), false, false);
    Teleport();
    Near(landing, cart.transform.position);
    Near(new Vector3(0, 0, -1), other.transform.position);
  }

  [Fact]
  public void DestroyedCartIsFoundAgainByIdUntilNoneIsLive() {
    Start("handsfFreeEnabled = true\n");
    Object.Destroy(Attached().gameObject);
    var again = Cart(1);
    Teleport();
    Near(landing, again.transform.position);
    Object.Destroy(again.gameObject);
    // No cart is live during this teleport. The player then goes back to the origin, so the late
    // cart starts as close as the first ones did and is still expected to stay.
    Teleport();
    player.transform.position = Vector3.zero;
    var late = Cart(1);
    Teleport();
    Near(new Vector3(0, 0, -2), late.transform.position);
  }

  [Fact]
  public void AttachedCartGoesAlongOnce() {
    Start();
    var cart = Attached();
    cart.m_body.velocity = Vector3.up;
    Teleport();
    Near(landing, cart.transform.position);
    Near(new Vector3(0, 0, -1), cart.transform.rotation * Vector3.forward);
    Near(Vector3.zero, cart.m_body.velocity);
    // Splitting gives two pieces only when the message appears exactly once.
    Assert.Equal(2, log.ToString().Split("Teleporting wagon to").Length);
  }

  [Theory]
  [InlineData("far")]
  [InlineData("let go")]
  [InlineData("not owned")]
  public void OtherCartsStay(string why) {
    Start();
    var cart = Attached(why == "far" ? 6 : 2);
    if (why == "let go") cart.Interact(player, false, false);
    // An owner other than ZDO.m_localOwner (1) makes IsOwner false.
    if (why == "not owned") cart.m_nview.m_zdo.m_owner = 2;
    var before = cart.transform.position;
    Teleport();
    Near(before, cart.transform.position);
  }

  [Theory]
  [InlineData(true, 6.9f, true)]
  [InlineData(true, 7, false)]
  [InlineData(false, 2, false)]
  public void HandsFreeTakesAParkedCartClose(bool handsFree, float behind, bool goes) {
    // The interpolated bool is written as "True" or "False", and Convert.ChangeType reads either
    // case.
    Start($"handsfFreeEnabled = {handsFree}\n");
    var cart = Attached(behind);
    // The second Interact leaves the cart parked rather than attached. At 6.9 it is taken and at
    // exactly 7 it is not.
    cart.Interact(player, false, false);
    Teleport();
    Near(goes ? landing : new Vector3(0, 0, -behind), cart.transform.position);
  }

  [Theory]
  [InlineData(true, 0.5f, 3)]
  [InlineData(true, 50, 2.5f)]
  [InlineData(false, 0.5f, 2.5f)]
  public void ArrivalAvoidsAPiece(bool fix, float pieceRadius, float fromPlayer) {
    Start($"collisionFixEnabled = {fix}\n");
    piece = new GameObject { layer = LayerMask.NameToLayer("piece") };
    piece.transform.position = landing;
    piece.AddComponent<SphereCollider>().radius = pieceRadius;
    var cart = Attached();
    Teleport();
    // Precision 2 compares to two decimal places. A small piece pushes the cart to 3 units out,
    // while a 50-unit piece or fix off leaves it at 2.5.
    Assert.Equal(fromPlayer, Vector3.Distance(target, cart.transform.position), 2);
    if (fromPlayer == 3) Assert.True(Vector3.Distance(landing, cart.transform.position) >= 1.5f);
  }

  [Theory]
  [InlineData(true, 100)]
  [InlineData(false, 40)]
  public void ArrivalRepairs(bool repair, float health) {
    Start($"repairWagonEnabled = {repair}\n");
    var cart = Attached();
    Teleport();
    // The WearNTear stub's Repair sets m_healthNow to m_health, 100.
    Assert.Equal(health, cart.GetComponentInChildren<WearNTear>().m_healthNow);
  }

  [Theory]
  [InlineData(20, true)]
  [InlineData(2, false)]
  public void LoopCheckPutsAKnockedCartBack(float knock, bool back) {
    Start("loopCheckEnabled = true\n");
    var cart = Attached();
    Teleport();
    // The cart is knocked along +z, 20 units or 2, after it has arrived.
    var knocked = landing + Vector3.forward * knock;
    cart.transform.position = knocked;
    Frames(1.5f);
    Near(back ? landing : knocked, cart.transform.position);
  }

  [Fact]
  public void LoopCheckLogsAGoneCart() {
    Start("loopCheckEnabled = true\n");
    var cart = Attached();
    Teleport();
    Object.Destroy(cart.gameObject);
    Frames(1.5f);
    // The log is expected to report the destroyed cart within 1.5 s.
    Assert.Contains("wagon obj is NOT accessible", log.ToString());
  }
}
