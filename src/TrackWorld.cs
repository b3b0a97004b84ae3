/*
 * Builds the whole visual scene for one circuit. Build makes a keyed set of materials, then picks
 * a scenery path: imported binary meshes for expansion circuits, or procedural terrain plus
 * Soltero, street or Silverstone dressing. Road and pit-road strips, weather, barrier visuals and
 * lighting follow. Geometry collects in per-material MeshBatch objects fetched through B, whose
 * Solid callback adds a box to the circuit's solids under the material key. Deco clears that
 * callback while it adds a decorative box. Order matters: the water polygon loads before Terrain
 * and Monaco test OverSea, tree placers check solids added by earlier buildings, and batches are
 * baked only after every geometry call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
namespace FentaTra {
 /// <summary>
 /// Batches and materials share string keys: every batch baked at the end of Build is paired with
 /// mats[key], so any key passed to B needs a material of the same name.
 /// </summary>
 public sealed class TrackWorld {
  /// <summary>
  /// Filled lazily by B; one batch per material key, and it accumulates geometry until Build bakes
  /// it.
  /// </summary>
  readonly Dictionary<string, MeshBatch> batches = new Dictionary<string, MeshBatch>();
  /// <summary>
  /// Holds the fixed materials from Build and SceneryMaterials plus one "import_"-prefixed entry
  /// per distinct imported mesh name.
  /// </summary>
  readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
  /// <summary>
  /// water stays null except on street circuits, where SceneryMaterials loads it; OverSea then
  /// returns false, and Monaco, which reads water.triangles directly, is only reached on the street
  /// path.
  /// </summary>
  readonly Circuit c; readonly Transform root; WaterPolygon water;
  public TrackWorld(Circuit circuit, Transform parent) { c = circuit; root = parent; }

  /// <summary>
  /// Everything placed before the bake lands in the same per-material batches, so the call order
  /// here decides which colliders exist when later placers test for free space.
  /// </summary>
  public void Build() {
   // The solids registry is emptied first because each B batch adds colliders to it, and tree
   // placers later reject spots that overlap it.
   c.solids.Clear();
   // The loaded resource is copied, so changes made to this instance, such as deriving "rubbered"
   // from it, leave the asset untouched.
   mats["road"] = new Material (Resources.Load<Material>("BaseRoad"));
   // "rubbered" starts as a copy of the road material and only gets a darker tint.
   mats["rubbered"] = new Material (mats["road"]); mats["rubbered"].color = new Color (0.42f, 0.43f, 0.44f);
   mats["grass"] = Art.Material ("Cut grass", new Color (0.77f, 0.82f, 0.69f), 0, 0.06f, "grass");
   mats["gravel"] = Art.Material("Gravel runoff", Color.white, 0, 0.12f, "gravel");
   mats["white"] = Art.Material ("Warm white", Art.Hex ("#E1E1D4"), 0.02f, 0.26f, null);
   mats["red"] = Art.Material ("Kerb red", Art.Hex ("#B92C24"), 0.05f, 0.22f, null);
   mats["green"] = Art.Material ("Runoff green", Art.Hex ("#28695A"), 0, 0.16f, null);
   mats["steel"] = Art.Material ("Galvanised barriers", Art.Hex ("#969EA0"), 0.75f, 0.4f, null);
   mats["dark"] = Art.Material ("Charcoal steel", Art.Hex ("#272F36"), 0.6f, 0.4f, null);
   mats["concrete"] = Art.Material ("Concrete", Art.Hex ("#A5AAA8"), 0, 0.12f, null);
   mats["glass"] = Art.Material ("Reflective paddock glazing", Art.Hex ("#344B56"), 0.75f, 0.75f, null);
   mats["orange"] = Art.Material ("Papaya signage", Art.Hex ("#FF7900"), 0.1f, 0.35f, null);
   mats["leaf"] = Art.Material ("Forest green", Art.Hex ("#3B542D"), 0, 0.06f, null);
   mats["leaf2"] = Art.Material ("Sunlit foliage", Art.Hex ("#647342"), 0, 0.06f, null);
   mats["bark"] = Art.Material ("Tree bark", Art.Hex ("#494339"), 0, 0.08f, null);
   // Must run before Terrain and Monaco, because it loads the water polygon that OverSea and the
   // harbour surface read.
   SceneryMaterials();
   // Expansion circuits skip the procedural terrain and use the imported meshes as ground. All
   // other circuits are split by Id first, then by the Street flag.
   if (c.Definition.Expansion) { ImportedCircuitScenery(); Road(); ExpansionPaddock(); }
   else {
    Terrain(); Road();
    if (c.Definition.Id == "soltero") { Buildings(); Landscape(); Bridge(); }
    else if (c.Definition.Street) Monaco();
    else Silverstone(); }
   PitRoad();
   // Runs after every geometry call above, so each batch is complete. Each batch is baked with the
   // material of the same key under root.
   foreach (var item in batches) item.Value.BakeSpatial(item.Key, mats[item.Key], root, 192f);
   // The weather component gets the two material instances created above, so the same objects the
   // road batches use are the ones it receives.
   root.gameObject.AddComponent<WeatherRoadSurface>().Configure(c, new[] { mats["road"], mats["rubbered"] });
   c.barriers.visuals = new BreakableRailVisuals(c.barriers, root, mats["steel"]);
   Lighting();
   if (RealismLook.Enabled) RealismLook.LightScene();
  }

  /// <summary>
  /// Even-odd ray test on the XZ plane: each polygon edge that straddles p.z and lies to the right
  /// of p flips inside. For the square (0,0),(10,0),(10,10),(0,10) and p = (5,5), only the edges at
  /// x = 0 and x = 10 straddle z = 5, and only x = 10 lies to the right, so one flip gives true.
  /// </summary>
  bool OverSea(Vector3 p) {
   if (water == null) return false;
   bool inside = false;
   // xz is a flat list of x,z pairs, so n is the vertex count. j trails i and starts at the last
   // vertex, which closes the polygon.
   int n = water.xz.Length / 2;
   for (int i = 0, j = n - 1; i < n; j = i++) {
    float xi = water.xz[i * 2], zi = water.xz[i * 2 + 1];
    float xj = water.xz[j * 2], zj = water.xz[j * 2 + 1];
    // The division only runs when the straddle test holds, so zj differs from zi and the
    // denominator is never zero.
    if ((zi > p.z) != (zj > p.z) && p.x < (xj - xi) * (p.z - zi) / (zj - zi) + xi) inside = !inside;
   }
   return inside;
  }

  /// <summary>
  /// Loads the street water outline and adds the street-scenery materials, including four facade
  /// materials that each get their own generated texture.
  /// </summary>
  void SceneryMaterials() {
   if (c.Definition.Street) water = JsonUtility.FromJson<WaterPolygon>(Resources.Load<TextAsset>("monaco_water").text);
   mats["pavement"] = Art.Material("Weathered city paving", Art.Hex("#8E8880"), 0, 0.13f, "asphalt");
   mats["sea"] = Art.Material("Mediterranean harbour water", Art.Hex("#135E70"), 0.22f, 0.8f, null);
   mats["terracotta"] = Art.Material("Terracotta roof tiles", Art.Hex("#96624A"), 0, 0.18f, null);
   mats["cream"] = Art.Material("Pale limestone", Art.Hex("#C8B994"), 0, 0.23f, null);
   // Exactly four styles, matching the four stucco tones in FacadeTexture and the mix % 4 cycle in
   // Monaco.
   for (int style = 0; style < 4; style++) {
    var m = Art.Material("Mediterranean facade " + style, Color.white, 0, 0.2f, null);
    m.mainTexture = FacadeTexture(style);
    mats["facade" + style] = m;
   }
  }

  /// <summary>
  /// Paints one 128×128 mipmapped, repeating facade tile pixel by pixel. Later rules overwrite
  /// earlier ones: noisy stucco, darker top and bottom bands, a window with glass and cross bars,
  /// shutters on either side, then a lighter band just before the window rows. The seed 472 + style
  /// makes each style's noise the same on every build.
  /// </summary>
  static Texture2D FacadeTexture(int style) {
   var t = new Texture2D(128, 128, TextureFormat.RGB24, true) { name = "Authored stucco, shutters and lintels", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 8 };
   var pixels = new Color[128 * 128];
   var rng = new System.Random(472 + style);
   // Indexed by style, so style must be 0 to 3.
   Color[] stucco = { new Color(0.76f, 0.70f, 0.58f), new Color(0.84f, 0.75f, 0.63f), new Color(0.70f, 0.70f, 0.65f), new Color(0.83f, 0.72f, 0.64f) };
   Color wall = stucco[style];
   for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
    // Brightness jitter scales the wall by a factor in [0.96, 1.04).
    Color col = wall * (0.96f + (float)rng.NextDouble() * 0.08f);
    if (y < 6 || y > 122) col *= 0.76f;
    // The window frame covers x 27–100 and y 25–105. The glass inside it covers x 34–94 and y
    // 31–99. Columns 63–64 and row 65 are repainted as darker wall to form the bars.
    bool window = x >= 27 && x < 101 && y >= 25 && y < 106;
    if (window) {
     col = new Color(0.22f, 0.25f, 0.25f);
     if (x > 33 && x < 95 && y > 30 && y < 100) col = new Color(0.11f, 0.21f, 0.26f);
     if (x == 63 || x == 64 || y == 65) col = wall * 0.8f;
    }
    // Each shutter is 10 pixels wide, at x 17–26 and x 101–110, and every sixth row is darkened to
    // read as a slat.
    if ((x >= 17 && x < 27 && y >= 25 && y < 107) || (x >= 101 && x < 111 && y >= 25 && y < 107)) {
     col = new Color(0.24f, 0.32f, 0.28f) * (y % 6 == 0 ? 0.65f : 1); // green shutter slats
    }
    // Rows 19–24 sit just before the window rows and do not overlap the shutters, which start at
    // row 25.
    if (y >= 19 && y < 25 && x > 18 && x < 110) col = wall * 1.08f;
    pixels[y * 128 + x] = col;
   }
   t.SetPixels(pixels); t.Apply(); return t;
  }

  /// <summary>
  /// The batch's Solid callback is set to null only for this one Box call and then put back, so the
  /// box is drawn but the callback does not run. Restoring the saved value also keeps a null
  /// callback null.
  /// </summary>
  void Deco(string mat, Vector3 position, Vector3 size, Quaternion rotation) {
   var b = B(mat);
   var solid = b.Solid;
   b.Solid = null;
   b.Box(position, size, rotation);
   b.Solid = solid;
  }

  /// <summary>
  /// Yields the track distance of each sharp point (curvature above .009) that lies more than 210 m
  /// past the previous one. Because last starts at -150, a sharp point at s = 50 is rejected (200 ≤
  /// 210) while one at s = 65 is accepted. The first and last points are never considered.
  /// </summary>
  IEnumerable<float> BrakingCorners() {
   float last = -150;
   for (int i = 1; i < c.points.Length - 1; i++)
    if (c.curvature[i] > .009f && i * c.Step - last > 210) { last = i * c.Step; yield return last; }
  }

  /// <summary>
  /// Places eight garages at the pit-box distances, 12 m beyond the pit barrier. Each is labelled
  /// with RaceSetup.Teams[i], so that list needs at least eight entries.
  /// </summary>
  void ServiceGarages() {
   float setback = PitLane.Barrier + 12f;
   for (int i = 0; i < 8; i++) {
    float s = PitLane.BoxDistance(i);
    Quaternion q = c.Rotation(s);
    var p = P(s, setback, 0);
    LocalBox("concrete", p, q, new Vector3(0, 3f, 0), new Vector3(7, 6, 22));        // lower shell
    LocalBox("dark", p, q, new Vector3(-3.55f, 2f, 0), new Vector3(.1f, 3.8f, 16));  // rear wall
    LocalBox("white", p, q, new Vector3(0, 6.2f, 0), new Vector3(9, .35f, 23));      // roof band
    // The label sits 3.7 m out on the local -x side, just outside the 7 m-wide shell. It is turned
    // 90° to face outward.
    Art.Label("Garage number", RaceSetup.Teams[i].ToUpperInvariant(), p + q * new Vector3(-3.7f, 4.9f, 0), q * Quaternion.Euler(0, 90, 0), 0.065f, Color.white, root);
   }
  }

  /// <summary>
  /// Silverstone-style dressing: garages, a long pit building with a canopy, grandstands, gantries,
  /// infield service roads, outbuildings, a pavilion, trees and marshal flags, all placed by
  /// distance along the track and lateral offset.
  /// </summary>
  void Silverstone() {
   ServiceGarages();
   Quaternion q = c.Rotation(0); var o = P(0, 67f, 0);
   LocalBox("concrete", o, q, new Vector3(0, 5f, 0), new Vector3(31, 10f, 330));          // pit building along the straight
   LocalBox("glass", o, q, new Vector3(-15.6f, 7.5f, 0), new Vector3(.16f, 4.5f, 328));    // garage fascia / track wall
   // Eleven 30 m canopy panels, centred from -150 to 150 along the building. The outer edge height
   // cycles through 13, 15.7 and 18.4; for example i = 4 gives s = -30 and h = 15.7.
   for (int i = 0; i < 11; i++) { float s = -150 + i * 30; float h = 13 + (i % 3) * 2.7f;
    var a = o + q * new Vector3(-22, 11f, s - 15); var b = o + q * new Vector3(18, h, s - 15);
    var d = o + q * new Vector3(18, h + 2, s + 15); var e = o + q * new Vector3(-22, 12, s + 15);
    // Each panel is added twice, with opposite windings, so it shows from above and below.
    B("white").Quad(a, b, d, e); B("white").Quad(e, d, b, a); LocalBox("steel", o, q, new Vector3(-15, 6, s), new Vector3(.3f, 12, .45f)); }
   Art.Label("Silverstone Wing fascia", "S I L V E R S T O N E   /   T H E   W I N G", o + q * new Vector3(-16, 10.3f, 0), q * Quaternion.Euler(0, 90, 0), .22f, Color.white, root);
   Grandstand(-55, -46, 330, 13, true); Grandstand(480, -46, 160, 11, true); Grandstand(1320, -47, 155, 10, false);
   Grandstand(2730, -45, 150, 10, true); Grandstand(3560, -48, 150, 12, true); Grandstand(4940, -46, 220, 11, true);
   Gantry(35, "SILVERSTONE  /  BRITISH GRAND PRIX", true); Gantry(2850, "MAGGOTTS  /  BECKETTS", false);
   for (int i = 0; i < 3; i++) {                                                           // service roads across the infield
    // Each service road runs from 160 m on one side of the track to 145 m on the other, and is
    // dropped 0.4 m below those points.
    var a = P(1250 + i * 1150, 160, 0); var b = P(2200 + i * 820, -145, 0); a.y -= .4f; b.y -= .4f;
    // side is the horizontal perpendicular to the road direction, 14 m long, so the service road
    // is 28 m wide.
    var d = (b - a).normalized; var side = Vector3.Cross(Vector3.up, d).normalized * 14;
    // The road is cut into pieces of about 6 m; a 300 m road gives 50 pieces. Pieces whose
    // midpoint lies within HalfWidth + 19 m of the racing centreline are skipped, leaving gaps
    // where the service road would cross the track.
    for (int n = 0, count = Mathf.CeilToInt(Vector3.Distance(a, b) / 6); n < count; n++) {
     var p0 = Vector3.Lerp(a, b, (float)n / count); var p1 = Vector3.Lerp(a, b, (n + 1f) / count);
     if (!NearRacingRoad((p0 + p1) * .5f, Circuit.HalfWidth + 19f)) B("road").Quad(p0 - side, p1 - side, p1 + side, p0 + side);
    }
    // Seventeen centre dashes at x/18 of the length, hidden with the same near-track test at a
    // slightly larger radius.
    for (int x = 1; x < 18; x++) { var p = Vector3.Lerp(a, b, x / 18f) + Vector3.up * .02f; if (!NearRacingRoad(p, Circuit.HalfWidth + 20f)) Deco("white", p, new Vector3(.25f, .025f, 9), Quaternion.LookRotation(d)); }
   }
   for (int i = 0; i < 9; i++) { float s = 1450 + i * 400; var p = P(s, 165, 0); var q2 = c.Rotation(s);
    // Buildings are skipped when their spot projects within 100 m of the track (squared distance
    // 10000). This can happen where another part of the circuit passes close by.
    if (c.Project(p, -1, 60).squaredDistance < 10000) continue;
    LocalBox("concrete", p, q2, new Vector3(0, 6f, 0), new Vector3(24, 12, 45));
    LocalBox("dark", p, q2, new Vector3(0, 12.2f, 0), new Vector3(27, .7f, 48)); }
   var cp = P(860, 68, 0);                                                            // stacked cube pavilion
   // Five glazed floors 3.5 m apart, each capped by a wider white slab. These are decorative only,
   // while the concrete core below goes through B.
   for (int i = 0; i < 5; i++) { Deco("glass", cp + Vector3.up * (4 + i * 3.5f), new Vector3(15, 3, 20), c.Rotation(860));
    Deco("white", cp + Vector3.up * (5.5f + i * 3.5f), new Vector3(17, .4f, 22), c.Rotation(860)); }
   B("concrete").Box(cp + Vector3.up * 8, new Vector3(12, 16, 17), c.Rotation(860));
   Trees(150, 65, 170);                                                               // 150 trees, all at least 65 m from the road
   // Twelve marshal flags every 35 m from s = -230, 32 m to one side of the track.
   for (int i = 0; i < 12; i++) { float s = -230 + i * 35; Flag(P(s, -32, 0), c.Rotation(s), false); }
  }

  void Flag(Vector3 p, Quaternion q, bool monaco) {                                     // corner marshals' flag
   B("steel").Beam(p, p + Vector3.up * 12, .09f, .09f);                                     // mast
   // Two stacked panels: red above white for Monaco, otherwise two dark panels.
   for (int i = 0; i < 2; i++) Deco(monaco ? (i == 1 ? "red" : "white") : "dark", p + Vector3.up * (10.5f + i * .75f) + q * Vector3.right * 1.5f, new Vector3(3, .75f, .025f), q);
   // Non-Monaco flags add a thin white stripe and a red vertical bar over the dark panels.
   if (!monaco) { Deco("white", p + Vector3.up * 10.9f + q * Vector3.right * 1.5f, new Vector3(3, .25f, .03f), q);
    Deco("red", p + Vector3.up * 10.9f + q * Vector3.right * 1.5f, new Vector3(.3f, 1.5f, .04f), q); }
  }

  /// <summary>
  /// count is the number of attempts, not of trees placed. Any spot too close to the track,
  /// overlapping a solid or, on street circuits, over water or near the road is dropped. The fixed
  /// seed 922 gives the same layout on every build.
  /// </summary>
  void Trees(int count, float minimum, float range) {
   var rng = new System.Random(922);
   for (int i = 0; i < count; i++) {
    float s = (float)rng.NextDouble() * Circuit.Length;
    // The lateral offset lies between minimum and minimum + range on a random side; Silverstone's
    // call gives 65 to 235 m.
    float side = (rng.Next(2) == 0 ? -1f : 1f) * (minimum + (float)rng.NextDouble() * range);
    var p = P(s, side, -0.7f);
    // The occupancy check uses an 8×10×8 volume centred 5 m up, so buildings and stands placed
    // earlier block trees. Trees add no solids, so they can overlap each other.
    if (c.Project(p, -1, 60).squaredDistance < minimum * minimum || c.solids.Occupied(p + Vector3.up * 5, new Vector3(8, 10, 8))) continue;
    if (c.Definition.Street) {
     if (OverSea(p) || NearRacingRoad(p, Circuit.HalfWidth + 14f)) continue;
     var tp = c.Project(p, -1, 60);
     // Uses the same street ground rule as Terrain: the nearest road height minus 1.6 m, minus up
     // to 5 m with distance, never below 3.35. This keeps trees on the generated pavement.
     p.y = Mathf.Max(3.35f, tp.center.y - 1.6f - Mathf.Min(5f, Mathf.Sqrt(tp.squaredDistance) * 0.025f));
    }
    // Height ranges from 6 to 12 m; the trunk fills the lower 70% and the crown is centred at 75%.
    float height = 6 + (float)rng.NextDouble() * 6;
    Deco("bark", p + Vector3.up * height * .35f, new Vector3(.5f, height * .7f, .5f), Quaternion.identity);
    var t = B("leaf"); var solid = t.Solid; t.Solid = null;
    t.Sphere(p + Vector3.up * (height * .75f), new Vector3(height * .37f, height * .4f, height * .37f), 10, 6);
    t.Solid = solid;
   }
  }

  /// <summary>
  /// Street-circuit dressing. Building footprints from a resource become extruded walls with tiled
  /// facades, hip roofs and cornices. The water triangulation becomes a sea surface. Garages,
  /// stands, a roofed section, yachts, flags, a raft and trees follow. A missing footprint resource
  /// throws.
  /// </summary>
  void Monaco() {
   var overpass = Resources.Load<TextAsset>("monaco_buildings");
   if (overpass == null) throw new InvalidOperationException("Monaco building footprints missing");
   var city = JsonUtility.FromJson<CityData>(overpass.text);
   int mix = 0;
   foreach (CityFootprint b in city.buildings) {
    // A footprint needs at least three x,z pairs (six values).
    if (b.xz == null || b.xz.Length < 6) continue;
    int n = b.xz.Length / 2; var center = Vector3.zero;
    // center is the average of the footprint vertices at base height; the roof apex sits above it.
    for (int i = 0; i < n; i++) center += new Vector3(b.xz[i * 2], b.@base, b.xz[i * 2 + 1]);
    center /= n; string style = "facade" + (mix++ % 4);
    float top = b.@base + b.height;
    // Buildings within about 92 m of the track (squared distance 8500) also get a band for every
    // floor.
    bool nearTrack = c.Project(center, -1, 60).squaredDistance < 8500f;
    for (int i = 0; i < n; i++) { int j = (i + 1) % n;
     // Walls start 12 m below the footprint base, and h adds those 12 m back. The top stays at
     // base + height while the wall reaches below uneven ground.
     var a = new Vector3(b.xz[2 * i], b.@base - 12, b.xz[2 * i + 1]); var d = new Vector3(b.xz[2 * j], b.@base - 12, b.xz[2 * j + 1]);
     // Skips repeated or near-repeated vertices, which would make zero-width walls and a
     // LookRotation with no direction.
     float len = Vector3.Distance(a, d); if (len < .1f) continue;
     float h = b.height + 12; var up1 = a + Vector3.up * h; var up2 = d + Vector3.up * h;
     // UVs repeat the facade tile every 3.2 m along the wall and every 3.1 m up. The reversed
     // second quad carries mirrored UVs so the wall shows from both sides.
     B(style).Quad(a, up1, up2, d, new Vector2(0, 0), new Vector2(0, h / 3.1f), new Vector2(len / 3.2f, h / 3.1f), new Vector2(len / 3.2f, 0));
     B(style).Quad(d, up2, up1, a, new Vector2(len / 3.2f, 0), new Vector2(len / 3.2f, h / 3.1f), new Vector2(0, h / 3.1f), Vector2.zero);
     // Full-height collider for each facade wall.
     c.solids.AddBox((a + d) * .5f + Vector3.up * h * .5f, new Vector3(.3f, h, len), Quaternion.LookRotation(d - a), "city facade");
     // Roof slopes from each wall up to the footprint's centre.
     var gable = new Vector3(center.x, top, center.z);
     // Each roof face is a triangle written as a quad with the apex repeated, added in both
     // windings.
     B("terracotta").Quad(gable, up1, up2, gable); B("terracotta").Quad(gable, up2, up1, gable);
     if (len > 5) Deco("cream", (up1 + up2) * .5f, new Vector3(.5f, .25f, len + .2f), Quaternion.LookRotation(d - a));
     // Floor bands start at 3.1 m and step by 3.1 m while below height - 1. For a 10 m building
     // that gives 3.1 and 6.2, since 9.3 exceeds 9. Each band sits at base + floor, because the
     // wall top is at base + height.
     if (nearTrack && len > 6) for (float floor = 3.1f; floor < b.height - 1; floor += 3.1f) Deco("cream", (up1 + up2) * .5f + Vector3.down * (b.height - floor), new Vector3(.7f, .12f, len), Quaternion.LookRotation(d - a));
    }
   }
   // water.triangles holds vertex indices into the xz pairs, three per triangle. Each triangle is
   // laid at height 2.9 as a quad that repeats its first vertex, using the winding 0, 2, 1.
   for (int i = 0; i < water.triangles.Length; i += 3) {
    Vector3[] v = new Vector3[3]; for (int k = 0; k < 3; k++) { int id = water.triangles[i + k]; v[k] = new Vector3(water.xz[id * 2], 2.9f, water.xz[id * 2 + 1]); }
    B("sea").Quad(v[0], v[2], v[1], v[0]);
   }
   ServiceGarages();
   Grandstand(-15f, -23f, 145, 8, false);
   Grandstand(2510f, -23f, 85, 7, false);
   Gantry(30f, "MONACO  /  GRAND PRIX", true);
   // Roofed stretch from s = 1600 to 1970 in steps of four points. Each piece is 4.2 steps long,
   // so neighbours overlap. The left wall is continuous, and a right-side pillar is added where
   // (int)s / 8 % 3 == 0. At s = 1600, 200 % 3 = 2, so no pillar is placed there.
   for (float s = 1600; s < 1970; s += c.Step * 4) { var q = c.Rotation(s); var p = P(s);
    LocalBox("concrete", p, q, new Vector3(0, 6.6f, 0), new Vector3(22, 1.1f, c.Step * 4.2f));
    LocalBox("cream", p, q, new Vector3(-10, 3.3f, 0), new Vector3(.55f, 6.6f, c.Step * 4.2f));
    if ((int)s / 8 % 3 == 0) { LocalBox("cream", p, q, new Vector3(10, 3.3f, 0), new Vector3(.6f, 6.6f, .9f));
     Deco("white", p + q * new Vector3(-4, 5.9f, 0), new Vector3(.5f, .1f, 2.5f), q); }
   }
   // Thirty-two yacht spots, 22 m apart from s = 2070, at lateral 45, 74, 103 or 132 m, with y
   // fixed just above the 2.9 m water. A spot is kept only over the sea and at least about 24.5 m
   // (squared distance 600) from the track.
   for (int i = 0; i < 32; i++) { float s = 2070 + i * 22; var p = P(s, 45 + (i % 4) * 29); p.y = 3.2f;
    if (!OverSea(p) || c.Project(p, -1, 60).squaredDistance < 600) continue;
    // Yacht length cycles through 15, 18, 21, 24 and 27 m.
    Yacht(p, c.Rotation(s) * Quaternion.Euler(0, 50, 0), 15 + (i % 5) * 3); }
   for (int i = 0; i < 10; i++) { float s = 2380 + i * 34; Flag(P(s, -13, 0), c.Rotation(s), true); }
   var bp = P(2570, 30, -0.4f); var bq = c.Rotation(2570);      // harbour raft
   LocalBox("white", bp, bq, new Vector3(0, 0, 0), new Vector3(24, .25f, 52));
   Deco("sea", bp + Vector3.up * .15f, new Vector3(20, .03f, 48), bq);
   Trees(60, 18, 90);
  }

  /// <summary>
  /// Brute-force XZ distance test against every centreline segment, including the closing segment
  /// from the last point back to the first. t clamps the projection to the segment. The Max guard
  /// stops duplicate points from dividing by zero. Returns on the first hit.
  /// </summary>
  bool NearRacingRoad(Vector3 pos, float radius) {
   var p = new Vector2(pos.x, pos.z); float r2 = radius * radius;
   for (int i = 0; i < c.points.Length; i++) {
    var a3 = c.points[i];
    var b3 = c.points[(i + 1) % c.points.Length];
    var a = new Vector2(a3.x, a3.z);
    var d = new Vector2(b3.x - a3.x, b3.z - a3.z);
    float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(.0001f, d.sqrMagnitude));
    if ((p - a - d * t).sqrMagnitude < r2) return true;
   }
   return false;
  }

  /// <summary>
  /// Hull outline: a quad from the two rear corners to the sides at 28% of length forward, and a
  /// triangle closing to a point at the front. All decks are decorative. For length 20, beam is 4.8
  /// m and the three deck tiers are 4.8×12.8, 4.1×10.6 and 3.4×8.4 m. Each tier moves 1 m aft and
  /// 1.25 m up.
  /// </summary>
  void Yacht(Vector3 p, Quaternion q, float length) {
   float beam = length * 0.24f;
   var bow = p + q * new Vector3(-beam / 2, 0, -length / 2);
   var transom = p + q * new Vector3(beam / 2, 0, -length / 2);
   var stem = p + q * new Vector3(0, 0, length / 2);
   var bowSheer = p + q * new Vector3(-beam / 2, 0, length * .28f);
   var stemSheer = p + q * new Vector3(beam / 2, 0, length * .28f);
   B("white").Quad(bow, bowSheer, stemSheer, transom);
   B("white").Quad(bowSheer, stem, stemSheer, bowSheer);
   for (int i = 0; i < 3; i++) {                                         // three glazed decks
    Deco("white", p + q * new Vector3(0, 1.2f + i * 1.25f, -1 - i), new Vector3(beam - i * .7f, 1.1f, length * (.64f - i * .11f)), q);
    // The glass band is slightly larger than its white deck, so it shows through the deck's sides.
    Deco("glass", p + q * new Vector3(0, 1.5f + i * 1.25f, -1 - i), new Vector3(beam - i * .7f + .05f, .55f, length * (.64f - i * .11f) + .04f), q);
   }
   Deco("white", p + Vector3.up * 5.7f, new Vector3(.12f, 4, .12f), q);
  }

  /// <summary>
  /// Reads little-endian binary: an int32 mesh count, then for each mesh a length-prefixed UTF-8
  /// name, RGBA floats, an int32 vertex count and six floats per vertex (position, normal).
  /// Triangles are implicit, three consecutive vertices each, so the count must be a multiple of
  /// three. Meshes become their own GameObjects instead of batches, so they add nothing to solids.
  /// A missing asset throws.
  /// </summary>
  void ImportedCircuitScenery() {
   var asset = Resources.Load<TextAsset>("scenery_" + c.Definition.Id);
   if (asset == null) throw new Exception("Missing circuit scenery: " + c.Definition.Id);
   using var reader = new BinaryReader(new MemoryStream(asset.bytes));
   int meshes = reader.ReadInt32();
   for (int m = 0; m < meshes; m++) {
    string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
    Color colour = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    int vertexCount = reader.ReadInt32();
    var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount];
    var uvs = new Vector2[vertexCount]; var triangles = new int[vertexCount];
    for (int v = 0; v < vertexCount; v++) {
     vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
     normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
     // UVs are planar from world X and Z at 0.12 per metre, since the file carries none.
     uvs[v] = new Vector2(vertices[v].x, vertices[v].z) * .12f; triangles[v] = v;
    }
    string key = "import_" + name;
    if (!mats.ContainsKey(key))
     mats[key] = name.StartsWith("Terrain") ? Art.Material(name, new Color(.82f, .88f, .75f), 0, .05f, "grass") : Art.Material(name, colour, 0, .1f, null);
    // 32-bit indices allow meshes beyond 65535 vertices.
    var mesh = new Mesh { name = c.Definition.Id + " " + name, indexFormat = IndexFormat.UInt32, vertices = vertices, normals = normals, uv = uvs, triangles = triangles };
    mesh.RecalculateBounds();
    var go = new GameObject(name + " " + m); go.transform.SetParent(root, false);
    go.AddComponent<MeshFilter>().sharedMesh = mesh; go.AddComponent<MeshRenderer>().sharedMaterial = mats[key];
   }
  }

  /// <summary>
  /// Paddock for expansion circuits: eight garages 18 m beyond the pit barrier, whose accent stripe
  /// alternates orange and red, plus two gantries, one near the line and one at 55% of the lap.
  /// </summary>
  void ExpansionPaddock() {
   for (int i = 0; i < 8; i++) {
    float s = PitLane.BoxDistance(i); var q = c.Rotation(s); var p = P(s, PitLane.Barrier + 18, 0);
    LocalBox("concrete", p, q, Vector3.up * 3.8f, new Vector3(20, 7.6f, 23)); // lower shell
    LocalBox("dark", p, q, new Vector3(-10.05f, 2.3f, 0), new Vector3(.12f, 4.6f, 16));           // operations wall
    LocalBox(i % 2 == 0 ? "orange" : "red", p, q, new Vector3(-10.15f, 5.2f, 0), new Vector3(.12f, .6f, 18));
    LocalBox("glass", p, q, new Vector3(-10.1f, 6.5f, 0), new Vector3(.12f, 1.5f, 20));
    LocalBox("white", p, q, Vector3.up * 7.9f, new Vector3(22, .4f, 24));                        // roof
   }
   Gantry(20, c.Definition.Title, true); Gantry(Circuit.Length * .55f, c.Definition.Country + "  /  GRAND PRIX", false);
  }

  MeshBatch B(string key) {
   // The Solid callback captures key, so every collider the batch adds is tagged with its material
   // name.
   if (!batches.ContainsKey(key)) batches[key] = new MeshBatch { Solid = (p, size, q) => c.solids.AddBox(p, size, q, key) };
   return batches[key];
  }

  /// <summary>
  /// Raises the track point at distance s and lateral offset side straight up in world Y, not along
  /// any road normal.
  /// </summary>
  Vector3 P(float s, float side = 0, float up = 0) => c.Point(s, side) + Vector3.up * up;

  /// <summary>
  /// Adds one strip quad from s to s + Step between lateral offsets a and b. UVs use the unclamped
  /// a, b and s at 0.2 per metre (one repeat per 5 m), so clamping below changes the shape without
  /// shifting the texture.
  /// </summary>
  void Ribbon(string mat, float s, float a, float b, float up = 0) {
   var sNext = s + c.Step; if (mat == "pavement" && CoversLowerRoad(s, a, b, up)) return;
   float oa = a, oaNext = a, ob = b, obNext = b;
   // Expansion grass and gravel are clamped at both ends to the barrier contour; the left edge is
   // negated. If the strip collapses at both ends, nothing is drawn: with a = -29, b = -hw - 3.5
   // and a left edge of 20, both clamp to -20.
   if (c.Definition.Expansion && (mat == "grass" || mat == "gravel")) {
    oa = Mathf.Clamp(a, -c.barriers.contour.Edge(s, -1), c.barriers.contour.Edge(s, 1));
    obNext = Mathf.Clamp(b, -c.barriers.contour.Edge(sNext, -1), c.barriers.contour.Edge(sNext, 1));
    oaNext = Mathf.Clamp(a, -c.barriers.contour.Edge(sNext, -1), c.barriers.contour.Edge(sNext, 1));
    ob = Mathf.Clamp(b, -c.barriers.contour.Edge(s, -1), c.barriers.contour.Edge(s, 1));
    if (ob - oa < .001f && obNext - oaNext < .001f) return;
   }
   B(mat).Quad(P(s, oa, up), P(sNext, oaNext, up), P(sNext, obNext, up), P(s, ob, up),
    new Vector2(a * .2f, s * .2f), new Vector2(a * .2f, sNext * .2f), new Vector2(b * .2f, sNext * .2f), new Vector2(b * .2f, s * .2f));
  }

  /// <summary>
  /// Reports whether the strip's midpoint sits more than 0.12 m above a road point within
  /// horizontal reach. Road points within 35 m along the track are ignored, measured the short way
  /// round the lap via DeltaAngle. For a 5000 m lap, a point at s = 4990 is 20 m from s = 10 and is
  /// skipped.
  /// </summary>
  bool CoversLowerRoad(float s, float a, float b, float up) {
   // Skip pavement that would sit above a lower stretch of the road
   var p = P(s + c.Step * .5f, (a + b) * .5f, up);
   // reach covers half the strip's width, one step, the road half-width and 1 m, so any pavement
   // overlapping another road section is caught.
   float reach = Mathf.Abs(b - a) * .5f + c.Step + Circuit.HalfWidth + 1;
   for (int i = 0; i < c.points.Length; i++) {
    if (Mathf.Abs(Mathf.DeltaAngle(s / Circuit.Length * 360, i * c.Step / Circuit.Length * 360)) * Circuit.Length / 360 < 35) continue;
    var q = c.points[i];
    float dx = q.x - p.x, dz = q.z - p.z;
    if (p.y > q.y + .12f && dx * dx + dz * dz < reach * reach) return true;
   }
   return false;
  }

  /// <summary>
  /// For each centreline point, lays road, rubber, edge lines, kerbs and the surfaces out to the
  /// barrier as ribbons. Each layer has its own height offset (0.06 road, 0.067 rubber, 0.075
  /// lines, 0.09 kerbs, negative for the ground), which keeps the layers apart. Afterwards it adds
  /// the start line, grid slots and braking boards.
  /// </summary>
  void Road() {
   for (int i = 0; i < c.points.Length; i++) {
    float s = i * c.Step, hw = Circuit.HalfWidth;
    Ribbon("road", s, -hw, hw, .06f);
    if (c.curvature[i] > .005f) {                                                     // racing line: rubbered
     // The rubber lines sway up to 1.2 m either side of centre along a slow sine. Each line is
     // 0.36 m wide, between 0.64 and 1 m from that offset.
     float wo = Mathf.Sin(s * .004f) * 1.2f;
     Ribbon("rubbered", s, wo - 1, wo - .64f, .067f); Ribbon("rubbered", s, wo + .64f, wo + 1, .067f);
    }
    Ribbon("white", s, -hw + .15f, -hw + .32f, .075f); Ribbon("white", s, hw - .32f, hw - .15f, .075f);
    bool bridge = c.IsBridge(i);
    for (int side = -1; side <= 1; side += 2) { float inner = hw * side, outer = (hw + 1.1f) * side;
     // Kerbs are 1.1 m wide outside the edge where curvature exceeds 0.0018. Colour alternates
     // every two points: points 0–1 red, 2–3 white.
     if (c.curvature[i] > .0018f) { Ribbon(i / 2 % 2 == 0 ? "red" : "white", s, Mathf.Min(inner, outer), Mathf.Max(inner, outer), .09f);
      if (!c.Definition.Street) Ribbon("green", s, side < 0 ? -hw - 3.5f : hw + 1.1f, side < 0 ? -hw - 1.1f : hw + 3.5f, .055f); }
     // Bridge points get no ground strips. curve marks non-street points with curvature above
     // 0.009.
     if (!bridge) { float barrier = c.Definition.Barrier; bool curve = !c.Definition.Street && c.curvature[i] > .009f;
      if (c.Definition.Expansion && curve) {
       // On expansion curves: 3.5 m of grass beyond the edge, then gravel out to 29 m, then grass
       // to the barrier if it lies beyond 29 m. Ribbon then clamps all three to the contour.
       Ribbon("grass", s, side < 0 ? -hw - 3.5f : hw, side < 0 ? -hw : hw + 3.5f, -.02f);
       Ribbon("gravel", s, side < 0 ? -29 : hw + 3.5f, side < 0 ? -hw - 3.5f : 29, -.02f);
       if (barrier > 29) Ribbon("grass", s, side < 0 ? -barrier : 29, side < 0 ? -29 : barrier, -.02f);
      } else { Ribbon(c.Definition.Street ? "pavement" : "grass", s, side < 0 ? -barrier : hw, side < 0 ? -hw : barrier, -.025f);
       if (curve) Ribbon("gravel", s, side < 0 ? -29 : hw + 3.5f, side < 0 ? -hw - 3.5f : 29, -.02f); } }
     // BarrierAt is skipped on the right-hand pass where the pit-lane opening is, and is called on
     // every other pass.
     if (side != 1 || !PitLane.Opening(s)) c.BarrierAt(i);
    }
   }
   // Chequered start/finish line
   for (int i = 0; i < 16; i++) for (int z = 0; z < 2; z++) { float side = -6.2f + i * .775f;
    var p = P(z * .65f, side + .3875f, .085f); B((i + z) % 2 == 0 ? "white" : "dark").Box(p, new Vector3(.775f, .015f, .65f), c.Rotation(0)); }
   // Grid slots
   for (int i = 0; i < 12; i++) { float s = -14 - i * 8; float side = i % 2 == 0 ? -2.3f : 2.3f; var q = c.Rotation(s);
    B("white").Box(P(s, side, .09f), new Vector3(2.3f, .016f, .12f), q);
    foreach (float ch in new[] { -1.15f, 1.15f }) B("white").Box(P(s - 1, side + ch, .09f), new Vector3(.1f, .015f, 2), q); }
   // Braking-point boards before each corner
   foreach (float corner in BrakingCorners()) foreach (int d in new[] { 150, 100, 50 }) {
    float s = corner - d; var q = c.Rotation(s);
    B("white").Box(P(s, -12, 1.2f), new Vector3(1.5f, 1.35f, .12f), q);
    Art.Label("Braking board", d.ToString(), P(s, -12, 1.2f) - c.Direction(s) * .075f, q, .12f, Color.black, root); }
  }

  /// <summary>
  /// Lays the pit lane along the offset PitLane.Center(s) with half-width PitLane.Width, then adds
  /// the painted chevrons, the box outlines and the entry and exit boards.
  /// </summary>
  void PitRoad() {
   for (float s = PitLane.Entry; s < PitLane.Exit; s += c.Step) {
    float side = PitLane.Center(s), next = PitLane.Center(s + c.Step);
    B("road").Quad(P(s, side - PitLane.Width, .085f), P(s + c.Step, next - PitLane.Width, .085f), P(s + c.Step, next + PitLane.Width, .085f), P(s, side + PitLane.Width, .085f));
    B("white").Beam(P(s, side + PitLane.Width - .15f, .1f), P(s + c.Step, next + PitLane.Width - .15f, .1f), .12f, .02f);
    if (s >= PitLane.EntryEnd && s < PitLane.ExitStart) Ribbon("pavement", s, PitLane.OuterLimit + .5f, PitLane.Barrier + 8f, .025f); // pit-wall apron; the transitions stay grass
   }
   // Chevrons every 22 m, each made of three beams meeting at the point 2.8 m ahead.
   for (float s = PitLane.Entry + 12; s < PitLane.Exit - 10; s += 22) {     // herringbone lines
    float side = PitLane.Center(s); Vector3 a = P(s + 2.8f, side, .115f), b = P(s - 2.8f, side, .115f);
    B("white").Beam(b, a, .24f, .025f); B("white").Beam(P(s, side - 1.25f, .115f), a, .24f, .025f); B("white").Beam(P(s, side + 1.25f, .115f), a, .24f, .025f);
   }
   // Each of the eight boxes gets two cross lines at ±BoxHalfLength and two long lines at
   // ±BoxHalfWidth.
   for (int i = 0; i < 8; i++) { float s = PitLane.BoxDistance(i), box = PitLane.BoxLateral;
    for (int side = -1; side <= 1; side += 2) B("concrete").Box(P(s + side * PitLane.BoxHalfLength, box, .115f), new Vector3(4.4f, .018f, .09f), c.Rotation(s));
    for (int side = -1; side <= 1; side += 2) B("concrete").Box(P(s, box + side * PitLane.BoxHalfWidth, .115f), new Vector3(.08f, .018f, 12), c.Rotation(s)); }
   foreach (float s in new[] { PitLane.Entry + 20, PitLane.Exit - 40 }) {         // direction boards
    // The label is chosen only by the sign of s: before the line reads entry, otherwise exit.
    string label = s < 0 ? "PIT ENTRY  >" : "<  PIT EXIT"; float lat = PitLane.Center(s) + 6f;
    B("green").Box(P(s, lat, 2.6f), new Vector3(6, 1.4f, .16f), c.Rotation(s));
    Art.Label("Pit direction", label, P(s, lat, 2.6f) - c.Direction(s) * .1f, c.Rotation(s), .11f, Color.white, root);
   }
  }

  void Terrain() {
   // Regular 28 m grid reaching 600 m beyond the track, following the height of the nearest road point.
   var min = new Vector3(float.MaxValue, 0, float.MaxValue); var max = new Vector3(float.MinValue, 0, float.MinValue);
   // The grid covers the track's XZ bounding box widened by 600 m. A track spanning x 0–1000 gives
   // 2200 m, so nx = ceil(2200/28) = 79 cells.
   foreach (var p in c.points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
   min -= new Vector3(600, 0, 600); max += new Vector3(600, 0, 600);
   float grid = 28;
   int nx = Mathf.CeilToInt((max.x - min.x) / grid), nz = Mathf.CeilToInt((max.z - min.z) / grid);
   var pts = new Vector3[nx + 1, nz + 1];
   for (int ix = 0; ix <= nx; ix++) for (int iz = 0; iz <= nz; iz++) {
    var p = new Vector3(min.x + ix * grid, 0, min.z + iz * grid);
    float best = float.MaxValue, y = 0;
    // Only every sixth road point is sampled to keep the per-vertex search cheap; on Soltero points
    // 1501 to 1609 are skipped so nearby ground follows the lower road.
    for (int i = 0; i < c.points.Length; i += 6)   // Soltero's upper deck is skipped so the ground stays below it
     if (c.Definition.Id != "soltero" || i <= 1500 || i >= 1610) { var q = c.points[i]; float d = (q.x - p.x) * (q.x - p.x) + (q.z - p.z) * (q.z - p.z); if (d < best) { best = d; y = q.y; } }
    float dist = Mathf.Sqrt(best);
    // Ground starts 1.6 m below the nearest sampled road height and falls 0.04 m per metre, up to
    // 7 m at 175 m. Perlin hills fade in from 50 m and reach full strength at 180 m, up to 39 m
    // high. At 100 m: y - 1.6 - 4 + noise × 15.
    p.y = y - 1.6f - Mathf.Min(7, dist * .04f) + Mathf.PerlinNoise(p.x * .006f + 200, p.z * .006f + 200) * Mathf.Clamp(dist - 50, 0, 130) * .3f;
    // Street ground has no hills: vertices over the sea drop to -12, and land follows a gentler
    // slope that never goes below 3.35.
    if (c.Definition.Street) { if (OverSea(p)) p.y = -12; else p.y = Mathf.Max(3.35f, y - 1.6f - Mathf.Min(5f, dist * .025f)); }
    pts[ix, iz] = p;
   }
   // Every centreline segment, including the closing one, lowers nearby vertices so the ground
   // stays under the road.
   for (int i = 0; i < c.points.Length; i++) ClearTerrainCells(pts, min, grid, nx, nz, c.points[i], c.points[(i + 1) % c.points.Length], Circuit.HalfWidth + 2);
   // Lower the ground under the pit lane as well.
   for (float s = PitLane.Entry; s < PitLane.Exit; s += c.Step)
    ClearTerrainCells(pts, min, grid, nx, nz, P(s, PitLane.Center(s)), P(s + c.Step, PitLane.Center(s + c.Step)), PitLane.Width + 2);
    // Each grid cell becomes one quad with planar UVs at 0.12 per metre.
    for (int ix = 0; ix < nx; ix++) for (int iz = 0; iz < nz; iz++) {
    var a = pts[ix, iz]; var b = pts[ix, iz + 1]; var d = pts[ix + 1, iz + 1]; var e = pts[ix + 1, iz];
    B(c.Definition.Street ? "pavement" : "grass").Quad(a, b, d, e, new Vector2(a.x, a.z) * .12f, new Vector2(b.x, b.z) * .12f, new Vector2(d.x, d.z) * .12f, new Vector2(e.x, e.z) * .12f);
   }
  }

  /// <summary>
  /// Finds the cells covering the segment's bounding box widened by radius, and lowers their corner
  /// vertices to 0.35 m below the segment's lower end; heights are never raised. With grid 28,
  /// origin x -600, a.x = 0, b.x = 10 and radius 9.5, x0 = 21 and x1 = 22, so vertex columns 21–23
  /// are lowered. Clamping to nx - 1 keeps x1 + 1 inside the array.
  /// </summary>
  static void ClearTerrainCells(Vector3[,] pts, Vector3 origin, float grid, int nx, int nz, Vector3 a, Vector3 b, float radius) {
   int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.x, b.x) - radius - origin.x) / grid), 0, nx - 1);
   int x1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(a.x, b.x) + radius - origin.x) / grid), 0, nx - 1);
   int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.z, b.z) - radius - origin.z) / grid), 0, nz - 1);
   int z1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(a.z, b.z) + radius - origin.z) / grid), 0, nz - 1);
   float road = Mathf.Min(a.y, b.y) - .35f;
   for (int ix = x0; ix <= x1 + 1; ix++) for (int iz = z0; iz <= z1 + 1; iz++) pts[ix, iz].y = Mathf.Min(pts[ix, iz].y, road);
  }

  /// <summary>
  /// The offset is rotated by q before being added, so offsets are in the local frame. The box goes
  /// through B, so it keeps the batch's collider callback.
  /// </summary>
  void LocalBox(string mat, Vector3 p, Quaternion q, Vector3 offset, Vector3 size) { B(mat).Box(p + q * offset, size, q); }

  /// <summary>
  /// Soltero dressing: paddock asphalt, a long pit building with 24 bays, grandstands, a control
  /// tower, gantries, a Ferris wheel, flag poles and billboards.
  /// </summary>
  void Buildings() {
   // Paddock asphalt behind the pit building.
   for (float s = -260; s < 160; s += c.Step) Ribbon("road", s, 22, 35, .03f);
   var o = P(-80, 57); var q = c.Rotation(0);
   LocalBox("concrete", o, q, new Vector3(0, 5, 0), new Vector3(24, 10, 300));
   LocalBox("glass", o, q, new Vector3(-12.1f, 7, 0), new Vector3(.15f, 3.5f, 294));
   LocalBox("white", o, q, new Vector3(0, 10.5f, 0), new Vector3(29, .55f, 307));
   LocalBox("dark", o, q, new Vector3(0, 12, 0), new Vector3(22, .4f, 280));
   // Bays are 12 m apart from -144. Each has a dark door and a coloured stripe cycling orange,
   // red, dark and green, with a pillar at +5.5 m.
   for (int i = 0; i < 24; i++) { float s = -144 + i * 12; LocalBox("dark", o, q, new Vector3(-12.1f, 2, s), new Vector3(.16f, 3.8f, 10));
    LocalBox(i % 4 == 0 ? "orange" : i % 4 == 1 ? "red" : i % 4 == 2 ? "dark" : "green", o, q, new Vector3(-12.25f, 4.2f, s), new Vector3(.15f, .55f, 10));
    LocalBox("concrete", o, q, new Vector3(-12.2f, 5.8f, s + 5.5f), new Vector3(.3f, 8, 1)); }
   Grandstand(-45, -43, 240, 11, true); Grandstand(500, -45, 130, 8, true); Grandstand(1700, -43, 110, 6, false); Grandstand(2620, 47, 110, 6, false); Grandstand(5000, -44, 90, 8, true);
   var towerPos = P(-285, 46); var tq = c.Rotation(0);
   LocalBox("concrete", towerPos, tq, new Vector3(0, 12, 0), new Vector3(15, 24, 18));
   // Five glass bands 4 m apart, slightly larger than the tower's core so they stand out from it.
   for (int i = 0; i < 5; i++) LocalBox("glass", towerPos, tq, new Vector3(0, 4 + i * 4, 0), new Vector3(15.4f, 2.4f, 18.4f));
   Gantry(40, "SOLTERO  CIRCUIT", true); Gantry(3030, "JAPAN  /  SOLTERO", false);
   // Amusement park: Ferris wheel and a row of flag poles.
   var wheel = P(-225, -96); Ferris(wheel);
   for (int i = 0; i < 14; i++) { float s = -250 + i * 34; var gp = P(s, -25); B("steel").Beam(gp, gp + Vector3.up * 10, .12f, .12f);
    // Flag quads use world axes, not the track rotation, and are added in one winding only.
    B(i % 3 == 0 ? "red" : "white").Quad(gp + new Vector3(0, 9.8f, 0), gp + new Vector3(0, 8.4f, 0), gp + new Vector3(2.8f, 8.4f, .3f), gp + new Vector3(2.8f, 9.8f, 0)); }
   // Sponsor billboards on the outside
   foreach (float s in new[] { 380f, 1450f, 2330f, 3330f, 4120f, 4800f }) { var pos = P(s, 26, 2); var q2 = c.Rotation(s) * Quaternion.Euler(0, 25, 0); B("green").Box(pos, new Vector3(18, 3, .3f), q2); Art.Label("Circuit billboard", "SOLTERO", pos - q2 * Vector3.forward * .2f, q2, .27f, Color.white, root); }
  }

  /// <summary>
  /// Stacks rows of seat steps, each 1.1 m further back and 0.65 m higher, with seats every 1.55 m
  /// and spectators on most seats. The layout is turned 180° when side is positive, mirroring it
  /// for the other side of the road. An optional roof spans the rows on posts every 14 m.
  /// </summary>
  void Grandstand(float s, float side, float length, int rows, bool roof) {
   var p = P(s, side); var q = c.Rotation(s) * Quaternion.Euler(0, side > 0 ? 180 : 0, 0);
   for (int r = 0; r < rows; r++) {
    LocalBox("concrete", p, q, new Vector3(-r * 1.1f, 1 + r * .65f, 0), new Vector3(1.1f, .8f, length));
    // A seat is red where (r + (int)x) % 3 is 0. With r = 0 and x = -3.1, (int)x is -3, so that
    // seat is red. Negative remainders other than zero give white.
    for (float x = -length / 2; x < length / 2; x += 1.55f) { LocalBox((r + (int)x) % 3 == 0 ? "red" : "white", p, q, new Vector3(-r * 1.1f, 1.65f + r * .65f, x), new Vector3(.65f, .42f, .75f));
     // Spectators are left out where ((int)(x*3) + r) % 4 is 0.
     if (((int)(x * 3) + r) % 4 != 0) LocalBox((r + (int)x) % 3 == 0 ? "dark" : "orange", p, q, new Vector3(-r * 1.1f, 2.1f + r * .65f, x), new Vector3(.34f, .5f, .35f)); }
   }
   if (roof) { LocalBox("white", p, q, new Vector3(-rows * .5f, rows * .7f + 4, 0), new Vector3(rows * 1.6f, .35f, length + 7));
    for (float x = -length / 2; x < length / 2; x += 14) { LocalBox("steel", p, q, new Vector3(-rows * 1.05f, rows * .4f + 2, x), new Vector3(.2f, rows * .8f + 4, .2f));
     LocalBox("dark", p, q, new Vector3(-rows * .5f, rows * .7f + 3.7f, x), new Vector3(rows * 1.6f, .18f, .2f)); } }
  }

  /// <summary>
  /// Two posts at ±10 m carry a 21 m beam at 8.5 m. The label is pulled 0.3 m against the driving
  /// direction so it sits in front of the beam face.
  /// </summary>
  void Gantry(float s, string label, bool startSignal) {
   var q = c.Rotation(s); var p = P(s);
   foreach (int side in new[] { -10, 10 }) LocalBox("steel", p, q, new Vector3(side, 4.5f, 0), new Vector3(.5f, 9, .5f));
   LocalBox("dark", p, q, new Vector3(0, 8.5f, 0), new Vector3(21, 2, .5f));
   Art.Label("Overhead signage", label, P(s, 0, 8.5f) - c.Direction(s) * .3f, q, .18f, Color.white, root);
   if (startSignal) {   // start lights below the gantry
    LocalBox("dark", p, q, new Vector3(0, 6.9f, -.3f), new Vector3(4.35f, .86f, .26f));   // shroud shelf
    StartLightRig.Create(root, p + q * new Vector3(0, 6.9f, -.49f), q);
   }
  }

  /// Ferris wheel: gondolas on every other spoke, red and orange,
  /// and four legs up to the hub.
  void Ferris(Vector3 p) {
    // The hub is 29 m up and the radius is 23 m. Each rim is 64 straight segments, with two rims
    // 2.6 m apart along world Z. The wheel lies in the world XY plane whatever the track's
    // heading. Every third gondola (i % 6 == 0) is red.
    var hub = p + Vector3.up * 29; float r = 23;
    for (int i = 0; i < 64; i++) { float a0 = i * Mathf.PI * 2 / 64, a1 = (i + 1) * Mathf.PI * 2 / 64;
     var o0 = new Vector3(Mathf.Cos(a0) * r, Mathf.Sin(a0) * r, 0); var o1 = new Vector3(Mathf.Cos(a1) * r, Mathf.Sin(a1) * r, 0);
     foreach (float z in new[] { -1.3f, 1.3f }) B("white").Beam(hub + o0 + Vector3.forward * z, hub + o1 + Vector3.forward * z, .14f, .14f);
     if (i % 2 == 0) { B("steel").Beam(hub, hub + o0, .07f, .07f);
      B(i % 6 == 0 ? "red" : "orange").Box(hub + o0 - Vector3.up * 1.2f, new Vector3(1.9f, 2.2f, 2.6f), Quaternion.identity);
      B("glass").Box(hub + o0 - Vector3.up * .7f, new Vector3(2, 1.1f, 2.7f), Quaternion.identity); } }
    // The four legs run from ±10, ±7 m around the base up to the hub.
    B("steel").Beam(p + new Vector3(-10, 0, -7), hub, .7f, .7f); B("steel").Beam(p + new Vector3(10, 0, -7), hub, .7f, .7f);
    B("steel").Beam(p + new Vector3(-10, 0, 7), hub, .7f, .7f); B("steel").Beam(p + new Vector3(10, 0, 7), hub, .7f, .7f);
  }

  void Bridge() {   // Dunlop Bridge over the Esses
   // Deck slabs sit on every second point from 1540 to 1584. Each is 2.1 steps long, so neighbours
   // overlap, and it is centred 0.6 m below the road.
   for (int i = 1540; i < 1586; i += 2) { float s = i * c.Step; B("concrete").Box(P(s, 0, -.6f), new Vector3(15.5f, 1.2f, c.Step * 2.1f), c.Rotation(s)); }
   // Piers at four points, ±6.9 m either side, are 11 m tall and centred 6 m down.
   foreach (int i in new[] { 1540, 1550, 1576, 1585 }) foreach (float side in new[] { -6.9f, 6.9f }) B("concrete").Box(P(i * c.Step, side, -6), new Vector3(1.4f, 11, 1.6f), c.Rotation(i * c.Step));
  }

  /// <summary>
  /// Seed 231 and 640 attempts. Spots outside s 260–5400, within 28 m laterally of the nearest
  /// track section, or overlapping a solid are dropped. Unlike Trees, these use B directly, so
  /// their batches keep the Solid callback.
  /// </summary>
  void Landscape() {
   var rng = new System.Random(231);
   for (int i = 0; i < 640; i++) {
    float s = (float)rng.NextDouble() * Circuit.Length, side = (rng.NextDouble() < .5 ? -1 : 1) * (35 + (float)rng.NextDouble() * 175);
    if (s < 260 || s > 5400) continue;
    var p = P(s, side, -3); if (Mathf.Abs(c.Project(p, -1, 60).lateral) < 28) continue;
    float h = 6 + (float)rng.NextDouble() * 9; if (c.solids.Occupied(p + Vector3.up * h * .5f, new Vector3(h * .8f, h, h * .8f))) continue;
    B("bark").Box(p + Vector3.up * h * .35f, new Vector3(.45f, h * .7f, .45f), Quaternion.identity);
    // Three leaf clumps per tree, each moved up to 1.5 m sideways and stacked 1.2 m apart; every
    // third tree uses the lighter foliage.
    for (int j = 0; j < 3; j++) { var o = new Vector3((float)rng.NextDouble() * 3 - 1.5f, h * .62f + j * 1.2f, (float)rng.NextDouble() * 3 - 1.5f);
     B(i % 3 == 0 ? "leaf2" : "leaf").Sphere(p + o, new Vector3(h * .3f, h * .26f, h * .3f), 12, 7); }
   }
  }

  /// <summary>
  /// Sets trilight ambient, exponential-squared fog, a copied skybox and a custom reflection
  /// cubemap, and adds one directional sun under root. Mobile platforms get shorter shadow
  /// distance, lower resolution, one cascade and less antialiasing.
  /// </summary>
  void Lighting() {
   RenderSettings.ambientMode = AmbientMode.Trilight;
   RenderSettings.ambientSkyColor = new Color(.52f, .65f, .76f); RenderSettings.ambientEquatorColor = new Color(.43f, .46f, .43f); RenderSettings.ambientGroundColor = new Color(.23f, .25f, .22f);
   RenderSettings.fog = true; RenderSettings.fogMode = FogMode.ExponentialSquared; RenderSettings.fogColor = new Color(.64f, .73f, .78f); RenderSettings.fogDensity = .00055f;
   RenderSettings.skybox = new Material(Resources.Load<Material>("BaseSky"));
   RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom; RenderSettings.customReflectionTexture = Resources.Load<Cubemap>("SolteroSky"); RenderSettings.reflectionIntensity = .7f;
   var sun = new GameObject("Afternoon sun").AddComponent<Light>(); sun.transform.SetParent(root); sun.type = LightType.Directional;
   sun.color = new Color(1f, .95f, .84f); sun.intensity = 1.25f; sun.shadows = LightShadows.Soft; sun.shadowStrength = .85f; sun.shadowBias = .045f;
   // Street circuits get a higher sun from a different heading.
   sun.transform.rotation = Quaternion.Euler(c.Definition.Street ? 57 : 38, c.Definition.Street ? -110 : -48, 0);
   RenderSettings.sun = sun; bool mobile = Application.isMobilePlatform;
   QualitySettings.shadowDistance = mobile ? 85 : 170; QualitySettings.shadowResolution = mobile ? ShadowResolution.Medium : ShadowResolution.High;
   QualitySettings.shadowCascades = mobile ? 1 : 2; QualitySettings.antiAliasing = mobile ? 2 : 4;
   // Refreshes environment lighting after the skybox and ambient changes above.
   DynamicGI.UpdateEnvironment();
  }
 }
}
