/*
 * Builds a stylised car body from dozens of coloured cube and cylinder primitives parented under a
 * given root, with the material colour derived from one primary colour. Build hides the root's own
 * renderer, resizes its BoxCollider to the body's bounding box, and then places every part at
 * hard-coded local positions. Those positions are stacked from a few derived height levels. Each
 * part goes through PbBox, EmissiveBox or MakeWheel, which create a primitive, strip its collider
 * and hand it to ApplyMaterial for a fresh per-object material. Nothing is cached or reused
 * between calls, so each call adds a complete new set of child objects.
 */
using UnityEngine;

/// <summary>
/// Local axes used throughout: +Z is the nose (front bumper and headlights near z = 2.3, rear
/// bumper near z = -2.3), X is across the car and Y is up from the root's origin.
/// </summary>
public static class CarModelBuilder
{
    /// <summary>
    /// Body dimensions in root-local units: length, the widths of the lower, mid and cabin tiers,
    /// tier heights, and the wheel radius and tread.
    /// </summary>
    private const float L = 4.6f;
    private const float W_LOW = 2.15f;
    private const float W_MID = 2.0f;
    private const float W_CAB = 1.6f;
    private const float H_SILL = 0.12f;
    private const float H_LOW = 0.28f;
    private const float H_MID = 0.18f;
    private const float H_CAB = 0.38f;
    private const float WHEEL_R = 0.28f;
    private const float WHEEL_T = 0.22f;

