/*
 * Finds tree canopy in a texture and fills in missed roof areas using a coarse grid of square
 * sectors. The tree pass samples the source at a stride and flags strongly green samples as seeds.
 * It grows colour-coherent 8-connected regions from those seeds and keeps the regions that pass
 * size, shape, colour and texture tests. It then smooths the result with
 * ApplyBinaryMaskRefinement, drops small blobs with FilterMaskByMinAreaAndCount and builds a mask
 * texture. For roofs, BuildRoofSectorStats reduces per-pixel layers to per-sector road pressure
 * and recall boost, which RecoverRoofsFromSectorGrid uses to pick, grow and flood-fill sectors
 * before setting extra cells in an accepted mask. All grids are flat row-major arrays indexed
 * y*width+x; only the tree pass reads tuning fields from the class, and the other helpers are
 * static and work only on their arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

public partial class MapRenderer : MonoBehaviour
{
    /// <summary>
    /// Succeeds only when at least one region survives every filter and a texture is built. The out
    /// values are reset first, so each early failure leaves a null mask and a count of zero.
    /// </summary>
    private bool TryBuildAutonomousTreeMaskTexture(Texture2D sourceTexture, out Texture2D maskTexture, out int treeCount)
    {
        maskTexture = null;
        treeCount = 0;
        if (sourceTexture == null)
        {
            return false;
        }

        int width = sourceTexture.width;
        int height = sourceTexture.height;
        // Sources under 4 pixels on either side are rejected outright.
        if (width < 4 || height < 4)
        {
            return false;
        }

        Color32[] srcPixels;
        // Any exception thrown while reading the pixels becomes a false return rather than
        // propagating.
        try
        {
            srcPixels = sourceTexture.GetPixels32();
        }
        catch
        {
            return false;
        }
        if (srcPixels == null || srcPixels.Length < width * height)
        {
            return false;
        }

        // Integer division floors the sampled grid, so leftover right and bottom pixels are never
        // sampled. For example, a width of 1000 with stride 3 gives 333 columns at source x
        // 0..996, and 1000x600 with stride 4 gives a 250x150 grid of 37500 samples.
        int sampleStride = Mathf.Max(1, roofPixelSampleStride);
        int sampledW = Mathf.Max(1, width / sampleStride);
        int sampledH = Mathf.Max(1, height / sampleStride);
        int sampledCount = sampledW * sampledH;

        // These parallel per-sample arrays all share the index sy*sampledW+sx. They cache colour
        // features once, so the region growing below can read them repeatedly without recomputing.
        bool[] accepted = new bool[sampledCount];
        bool[] visited = new bool[sampledCount];
        bool[] hardVeg = new bool[sampledCount];
        float[] rs = new float[sampledCount];
        float[] gs = new float[sampledCount];
        float[] bs = new float[sampledCount];
        float[] vmaxArr = new float[sampledCount];
        float[] satArr = new float[sampledCount];
        float[] exgArr = new float[sampledCount];
        float[] hueArr = new float[sampledCount];

        for (int sy = 0; sy < sampledH; sy++)
        {
            int sourceY = Mathf.Clamp(sy * sampleStride, 0, height - 1);
            for (int sx = 0; sx < sampledW; sx++)
            {
                int sourceX = Mathf.Clamp(sx * sampleStride, 0, width - 1);
                Color32 pixel = srcPixels[sourceY * width + sourceX];
                float r = pixel.r / 255f;
                float g = pixel.g / 255f;
                float b = pixel.b / 255f;
                float maxComponent = Mathf.Max(r, Mathf.Max(g, b));
                float minComponent = Mathf.Min(r, Mathf.Min(g, b));
                // Saturation is (max-min)/max, as in HSV; the guard gives black pixels zero
                // instead of dividing by zero.
                float sat = maxComponent <= 0.0001f ? 0f : (maxComponent - minComponent) / maxComponent;
                // Excess green is 2g-r-b: for (0.2, 0.5, 0.2) it is 0.6, and any grey is 0.
                float exg = 2f * g - r - b;
                Color.RGBToHSV(new Color(r, g, b), out float h, out _, out _);
                int index = sy * sampledW + sx;
                rs[index] = r;
                gs[index] = g;
                bs[index] = b;
                vmaxArr[index] = maxComponent;
                satArr[index] = sat;
                exgArr[index] = exg;
                hueArr[index] = h;

                // Hue runs 0..1, so 0.14–0.48 spans about 50° to 173°, from yellow-green to
                // green-cyan.
                bool hueTreeTone = h > 0.14f && h < 0.48f;
                // A seed must be green by excess green or by hue, with green at least 0.78 of red
                // and of blue, and must not be grey or near black.
                bool treeLike = (exg > autonomousTreeMinExcessGreen || hueTreeTone) && g > r * 0.78f && g > b * 0.78f && sat > 0.07f && maxComponent > 0.05f;
                // This excludes bright, pale, green-hued samples. For (0.7, 0.75, 0.65): max 0.75,
                // sat ≈ 0.133, hue 0.25, so it is treated as road or shadow and is not a seed.
                bool obviousRoadOrShadow = (maxComponent > 0.64f && sat < 0.2f) && hueTreeTone;
                hardVeg[index] = treeLike && !obviousRoadOrShadow;
            }
        }

        // Converts the pixel-area setting to sampled cells: 0.65 of it, divided by the stride
        // squared, with a floor of 2. For a setting of 100 with stride 4, 100*0.65/16 ≈ 4.06
        // rounds to 4 samples.
        int minComponentPixels = Mathf.Max(2, Mathf.RoundToInt(autonomousTreeMinComponentPixels * 0.65f / Mathf.Max(1f, sampleStride * sampleStride)));
        // Regions covering more than 60% of the sampled grid are rejected as too large to be a
        // single tree.
        float maxTreeArea = Mathf.Max(minComponentPixels + 1f, sampledW * sampledH * 0.6f);
        // Tolerances are squared to match ColorDistanceSq results. The soft bound is 1.7 times the
        // squared tolerance, about 1.3 times in linear terms.
        float colorTolSq = autonomousTreeNeighborColorTolerance * autonomousTreeNeighborColorTolerance;
        float colorTolSoftSq = colorTolSq * 1.7f;
        Queue<int> queue = new Queue<int>(256);
        List<int> component = new List<int>(256);

        // Each unvisited seed starts a breadth-first fill. Only the seed must pass the strict
        // test; grown neighbours use the looser gates below.
        for (int start = 0; start < sampledCount; start++)
        {
            if (visited[start] || !hardVeg[start]) continue;

            queue.Clear();
            component.Clear();
            // Samples are marked visited when enqueued, so each one joins at most one region and
            // is never queued twice.
            visited[start] = true;
            queue.Enqueue(start);

            float seedR = rs[start];
            float seedG = gs[start];
            float seedB = bs[start];
            float meanR = seedR;
            float meanG = seedG;
            float meanB = seedB;
            float meanValue = vmaxArr[start];
            // The count includes the seed and rises once per enqueue, so it matches
            // component.Count when the fill ends.
            int pixelCount = 1;
            int minX = start % sampledW;
            int maxX = minX;
            int minY = start / sampledW;
            int maxY = minY;
            float greenScore = exgArr[start];
            float satScore = satArr[start];

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                component.Add(idx);
                int x = idx % sampledW;
                int y = idx / sampledW;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;

                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = y + oy;
                    if (ny < 0 || ny >= sampledH) continue;
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int nx = x + ox;
                        if (nx < 0 || nx >= sampledW) continue;
                        int nIndex = ny * sampledW + nx;
                        if (visited[nIndex]) continue;
                        // Neighbour gates are looser than the seed rule: 0.6 of the excess-green
                        // minimum, hue 0.16–0.46, saturation above 0.06 and value above 0.04.
                        bool nearCandidateTone = hueArr[nIndex] > 0.16f && hueArr[nIndex] < 0.46f;
                        if (!(exgArr[nIndex] > autonomousTreeMinExcessGreen * 0.6f || nearCandidateTone) || !(satArr[nIndex] > 0.06f) || !(vmaxArr[nIndex] > 0.04f))
                        {
                            continue;
                        }

                        // A neighbour is rejected only if it is far from the running mean and also
                        // beyond the soft bound from the sample it was reached through. This lets
                        // gradual shading extend a region along a chain of similar samples.
                        float distToMean = ColorDistanceSq(rs[nIndex], gs[nIndex], bs[nIndex], meanR, meanG, meanB);
                        float distToSeedOrNeighbor = ColorDistanceSq(rs[nIndex], gs[nIndex], bs[nIndex], rs[idx], gs[idx], bs[idx]);
                        if (distToMean > colorTolSq && distToSeedOrNeighbor > colorTolSoftSq)
                        {
                            continue;
                        }

                        visited[nIndex] = true;
                        queue.Enqueue(nIndex);
                        pixelCount++;
                        // Incremental mean: mean += (v - mean)/n. With a mean of 0.4, n becoming 2
                        // and v = 0.6, the mean becomes 0.5.
                        float iCount = 1f / pixelCount;
                        meanR += (rs[nIndex] - meanR) * iCount;
                        meanG += (gs[nIndex] - meanG) * iCount;
                        meanB += (bs[nIndex] - meanB) * iCount;
                        meanValue += (vmaxArr[nIndex] - meanValue) * iCount;
                        // These are sums; they are divided by the region size after the fill.
                        greenScore += exgArr[nIndex];
                        satScore += satArr[nIndex];
                    }
                }
            }

            // A rejected region's samples stay visited, so they can neither seed nor join any
            // later region.
            int pixels = component.Count;
            if (pixels < minComponentPixels || pixels > maxTreeArea) continue;
            {
                int bw = maxX - minX + 1;
                int bh = maxY - minY + 1;
                // Fill is samples over bounding-box area, and aspect is the long side over the
                // short side. For 12 samples in a 4x5 box, fill is 0.6 and aspect is 1.25.
                float fill = pixels / Mathf.Max(1f, bw * bh);
                float aspect = Mathf.Max(bw, bh) / Mathf.Max(1f, Mathf.Min(bw, bh));
                float avgGreen = greenScore / Mathf.Max(1, pixels);
                float avgSat = satScore / Mathf.Max(1, pixels);
                float meanBrightness = meanValue;

                if (fill < autonomousTreeMinFill || aspect > autonomousTreeMaxAspect) continue;
                // A region passes if it is green enough on average, or dark and saturated, which
                // covers shaded canopy. It must also stay under the brightness cap.
                bool greenEnough = avgGreen >= autonomousTreeMinExcessGreen * 0.62f && avgSat >= 0.08f;
                bool darkOrShadedTreeLike = meanBrightness <= 0.38f && avgSat >= 0.1f;
                if (!greenEnough && !darkOrShadedTreeLike) continue;
                if (meanBrightness > autonomousTreeMaxMeanValue) continue;

                // Root-mean-square colour distance from the final mean measures texture. Regions
                // with mean brightness under 0.3 need only 35% of the usual minimum spread.
                float variation = 0f;
                for (int i = 0; i < component.Count; i++)
                {
                    int idx = component[i];
                    variation += ColorDistanceSq(rs[idx], gs[idx], bs[idx], meanR, meanG, meanB);
                }
                float colorStdDev = Mathf.Sqrt(variation / Mathf.Max(1, pixels));
                float minStdDev = meanBrightness < 0.3f ? autonomousTreeMinColorStdDev * 0.35f : autonomousTreeMinColorStdDev;
                if (colorStdDev < minStdDev) continue;

                // This counts regions accepted before smoothing; the value is replaced after
                // refinement.
                treeCount++;
                for (int i = 0; i < component.Count; i++)
                {
                    accepted[component[i]] = true;
                }
            }
        }

        // Returning here skips refinement and texture building when nothing was found.
        if (treeCount <= 0)
        {
            return false;
        }

        // With fill 3 and prune 0, empty samples with at least 3 set neighbours are filled and set
        // samples with no set neighbours are cleared. The area filter then removes blobs under
        // max(3, min/2), and the count becomes the number of surviving blobs. Smoothing can merge
        // or split regions, so this count can differ from the earlier one.
        ApplyBinaryMaskRefinement(accepted, sampledW, sampledH, 3, 0);
        treeCount = FilterMaskByMinAreaAndCount(accepted, sampledW, sampledH, Mathf.Max(3, minComponentPixels / 2));
        if (treeCount <= 0)
        {
            return false;
        }

        // The sampled mask is passed with the stride and the full source size. The result is true
        // only if a texture comes back.
        maskTexture = BuildMaskTextureFromAccepted(accepted, sampledW, sampledH, sampleStride, width, height);
        return maskTexture != null;
    }

    /// <summary>
    /// Makes one pass of neighbour voting. It reads only the original mask and writes to a separate
    /// buffer before copying back, so scan order does not affect the result. A set cell survives
    /// when its count of set 8-neighbours exceeds pruneMaxNeighbors, and an empty cell turns on
    /// when the count reaches fillMinNeighbors. Corner cells have only 3 neighbours and edge cells
    /// 5, so high fill values cannot reach them.
    /// </summary>
    private static void ApplyBinaryMaskRefinement(bool[] mask, int width, int height, int fillMinNeighbors, int pruneMaxNeighbors)
    {
        if (mask == null || mask.Length == 0 || width <= 0 || height <= 0) return;
        bool[] refined = new bool[mask.Length];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int idx = y * width + x;
                int trueNeighbors = 0;
                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = y + oy;
                    if (ny < 0 || ny >= height) continue;
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int nx = x + ox;
                        if (nx < 0 || nx >= width) continue;
                        if (mask[ny * width + nx]) trueNeighbors++;
                    }
                }

                if (mask[idx])
                {
                    refined[idx] = trueNeighbors > pruneMaxNeighbors;
                }
                else
                {
                    refined[idx] = trueNeighbors >= fillMinNeighbors;
                }
            }
        }

        Array.Copy(refined, mask, mask.Length);
    }

    /// <summary>
    /// Labels 8-connected regions of set cells and clears, in place, every region smaller than
    /// minArea. It returns how many regions were kept; a minArea of 1 or less keeps them all.
    /// </summary>
    private static int FilterMaskByMinAreaAndCount(bool[] mask, int width, int height, int minArea)
    {
        if (mask == null || mask.Length == 0 || width <= 0 || height <= 0) return 0;
        int size = width * height;
        bool[] visited = new bool[size];
        Queue<int> queue = new Queue<int>(128);
        List<int> component = new List<int>(128);
        int keptCount = 0;

        for (int start = 0; start < size; start++)
        {
            if (!mask[start] || visited[start]) continue;
            queue.Clear();
            component.Clear();
            visited[start] = true;
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                component.Add(idx);
                int x = idx % width;
                int y = idx / width;
                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = y + oy;
                    if (ny < 0 || ny >= height) continue;
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int nx = x + ox;
                        if (nx < 0 || nx >= width) continue;
                        int nIndex = ny * width + nx;
                        if (visited[nIndex] || !mask[nIndex]) continue;
                        visited[nIndex] = true;
                        queue.Enqueue(nIndex);
                    }
                }
            }

            if (component.Count < minArea)
            {
                for (int i = 0; i < component.Count; i++)
                {
                    mask[component[i]] = false;
                }
            }
            else
            {
                keptCount++;
            }
        }

        return keptCount;
    }

    /// <summary>
    /// Returns true as soon as any cell is set; a null or empty mask gives false.
    /// </summary>
    private static bool HasAnyMaskCell(bool[] mask)
    {
        if (mask == null || mask.Length == 0) return false;
        for (int i = 0; i < mask.Length; i++)
        {
            if (mask[i]) return true;
        }
        return false;
    }

    /// <summary>
    /// Row-major sector index. A size below 1 is treated as 1, and coordinates far enough below
    /// zero clamp to column or row 0. For x=37, y=70, size 16 and 5 sectors across: sx=2, sy=4,
    /// giving index 22.
    /// </summary>
    private static int GetSectorIndex(int x, int y, int sectorSize, int sectorsX)
    {
        int sx = Mathf.Max(0, x / Mathf.Max(1, sectorSize));
        int sy = Mathf.Max(0, y / Mathf.Max(1, sectorSize));
        return sy * Mathf.Max(1, sectorsX) + sx;
    }

    /// <summary>
    /// Scans the square window around (x, y), excluding the centre, and returns on the first set
    /// cell. The radius is clamped to 1..3, so 0 acts as 1. Cells outside the grid are skipped.
    /// </summary>
    private static bool HasTrueNeighbor(bool[] mask, int width, int height, int x, int y, int radius)
    {
        if (mask == null || mask.Length < width * height || width <= 0 || height <= 0) return false;
        radius = Mathf.Clamp(radius, 1, 3);
        for (int oy = -radius; oy <= radius; oy++)
        {
            int ny = y + oy;
            if (ny < 0 || ny >= height) continue;
            int rowOffset = ny * width;
            for (int ox = -radius; ox <= radius; ox++)
            {
                if (ox == 0 && oy == 0) continue;
                int nx = x + ox;
                if (nx < 0 || nx >= width) continue;
                if (mask[rowOffset + nx]) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Produces one road-pressure and one recall-boost value per sector. The outputs are always
    /// allocated, with at least one sector, and stay zero when the size is invalid. Each input
    /// layer may be null or short; missing entries add nothing.
    /// </summary>
    private static void BuildRoofSectorStats(
        int width,
        int height,
        int sectorSize,
        bool[] roadLike,
        bool[] nearRoad,
        bool[] vegetation,
        bool[] lightRoofHint,
        bool[] greenRoofHint,
        bool[] darkRoofHint,
        bool[] panelRoofHint,
        float[] roofPalette,
        float[] gradient,
        float edgeThreshold,
        float recallBoostMax,
        out float[] roadPressure,
        out float[] recallBoost)
    {
        // The ceiling keeps partial edge sectors. A width of 100 with size 32 gives 4 columns, and
        // the last covers only 4 pixels.
        int sectorsX = Mathf.Max(1, Mathf.CeilToInt((float)width / Mathf.Max(1, sectorSize)));
        int sectorsY = Mathf.Max(1, Mathf.CeilToInt((float)height / Mathf.Max(1, sectorSize)));
        int sectorCount = sectorsX * sectorsY;
        roadPressure = new float[sectorCount];
        recallBoost = new float[sectorCount];
        if (width <= 0 || height <= 0 || sectorCount <= 0) return;

        int[] total = new int[sectorCount];
        float[] roadCount = new float[sectorCount];
        float[] nearCount = new float[sectorCount];
        float[] vegCount = new float[sectorCount];
        float[] lightCount = new float[sectorCount];
        float[] greenHintCount = new float[sectorCount];
        float[] darkCount = new float[sectorCount];
        float[] panelCount = new float[sectorCount];
        float[] edgeCount = new float[sectorCount];
        float[] paletteSum = new float[sectorCount];

        for (int y = 0; y < height; y++)
        {
            int rowOffset = y * width;
            for (int x = 0; x < width; x++)
            {
                int idx = rowOffset + x;
                int sector = GetSectorIndex(x, y, sectorSize, sectorsX);
                if (sector < 0 || sector >= sectorCount) continue;
                total[sector]++;

                if (roadLike != null && idx < roadLike.Length && roadLike[idx]) roadCount[sector]++;
                if (nearRoad != null && idx < nearRoad.Length && nearRoad[idx]) nearCount[sector]++;
                if (vegetation != null && idx < vegetation.Length && vegetation[idx]) vegCount[sector]++;
                if (lightRoofHint != null && idx < lightRoofHint.Length && lightRoofHint[idx]) lightCount[sector]++;
                if (greenRoofHint != null && idx < greenRoofHint.Length && greenRoofHint[idx]) greenHintCount[sector]++;
                if (darkRoofHint != null && idx < darkRoofHint.Length && darkRoofHint[idx]) darkCount[sector]++;
                if (panelRoofHint != null && idx < panelRoofHint.Length && panelRoofHint[idx]) panelCount[sector]++;
                if (gradient != null && idx < gradient.Length && gradient[idx] >= edgeThreshold) edgeCount[sector]++;
                if (roofPalette != null && idx < roofPalette.Length) paletteSum[sector] += roofPalette[idx];
            }
        }

        for (int sector = 0; sector < sectorCount; sector++)
        {
            // Every fraction divides by the sector's pixel count, with a floor of 1 so an empty
            // sector gives zeros.
            float inv = Mathf.Max(1f, total[sector]);
            float roadFrac = roadCount[sector] / inv;
            float nearRoadFrac = nearCount[sector] / inv;
            float treeFrac = vegCount[sector] / inv;
            float lightFrac = lightCount[sector] / inv;
            float greenFrac = greenHintCount[sector] / inv;
            float darkFrac = darkCount[sector] / inv;
            float panelFrac = panelCount[sector] / inv;
            float edgeFrac = edgeCount[sector] / inv;
            float avgPalette = paletteSum[sector] / inv;
            // Pressure is the near-road fraction plus 0.8 of the road fraction, capped at 1. With
            // near 0.3 and road 0.5, it is 0.7.
            float pressure = Mathf.Clamp01(nearRoadFrac + 0.8f * roadFrac);

            // Takes the strongest single weighted roof cue: palette average, light, green,
            // dark×0.95, panel×1.2 or edges×0.75.
            float recoveryScore = Mathf.Max(avgPalette,
                Mathf.Max(lightFrac,
                Mathf.Max(greenFrac,
                Mathf.Max(darkFrac * 0.95f,
                Mathf.Max(panelFrac * 1.2f, edgeFrac * 0.75f)))));
            // Half the tree fraction is subtracted, then the result is scaled by (1 - pressure).
            // With recovery 0.6, trees 0.2 and pressure 0.25: (0.6 - 0.1) × 0.75 = 0.375.
            float roofLikelihood = Mathf.Clamp01((recoveryScore - treeFrac * 0.5f) * (1f - pressure));

            roadPressure[sector] = pressure;
            // Boost is likelihood × max × 1.4, capped at max, so any likelihood of about 0.714 or
            // more gets the full boost. With max 0.2 and likelihood 0.375, the boost is 0.105.
            recallBoost[sector] = Mathf.Clamp(roofLikelihood * recallBoostMax * 1.4f, 0f, recallBoostMax);
        }
    }

    /// <summary>
    /// Returns how many cells were newly set in accepted. It returns 0 if any required layer is
    /// null or the size is invalid. Required layers are indexed without length checks, so each
    /// needs at least width*height entries; hint layers and the sector arrays are optional.
    /// </summary>
    private static int RecoverRoofsFromSectorGrid(
        bool[] accepted,
        bool[] roadLike,
        bool[] nearRoad,
        bool[] hardVegetation,
        bool[] lightRoofHint,
        bool[] greenRoofHint,
        bool[] darkRoofHint,
        bool[] panelRoofHint,
        float[] roofPalette,
        float[] gradient,
        float[] exg,
        float[] texVar,
        int width,
        int height,
        int sectorSize,
        int minSectorCells,
        float minRectFill,
        float maxAspect,
        float roofPaletteMin,
        float edgeThreshold,
        float greenReject,
        float[] sectorRoadPressure,
        float[] sectorRecallBoost)
    {
        if (accepted == null || roadLike == null || nearRoad == null || hardVegetation == null || roofPalette == null || gradient == null || exg == null || texVar == null
            || width <= 0 || height <= 0) return 0;

        // The snapshot keeps seed and neighbour checks on the original mask. Cells restored during
        // this call then cannot justify more restorations.
        bool[] pre = new bool[accepted.Length];
        Array.Copy(accepted, pre, accepted.Length);

        sectorSize = Mathf.Max(1, sectorSize);
        int sectorsX = Mathf.Max(1, Mathf.CeilToInt((float)width / sectorSize));
        int sectorsY = Mathf.Max(1, Mathf.CeilToInt((float)height / sectorSize));
        int sectorCount = sectorsX * sectorsY;

        bool[] roofSector = new bool[sectorCount];
        int[] total = new int[sectorCount];
        float[] roofCount = new float[sectorCount];
        float[] nearCount = new float[sectorCount];
        float[] vegCount = new float[sectorCount];

        for (int y = 0; y < height; y++)
        {
            int rowOffset = y * width;
            for (int x = 0; x < width; x++)
            {
                int idx = rowOffset + x;
                int sector = GetSectorIndex(x, y, sectorSize, sectorsX);
                total[sector]++;
                bool panelLike = lightRoofHint != null && idx < lightRoofHint.Length && lightRoofHint[idx]
                    || greenRoofHint != null && idx < greenRoofHint.Length && greenRoofHint[idx]
                    || darkRoofHint != null && idx < darkRoofHint.Length && darkRoofHint[idx]
                    || panelRoofHint != null && idx < panelRoofHint.Length && panelRoofHint[idx];
                // Roof weight can exceed 1. For example, palette 0.3 plus an edge (0.42) plus a
                // hint (0.46) gives 1.18, so sector roof fractions are scores rather than true
                // fractions.
                float roofWeight = roofPalette[idx] + (gradient[idx] >= edgeThreshold ? 0.42f : 0f) + (panelLike ? 0.46f : 0f);
                float roadWeight = (roadLike[idx] ? 1f : 0f) + (nearRoad[idx] ? 0.6f : 0f);
                // Vegetation weight is 1 for hard vegetation, plus 2.2 times the excess green
                // above greenReject, plus up to 0.25 from texture variance. The variance term
                // ramps from 0 at 0.003 to full at about 0.0113.
                float vegWeight = (hardVegetation[idx] ? 1f : 0f) + Mathf.Max(0f, exg[idx] - greenReject) * 2.2f + Mathf.Clamp01((texVar[idx] - 0.003f) * 120f) * 0.25f;
                roofCount[sector] += roofWeight;
                nearCount[sector] += roadWeight;
                vegCount[sector] += vegWeight;
            }
        }

        for (int sector = 0; sector < sectorCount; sector++)
        {
            float inv = Mathf.Max(1f, total[sector]);
            float roofFrac = roofCount[sector] / inv;
            float nearFrac = nearCount[sector] / inv;
            float veggy = vegCount[sector] / inv;
            float pressure = sectorRoadPressure != null && sector < sectorRoadPressure.Length ? sectorRoadPressure[sector] : 0f;
            float recallBoost = sectorRecallBoost != null && sector < sectorRecallBoost.Length ? sectorRecallBoost[sector] : 0f;
            // The roof threshold starts at 0.5, rises with pressure and falls with boost. With
            // pressure 0.5 and boost 0.1: 0.5 + 0.2 - 0.085 = 0.615.
            float relaxedRoofThreshold = 0.50f + Mathf.Clamp01(pressure * 0.4f) - (recallBoost * 0.85f);
            roofSector[sector] = roofFrac > relaxedRoofThreshold && nearFrac < 0.62f && veggy < 0.72f;
        }

        // A non-roof sector joins when at least 5 of its 8 neighbours are roof sectors. Only
        // roofSector is read, so order does not matter. Corner sectors have 3 neighbours and can
        // never join this way.
        bool[] expanded = new bool[sectorCount];
        for (int sy = 0; sy < sectorsY; sy++)
        {
            for (int sx = 0; sx < sectorsX; sx++)
            {
                int sector = sy * sectorsX + sx;
                if (roofSector[sector])
                {
                    expanded[sector] = true;
                    continue;
                }

                int near = 0;
                for (int oy = -1; oy <= 1; oy++)
                {
                    int y = sy + oy;
                    if (y < 0 || y >= sectorsY) continue;
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int x = sx + ox;
                        if (x < 0 || x >= sectorsX) continue;
                        if (roofSector[y * sectorsX + x]) near++;
                    }
                }
                expanded[sector] = near >= 5;
            }
        }

        bool[] visitedSector = new bool[sectorCount];
        Queue<int> queue = new Queue<int>(64);
        List<int> comp = new List<int>(64);
        int restored = 0;

        // Flood-fills 8-connected expanded sectors. It tracks the bounding box and sums pressure,
        // roof strength and vegetation strength to average them per component.
        for (int sector = 0; sector < sectorCount; sector++)
        {
            if (!expanded[sector] || visitedSector[sector]) continue;
            queue.Clear();
            comp.Clear();
            visitedSector[sector] = true;
            queue.Enqueue(sector);
            int minSx = sector % sectorsX;
            int maxSx = minSx;
            int minSy = sector / sectorsX;
            int maxSy = minSy;
            float compRoadPressure = 0f;
            float compRoofStrength = 0f;
            float compVegStrength = 0f;
            int compCells = 0;

            while (queue.Count > 0)
            {
                int at = queue.Dequeue();
                comp.Add(at);
                compCells++;
                int sx = at % sectorsX;
                int sy = at / sectorsX;
                if (sx < minSx) minSx = sx;
                if (sx > maxSx) maxSx = sx;
                if (sy < minSy) minSy = sy;
                if (sy > maxSy) maxSy = sy;
                if (sectorRoadPressure != null && at < sectorRoadPressure.Length) compRoadPressure += sectorRoadPressure[at];
                float invArea = Mathf.Max(1f, total[at]);
                compRoofStrength += roofCount[at] / invArea;
                compVegStrength += vegCount[at] / invArea;

                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = sy + oy;
                    if (ny < 0 || ny >= sectorsY) continue;
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int nx = sx + ox;
                        if (nx < 0 || nx >= sectorsX) continue;
                        int nSector = ny * sectorsX + nx;
                        if (visitedSector[nSector] || !expanded[nSector]) continue;
                        visitedSector[nSector] = true;
                        queue.Enqueue(nSector);
                    }
                }
            }

            // Components smaller than minSectorCells, with a floor of 1, are skipped.
            if (compCells < Mathf.Max(1, minSectorCells)) continue;

            int boxW = maxSx - minSx + 1;
            int boxH = maxSy - minSy + 1;
            float rectFill = compCells / Mathf.Max(1f, boxW * boxH);
            float aspect = Mathf.Max(boxW, boxH) / Mathf.Max(1f, Mathf.Min(boxW, boxH));
            float avgPressure = compRoadPressure / Mathf.Max(1f, compCells);
            float avgRoofConf = compRoofStrength / Mathf.Max(1, compCells);
            float avgVegConf = compVegStrength / Mathf.Max(1, compCells);

            // Components that are sparse in their box, too elongated, or averaging road pressure
            // over 0.66 are dropped.
            if (rectFill < minRectFill || aspect > maxAspect || avgPressure > 0.66f)
            {
                continue;
            }

            // Checks whether any pixel inside the component's sectors was already accepted before
            // this call.
            bool hasAcceptedSeed = false;
            for (int i = 0; i < comp.Count && !hasAcceptedSeed; i++)
            {
                int idx = comp[i];
                int sx = idx % sectorsX;
                int sy = idx / sectorsX;
                int x0 = sx * sectorSize;
                int y0 = sy * sectorSize;
                int x1 = Mathf.Min(width, x0 + sectorSize);
                int y1 = Mathf.Min(height, y0 + sectorSize);
                for (int yy = y0; yy < y1 && !hasAcceptedSeed; yy++)
                {
                    int rowOffset = yy * width;
                    for (int xx = x0; xx < x1; xx++)
                    {
                        int pix = rowOffset + xx;
                        if (pix < 0 || pix >= pre.Length) continue;
                        if (pre[pix])
                        {
                            hasAcceptedSeed = true;
                            break;
                        }
                    }
                }
            }

            // A component with no accepted pixel may still pass, but only under stricter limits.
            // It needs low pressure, strong roof and weak vegetation scores, a fill of at least
            // 0.33 and an aspect under 4.8.
            bool lowContrastRecoveryCandidate = !hasAcceptedSeed && avgPressure < 0.26f && avgRoofConf > 0.76f && avgVegConf < 0.74f && rectFill > Mathf.Max(minRectFill, 0.33f) && aspect < Mathf.Min(maxAspect, 4.8f);
            if (!hasAcceptedSeed && !lowContrastRecoveryCandidate) continue;

            for (int i = 0; i < comp.Count; i++)
            {
                int idx = comp[i];
                int sSx = idx % sectorsX;
                int sSy = idx / sectorsX;
                int x0 = sSx * sectorSize;
                int y0 = sSy * sectorSize;
                int x1 = Mathf.Min(width, x0 + sectorSize);
                int y1 = Mathf.Min(height, y0 + sectorSize);
                for (int y = y0; y < y1; y++)
                {
                    int rowOffset = y * width;
                    for (int x = x0; x < x1; x++)
                    {
                        int idx2 = rowOffset + x;
                        if (idx2 < 0 || idx2 >= accepted.Length) continue;
                        // Road pixels are never restored, whatever their other cues.
                        if (roadLike[idx2]) continue;

                        bool panelLike = lightRoofHint != null && idx2 < lightRoofHint.Length && lightRoofHint[idx2]
                            || greenRoofHint != null && idx2 < greenRoofHint.Length && greenRoofHint[idx2]
                            || darkRoofHint != null && idx2 < darkRoofHint.Length && darkRoofHint[idx2]
                            || panelRoofHint != null && idx2 < panelRoofHint.Length && panelRoofHint[idx2];
                        // Support needs a palette value of at least max(min, 0.26), or an edge 1.2
                        // times the threshold, or a hint with smooth, not very green texture. The
                        // stronger structGuide test tightens each of these limits.
                        bool lightSupport = roofPalette[idx2] >= Mathf.Max(roofPaletteMin * 1.0f, 0.26f);
                        bool edgePresent = gradient[idx2] >= edgeThreshold * 1.2f;
                        bool panelSupport = panelLike && texVar[idx2] < 0.0026f && exg[idx2] < greenReject * 1.35f;
                        bool structuredLike = lightSupport || edgePresent || panelSupport;
                        bool structGuide = roofPalette[idx2] >= Mathf.Max(roofPaletteMin * 1.28f, 0.38f) ||
                            gradient[idx2] >= edgeThreshold * 1.55f ||
                            (panelLike && texVar[idx2] < 0.0018f && exg[idx2] < greenReject * 1.2f);
                        // Textured, clearly green pixels count as grass unless a strong structural
                        // cue overrides this.
                        bool grassLike = texVar[idx2] > 0.0038f && exg[idx2] > greenReject * 1.4f && !structGuide;

                        // Near-road pixels need a strong guide when the component's pressure
                        // exceeds 0.22. They always need palette or edge support, so a hint alone
                        // is not enough for them.
                        if (nearRoad[idx2] && avgPressure > 0.22f && !structGuide) continue;
                        if (nearRoad[idx2] && !lightSupport && !edgePresent) continue;
                        if (hardVegetation[idx2] && !structGuide) continue;
                        if (grassLike) continue;
                        if (!structuredLike) continue;

                        // Unless strongly guided, a pixel must touch an originally accepted pixel.
                        // Only the 8 surrounding cells are checked, not the pixel itself.
                        if (!HasTrueNeighbor(pre, width, height, x, y, 1) && !structGuide) continue;
                        // Only pixels that were not already set add to the returned count.
                        if (!accepted[idx2])
                        {
                            accepted[idx2] = true;
                            restored++;
                        }
                    }
                }
            }
        }

        return restored;
    }
}
