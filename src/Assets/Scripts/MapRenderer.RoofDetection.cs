/*
 * Builds a roof mask from an aerial image and reports how many roof regions it found. The source
 * pixels are sampled on a strided grid, and each cell gets colour, gradient, variance, road and
 * vegetation features in parallel arrays indexed y*downW+x. Those features decide which cells are
 * roof candidates, and candidates are flood-filled into colour-coherent components. Each component
 * must pass size, shape, colour and edge tests. Accepted cells then go through sector recovery,
 * evidence refinement, a confidence sweep, morphological cleanup and an area filter, in that
 * order, before being turned into a texture at source resolution.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public partial class MapRenderer : MonoBehaviour
{
    /// <summary>
    /// Returns true only when a mask texture was produced. m2PerStridedPixel is used only to cap a
    /// component's physical area, and that cap is skipped when the value is zero or negative.
    /// </summary>
    private bool TryBuildAutonomousRoofMaskTexture(
        Texture2D sourceTexture,
        Texture2D roadExclusionMask,
        double m2PerStridedPixel,
        out Texture2D maskTexture,
        out int roofCount)
    {
        // Out parameters are set before any early return, so every failure up to the component
        // pass leaves maskTexture null and roofCount zero.
        maskTexture = null;
        roofCount = 0;
        if (sourceTexture == null)
            return false;

        int W = sourceTexture.width;
        int H = sourceTexture.height;
        // Images narrower or shorter than 4 pixels are rejected outright.
        if (W < 4 || H < 4)
            return false;

        Color32[] pixels;
        // Any exception, for example from a texture that is not marked readable, becomes a false
        // result instead of propagating.
        try
        {
            pixels = sourceTexture.GetPixels32();
        }
        catch
        {
            return false;
        }

        // The length check protects the row-major indexing sy*W+sx used below.
        if (pixels == null || pixels.Length < W * H)
            return false;

        // Luma is kept at full resolution, so gradient and variance probes see the real
        // neighbourhood of each sampled pixel, while colour is taken from that single pixel.
        float[] luma32 = new float[W * H];
        for (int k = 0; k < pixels.Length; k++)
            luma32[k] = Luma(pixels[k]);

        // Roads come from the explicit mask only when its pixel buffer covers width*height.
        // Otherwise the per-cell colour heuristic further down decides.
        Color32[] roadPixels = null;
        int roadMaskWidth = 0;
        int roadMaskHeight = 0;
        bool hasExplicitRoadMask = false;
        if (roadExclusionMask != null)
        {
            try
            {
                roadPixels = roadExclusionMask.GetPixels32();
                // Clamping to at least 1 keeps the (size - 1) scaling in the mask lookup
                // non-negative.
                roadMaskWidth = Mathf.Max(1, roadExclusionMask.width);
                roadMaskHeight = Mathf.Max(1, roadExclusionMask.height);
                hasExplicitRoadMask = roadPixels != null && roadPixels.Length >= roadMaskWidth * roadMaskHeight;
            }
            catch
            {
                roadPixels = null;
                roadMaskWidth = 0;
                roadMaskHeight = 0;
                hasExplicitRoadMask = false;
            }
        }

        // Worked example: W=1000, H=600 and stride 4 give downW 250, downH 150 and n 37500 cells.
        // Leftover columns are dropped, so W=1003 still yields 250.
        int stride = Mathf.Max(1, roofPixelSampleStride);
        int downW = Mathf.Max(1, W / stride);
        int downH = Mathf.Max(1, H / stride);
        int n = downW * downH;
        // Every array below has one slot per strided cell and shares the same y*downW+x index, so
        // all later stages can cross-reference them freely.
        bool[] candidate = new bool[n];
        bool[] accepted = new bool[n];
        bool[] visited = new bool[n];
        float[] rN = new float[n];
        float[] gN = new float[n];
        float[] bN = new float[n];
        float[] maxN = new float[n];
        float[] satN = new float[n];
        float[] hueN = new float[n];
        float[] excessGreenN = new float[n];
        float[] baseGradN = new float[n];
        float[] localVarN = new float[n];
        float[] gradRN = new float[n];
        float[] gradGN = new float[n];
        float[] gradBN = new float[n];
        bool[] vegetationColorN = new bool[n];
        bool[] vegetationN = new bool[n];
        bool[] roadN = new bool[n];
        bool[] nearRoadN = new bool[n];
        float[] paletteScoreN = new float[n];
        bool[] brightNeutralRoofLikeN = new bool[n];
        bool[] neutralRoofLikeN = new bool[n];
        bool[] grayBlueRoofLikeN = new bool[n];
        bool[] localCoherentDarkRoofLikeN = new bool[n];

        for (int dy = 0; dy < downH; dy++)
        {
            // Each cell samples the top-left pixel of its stride block. The clamp only keeps the
            // index inside the image.
            int sy = Mathf.Clamp(dy * stride, 0, H - 1);
            for (int dx = 0; dx < downW; dx++)
            {
                int sx = Mathf.Clamp(dx * stride, 0, W - 1);
                Color32 c = pixels[sy * W + sx];

                float r = c.r / 255f;
                float g = c.g / 255f;
                float b = c.b / 255f;

                float maxC = Mathf.Max(r, Mathf.Max(g, b));
                float minC = Mathf.Min(r, Mathf.Min(g, b));
                // Saturation is (max-min)/max, with near-black forced to 0 to avoid dividing by
                // almost nothing. For example, (0.6, 0.4, 0.2) gives 0.667.
                float sat = maxC <= 0.0001f ? 0f : (maxC - minC) / maxC;
                // Excess green is 2g-r-b, which is positive when green dominates. For example,
                // (0.3, 0.5, 0.2) gives 0.5.
                float excessGreen = 2f * g - r - b;
                // Unity's RGBToHSV returns hue as a fraction in 0..1, which is the scale the hue
                // ranges below use.
                Color.RGBToHSV(new Color(r, g, b), out float hu, out _, out _);
                float baseGrad = SobelMagnitudeFromLuma(luma32, W, H, sx, sy);
                float localVar = LocalLumaVarianceFromLuma(luma32, W, H, sx, sy, 1);
                int idx = dy * downW + dx;
                rN[idx] = r;
                gN[idx] = g;
                bN[idx] = b;
                maxN[idx] = maxC;
                satN[idx] = sat;
                hueN[idx] = hu;
                excessGreenN[idx] = excessGreen;
                baseGradN[idx] = baseGrad;
                localVarN[idx] = localVar;

                // greenLike and yellowLike feed only vegetationColor. The four roof-like flags are
                // stored because the layered classifier, the candidate gate and the flood fill all
                // reuse them.
                bool greenLike = hu > 0.18f && hu < 0.44f && sat > 0.16f && maxC > 0.08f;
                bool yellowLike = hu > 0.1f && hu < 0.19f && sat > 0.22f && g > r * 1.03f && g > b * 1.03f;
                bool brightNeutral = maxC > 0.58f && sat < 0.34f;
                bool neutralRoofLike = hu > 0.18f && hu < 0.45f && sat > 0.06f && sat < 0.58f && maxC > 0.1f && maxC < 0.82f && excessGreen < autonomousRoofGreenReject * 1.7f && baseGrad < 0.24f;
                bool grayBlueRoofLike = maxC > 0.1f && maxC < 0.52f && sat < 0.33f && Mathf.Abs(r - g) < 0.18f && Mathf.Abs(g - b) < 0.18f && excessGreen < autonomousRoofGreenReject * 1.35f;
                bool localCoherentDark = maxC > 0.04f && maxC < 0.3f && sat < 0.35f && baseGrad >= autonomousRoofEdgeSeedThreshold * 0.9f && localVar > 0.0005f && localVar < 0.0065f && excessGreen < autonomousRoofGreenReject * 1.2f;
                brightNeutralRoofLikeN[idx] = brightNeutral;
                neutralRoofLikeN[idx] = neutralRoofLike;
                grayBlueRoofLikeN[idx] = grayBlueRoofLike;
                localCoherentDarkRoofLikeN[idx] = localCoherentDark;

                bool lowVariance = localVar < 0.0018f;
                // Because && binds tighter than ||, the first group is three alternative kinds of
                // green evidence. The vetoes are any neutral roof flag, a pixel that is both dark
                // and unsaturated (sat<0.18 and max<0.42), a smooth pixel with moderate
                // saturation, or a gradient of 0.34 or more.
                bool vegetationColor = (excessGreen > autonomousRoofGreenReject * 0.98f && g > r * 1.05f && g > b * 1.02f || greenLike && sat > 0.16f && excessGreen > autonomousRoofGreenReject * 0.55f || yellowLike)
                    && !neutralRoofLike && !brightNeutral && (!(sat < 0.18f) || !(maxC < 0.42f)) && (!lowVariance || !(sat < 0.52f) || !(maxC > 0.08f)) && baseGrad < 0.34f;
                vegetationColorN[idx] = vegetationColor;

                bool roadMaskHit = false;
                if (hasExplicitRoadMask)
                {
                    // The road mask is sampled at normalised coordinates, so it may differ in size
                    // from the source. For example, sx=500 in W=1001 maps to rx=100 in a mask 201
                    // wide.
                    int rx = Mathf.Clamp(Mathf.RoundToInt(sx / Mathf.Max(1f, W - 1f) * (roadMaskWidth - 1f)), 0, roadMaskWidth - 1);
                    int ry = Mathf.Clamp(Mathf.RoundToInt(sy / Mathf.Max(1f, H - 1f) * (roadMaskHeight - 1f)), 0, roadMaskHeight - 1);
                    Color32 rp = roadPixels[ry * roadMaskWidth + rx];
                    // A value above 16 in any single channel, alpha included, counts as road.
                    roadMaskHit = rp.r > 16 || rp.g > 16 || rp.b > 16 || rp.a > 16;
                }

                // This reads as roadMaskHit || (!hasExplicitRoadMask && colour test), so the
                // colour heuristic never overrides a usable mask.
                roadN[idx] = roadMaskHit || !hasExplicitRoadMask && IsRoadLikePixel(hu, sat, maxC, r, g, b);
                float paletteScore = ScoreRoofPalettePixel(hu, sat, maxC, r, g, b);
                // These floors of 0.42 and 0.58 let gray-blue and dark coherent cells clear the
                // palette thresholds used later even when the palette scorer rates them low.
                if (grayBlueRoofLike)
                    paletteScore = Mathf.Max(paletteScore, 0.42f);
                if (localCoherentDark)
                    paletteScore = Mathf.Max(paletteScore, 0.58f);
                paletteScoreN[idx] = paletteScore;
                // The candidate flag is decided in a later pass, once the vegetation
                // classification exists.
                candidate[idx] = false;
            }
        }

        // Channel gradients need every neighbouring strided cell filled, so they run in a separate
        // pass after the sampling loop.
        for (int y = 0; y < downH; y++)
        {
            for (int x = 0; x < downW; x++)
            {
                int idx = y * downW + x;
                gradRN[idx] = SobelMagnitudeFromChannel(rN, downW, downH, x, y);
                gradGN[idx] = SobelMagnitudeFromChannel(gN, downW, downH, x, y);
                gradBN[idx] = SobelMagnitudeFromChannel(bN, downW, downH, x, y);
            }
        }

        // Stride 1 gives radius round(1.35)=1, stride 2 gives round(1.7)=2, and any larger stride
        // is clamped to 2. Later code treats nearRoad && !road as the ring around roads.
        int dilationRadius = Mathf.Clamp(Mathf.RoundToInt(1f + 0.35f * stride), 1, 2);
        BuildDilatedMask(roadN, nearRoadN, downW, downH, dilationRadius);

        // Cells are grouped into square sectors. For example, downW 250 with sectors 8 cells wide
        // gives sectorsX 32, the last sector being partial. When recovery is off, the stats arrays
        // stay null, and every reader checks for null and bounds before using them.
        int sectorCell = Mathf.Clamp(roofSectorCellSize, 3, 16);
        int sectorsX = Mathf.Max(1, Mathf.CeilToInt((float)downW / sectorCell));
        float[] sectorRoadDensity = null;
        float[] sectorEdgeBoost = null;
        if (useSectorGridRoofRecovery)
            BuildRoofSectorStats(downW, downH, sectorCell, roadN, nearRoadN, vegetationColorN, brightNeutralRoofLikeN, neutralRoofLikeN, grayBlueRoofLikeN, localCoherentDarkRoofLikeN, paletteScoreN, baseGradN, autonomousRoofEdgeSeedThreshold, roofSectorRecallBoostMax, out sectorRoadDensity, out sectorEdgeBoost);

        // Vegetation is decided in layers. Stage A marks strict vegetation cells, stage B keeps
        // only connected groups of at least vegMinCells, weak vegetation is then added back, and
        // strong roof evidence clears the flag either way.
        if (useLayeredRoadVegetationRoofClassifier)
        {
            // The pixel threshold is converted to cells by dividing by stride squared, with a
            // minimum of 2. For example, 210 pixels at stride 4 gives round(13.1)=13.
            int vegMinCells = Mathf.Max(2, Mathf.RoundToInt((float)autonomousVegetationMinComponentPixels / Mathf.Max(1, stride * stride)));
            bool[] vegStageA = new bool[n];
            for (int i = 0; i < n; i++)
            {
                bool strongRoofPalette = paletteScoreN[i] > Mathf.Max(roofPaletteMinScore * 1.3f, 0.45f);
                bool strongNeutral = maxN[i] > 0.56f && satN[i] < 0.34f;
                bool strongVegEvidence = excessGreenN[i] > autonomousVegetationMinExcessGreen * 1.05f && satN[i] > autonomousVegetationMinSaturation;
                bool lowRoofEvidence = paletteScoreN[i] < Mathf.Max(roofPaletteMinScore * 1.05f, 0.3f) && baseGradN[i] < autonomousRoofEdgeSeedThreshold * 2.2f;
                // Stage A excludes cells near roads and any cell with a strong palette,
                // bright-neutral appearance, or gradient evidence.
                vegStageA[i] = vegetationColorN[i] && strongVegEvidence && !strongNeutral && !strongRoofPalette && !nearRoadN[i] && lowRoofEvidence;
            }

            bool[] vegStageB = ExtractLargeComponentsMask(vegStageA, downW, downH, vegMinCells);
            for (int i = 0; i < n; i++)
            {
                bool weakVeg = excessGreenN[i] > autonomousVegetationMinExcessGreen * 1.55f && satN[i] > autonomousVegetationMinSaturation * 1.05f && maxN[i] < 0.8f && baseGradN[i] < autonomousRoofEdgeSeedThreshold * 2.05f && paletteScoreN[i] < Mathf.Max(roofPaletteMinScore * 1.1f, 0.34f);
                bool strongRoofEvidence = !roadN[i] && (paletteScoreN[i] >= Mathf.Max(roofPaletteMinScore * 1.1f, 0.42f) || baseGradN[i] >= autonomousRoofEdgeSeedThreshold * 2.4f || brightNeutralRoofLikeN[i] || neutralRoofLikeN[i] || grayBlueRoofLikeN[i] || localCoherentDarkRoofLikeN[i]);
                vegetationN[i] = (vegStageB[i] || weakVeg) && !strongRoofEvidence;
            }
        }
        else
        {
            // Without the layered classifier, vegetation is just the raw colour test, so nothing
            // can fall into colorCoherentFallback.
            Array.Copy(vegetationColorN, vegetationN, n);
        }

        // A cell becomes a candidate only if it is not road, its vegetation is overruled, both
        // near-road rules allow it, and at least one roof-appearance test holds.
        for (int i = 0; i < n; i++)
        {
            float r = rN[i];
            float g = gN[i];
            float b = bN[i];
            float value = maxN[i];
            float sat = satN[i];
            float hu = hueN[i];
            float excessGreen = excessGreenN[i];
            bool greenLike = hu > 0.18f && hu < 0.44f && sat > 0.16f && value > 0.08f;
            bool grayLike = value > 0.18f && sat < 0.68f;
            bool roofColor = value > 0.13f && sat > 0.04f && sat < 0.92f && (r > g * 0.62f || b > g * 0.82f || (r + g + b) / 3f > 0.22f);
            bool darkRoof = value > 0.07f && value < 0.42f && sat < 0.64f && excessGreen < autonomousRoofGreenReject * 1.55f && !greenLike;
            bool brightNeutral = value > 0.58f && sat < 0.34f;
            bool neutralRoofLike = hu > 0.18f && hu < 0.45f && sat > 0.06f && sat < 0.58f && value > 0.1f && value < 0.82f && excessGreen < autonomousRoofGreenReject * 1.7f && baseGradN[i] < 0.24f;
            bool grayBlueRoofLike = grayBlueRoofLikeN[i];
            bool localDarkStableRoof = localCoherentDarkRoofLikeN[i];
            bool boundaryEdgeSeed = baseGradN[i] >= autonomousRoofEdgeSeedThreshold && value > 0.08f && sat < 0.86f;
            int x = i % downW;
            int y = i / downW;
            int sectorIndex = useSectorGridRoofRecovery ? GetSectorIndex(x, y, sectorCell, sectorsX) : 0;
            float sectorRoadPressure = useSectorGridRoofRecovery && sectorRoadDensity != null && sectorIndex >= 0 && sectorIndex < sectorRoadDensity.Length ? sectorRoadDensity[sectorIndex] : 0f;
            float sectorBoost = useSectorGridRoofRecovery && sectorEdgeBoost != null && sectorIndex >= 0 && sectorIndex < sectorEdgeBoost.Length ? sectorEdgeBoost[sectorIndex] : 0f;
            // Flat cells raise the palette bar. Variance below 0.0012 adds 0.14, and the penalty
            // falls linearly to 0 at 0.0025. For example, 0.00185 adds 0.07.
            float lowVariancePenalty = localVarN[i] < 0.0012f ? 0.14f : localVarN[i] < 0.0025f ? Mathf.Lerp(0.14f, 0f, (localVarN[i] - 0.0012f) / 0.0013f) : 0f;
            // Worked example: base 0.3, plus penalty 0.07, plus a near-road penalty of 0.2 scaled
            // by pressure 0.25×2, minus a sector boost of 0.05, gives 0.42. The result is clamped
            // to 0.06..0.9.
            float adaptivePaletteMin = Mathf.Clamp(roofPaletteMinScore + lowVariancePenalty + (nearRoadN[i] ? roofSectorNearRoadPenalty * Mathf.Clamp01(sectorRoadPressure * 2f) : 0f) - sectorBoost, 0.06f, 0.9f);
            // With the palette model off, this gate always passes, so roofAppearance is true and
            // the candidate rests only on the road and vegetation tests.
            bool paletteGate = !useRoofColorPaletteModel || paletteScoreN[i] >= adaptivePaletteMin;
            bool strongRoofEvidence = paletteScoreN[i] >= Mathf.Max(roofPaletteMinScore * 1.15f, 0.4f);
            bool blobRoofSeed = baseGradN[i] >= autonomousRoofEdgeSeedThreshold * 1.25f;
            // This marks cells that look green by colour but were cleared by the layered
            // classifier.
            bool colorCoherentFallback = vegetationColorN[i] && !vegetationN[i];
            bool nearRoadSuppressed = nearRoadN[i] && sectorRoadPressure > roofSectorRoadPressureHigh;
            bool weakNearRoad = nearRoadN[i] && !roadN[i] && !strongRoofEvidence && !blobRoofSeed && baseGradN[i] < autonomousRoofEdgeSeedThreshold * roofNearRoadWeakEdgeFactor;
            bool vegetationOverruled = !vegetationN[i] || strongRoofEvidence || blobRoofSeed || brightNeutral || neutralRoofLike || grayBlueRoofLike || localDarkStableRoof;
            bool weakNearRoadAllowed = !weakNearRoad || grayBlueRoofLike || localDarkStableRoof;
            bool roadPressureAllowed = !nearRoadSuppressed || strongRoofEvidence || blobRoofSeed || brightNeutral || neutralRoofLike || localDarkStableRoof;
            // Because && binds tighter than ||, only the final fallback term requires strong
            // palette or edge evidence.
            bool roofAppearance = paletteGate || grayLike || roofColor || darkRoof || brightNeutral || neutralRoofLike || grayBlueRoofLike || localDarkStableRoof || boundaryEdgeSeed || colorCoherentFallback && (strongRoofEvidence || blobRoofSeed);
            candidate[i] = !roadN[i] && vegetationOverruled && weakNearRoadAllowed && roadPressureAllowed && roofAppearance;
        }

        // Top-hat gating removes candidates that do not stand out locally in brightness or
        // blueness. Blue-minus-green is mapped from -1..1 to 0..1, so b-g=0.2 gives 0.6, and the
        // blue response is weighted by 0.75.
        if (useTopHatRoofGating && topHatSeRadius > 0)
        {
            int se = Mathf.Max(1, topHatSeRadius);
            float[] valueTopHat = ComputeTopHatResponse(maxN, downW, downH, se);
            float[] blueResponse = new float[n];
            for (int i = 0; i < n; i++)
            {
                blueResponse[i] = Mathf.Clamp01((bN[i] - gN[i]) * 0.5f + 0.5f);
            }

            float[] blueTopHat = ComputeTopHatResponse(blueResponse, downW, downH, se);
            for (int i = 0; i < n; i++)
            {
                if (!candidate[i])
                    continue;
                float strength = Mathf.Max(valueTopHat[i], blueTopHat[i] * 0.75f);
                if (strength < autonomousRoofTopHatMinStrength)
                    candidate[i] = false;
            }
        }

        // The pixel limits are converted to cells by dividing by stride squared. For example, 400
        // pixels ×0.62 at stride 2 gives minCells 62. maxCells is also capped at 55% of the grid
        // and is always at least minCells+1.
        int minCells = Mathf.Max(3, Mathf.RoundToInt((float)autonomousRoofMinComponentPixels * 0.62f / Mathf.Max(1, stride * stride)));
        int maxCellsBase = Mathf.Max(minCells + 1, Mathf.RoundToInt((float)autonomousRoofMaxComponentPixels / Mathf.Max(1, stride * stride)));
        int maxCells = Mathf.Min(Mathf.Max(minCells + 1, Mathf.RoundToInt(n * 0.55f)), maxCellsBase);
        // The tolerance is squared because it is compared against squared colour distances.
        float colorThreshold = autonomousRoofNeighborColorTolerance * autonomousRoofNeighborColorTolerance;
        float colorThresholdWide = colorThreshold * 2.6f;
        bool[] componentBinary = new bool[n];
        var queue = new Queue<int>(256);
        var component = new List<int>(256);

        // This is an 8-connected flood fill from each unvisited candidate. visited is never reset,
        // so cells of rejected components cannot seed or join another component.
        for (int i = 0; i < n; i++)
        {
            if (visited[i] || !candidate[i])
                continue;

            queue.Clear();
            component.Clear();
            // Cells are marked visited when enqueued, not when dequeued, so no cell is queued
            // twice.
            visited[i] = true;
            queue.Enqueue(i);

            // The running statistics count enqueued cells, while component counts dequeued cells.
            // The two agree whenever the fill completes without truncation.
            float meanR = rN[i];
            float meanG = gN[i];
            float meanB = bN[i];
            float meanValue = maxN[i];
            int componentCount = 1;
            int minX = i % downW;
            int maxX = minX;
            int minY = i / downW;
            int maxY = minY;
            float sumExcessGreen = excessGreenN[i];
            float sumSat = satN[i];
            int vegetationCount = vegetationN[i] ? 1 : 0;
            int roadCount = roadN[i] ? 1 : 0;
            int nearRoadCount = nearRoadN[i] ? 1 : 0;
            float sumPaletteScore = paletteScoreN[i];
            float sumLocalVar = localVarN[i];

            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                component.Add(cur);
                // An oversized fill stops here and is then rejected by the size test. Its queued
                // cells stay visited but belong to no component.
                if (component.Count > maxCells)
                {
                    queue.Clear();
                    break;
                }

                int cx = cur % downW;
                int cy = cur / downW;
                if (cx < minX) minX = cx;
                if (cx > maxX) maxX = cx;
                if (cy < minY) minY = cy;
                if (cy > maxY) maxY = cy;

                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = cy + oy;
                    if (ny < 0 || ny >= downH) continue;
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int nx = cx + ox;
                        if (nx < 0 || nx >= downW) continue;

                        int ni = ny * downW + nx;
                        if (visited[ni])
                            continue;

                        bool paletteRoofSeed = paletteScoreN[ni] >= Mathf.Max(roofPaletteMinScore * 1.08f, 0.4f);
                        bool neighborRoofSeed = baseGradN[ni] >= autonomousRoofEdgeSeedThreshold * 1.3f;
                        bool neighborRoofShape = brightNeutralRoofLikeN[ni] || neutralRoofLikeN[ni] || grayBlueRoofLikeN[ni] || localCoherentDarkRoofLikeN[ni];
                        bool nearRoadCandidate = nearRoadN[ni] && !roadN[ni];
                        float sectorRoadPressureNeighbor = 0f;
                        if (useSectorGridRoofRecovery && sectorRoadDensity != null)
                        {
                            int sNi = GetSectorIndex(nx, ny, sectorCell, sectorsX);
                            if (sNi >= 0 && sNi < sectorRoadDensity.Length)
                                sectorRoadPressureNeighbor = sectorRoadDensity[sNi];
                        }
                        bool pressuredNearRoad = nearRoadCandidate && sectorRoadPressureNeighbor > roofSectorRoadPressureHigh * 0.85f;

                        // Neighbours that are not themselves candidates can still join if they
                        // pass these looser eligibility rules.
                        bool eligible = (!vegetationN[ni] || paletteRoofSeed || neighborRoofSeed) && !roadN[ni] && (!pressuredNearRoad || paletteRoofSeed || neighborRoofSeed || neighborRoofShape) && excessGreenN[ni] < autonomousRoofGreenReject * 1.95f && maxN[ni] > 0.06f;
                        if (!eligible)
                            continue;

                        float dR = ColorDistanceSq(rN[ni], gN[ni], bN[ni], meanR, meanG, meanB);
                        float dRCenter = ColorDistanceSq(rN[ni], gN[ni], bN[ni], rN[cur], gN[cur], bN[cur]);
                        float dValue = Mathf.Abs(maxN[ni] - meanValue);
                        float dValueCenter = Mathf.Abs(maxN[ni] - maxN[cur]);

                        // A neighbour is rejected only when it is far from both the running mean
                        // (1.6× threshold) and the current cell (3.9× threshold), so gradual
                        // colour drift can still grow.
                        if (dR > colorThreshold * 1.6f && dRCenter > colorThresholdWide * 1.5f)
                            continue;
                        // Brightness uses the same both-must-fail rule: more than 0.5 from the
                        // mean and more than 0.36 from the current cell.
                        if (dValue > 0.5f && dValueCenter > 0.36f)
                            continue;

                        visited[ni] = true;
                        queue.Enqueue(ni);
                        componentCount++;
                        // Incremental mean: with a mean of 0.4 over three cells, adding 0.8 gives
                        // 0.4+0.4/4=0.5.
                        float invCount = 1f / componentCount;
                        meanR += (rN[ni] - meanR) * invCount;
                        meanG += (gN[ni] - meanG) * invCount;
                        meanB += (bN[ni] - meanB) * invCount;
                        meanValue += (maxN[ni] - meanValue) * invCount;
                        sumExcessGreen += excessGreenN[ni];
                        sumSat += satN[ni];
                        if (vegetationN[ni]) vegetationCount++;
                        if (roadN[ni]) roadCount++;
                        if (nearRoadN[ni]) nearRoadCount++;
                        sumPaletteScore += paletteScoreN[ni];
                        sumLocalVar += localVarN[ni];
                    }
                }
            }

            int good = component.Count;

            if (good < minCells || good > maxCells)
                continue;

            // Example: 80 cells at 2.5 m² each is 200 m², which exceeds a 150 m² cap.
            if (autonomousRoofMaxPhysicalAreaM2 > 0f && m2PerStridedPixel > 0d && good * m2PerStridedPixel > autonomousRoofMaxPhysicalAreaM2)
                continue;

            int spanW = maxX - minX + 1;
            int spanH = maxY - minY + 1;
            // The span limit is the configured fraction plus 0.12, clamped to 1. For example,
            // downW 250 with fraction 0.3 allows a span of 105.
            float maxSpanFractionNormalized = Mathf.Clamp01(autonomousRoofMaxSpanFraction + 0.12f);
            if (spanW > Mathf.Max(2, Mathf.RoundToInt(downW * maxSpanFractionNormalized)) || spanH > Mathf.Max(2, Mathf.RoundToInt(downH * maxSpanFractionNormalized)))
                continue;

            // For example, 60 cells in a 10×8 box give fill 0.75 and aspect 1.25.
            float fill = good / Mathf.Max(1f, spanW * spanH);
            float aspect = Mathf.Max(spanW, spanH) / Mathf.Max(1f, Mathf.Min(spanW, spanH));
            float meanExcessGreen = sumExcessGreen / Mathf.Max(1, good);
            float meanSat = sumSat / Mathf.Max(1, good);
            float vegetationRatio = vegetationCount / Mathf.Max(1f, good);
            float roadRatio = roadCount / Mathf.Max(1f, good);
            float nearRoadRatio = nearRoadCount / Mathf.Max(1f, good);
            float meanPaletteScore = sumPaletteScore / Mathf.Max(1f, good);
            float meanVariance = sumLocalVar / Mathf.Max(1f, good);

            float sectorRoadPressureMean = 0f;
            float sectorBoostMean = 0f;
            int roofShapeCount = 0;
            if (useSectorGridRoofRecovery)
            {
                for (int idxQ = 0; idxQ < component.Count; idxQ++)
                {
                    int seed = component[idxQ];
                    int sx = seed % downW;
                    int sy = seed / downW;
                    int sectorIndex = GetSectorIndex(sx, sy, sectorCell, sectorsX);
                    if (sectorRoadDensity != null && sectorIndex >= 0 && sectorIndex < sectorRoadDensity.Length) sectorRoadPressureMean += sectorRoadDensity[sectorIndex];
                    if (sectorEdgeBoost != null && sectorIndex >= 0 && sectorIndex < sectorEdgeBoost.Length) sectorBoostMean += sectorEdgeBoost[sectorIndex];
                    if (brightNeutralRoofLikeN[seed] || neutralRoofLikeN[seed] || grayBlueRoofLikeN[seed] || localCoherentDarkRoofLikeN[seed]) roofShapeCount++;
                }
                sectorRoadPressureMean /= Mathf.Max(1f, good);
                sectorBoostMean /= Mathf.Max(1f, good);
            }
            else
            {
                for (int idxQ = 0; idxQ < component.Count; idxQ++)
                {
                    int seed = component[idxQ];
                    if (brightNeutralRoofLikeN[seed] || neutralRoofLikeN[seed] || grayBlueRoofLikeN[seed] || localCoherentDarkRoofLikeN[seed]) roofShapeCount++;
                }
            }
            float roofShapeRatio = roofShapeCount / Mathf.Max(1f, good);

            if (fill < autonomousRoofMinFill * 0.75f)
                continue;
            if (aspect > autonomousRoofMaxAspect * 1.4f)
                continue;
            if (vegetationRatio > 0.34f)
                continue;
            if (meanExcessGreen > autonomousRoofGreenReject * 2f)
                continue;
            if (meanValue < 0.08f)
                continue;
            if (meanSat > 0.96f)
                continue;
            if (roadRatio > roofRoadLikeRejectRatio)
                continue;
            // The near-road allowance shrinks from 0.42 to 0.24 as mean sector pressure rises to
            // 1. A component is dropped only when it is mostly near road, has a weak palette, and
            // fewer than 16% of its cells are roof-shaped.
            float roadPressureAllowance = useSectorGridRoofRecovery ? Mathf.Lerp(0.42f, 0.24f, Mathf.Clamp01(sectorRoadPressureMean)) : 0.42f;
            if (nearRoadRatio > roadPressureAllowance && meanPaletteScore < Mathf.Max(roofPaletteMinScore * (1.08f - sectorBoostMean), 0.36f) && roofShapeRatio < 0.16f)
                continue;

            // Any road cell at all requires the component to reach round(1.3×minCells) cells.
            if (roadCount > 0 && good < Mathf.RoundToInt(minCells * 1.3f))
                continue;

            // This computes the RMS colour distance of member cells from the final component mean.
            float meanStd = 0f;
            for (int idxQ = 0; idxQ < component.Count; idxQ++)
            {
                int seed = component[idxQ];
                meanStd += ColorDistanceSq(rN[seed], gN[seed], bN[seed], meanR, meanG, meanB);
            }
            meanStd = Mathf.Sqrt(meanStd / Mathf.Max(1, good));
            if (meanStd > autonomousRoofMaxColorStdDev)
                continue;

            // Reject low-variation components (uniform terrain/ground blobs).
            if (autonomousRoofMinColorStdDev > 0f && good > minCells * 2 && meanStd < autonomousRoofMinColorStdDev)
                continue;

            // The component is marked temporarily so the shape helpers can test membership. It is
            // cleared right after, so the buffer is all false for the next component.
            for (int idxQ = 0; idxQ < component.Count; idxQ++)
                componentBinary[component[idxQ]] = true;

            AnalyzeComponentOrthogonalShape(component, downW, downH, componentBinary, out int cornerCount, out float straightEdgeRatio);
            AnalyzeComponentEdgeProfile(component, downW, downH, baseGradN, autonomousRoofBoundaryEdgeThreshold, componentBinary, out float boundaryEdgeRatio, out float meanBoundaryGradient);

            for (int idxQ = 0; idxQ < component.Count; idxQ++)
                componentBinary[component[idxQ]] = false;

            // Either test is enough. The corner target is one below the configured minimum (at
            // least 1), and the straight-edge target is 55% of the configured ratio (at least
            // 0.05).
            int cornerTarget = Mathf.Max(1, autonomousRoofMinCornerCount - 1);
            float straightEdgeTarget = Mathf.Max(0.05f, autonomousRoofMinStraightEdgeRatio * 0.55f);
            bool rectangularEnough = cornerCount >= cornerTarget || straightEdgeRatio >= straightEdgeTarget;
            bool boundaryWeak = boundaryEdgeRatio < autonomousRoofMinBoundaryEdgeRatio && meanBoundaryGradient < autonomousRoofMinMeanGradient;

            // A component is rejected only when the shape, the boundary and the palette are all
            // weak.
            if (!rectangularEnough && boundaryWeak && meanPaletteScore < (roofPaletteMinScore * 0.9f))
                continue;

            // sizeNorm is 0 at 2×minCells and 1 at maxCells. For example, with minCells 10 and
            // maxCells 110, 60 cells give 0.444, and the edge floor is interpolated by that
            // amount.
            float sizeNorm = Mathf.Clamp01((good - minCells * 2) / Mathf.Max(1f, maxCells - minCells * 2));
            float minEdgeFloor = Mathf.Lerp(autonomousRoofMinBoundaryEdgeRatio * 0.55f, autonomousRoofMinBoundaryEdgeRatio * 3.4f, sizeNorm);
            bool boundaryTooWeakForMediumBlob = good > minCells * 3 && boundaryEdgeRatio < minEdgeFloor;

            if (boundaryTooWeakForMediumBlob && meanBoundaryGradient < autonomousRoofMinMeanGradient * 1.5f)
                continue;

            // Components larger than 4×minCells face a stricter texture-variance limit.
            float strongStdThreshold = good > minCells * 4 ? 0.0036f : 0.005f;
            float looseColorConsistency = Mathf.Max(roofPaletteMinScore * 1.2f, 0.44f);
            if (meanVariance > strongStdThreshold && meanPaletteScore < looseColorConsistency && meanBoundaryGradient < autonomousRoofBoundaryEdgeThreshold * 1.35f)
                continue;

            bool weakPalette = useRoofColorPaletteModel && meanPaletteScore < roofPaletteMinScore * 0.45f;
            if (weakPalette)
                continue;

            // roofCount counts the components accepted here. The later stages edit accepted in
            // place, and the count is recomputed after the area filter.
            roofCount++;
            for (int ci = 0; ci < component.Count; ci++)
                accepted[component[ci]] = true;
        }

        if (useSectorGridRoofRecovery)
        {
            RecoverRoofsFromSectorGrid(accepted, roadN, nearRoadN, vegetationN, brightNeutralRoofLikeN, neutralRoofLikeN, grayBlueRoofLikeN,
                localCoherentDarkRoofLikeN, paletteScoreN, baseGradN, excessGreenN, localVarN, downW, downH, sectorCell, roofSectorMinComponentCells,
                roofSectorMinRectFill, roofSectorMaxAspect, roofPaletteMinScore, autonomousRoofEdgeSeedThreshold, autonomousRoofGreenReject, sectorRoadDensity, sectorEdgeBoost);
        }

        RefineAcceptedRoofMaskByEvidence(accepted, downW, downH, roadN, nearRoadN, vegetationN, brightNeutralRoofLikeN,
            neutralRoofLikeN, grayBlueRoofLikeN, localCoherentDarkRoofLikeN, paletteScoreN, baseGradN, excessGreenN, localVarN,
            roofPaletteMinScore, autonomousRoofEdgeSeedThreshold, autonomousRoofGreenReject);
        ApplyRoofConfidenceSweep(accepted, downW, downH, roadN, nearRoadN, vegetationN, brightNeutralRoofLikeN,
            neutralRoofLikeN, grayBlueRoofLikeN, localCoherentDarkRoofLikeN, paletteScoreN, baseGradN, excessGreenN, localVarN,
            roofPaletteMinScore, autonomousRoofEdgeSeedThreshold, autonomousRoofGreenReject);

        // False is returned only when no component was accepted and no recovered cell exists.
        if (roofCount <= 0 && !HasAnyMaskCell(accepted))
            return false;

        ApplyBinaryMaskRefinement(accepted, downW, downH, 4, 0);
        // The filter's return value replaces roofCount, using a minimum area of a third of
        // minCells with a floor of 2.
        roofCount = FilterMaskByMinAreaAndCount(accepted, downW, downH, Mathf.Max(2, minCells / 3));
        if (roofCount <= 0)
            return false;

        // The texture is built from the strided grid, using the stride and source size to map it
        // back to full resolution. A null texture still yields false.
        maskTexture = BuildMaskTextureFromAccepted(accepted, downW, downH, stride, W, H);
        return maskTexture != null;
    }
}