    public static void Build(GameObject carRoot, Color primaryColor)
    {
        // The root's own mesh is hidden rather than removed, so only the child parts render while
        // any other components on the root stay in place.
        MeshRenderer bodyMR = carRoot.GetComponent<MeshRenderer>();
        if (bodyMR != null)
        {
            bodyMR.enabled = false;
        }

        BoxCollider col = carRoot.GetComponent<BoxCollider>();
        if (col != null)
        {
            // Collider spans the full lower width, the three stacked tier heights (0.28 + 0.18 +
            // 0.38 = 0.84) and the body length, with its centre raised so it wraps the stacked
            // body instead of sitting at the origin.
            col.size = new Vector3(W_LOW, H_LOW + H_MID + H_CAB, L);
            col.center = new Vector3(0f, 0.54f, 0f);
        }

        Transform root = carRoot.transform;

        // Colors
        Color bodyColor = primaryColor;
        // Multiplying a Color scales alpha too, so each tint has alpha reset to 1. For example,
        // (0.8, 0.2, 0.2, 1) * 0.75 gives (0.6, 0.15, 0.15, 0.75), then alpha is forced back to 1.
        Color accentColor = primaryColor * 0.75f;
        accentColor.a = 1f;
        Color darkColor = primaryColor * 0.55f;
        darkColor.a = 1f;
        Color blackRubber = new Color(0.06f, 0.06f, 0.07f);
        Color sillColor = new Color(0.10f, 0.10f, 0.12f);
        Color bumperColor = new Color(0.04f, 0.04f, 0.05f);
        Color glassColor = new Color(0.06f, 0.09f, 0.14f);
        Color chromeColor = new Color(0.55f, 0.55f, 0.58f);
        Color tireColor = new Color(0.06f, 0.06f, 0.06f);
        Color rimColor = new Color(0.14f, 0.14f, 0.16f);
        Color lipColor = new Color(0.4f, 0.4f, 0.44f);
        Color headlightColor = new Color(1f, 0.78f, 0.35f);
        Color tailColor = new Color(0.95f, 0.12f, 0.04f);
        Color indicatorColor = new Color(1f, 0.5f, 0.08f);
        Color exhaustColor = new Color(0.18f, 0.18f, 0.2f);
        // Height levels used to stack parts. ZP is the lower tier's centre (0.12 to 0.40), ZL the
        // mid tier's centre (0.40 to 0.58).
        float ZP = 0.26f;
        float ZL = 0.49f;
        // ZC is the top face of the mid tier: 0.49 + 0.18 * 0.5 = 0.58. The hood, trunk, wiper
        // strip and wing mounts are placed relative to this level.
        float ZC = ZL + H_MID * 0.5f;
        // ZH is the cabin centre, 0.58 + 0.19 = 0.77. With half of H_CAB being 0.19, the cabin
        // spans 0.58 to 0.96 and sits exactly on ZC. Roof-level parts add 0.19 to reach the cabin
        // top.
        float ZH = ZC + 0.19f;

        // BODY: lower + mid
        PbBox("BodyLow", root, new Vector3(0f, ZP, 0f), new Vector3(W_LOW, H_LOW, L),
            bodyColor, 0.5f, 0.75f);
        // The mid tier is 0.1 shorter than the lower tier, so the lower tier shows a 0.05 lip at
        // each end.
        PbBox("BodyMid", root, new Vector3(0f, ZL, 0f), new Vector3(W_MID, H_MID, L - 0.1f),
            bodyColor, 0.5f, 0.75f);

        // beltW is the half-difference between the lower and mid widths, (2.15 - 2.0) * 0.5 =
        // 0.075. Each bevel is centred at x = ±(1.0 + 0.0375), covering that exposed step, and is
        // made 0.02 wider to overlap its neighbours.
        float beltW = (W_LOW - W_MID) * 0.5f;
        // y = 0.4 is the seam where the lower tier's top meets the mid tier's bottom.
        float beltY = 0.4f;
        PbBox("BevelL", root, new Vector3(-(W_MID * 0.5f + beltW * 0.5f), beltY, 0f), new Vector3(beltW + 0.02f, 0.06f, L - 0.2f),
            accentColor, 0.4f, 0.6f);
        PbBox("BevelR", root, new Vector3(W_MID * 0.5f + beltW * 0.5f, beltY, 0f), new Vector3(beltW + 0.02f, 0.06f, L - 0.2f),
            accentColor, 0.4f, 0.6f);

        // FENDER BLISTERS
        float fenderDepth = 1.05f;
        // Fenders stand 0.04 outside the lower body's half-width of 1.075, so they protrude at x =
        // ±1.115. The rear pair is pushed out a further 0.03 and made deeper and taller.
        float fenderX = W_LOW * 0.5f + 0.04f;
        // Front axle at z = 1.45 and rear at -1.5, giving a 2.95 wheelbase. The fenders, bolts,
        // arches, wheels and quarter vents are all positioned from these two values.
        float frontWheelZ = 2.3f - 0.85f;
        float rearWheelZ = -1.5f;
        PbBox("FenderFL", root, new Vector3(-fenderX, ZP + 0.02f, frontWheelZ),
            new Vector3(H_SILL, 0.32f, fenderDepth), bodyColor, 0.45f, 0.7f);
        PbBox("FenderFR", root, new Vector3(fenderX, ZP + 0.02f, frontWheelZ),
            new Vector3(H_SILL, 0.32f, fenderDepth), bodyColor, 0.45f, 0.7f);
        PbBox("FenderRL", root, new Vector3(-fenderX - 0.03f, ZP + 0.02f, rearWheelZ),
            new Vector3(0.15f, 0.34f, fenderDepth + 0.1f), bodyColor, 0.45f, 0.7f);
        PbBox("FenderRR", root, new Vector3(fenderX + 0.03f, ZP + 0.02f, rearWheelZ),
            new Vector3(0.15f, 0.34f, fenderDepth + 0.1f), bodyColor, 0.45f, 0.7f);

        // FENDER BOLTS (highlight)
        float boltY = ZP + 0.14f + 0.06f;
        // Each bolt strip sits at boltY = 0.26 + 0.2 = 0.46, on the fender top, and shares the x
        // and z of the fender under it.
        PbBox("FBoltFL", root,
            new Vector3(-fenderX, boltY, frontWheelZ),
            new Vector3(0.14f, 0.02f, 0.9f), darkColor, 0.3f, 0.4f);
        PbBox("FBoltFR", root,
            new Vector3(fenderX, boltY, frontWheelZ),
            new Vector3(0.14f, 0.02f, 0.9f), darkColor, 0.3f, 0.4f);
        PbBox("FBoltRL", root,
            new Vector3(-fenderX - 0.03f, boltY, rearWheelZ),
            new Vector3(0.17f, 0.02f, 1.0f), darkColor, 0.3f, 0.4f);
        PbBox("FBoltRR", root,
            new Vector3(fenderX + 0.03f, boltY, rearWheelZ),
            new Vector3(0.17f, 0.02f, 1.0f), darkColor, 0.3f, 0.4f);

        // WHEEL ARCHES
        float archY = 0.16f;
        // The arches are 0.392 tall around archY = 0.16, so they span about -0.036 to 0.356 and
        // reach below the body's underside. They sit just 0.01 outside the lower body, inside the
        // fenders.
        float archX = W_LOW * 0.5f + 0.01f;
        PbBox("ArchFL", root, new Vector3(-archX, archY, frontWheelZ),
            new Vector3(0.06f, 0.392f, 0.784f), blackRubber, 0f, 0.1f);
        PbBox("ArchFR", root, new Vector3(archX, archY, frontWheelZ),
            new Vector3(0.06f, 0.392f, 0.784f), blackRubber, 0f, 0.1f);
        PbBox("ArchRL", root, new Vector3(-archX, archY, rearWheelZ),
            new Vector3(0.06f, 0.392f, 0.784f), blackRubber, 0f, 0.1f);
        PbBox("ArchRR", root, new Vector3(archX, archY, rearWheelZ),
            new Vector3(0.06f, 0.392f, 0.784f), blackRubber, 0f, 0.1f);

        // HOOD
        float hoodLength = 1.65f;
        // The hood is centred so its front edge lands 0.02 short of the 2.3 nose line: 2.3 - 0.825
        // - 0.02 = 1.455, spanning z 0.63 to 2.28. The scoop, vents and hood lines are offset from
        // hoodZ.
        float hoodZ = 2.3f - hoodLength * 0.5f - 0.02f;
        PbBox("Hood", root, new Vector3(0f, ZC + 0.03f, hoodZ), new Vector3(1.92f, 0.06f, hoodLength),
            blackRubber, 0.15f, 0.4f);
        PbBox("Scoop", root, new Vector3(0f, ZC + 0.1f, hoodZ + 0.1f), new Vector3(0.45f, 0.06f, 0.7f),
            sillColor, 0.2f, 0.5f);
        PbBox("ScoopOpen", root, new Vector3(0f, ZC + 0.11f, hoodZ + 0.45f), new Vector3(0.32f, 0.04f, 0.12f),
            bumperColor, 0f, 0.15f);
        PbBox("VentL1", root, new Vector3(-0.42f, ZC + 0.06f, hoodZ + 0.15f), new Vector3(0.18f, 0.03f, 0.35f),
            bumperColor, 0f, 0.2f);
        PbBox("VentR1", root, new Vector3(0.42f, ZC + 0.06f, hoodZ + 0.15f), new Vector3(0.18f, 0.03f, 0.35f),
            bumperColor, 0f, 0.2f);
        PbBox("VentL2", root, new Vector3(-0.42f, ZC + 0.065f, hoodZ - 0.15f), new Vector3(0.15f, 0.025f, 0.25f),
            bumperColor, 0f, 0.2f);
        PbBox("VentR2", root, new Vector3(0.42f, ZC + 0.065f, hoodZ - 0.15f), new Vector3(0.15f, 0.025f, 0.25f),
            bumperColor, 0f, 0.2f);
        PbBox("HoodLineL", root, new Vector3(-0.25f, ZC + 0.065f, hoodZ), new Vector3(0.015f, 0.01f, hoodLength - 0.1f),
            darkColor, 0.2f, 0.3f);
        PbBox("HoodLineR", root, new Vector3(0.25f, ZC + 0.065f, hoodZ), new Vector3(0.015f, 0.01f, hoodLength - 0.1f),
            darkColor, 0.2f, 0.3f);

        // CABIN
        float cabCZ = -0.2f;
        float cabLen = 1.85f;
        // The cabin is centred 0.2 behind the origin and spans z -1.125 to 0.725. The glass,
        // pillars, rack, roof, antenna, mirrors and rain channels are all positioned from cabCZ
        // and cabLen.
        PbBox("Cabin", root, new Vector3(0f, ZH, cabCZ), new Vector3(W_CAB, H_CAB, cabLen),
            blackRubber, 0.12f, 0.35f);
        PbBox("Roof", root, new Vector3(0f, ZH + 0.19f + 0.015f, cabCZ), new Vector3(1.4f, 0.025f, cabLen - 0.15f),
            sillColor, 0.2f, 0.5f);

        // ROOF RACK
        float rackBarH = ZH + 0.19f + 0.04f;
        float rackW = 1.3f;
        // With cabLen 1.85, the rails are 1.45 long and sit at rackBarH = 0.77 + 0.19 + 0.04 =
        // 1.0, just above the roof slab.
        float rackLen = cabLen - 0.4f;
        PbBox("RackRailL", root, new Vector3(-rackW * 0.5f, rackBarH, cabCZ), new Vector3(0.04f, 0.03f, rackLen),
            blackRubber, 0.3f, 0.55f);
        PbBox("RackRailR", root, new Vector3(rackW * 0.5f, rackBarH, cabCZ), new Vector3(0.04f, 0.03f, rackLen),
            blackRubber, 0.3f, 0.55f);
        float crossY = rackBarH + 0.015f;
        // Exactly three cross bars, placed symmetrically about the cabin centre.
        for (int i = 0; i < 3; i++)
        {
            // The (1 - i) factor gives offsets of +1, 0 and -1 times 1.45 * 0.32 = 0.464. That
            // puts the bars at z = 0.264, -0.2 and -0.664.
            float cz = cabCZ + rackLen * 0.32f * (1 - i);
            PbBox("RackCross" + (i + 1), root, new Vector3(0f, crossY, cz),
                new Vector3(rackW + 0.04f, 0.025f, 0.05f), sillColor, 0.35f, 0.6f);
        }
        Color lightBarC = new Color(0.95f, 0.9f, 0.6f);
        float lbY = crossY + 0.025f;
        // lbZ reproduces the i = 0 offset, so the light bar sits on the front cross bar at z =
        // 0.264, one level up at lbY = 1.04.
        float lbZ = cabCZ + rackLen * 0.32f;
        PbBox("LightBarBase", root, new Vector3(0f, lbY, lbZ), new Vector3(rackW * 0.7f, 0.035f, 0.06f),
            blackRubber, 0.2f, 0.4f);
        // The four lamps sit at ±0.22 and ±0.08 of the rack width, so they fall within the
        // 0.91-wide base bar beneath them.
        EmissiveBox("LightBarL1", root, new Vector3(-rackW * 0.22f, lbY + 0.02f, lbZ), new Vector3(0.12f, 0.025f, 0.05f), lightBarC, 0.6f);
        EmissiveBox("LightBarL2", root, new Vector3(-rackW * 0.08f, lbY + 0.02f, lbZ), new Vector3(0.12f, 0.025f, 0.05f), lightBarC, 0.6f);
        EmissiveBox("LightBarR1", root, new Vector3(rackW * 0.08f, lbY + 0.02f, lbZ), new Vector3(0.12f, 0.025f, 0.05f), lightBarC, 0.6f);
        EmissiveBox("LightBarR2", root, new Vector3(rackW * 0.22f, lbY + 0.02f, lbZ), new Vector3(0.12f, 0.025f, 0.05f), lightBarC, 0.6f);
        PbBox("RackFootFL", root, new Vector3(-rackW * 0.5f, rackBarH - 0.01f, cabCZ + rackLen * 0.35f), new Vector3(0.05f, 0.02f, 0.06f), blackRubber, 0.2f, 0.4f);
        PbBox("RackFootFR", root, new Vector3(rackW * 0.5f, rackBarH - 0.01f, cabCZ + rackLen * 0.35f), new Vector3(0.05f, 0.02f, 0.06f), blackRubber, 0.2f, 0.4f);
        PbBox("RackFootRL", root, new Vector3(-rackW * 0.5f, rackBarH - 0.01f, cabCZ - rackLen * 0.35f), new Vector3(0.05f, 0.02f, 0.06f), blackRubber, 0.2f, 0.4f);
        PbBox("RackFootRR", root, new Vector3(rackW * 0.5f, rackBarH - 0.01f, cabCZ - rackLen * 0.35f), new Vector3(0.05f, 0.02f, 0.06f), blackRubber, 0.2f, 0.4f);

        // GLASS
        float noseEdgeZ = cabCZ + cabLen * 0.5f + 0.04f;
        // The windshield sits 0.04 ahead of the cabin's front face (noseEdgeZ = -0.2 + 0.925 +
        // 0.04 = 0.765), so its 0.08 depth straddles that face instead of being hidden inside the
        // cabin box.
        PbBox("Windshield", root, new Vector3(0f, ZH + 0.02f, noseEdgeZ),
            new Vector3(W_CAB - 0.06f, 0.34f, 0.08f), glassColor, 0.05f, 0.88f);
        // This mirrors the windshield at the back: -0.2 - 0.925 - 0.04 = -1.165.
        float rearEdgeZ = cabCZ - cabLen * 0.5f - 0.04f;
        PbBox("RearWin", root, new Vector3(0f, ZH + 0.03f, rearEdgeZ),
            new Vector3(W_CAB - 0.1f, 0.30f, 0.06f), glassColor, 0.05f, 0.88f);
        // At 0.815 the side glass stands just outside the cabin's half-width of 0.8, so it shows
        // on the cabin sides. The B-pillars are 0.005 further out so they cover the glass.
        float sX = 0.815f;
        PbBox("WinL", root, new Vector3(-sX, ZH + 0.04f, cabCZ + 0.05f), new Vector3(0.03f, 0.26f, cabLen - 0.2f), glassColor, 0.05f, 0.88f);
        PbBox("WinR", root, new Vector3(sX, ZH + 0.04f, cabCZ + 0.05f), new Vector3(0.03f, 0.26f, cabLen - 0.2f), glassColor, 0.05f, 0.88f);
        PbBox("BPillarL", root, new Vector3(-sX - 0.005f, ZH, cabCZ - 0.05f),
            new Vector3(0.05f, H_CAB, 0.10f), blackRubber, 0.1f, 0.3f);
        PbBox("BPillarR", root, new Vector3(sX + 0.005f, ZH, cabCZ - 0.05f),
            new Vector3(0.05f, H_CAB, 0.10f), blackRubber, 0.1f, 0.3f);

        // REAR
        float trunkDepth = 0.85f;
        // The trunk ends 0.06 inside the rear line: -2.3 + 0.425 + 0.06 = -1.815. The lip is 0.35
        // of its depth further back.
        float trunkZ = -2.3f + trunkDepth * 0.5f + 0.06f;
        PbBox("Trunk", root, new Vector3(0f, ZC + 0.02f, trunkZ),
            new Vector3(W_MID - 0.1f, 0.05f, trunkDepth), bodyColor, 0.5f, 0.75f);
        PbBox("TrunkLip", root, new Vector3(0f, ZC + 0.05f, trunkZ - trunkDepth * 0.35f),
            new Vector3(W_MID - 0.15f, 0.025f, 0.08f), accentColor, 0.4f, 0.6f);

        float wingZ = -2.1f;
        // The blade sits at 0.58 + 0.52 = 1.10. The end plates at x = ±1.135 match the blade's
        // half-width of (2.15 + 0.15) / 2 = 1.15 minus half their own 0.04 thickness.
        float wingBladeY = ZC + 0.52f;
        PbBox("WingBlade", root, new Vector3(0f, wingBladeY, wingZ),
            new Vector3(W_LOW + 0.15f, 0.055f, 0.28f), sillColor, 0.3f, 0.6f);
        PbBox("WingEndL", root, new Vector3(-1.135f, wingBladeY, wingZ),
            new Vector3(0.04f, 0.14f, 0.32f), sillColor, 0.2f, 0.5f);
        PbBox("WingEndR", root, new Vector3(1.135f, wingBladeY, wingZ),
            new Vector3(0.04f, 0.14f, 0.32f), sillColor, 0.2f, 0.5f);
        // Mounts are centred halfway between the trunk top and the blade, (1.10 + 0.58) / 2 =
        // 0.84.
        float mountY = (wingBladeY + ZC) * 0.5f;
        // The height is the 0.52 gap plus 0.08, so each mount spans 0.54 to 1.14 and overlaps the
        // trunk and the blade by 0.04 at each end.
        float mountH = wingBladeY - ZC + 0.08f;
        PbBox("WingMountL", root, new Vector3(-0.5f, mountY, wingZ + 0.05f),
            new Vector3(0.05f, mountH, 0.06f), sillColor, 0.3f, 0.55f);
        PbBox("WingMountR", root, new Vector3(0.5f, mountY, wingZ + 0.05f),
            new Vector3(0.05f, mountH, 0.06f), sillColor, 0.3f, 0.55f);
        PbBox("Gurney", root, new Vector3(0f, wingBladeY + 0.035f, wingZ - 0.12f),
            new Vector3(2.25f, 0.025f, 0.04f), blackRubber, 0.1f, 0.3f);

        // FRONT BUMPER + GRILLE
        float bumpZFront = 2.3f;
        // Both bumpers centre at 0.85 of ZP (0.221) and project 0.06 beyond the ±2.3 body ends.
        // The grille, splitter, canards, exhausts, lights and plate are all offset from bumpZFront
        // or bumpZRear.
        PbBox("FBumper", root, new Vector3(0f, ZP * 0.85f, bumpZFront + 0.06f),
            new Vector3(2.23f, 0.182f, 0.16f), blackRubber, 0.1f, 0.3f);
        PbBox("GrilleUp", root, new Vector3(0f, ZP + 0.06f, bumpZFront + 0.1f),
            new Vector3(1.1f, 0.08f, 0.04f), bumperColor, 0f, 0.15f);
        PbBox("GrilleLow", root, new Vector3(0f, ZP - 0.08f, bumpZFront + 0.1f),
            new Vector3(1.4f, 0.12f, 0.04f), bumperColor, 0f, 0.12f);
        PbBox("Splitter", root, new Vector3(0f, 0.12f, bumpZFront + 0.12f),
            new Vector3(2.29f, 0.03f, 0.1f), sillColor, 0.2f, 0.5f);
        PbBox("CanardL", root, new Vector3(-1.025f, ZP - 0.08f, bumpZFront + 0.1f),
            new Vector3(0.04f, 0.08f, 0.15f), sillColor, 0.2f, 0.5f);
        PbBox("CanardR", root, new Vector3(1.025f, ZP - 0.08f, bumpZFront + 0.1f),
            new Vector3(0.04f, 0.08f, 0.15f), sillColor, 0.2f, 0.5f);

        // REAR BUMPER
        float bumpZRear = -2.3f;
        PbBox("RBumper", root, new Vector3(0f, ZP * 0.85f, bumpZRear - 0.06f),
            new Vector3(2.23f, 0.168f, 0.14f), blackRubber, 0.1f, 0.3f);
        PbBox("Diffuser", root, new Vector3(0f, 0.14f, bumpZRear - 0.06f),
            new Vector3(1.3f, 0.08f, 0.06f), sillColor, 0.2f, 0.5f);
        PbBox("Exh1", root, new Vector3(-0.4f, ZP - 0.08f, bumpZRear - 0.1f),
            new Vector3(0.1f, 0.07f, 0.08f), exhaustColor, 0.6f, 0.8f);
        PbBox("Exh2", root, new Vector3(-0.2f, ZP - 0.08f, bumpZRear - 0.1f),
            new Vector3(0.1f, 0.07f, 0.08f), exhaustColor, 0.6f, 0.8f);
        PbBox("Exh3", root, new Vector3(0.2f, ZP - 0.08f, bumpZRear - 0.1f),
            new Vector3(0.1f, 0.07f, 0.08f), exhaustColor, 0.6f, 0.8f);
        PbBox("Exh4", root, new Vector3(0.4f, ZP - 0.08f, bumpZRear - 0.1f),
            new Vector3(0.1f, 0.07f, 0.08f), exhaustColor, 0.6f, 0.8f);

        // LIGHTS
        float lightY = ZP + 0.04f;
        float lnX = 0.88f;
        // Head and tail lamps share lightY = 0.30 and x = ±0.88 at the nose and tail. The DRL
        // strips sit 0.07 below the headlamps, and the indicators sit outboard at ±0.995.
        EmissiveBox("HdL", root, new Vector3(-lnX, lightY, bumpZFront + 0.09f), new Vector3(0.32f, 0.1f, 0.08f), headlightColor, 0.9f);
        EmissiveBox("HdR", root, new Vector3(lnX, lightY, bumpZFront + 0.09f), new Vector3(0.32f, 0.1f, 0.08f), headlightColor, 0.9f);
        Color drlColor = new Color(0.9f, 0.9f, 0.95f);
        EmissiveBox("DRLL", root, new Vector3(-lnX, lightY - 0.07f, bumpZFront + 0.1f), new Vector3(0.28f, 0.025f, 0.04f), drlColor, 0.5f);
        EmissiveBox("DRLR", root, new Vector3(lnX, lightY - 0.07f, bumpZFront + 0.1f), new Vector3(0.28f, 0.025f, 0.04f), drlColor, 0.5f);
        EmissiveBox("TlL", root, new Vector3(-lnX, lightY, bumpZRear - 0.08f), new Vector3(0.36f, 0.09f, 0.06f), tailColor, 0.7f);
        EmissiveBox("TlR", root, new Vector3(lnX, lightY, bumpZRear - 0.08f), new Vector3(0.36f, 0.09f, 0.06f), tailColor, 0.7f);
        EmissiveBox("TlC", root, new Vector3(0f, lightY + 0.01f, bumpZRear - 0.08f), new Vector3(0.6f, 0.04f, 0.04f), tailColor, 0.3f);
        EmissiveBox("IndL", root, new Vector3(-0.995f, lightY - 0.02f, bumpZRear - 0.07f),
            new Vector3(0.12f, 0.06f, 0.04f), indicatorColor, 0.5f);
        EmissiveBox("IndR", root, new Vector3(0.995f, lightY - 0.02f, bumpZRear - 0.07f),
            new Vector3(0.12f, 0.06f, 0.04f), indicatorColor, 0.5f);

        // SIDE DETAILS
        float skirtX = 1.095f;
        PbBox("SkirtL", root, new Vector3(-skirtX, 0.16f, 0f),
            new Vector3(0.06f, 0.1f, L - 0.7f), blackRubber, 0.1f, 0.3f);
        PbBox("SkirtR", root, new Vector3(skirtX, 0.16f, 0f),
            new Vector3(0.06f, 0.1f, L - 0.7f), blackRubber, 0.1f, 0.3f);
        float tx = 1.155f;
        // The wheel axis is at y = 0.1. With the 0.28 radius set in MakeWheel, each tyre reaches
        // down to -0.18 below the root origin and up to 0.38.
        float wtirY = 0.1f;
        // tx = 1.155 places each tyre's centre 0.04 outside the fenders at ±1.115.
        MakeWheel("WFL", root, new Vector3(-tx, wtirY, frontWheelZ), tireColor, rimColor, lipColor);
        MakeWheel("WFR", root, new Vector3(tx, wtirY, frontWheelZ), tireColor, rimColor, lipColor);
        MakeWheel("WRL", root, new Vector3(-tx, wtirY, rearWheelZ), tireColor, rimColor, lipColor);
        MakeWheel("WRR", root, new Vector3(tx, wtirY, rearWheelZ), tireColor, rimColor, lipColor);

        // MIRRORS
        float mirY = ZC + 0.114f;
        // Mirrors sit at 0.38 of the cabin length ahead of its centre, z = -0.2 + 0.703 = 0.503,
        // at height 0.694 and x = ±0.93, near the front of the side glass.
        float mirZ = cabCZ + cabLen * 0.38f;
        float mirX = 0.93f;
        PbBox("MirL", root, new Vector3(-mirX, mirY, mirZ), new Vector3(0.1f, 0.055f, 0.13f), blackRubber, 0.12f, 0.4f);
        PbBox("MirR", root, new Vector3(mirX, mirY, mirZ), new Vector3(0.1f, 0.055f, 0.13f), blackRubber, 0.12f, 0.4f);

        // BELT CHROME TRIM
        float trimY = ZL + 0.054f;
        float trimX = 1.005f;
        PbBox("TrimL", root, new Vector3(-trimX, trimY, 0f),
            new Vector3(0.015f, 0.025f, 4.1f), chromeColor, 0.7f, 0.85f);
        PbBox("TrimR", root, new Vector3(trimX, trimY, 0f),
            new Vector3(0.015f, 0.025f, 4.1f), chromeColor, 0.7f, 0.85f);
        float doorLineY = ZP + 0.14f;
        PbBox("DoorLineL", root, new Vector3(-0.99f, doorLineY, -0.1f),
            new Vector3(0.01f, 0.168f, 1.2f), darkColor, 0.3f, 0.5f);
        PbBox("DoorLineR", root, new Vector3(0.99f, doorLineY, -0.1f),
            new Vector3(0.01f, 0.168f, 1.2f), darkColor, 0.3f, 0.5f);
        PbBox("Antenna", root, new Vector3(0f, ZH + 0.19f + 0.04f, cabCZ - cabLen * 0.3f),
            new Vector3(0.04f, 0.06f, 0.1f), blackRubber, 0.15f, 0.4f);
        PbBox("Plate", root, new Vector3(0f, ZP - 0.02f, bumpZRear - 0.07f),
            new Vector3(0.35f, 0.08f, 0.02f), new Color(0.85f, 0.85f, 0.8f), 0f, 0.3f);
        EmissiveBox("PlateLight", root, new Vector3(0f, ZP + 0.04f, bumpZRear - 0.07f),
            new Vector3(0.12f, 0.02f, 0.02f), new Color(0.9f, 0.9f, 0.85f), 0.2f);
        PbBox("FuelCap", root, new Vector3(1.01f, ZL, -0.6f),
            new Vector3(0.02f, 0.08f, 0.08f), accentColor, 0.4f, 0.6f);
        float qvX = 1.005f;
        // Three vent slats per side at z = -0.8, -0.74 and -0.68, which is 0.7 to 0.82 ahead of
        // the rear axle.
        float qvZ = rearWheelZ + 0.7f;
        PbBox("QVentL1", root, new Vector3(-qvX, ZL + 0.02f, qvZ), new Vector3(0.02f, 0.06f, 0.04f), bumperColor, 0f, 0.2f);
        PbBox("QVentL2", root, new Vector3(-qvX, ZL + 0.02f, qvZ + 0.06f), new Vector3(0.02f, 0.06f, 0.04f), bumperColor, 0f, 0.2f);
        PbBox("QVentL3", root, new Vector3(-qvX, ZL + 0.02f, qvZ + 0.12f), new Vector3(0.02f, 0.06f, 0.04f), bumperColor, 0f, 0.2f);
        PbBox("QVentR1", root, new Vector3(qvX, ZL + 0.02f, qvZ), new Vector3(0.02f, 0.06f, 0.04f), bumperColor, 0f, 0.2f);
        PbBox("QVentR2", root, new Vector3(qvX, ZL + 0.02f, qvZ + 0.06f), new Vector3(0.02f, 0.06f, 0.04f), bumperColor, 0f, 0.2f);
        PbBox("QVentR3", root, new Vector3(qvX, ZL + 0.02f, qvZ + 0.12f), new Vector3(0.02f, 0.06f, 0.04f), bumperColor, 0f, 0.2f);
        // The wiper strip is centred 0.06 behind the cabin's front face, at z = 0.665, lying on
        // the ZC level.
        float wiperEdgeZ = cabCZ + cabLen * 0.5f - 0.06f;
        PbBox("WiperArea", root, new Vector3(0f, ZC + 0.01f, wiperEdgeZ), new Vector3(1.48f, 0.02f, 0.14f), blackRubber, 0.1f, 0.25f);
        // Rain channels run along the roof edge at 0.965, just above the cabin top of 0.96, and
        // are 0.12 shorter than the cabin.
        float chY = ZH + 0.19f + 0.005f;
        PbBox("RainChL", root, new Vector3(-0.76f, chY, cabCZ), new Vector3(0.015f, 0.015f, cabLen - 0.12f), blackRubber, 0.15f, 0.35f);
        PbBox("RainChR", root, new Vector3(0.76f, chY, cabCZ), new Vector3(0.015f, 0.015f, cabLen - 0.12f), blackRubber, 0.15f, 0.35f);
        float fvX = 1.055f;
        float fvZ = frontWheelZ - 0.6f;
        PbBox("FVentBadgeL", root, new Vector3(-fvX, ZL, fvZ), new Vector3(0.02f, 0.05f, 0.15f), chromeColor, 0.7f, 0.85f);
        PbBox("FVentBadgeR", root, new Vector3(fvX, ZL, fvZ), new Vector3(0.02f, 0.05f, 0.15f), chromeColor, 0.7f, 0.85f);
    }

