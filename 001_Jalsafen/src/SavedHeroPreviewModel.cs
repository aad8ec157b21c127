/*
 * Builds a standalone display of a saved hero and its companion. Class, level and equipment are
 * resolved from save data, then the full rig is built under a temporary inactive root. Only
 * transforms and mesh renderers are copied into a new hierarchy under the caller's parent, after
 * which the source is destroyed. During building, a source-to-copy dictionary maps rig bones to
 * their copies, and CaptureRest records rest poses and rest bounds. After Build, Tick idles the
 * copied bones around those rest poses, the bounds helpers measure the copy, and Dispose destroys
 * the copy plus the companion meshes it still references.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen {
/// <summary>
/// A compact relic-panel preview built from the selected character's saved
/// data, using the existing <see cref="HumanoidRig"/> geometry as its source.
/// </summary>
public sealed class SavedHeroPreviewModel : IDisposable {
  public Transform Root { get; private set; }
  public Transform Hero { get; private set; }
  public Transform Pet { get; private set; }
  public PlayerClass Class { get; private set; }
  public int Level { get; private set; }
  public GearLook Gear { get; private set; }
  public bool HasSavedAppearance { get; private set; }
  public int PetStage { get; private set; }
  public Affinity PetAffinity { get; private set; }
  public Color PetGlow { get; private set; }
  public bool PetHasRelic { get; private set; }

  /// <summary>
  /// Equipment read by ReadEquipment. Equipped exposes its dictionary.
  /// </summary>
  Inventory inventory;
  /// <summary>
  /// Copies of rig bones. Any of them may be null, and Tick checks each one before use.
  /// </summary>
  Transform head, torso, armL, armR, cape, seasonAura;
  Transform petBody, petHead, petTail, petRing, petHalo;
  Vector3 torsoRest, petBodyRest, haloRest;
  Quaternion headRest, leftRest, rightRest, capeRest;
  /// <summary>
  /// Companion meshes that HumanoidRig.SessionMesh does not recognise. The copies share them
  /// through sharedMesh, so they outlive the source rig and are destroyed in Dispose.
  /// </summary>
  readonly HashSet<Mesh> ownedPetMeshes = new HashSet<Mesh>();
  /// <summary>
  /// Maps each source transform to its copy. It is filled by CopyGraphics and cleared at the end of
  /// Build, so CopyOf returns null afterwards.
  /// </summary>
  readonly Dictionary<Transform, Transform> copies =
    new Dictionary<Transform, Transform>(256);

  public IReadOnlyDictionary<Slot, Item> Equipped => inventory.equipped;
  /// <summary>
  /// These three are recomputed on every access from the current world bounds of enabled renderers,
  /// so they follow the animation.
  /// </summary>
  public Bounds HeroBounds => BoundsOf(Hero);
  public Bounds PetBounds => BoundsOf(Pet);
  public Bounds Bounds => BoundsOf(Root);
  /// <summary>Hero bounds captured at rest when the preview was built.</summary>
  public Bounds RestHeroBounds => WorldRestBounds(Hero, restHeroBounds);
  /// <summary>Companion bounds captured at rest, excluding its rotating ring.</summary>
  public Bounds RestPetBounds => WorldRestBounds(Pet, restPetBounds);
  /// <summary>
  /// Boxes in the root's local space, taken at rest. The Rest properties transform them by the
  /// current root matrix, so they follow moving the root but not the Tick animation.
  /// </summary>
  Bounds restHeroBounds, restPetBounds;

  /// <summary>
  /// Creates a detached display model from a saved character row.
  /// </summary>
  public static SavedHeroPreviewModel Build(Online.CharRow row, Transform parent,
      int layer) {
    // A null row gives null rather than an exception.
    if (row == null) return null;
    var data = CharSave.Parse(row.data);
    // The class comes from row.cls, parsed ignoring case. The IsDefined check rejects numeric
    // strings that parse to undefined values. Failing that, the save's cls is used, then Ranger.
    if (!Enum.TryParse(row.cls, true, out PlayerClass cls) ||
        !Enum.IsDefined(typeof(PlayerClass), cls))
      cls = data != null && Enum.IsDefined(typeof(PlayerClass), data.cls)
        ? (PlayerClass)data.cls : PlayerClass.Ranger;
    // Parsed save data wins even with a level of 0 or below, which Build later raises to 1.
    // Otherwise a positive row.level is used, else 1.
    int level = data != null ? data.level : (row.level > 0 ? row.level : 1);
    return Build(cls, data, level, parent, layer);
  }

  public static SavedHeroPreviewModel Build(PlayerClass cls, CharSave.Data data,
      int level, Transform parent, int layer) {
    return Build(cls, data, level, parent, layer, false);
  }

  /// <summary>Season set preview: same source geometry with the season set and its aura.</summary>
  internal static SavedHeroPreviewModel BuildSeasonSet(PlayerClass cls, Transform parent, int layer) {
    return Build(cls, null, 1, parent, layer, true);
  }

  static SavedHeroPreviewModel Build(PlayerClass cls, CharSave.Data data, int level, Transform parent,
      int layer, bool seasonSet) {
    var result = new SavedHeroPreviewModel {
      Class = Enum.IsDefined(typeof(PlayerClass), cls) ? cls : PlayerClass.Ranger,
      Level = Mathf.Max(1, level),
      HasSavedAppearance = data != null && data.items != null && data.items.Length > 0
    };
    // Declared outside the try so the finally can destroy the source on both success and failure.
    GameObject geometryRoot = null;
    try {
      result.inventory = ReadEquipment(result.Class, data);
      result.Gear = Player.BuildLook(result.inventory);
      result.Root = Node("Saved hero preview", parent, layer);
      result.Root.gameObject.hideFlags = HideFlags.DontSave;
      geometryRoot = new GameObject("Inactive saved-hero geometry source");
      geometryRoot.hideFlags = HideFlags.DontSave;
      // Deactivated before anything is added, so the source rig is never rendered or updated.
      geometryRoot.SetActive(false);

      // Build geometry inside a discarded inactive root; the output below is
      // a plain copy of its transforms and renderers.
      var sourceRoot = Node("Hero", geometryRoot.transform, layer);
      var template = Kit(result.Class);
      HumanoidStyle style = template.Style;
      style.weapon = template.Weapon;
      style.offhand = template.Offhand;
      HumanoidRig rig = HumanoidRig.Build(sourceRoot, style, result.Gear);
      // The season set attaches its wardrobe art to the source rig before copying. With omitHidden
      // set, the next line then skips any renderer that has forceRenderingOff.
      if (seasonSet) SeasonWardrobeArt.Attach(rig, result.Class, style.scale, 255, null);
      result.Hero = result.CopyGraphics(sourceRoot, result.Root, layer, seasonSet);
      // The season aura is found by name and is null if the rig lacks it. The item-aura preview
      // needs the copies map, so it must run before the map is cleared.
      if (seasonSet) result.seasonAura = result.CopyOf(rig.transform.Find("Eclipse set aura"));
      else ItemAuraWorld17.CopyPreview18(rig, result.Hero, result.copies);
      result.head = result.CopyOf(rig.head);
      result.torso = result.CopyOf(rig.torso);
      result.armL = result.CopyOf(rig.armL);
      result.armR = result.CopyOf(rig.armR);
      result.cape = result.CopyOf(rig.cape);
      // Only a scythe gets a display pose. Every other weapon keeps its copied transform.
      Transform handWeapon = style.weapon == WeaponKind.Scythe
        ? result.CopyOf(rig.weapon) : null;
      if (handWeapon && result.armR && rig.weaponTip) {
        // Display-only pose of the scythe relative to the right arm.
        var bone = new Vector3(0.18f, 1f, 0.05f).normalized;
        Vector3 din = new Vector3(-0.75f, 0f, -0.65f);
        // Removes din's component along the arm axis and normalises it, making din perpendicular
        // to bone. The rotation then looks along din × bone with bone as up.
        din = (din - bone * Vector3.Dot(din, bone)).normalized;
        var wanted = Quaternion.LookRotation(Vector3.Cross(din, bone), bone);
        handWeapon.localRotation = Quaternion.Inverse(result.armR.localRotation) * wanted;
        // The blade is pushed along the arm axis in proportion to the tip height. A tip at y = 0.8
        // moves it 0.42 units.
        float t = rig.weaponTip.localPosition.y / 0.8f;
        handWeapon.localPosition += Quaternion.Inverse(result.armR.localRotation)
          * bone * (0.42f * t);
      }
      result.Hero.localPosition = Vector3.zero;
      if (!seasonSet) result.BuildPet(geometryRoot.transform, layer);
      // Must follow every CopyOf call, because Tick animates relative to these captured values.
      result.CaptureRest();
      result.copies.Clear();
      return result;
    } catch {
      result.Dispose();
      throw;
    } finally {
      if (geometryRoot) DestroyOwned(geometryRoot);
    }
  }

  void BuildPet(Transform source, int layer) {
    // Companion stage, affinity and visual for the saved level and weapon.
    PetStage = Companion.StageFor(Level);
    PetAffinity = Affinity.ForWeapon(inventory.Equipped(Slot.Weapon));
    // PetHasRelic becomes true if any equipped item is a relic.
    foreach (Item item in inventory.equipped.Values)
      if (Loot.IsRelic(item)) PetHasRelic = true;
    var body = Node("Pip", source, layer);
    WolfRig rig = Companion.BuildVisual(Node("Visual", body, layer), Level, PetAffinity,
      PetHasRelic, out Color savedGlow, out Transform ring, out Transform halo, true);
    // Sets the source pose to the same head and tail base angles that Tick uses, so the copy
    // starts at rest.
    rig.head.localRotation = Quaternion.Euler(-5f, 0f, 0f);
    rig.tail.localRotation = Quaternion.Euler(-20f, 0f, 0f);
    PetGlow = savedGlow;
    // Mesh ownership is collected from the source before copying, because the source root is
    // destroyed at the end of Build.
    foreach (MeshFilter filter in body.GetComponentsInChildren<MeshFilter>(true))
      if (filter.sharedMesh && !HumanoidRig.SessionMesh(filter.sharedMesh))
        ownedPetMeshes.Add(filter.sharedMesh);
    Pet = CopyGraphics(body, Root, layer);
    petBody = CopyOf(rig.body); petHead = CopyOf(rig.head); petTail = CopyOf(rig.tail);
    petRing = CopyOf(ring); petHalo = CopyOf(halo);
    // Places the companion 1.2 units to the side of the hero.
    Pet.localPosition = new Vector3(1.2f, 0f, -0.1f);
  }

  static ClassKit Kit(PlayerClass cls) {
    switch (cls) {
    case PlayerClass.Warrior: return new WarriorKit();
    case PlayerClass.Duelist: return new DuelistKit();
    case PlayerClass.Taoist: return new TaoistKit();
    case PlayerClass.Soulreaper: return new SoulreaperKit();
    case PlayerClass.Awakened: return new AwakenedKit();
    // Any class not listed, including undefined values, uses RangerKit.
    default: return new RangerKit();
    }
  }

  static Inventory ReadEquipment(PlayerClass cls, CharSave.Data data) {
    var inv = new Inventory { cls = cls };
    bool hasItems = data != null && data.items != null && data.items.Length > 0;
    if (hasItems) foreach (CharSave.SItem sl in data.items) {
      // Skips null entries, unequipped entries, entries with sh set, and undefined slots. The
      // first entry for a slot wins and later duplicates are ignored.
      if (sl == null || !sl.eq || sl.sh || !Enum.IsDefined(typeof(Slot), sl.slot)) continue;
      var slot = (Slot)sl.slot; if (inv.equipped.ContainsKey(slot)) continue;
      // Out-of-range values are corrected: rarity is clamped to 0–4, unknown power becomes None,
      // an unknown forClass becomes the hero's class, negative kills and appearanceBase become 0,
      // and each non-finite dye channel becomes 1.
      var it = new Item {
        name = sl.n ?? "", slot = slot,
        rarity = (Rarity)Mathf.Clamp(sl.rar, 0, 4), ilvl = sl.ilvl,
        power = Enum.IsDefined(typeof(Power), sl.pow) ? (Power)sl.pow : Power.None,
        forClass = Enum.IsDefined(typeof(PlayerClass), sl.fc) ? (PlayerClass)sl.fc : cls,
        anyClass = sl.any, tier = sl.tier, kills = Mathf.Max(0, sl.k),
        appearanceBase = Mathf.Max(0, sl.appearanceBase),
        dye = new Color(Finite(sl.r, 1), Finite(sl.g, 1), Finite(sl.b, 1), Finite(sl.a, 1))
      };
      // Stats with an undefined type or a NaN or infinite value are dropped.
      if (sl.st != null) foreach (CharSave.SStat stat in sl.st)
        if (stat != null && Enum.IsDefined(typeof(Stat), stat.s) &&
            !float.IsNaN(stat.v) && !float.IsInfinity(stat.v))
          it.stats.Add(new StatRoll { stat = (Stat)stat.s, value = stat.v, implicitStat = stat.imp });
      inv.equipped.Add(slot, it);
    }
    // A missing weapon falls back to the class starter weapon; a save without
    // items also gets the class starter offhand.
    if (!inv.equipped.ContainsKey(Slot.Weapon))
      inv.equipped[Slot.Weapon] = Loot.StarterWeapon(cls);
    // Only a save with no items gets the starter offhand. This overwrites any offhand key.
    if (!hasItems) inv.equipped[Slot.Offhand] = Loot.StarterOffhand(cls);
    return inv;
  }

  static float Finite(float value, float fallback) {
    return !float.IsNaN(value) && !float.IsInfinity(value) ? value : fallback;
  }

  static Transform Node(string name, Transform parent, int layer) {
    // The layer is clamped because Unity layers are 0–31.
    var go = new GameObject(name) { layer = Mathf.Clamp(layer, 0, 31) };
    // worldPositionStays false keeps the local values the callers assign.
    go.transform.SetParent(parent, false);
    return go.transform;
  }

  /// <summary>Copies the transform tree and its mesh renderers; with omitHidden, renderers forced off are skipped.</summary>
  Transform CopyGraphics(Transform source, Transform parent, int layer, bool omitHidden = false) {
    var copy = Node(source.name, parent, layer);
    copy.localPosition = source.localPosition;
    copy.localRotation = source.localRotation;
    copy.localScale = source.localScale;
    copy.gameObject.SetActive(source.gameObject.activeSelf);
    // Every node is registered, so CopyOf can find the copy of any source transform, not just of
    // those with renderers.
    copies[source] = copy;
    var filter = source.GetComponent<MeshFilter>();
    var renderer = source.GetComponent<MeshRenderer>();
    if (filter && filter.sharedMesh && renderer &&
        (!omitHidden || !renderer.forceRenderingOff)) {
      var destination = copy.gameObject.AddComponent<MeshFilter>();
      destination.sharedMesh = filter.sharedMesh;
      var destinationRenderer = copy.gameObject.AddComponent<MeshRenderer>();
      destinationRenderer.sharedMaterials = renderer.sharedMaterials;
      // The enabled state is kept, so the bounds helpers skip the same renderers the source had
      // switched off. Shadows and probes are always off on the copy.
      destinationRenderer.enabled = renderer.enabled;
      destinationRenderer.shadowCastingMode = ShadowCastingMode.Off;
      destinationRenderer.receiveShadows = false;
      destinationRenderer.lightProbeUsage = LightProbeUsage.Off;
      destinationRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
      // Copy the per-renderer property overrides of the source renderer.
      var properties = new MaterialPropertyBlock();
      renderer.GetPropertyBlock(properties);
      destinationRenderer.SetPropertyBlock(properties);
    }
    // Recurses depth-first. Children keep their source order.
    foreach (Transform child in source) CopyGraphics(child, copy, layer, omitHidden);
    return copy;
  }

  Transform CopyOf(Transform source) {
    return source && copies.TryGetValue(source, out Transform result) ? result : null;
  }

  void CaptureRest() {
    if (head) headRest = head.localRotation;
    if (torso) torsoRest = torso.localPosition;
    if (armL) leftRest = armL.localRotation;
    if (armR) rightRest = armR.localRotation;
    if (cape) capeRest = cape.localRotation;
    if (petBody) petBodyRest = petBody.localPosition;
    if (petHalo) haloRest = petHalo.localPosition;
    restHeroBounds = LocalRestBounds(Hero, null);
    restPetBounds = LocalRestBounds(Pet, petRing);
  }

  public void Tick(float unscaledTime) {
    if (!Root) return;
    // Quantises time to steps of 1/20 s, so 1.234 becomes 1.2 and the idle animation moves in
    // discrete steps.
    float time = Mathf.Floor(unscaledTime * 20f) / 20f;
    if (head) head.localRotation = headRest * Quaternion.Euler(
      Mathf.Sin(time * 0.65f) * 1.1f, Mathf.Sin(time * 0.37f) * 3f, 0f);
    if (torso) torso.localPosition = torsoRest + Vector3.up * (Mathf.Sin(time * 1.8f) * 0.01f);
    if (armL) armL.localRotation = leftRest * Quaternion.Euler(Mathf.Sin(time * 1.8f) * 0.7f, 0f, 0f);
    if (armR) armR.localRotation = rightRest * Quaternion.Euler(-Mathf.Sin(time * 1.8f) * 0.7f, 0f, 0f);
    if (cape) cape.localRotation = capeRest * Quaternion.Euler(
      Mathf.Sin(time * 1.2f) * 2f, 0f, Mathf.Sin(time * 0.8f) * 1.5f);
    if (seasonAura) SeasonSetAuraArt.Pose(seasonAura, time);
    // The companion body is held at rest, with no bob. Its head and tail use absolute angles based
    // on the BuildPet pose.
    if (petBody) petBody.localPosition = petBodyRest;
    if (petHead) petHead.localRotation = Quaternion.Euler(-5f, Mathf.Sin(time * 0.7f) * 8f, 0f);
    if (petTail) petTail.localRotation = Quaternion.Euler(
      -20f + Mathf.Sin(time * 8f) * 10f, Mathf.Sin(time * 6f) * 25f, 0f);
    // Rotates in 6° steps, 15 steps per second, which is 90° per second.
    if (petRing) petRing.localRotation = Quaternion.Euler(0f, Mathf.Floor(time * 15f) * 6f, 0f);
    if (petHalo) petHalo.localPosition = haloRest + Vector3.up * (Mathf.Sin(time * 3f) * 0.02f);
  }

  public static Bounds BoundsOf(Transform root) {
    // With a null root or no enabled renderers, the result is a zero-size box at the root's
    // position (or at the origin). Objects in inactive hierarchies are not listed by
    // GetComponentsInChildren here.
    var result = new Bounds(root ? root.position : Vector3.zero, Vector3.zero);
    bool found = false;
    if (root) foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>()) {
      if (!renderer.enabled) continue;
      if (!found) { result = renderer.bounds; found = true; }
      else result.Encapsulate(renderer.bounds);
    }
    return result;
  }

  /// <summary>
  /// Bounds of enabled renderers, excluding an optional child subtree, in the
  /// root's local space.
  /// </summary>
  static Bounds LocalRestBounds(Transform root, Transform excluded) {
    var result = new Bounds(Vector3.zero, Vector3.zero);
    bool found = false;
    if (!root) return result;
    foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>()) {
      if (!renderer.enabled || (excluded && (renderer.transform == excluded ||
          renderer.transform.IsChildOf(excluded)))) continue;
      MeshFilter filter = renderer.GetComponent<MeshFilter>();
      if (!filter || !filter.sharedMesh) continue;
      EncapsulateTransformed(ref result, ref found, filter.sharedMesh.bounds,
        root.worldToLocalMatrix * filter.transform.localToWorldMatrix);
    }
    return result;
  }

  /// <summary>
  /// The seed box at root.position is replaced by the first transformed corner. The result encloses
  /// the rotated local box, so it can be larger than that box when the root is rotated.
  /// </summary>
  static Bounds WorldRestBounds(Transform root, Bounds local) {
    if (!root) return new Bounds(Vector3.zero, Vector3.zero);
    var world = new Bounds(root.position, Vector3.zero);
    bool found = false;
    EncapsulateTransformed(ref world, ref found, local, root.localToWorldMatrix);
    return world;
  }

  static void EncapsulateTransformed(ref Bounds result, ref bool found, Bounds source,
      Matrix4x4 matrix) {
    Vector3 min = source.min, max = source.max;
    // Bits 0, 1 and 2 of corner pick max over min for x, y and z. For example, corner 5 gives
    // (max.x, min.y, max.z).
    for (int corner = 0; corner < 8; corner++) {
      Vector3 point = matrix.MultiplyPoint3x4(new Vector3(
        (corner & 1) == 0 ? min.x : max.x,
        (corner & 2) == 0 ? min.y : max.y,
        (corner & 4) == 0 ? min.z : max.z));
      if (!found) { result = new Bounds(point, Vector3.zero); found = true; }
      else result.Encapsulate(point);
    }
  }

  public void Dispose() {
    if (Root) {
      // Deactivating first hides the preview at once, because Destroy in play mode only takes
      // effect at the end of the frame.
      Root.gameObject.SetActive(false);
      DestroyOwned(Root.gameObject);
    }
    // Fields are cleared, so a second call finds nothing left to destroy.
    Root = null;
    Hero = Pet = null;
    foreach (Mesh mesh in ownedPetMeshes) if (mesh) DestroyOwned(mesh);
    ownedPetMeshes.Clear();
    copies.Clear();
  }

  static void DestroyOwned(UnityEngine.Object item) {
    // Destroy is not allowed outside play mode, so edit mode uses DestroyImmediate.
    if (Application.isPlaying) UnityEngine.Object.Destroy(item);
    else UnityEngine.Object.DestroyImmediate(item);
  }
}
}