    // === Helpers ===

    private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
    private static Color C(float r, float g, float b) => new Color(r, g, b);

    /// <summary>
    /// Creates one unit cube, so the scale argument is the part's size in root-local units. It is
    /// parented under p, and the new object is returned. met and sm are passed through as metallic
    /// and smoothness.
    /// </summary>
    private static GameObject PbBox(string n, Transform p,
        Vector3 pos, Vector3 sc, Color c, float met, float sm)
    {
        GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Cube);
        obj.name = n;
        // Passing false keeps the local values assigned next, rather than preserving the cube's
        // world placement.
        obj.transform.SetParent(p, false);
        obj.transform.localPosition = pos;
        obj.transform.localScale = sc;
        Collider colliderComp = obj.GetComponent<Collider>();
        // The cube's built-in collider is destroyed so decorative parts add no collision, leaving
        // physics to the root BoxCollider sized in Build. Unity carries out Destroy at the end of
        // the frame, not immediately.
        if (colliderComp != null) Object.Destroy(colliderComp);
        ApplyMaterial(obj, c, met, sm);
        return obj;
    }

    /// <summary>
    /// Builds a PbBox part and adds emission to its material. emI scales the base colour into the
    /// emission colour.
    /// </summary>
    private static GameObject EmissiveBox(string n, Transform p,
        Vector3 pos, Vector3 sc, Color c, float emI)
    {
        // Light parts always use metallic 0 and smoothness 0.9, whatever the caller's colour.
        GameObject obj = PbBox(n, p, pos, sc, c, 0f, 0.9f);
        MeshRenderer mr = obj.GetComponent<MeshRenderer>();
        if (mr != null)
        {
            // This material is the per-object instance that ApplyMaterial has just assigned, so
            // the emission change affects only this part.
            Material m = mr.material;
            m.EnableKeyword("_EMISSION");
            // For example, the headlamp colour (1, 0.78, 0.35) at intensity 0.9 emits (0.9, 0.702,
            // 0.315). Both property names are set when present, so the emission shows whichever of
            // the shaders tried in ApplyMaterial was found.
            Color ec = c * emI;
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", ec);
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", ec);
        }
        return obj;
    }

    /// <summary>
    /// Builds a tyre cylinder named n and nests two slightly taller, narrower cylinders inside it
    /// as the rim and lip. Because the children inherit the pivot's transform, only the pivot is
    /// positioned and rotated.
    /// </summary>
    private static void MakeWheel(string n, Transform p, Vector3 pos,
        Color tire, Color rim, Color lip)
    {
        GameObject pivot = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        pivot.name = n;
        pivot.transform.SetParent(p, false);
        pivot.transform.localPosition = pos;
        // Rotating 90 degrees about Z turns the cylinder's axis from Y onto X, so the wheel faces
        // sideways.
        pivot.transform.localRotation = Quaternion.Euler(0, 0, 90f);
        // Unity's cylinder primitive is 1 across and 2 tall, so this gives a 0.56 diameter (radius
        // 0.28) and a 0.22 tread.
        pivot.transform.localScale = new Vector3(0.56f, 0.11f, 0.56f);
        Collider pivotCollider = pivot.GetComponent<Collider>();
        if (pivotCollider) Object.Destroy(pivotCollider);
        ApplyMaterial(pivot, tire, 0f, 0.15f);
        GameObject rimGo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        rimGo.name = n + "_R";
        rimGo.transform.SetParent(pivot.transform, false);
        // Relative to the tyre, the rim is 0.62 as wide (0.347 across) and 1.06 as tall. It
        // therefore pokes out past both tyre faces and the lip, and shows as the hub.
        rimGo.transform.localScale = new Vector3(0.62f, 1.06f, 0.62f);
        Collider rimCollider = rimGo.GetComponent<Collider>();
        if (rimCollider) Object.Destroy(rimCollider);
        ApplyMaterial(rimGo, rim, 0.5f, 0.7f);
        GameObject lipGo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        lipGo.name = n + "_L";
        lipGo.transform.SetParent(pivot.transform, false);
        // The lip is 0.459 across and 1.03 tall, so it shows as a ring between the tyre and the
        // rim.
        lipGo.transform.localScale = new Vector3(0.82f, 1.03f, 0.82f);
        Collider lipCollider = lipGo.GetComponent<Collider>();
        if (lipCollider) Object.Destroy(lipCollider);
        ApplyMaterial(lipGo, lip, 0.6f, 0.8f);
    }

    /// <summary>
    /// Gives each object its own new material tinted c. No material is shared between parts. The
    /// call does nothing if the object has no MeshRenderer.
    /// </summary>
    private static void ApplyMaterial(GameObject go, Color c, float met, float sm)
    {
        MeshRenderer mr = go.GetComponent<MeshRenderer>();
        if (mr == null) return;
        // Shaders are tried in order: URP Lit, URP Simple Lit, Standard, then the shader of the
        // primitive's current material. The first one found is used.
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Simple Lit");
        if (shader == null) shader = Shader.Find("Standard");
        if (shader == null && mr.sharedMaterial != null) shader = mr.sharedMaterial.shader;
        // If every lookup fails, the primitive's existing material is copied instead of building
        // one from a shader.
        Material m = shader != null ? new Material(shader) : new Material(mr.sharedMaterial);
        m.color = c;
        // URP shaders read _BaseColor and the Standard shader reads _Color. Each property is set
        // only when the chosen shader has it, so metallic and smoothness are silently skipped on
        // shaders without them.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", met);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", sm);
        mr.material = m;
    }
}
