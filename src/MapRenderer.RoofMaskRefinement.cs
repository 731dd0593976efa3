/*
 * Turns a boolean roof mask into a cleaner one and supplies the pixel measures it depends on.
 * Every mask and feature array is indexed row-major as y * width + x. The two refinement passes
 * use 8-connected flood fills to find components of the accepted mask. Each pass grows seeds
 * inside a component and then writes the surviving pixels back into the caller's array.
 * ComputeRoofConfidence feeds the second pass with a per-pixel score. The remaining helpers are
 * self-contained: edge, variance and top-hat filters, mask dilation and area filtering, colour
 * classifiers, a component edge profile and a ground-area estimate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using TMPro;

public partial class MapRenderer : MonoBehaviour
    {
    /// <summary>
    /// Keep only queried roof components whose internal evidence is at least weakly house-like.
    /// Strong seeds grow through soft roof evidence inside each component; components
    /// without strong seeds, or whose grown seeds stay too few, are kept whole.
    /// </summary>
    private static void RefineAcceptedRoofMaskByEvidence(
        bool[] accepted,
        int width,
        int height,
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
        float roofPaletteMin,
        float edgeThreshold,
        float greenReject)
    {
        // Only the feature arrays that are indexed unguarded are required here. The four hint
        // arrays may be null or shorter than the image, because every read is bounds-checked and a
        // missing hint counts as false.
        if (accepted == null || accepted.Length == 0 || width <= 0 || height <= 0 ||
            roadLike == null || nearRoad == null || hardVegetation == null ||
            roofPalette == null || gradient == null || exg == null || texVar == null)
        {
            return;
        }

        // These scratch arrays are shared by all components. keep accumulates the result for the
        // whole image, while inComponent and faceSeed are cleared at the end of each component so
        // the next one starts from all-false.
        int total = width * height;
        bool[] visited = new bool[total];
        Queue<int> queue = new Queue<int>(256);
        List<int> component = new List<int>(256);
        bool[] keep = new bool[total];
        bool[] inComponent = new bool[total];
        bool[] faceSeed = new bool[total];

        // A row-major scan finds each accepted pixel not yet reached, and each such pixel starts a
        // breadth-first fill that gathers one maximal 8-connected component into the component
        // list.
        for (int start = 0; start < total; start++)
        {
            if (!accepted[start] || visited[start])
            {
                continue;
            }

            queue.Clear();
            component.Clear();
            // A pixel is marked visited when it is enqueued rather than when it is dequeued, so it
            // enters the queue at most once even when several neighbours reach it.
            visited[start] = true;
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                component.Add(idx);
                int cx = idx % width;
                int cy = idx / width;
                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = cy + oy;
                    if (ny < 0 || ny >= height)
                    {
                        continue;
                    }

                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0)
                        {
                            continue;
                        }

                        int nx = cx + ox;
                        if (nx < 0 || nx >= width)
                        {
                            continue;
                        }

                        int nextIdx = ny * width + nx;
                        if (visited[nextIdx] || !accepted[nextIdx])
                        {
                            continue;
                        }

                        visited[nextIdx] = true;
                        queue.Enqueue(nextIdx);
                    }
                }
            }

            // A strong seed must not be road or hard vegetation, and must show high palette,
            // strong gradient, or a roof hint on smooth, low-green texture. For example,
            // roofPaletteMin 0.3 gives a palette bar of max(0.342, 0.34) = 0.342.
            bool[] localStrongSeed = new bool[component.Count];
            int localSeedCount = 0;
            for (int j = 0; j < component.Count; j++)
            {
                int idx = component[j];
                bool lightRoof = lightRoofHint != null && idx < lightRoofHint.Length && lightRoofHint[idx];
                bool greenRoof = greenRoofHint != null && idx < greenRoofHint.Length && greenRoofHint[idx];
                bool darkRoof = darkRoofHint != null && idx < darkRoofHint.Length && darkRoofHint[idx];
                bool panelRoof = panelRoofHint != null && idx < panelRoofHint.Length && panelRoofHint[idx];
                bool roofHint = lightRoof || greenRoof || darkRoof || panelRoof;
                localStrongSeed[j] = !roadLike[idx] &&
                                     !hardVegetation[idx] &&
                                     (roofPalette[idx] >= Mathf.Max(roofPaletteMin * 1.14f, 0.34f) ||
                                      gradient[idx] >= edgeThreshold * 1.45f ||
                                      (roofHint && texVar[idx] < 0.0025f && exg[idx] < greenReject * 1.28f));

                if (localStrongSeed[j])
                {
                    localSeedCount++;
                }
            }

            // When a component has no strong seed there is no evidence to split it with, so it is
            // kept whole rather than dropped.
            if (localSeedCount <= 0)
            {
                for (int j = 0; j < component.Count; j++)
                {
                    keep[component[j]] = true;
                }
                continue;
            }

            // Membership is recorded so that growth below stays inside this component and never
            // adds a pixel outside the original mask.
            for (int j = 0; j < component.Count; j++)
            {
                inComponent[component[j]] = true;
            }

            // The second fill starts from every strong seed at once and spreads to 8-neighbours
            // that pass the softer test below. faceSeed doubles as the visited flag for this fill.
            queue.Clear();
            for (int j = 0; j < component.Count; j++)
            {
                if (!localStrongSeed[j])
                {
                    continue;
                }

                int idx = component[j];
                faceSeed[idx] = true;
                queue.Enqueue(idx);
            }
            while (queue.Count > 0)
            {
                    int idx = queue.Dequeue();
                int cx = idx % width;
                int cy = idx / width;
                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = cy + oy;
                    if (ny < 0 || ny >= height)
                    {
                        continue;
                    }

                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0)
                        {
                            continue;
                        }

                        int nx = cx + ox;
                        if (nx < 0 || nx >= width)
                        {
                            continue;
                        }

                        int nextIdx = ny * width + nx;
                        if (!inComponent[nextIdx] || faceSeed[nextIdx])
                        {
                            continue;
                        }

                        bool lightRoof = lightRoofHint != null && nextIdx < lightRoofHint.Length && lightRoofHint[nextIdx];
                        bool greenRoof = greenRoofHint != null && nextIdx < greenRoofHint.Length && greenRoofHint[nextIdx];
                        bool darkRoof = darkRoofHint != null && nextIdx < darkRoofHint.Length && darkRoofHint[nextIdx];
                        bool panelRoof = panelRoofHint != null && nextIdx < panelRoofHint.Length && panelRoofHint[nextIdx];
                        bool roofHint = lightRoof || greenRoof || darkRoof || panelRoof;
                        // The growth bars are looser than the seed bars. With roofPaletteMin 0.3,
                        // the palette bar is max(0.282, 0.22) = 0.282 instead of 0.342, and the
                        // gradient bar is 1.06 times edgeThreshold instead of 1.45 times.
                        bool paletteSeed = roofPalette[nextIdx] >= Mathf.Max(roofPaletteMin * 0.94f, 0.22f);
                        bool gradSeed = gradient[nextIdx] >= edgeThreshold * 1.06f;
                        bool textureSeed = texVar[nextIdx] > 0.0038f && exg[nextIdx] > greenReject * 1.4f;
                        // A pixel can join only under these conditions: it is not road; next to a
                        // road it needs palette or edge support; as hard vegetation it needs a
                        // roof hint or moderate palette or edge; and it must carry some positive
                        // evidence. Pixels that are both highly textured and strongly green are
                        // refused outright.
                        bool softEnough = !roadLike[nextIdx] &&
                                          !(nearRoad[nextIdx] && !paletteSeed && !gradSeed) &&
                                          !(hardVegetation[nextIdx] && roofPalette[nextIdx] < Mathf.Max(roofPaletteMin * 1.06f, 0.29f) && gradient[nextIdx] < edgeThreshold * 1.18f && !roofHint) &&
                                          (paletteSeed || gradSeed || roofHint) &&
                                          !textureSeed;

                        if (!softEnough)
                        {
                            continue;
                        }

                        faceSeed[nextIdx] = true;
                        queue.Enqueue(nextIdx);
                    }
                }
            }

            // A pruning pass keeps a grown pixel only if at least two of its 8 neighbours were
            // also grown, or if its own palette or gradient is strong. Isolated pixels and
            // one-pixel chains reached through a single neighbour therefore fall away unless they
            // are strong cores.
            for (int j = 0; j < component.Count; j++)
            {
                int idx = component[j];
                if (!faceSeed[idx])
                {
                    continue;
                }

                int cx = idx % width;
                int cy = idx / width;
                int neighborSeedCount = 0;
                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = cy + oy;
                    if (ny < 0 || ny >= height)
                    {
                        continue;
                    }

                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0)
                        {
                            continue;
                        }

                        int nx = cx + ox;
                        if (nx < 0 || nx >= width)
                        {
                            continue;
                        }

                        int nextIdx = ny * width + nx;
                        if (faceSeed[nextIdx])
                        {
                            neighborSeedCount++;
                        }
                    }
                }

                bool strongCore = roofPalette[idx] >= Mathf.Max(roofPaletteMin * 1.12f, 0.32f) || gradient[idx] >= edgeThreshold * 1.4f;
                if (neighborSeedCount > 1 || strongCore)
                {
                    keep[idx] = true;
                }
            }

            int keptSeedCount = 0;
            for (int j = 0; j < component.Count; j++)
            {
                if (keep[component[j]])
                {
                    keptSeedCount++;
                }
            }

            // When too few pixels survive pruning, the split is not trusted and the whole
            // component is restored. At 100 pixels the bar is max(6, 28) = 28. At 10 pixels it is
            // max(6, 3) = 6.
            if (keptSeedCount < Mathf.Max(6, Mathf.RoundToInt(component.Count * 0.28f)))
            {
                for (int j = 0; j < component.Count; j++)
                {
                    keep[component[j]] = true;
                }
            }

            // Resetting only this component's entries keeps the cost proportional to component
            // size instead of to the whole image.
            for (int j = 0; j < component.Count; j++)
            {
                int idx = component[j];
                inComponent[idx] = false;
                faceSeed[idx] = false;
            }
        }

        // The result overwrites the caller's mask. Pixels that were never accepted stay false,
        // because keep is only set for component members.
        Array.Copy(keep, accepted, total);
    }

    /// <summary>
    /// Confidence-weighted component sweep for daytime roof rectification.
    ///
    /// Keeps components that score high enough.  Soft evidence is recruited
    /// within kept components.
    /// </summary>
    private static void ApplyRoofConfidenceSweep(
        bool[] accepted,
        int width,
        int height,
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
        float roofPaletteMin,
        float edgeThreshold,
        float greenReject)
    {
        // The mask must cover width * height pixels. The feature arrays are indexed without checks
        // in ComputeRoofConfidence and the ring step, so they must cover the image too.
        if (accepted == null || accepted.Length < width * height || width <= 0 || height <= 0)
        {
            return;
        }

        // visited, keep, inComponent and faceSeed play the same roles as in
        // RefineAcceptedRoofMaskByEvidence. recruited collects pixels outside the original mask
        // that are added at the end.
        int total = width * height;
        bool[] visited = new bool[total];
        bool[] keep = new bool[total];
        bool[] recruited = new bool[total];
        Queue<int> queue = new Queue<int>(256);
        List<int> component = new List<int>(256);
        bool[] inComponent = new bool[total];
        bool[] faceSeed = new bool[total];
        float[] scoreMap = new float[total];

        // Pre-compute per-pixel confidences once
        for (int i = 0; i < total; i++)
        {
            bool lh = lightRoofHint != null && i < lightRoofHint.Length && lightRoofHint[i];
            bool gh = greenRoofHint != null && i < greenRoofHint.Length && greenRoofHint[i];
            bool dh = darkRoofHint  != null && i < darkRoofHint.Length  && darkRoofHint[i];
            bool ph = panelRoofHint != null && i < panelRoofHint.Length && panelRoofHint[i];
            // Scores are computed for every pixel, not only accepted ones, because the ring step
            // below reads scores of neighbours outside the mask.
            scoreMap[i] = ComputeRoofConfidence(i, roadLike, nearRoad, hardVegetation,
                roofPalette, gradient, exg, texVar,
                lh, gh, dh, ph,
                roofPaletteMin, edgeThreshold, greenReject);
        }

        // The core threshold marks pixels that alone justify keeping a component. The component
        // threshold is the mean score that keeps a component with no core pixel.
        const float KEEP_CORE_THRESHOLD  = 0.58f;
        const float KEEP_COMP_THRESHOLD  = 0.40f;

        // The component gathering is the same 8-connected breadth-first fill over accepted pixels
        // as in the evidence pass.
        for (int start = 0; start < total; start++)
        {
            if (!accepted[start] || visited[start])
            {
                continue;
            }

            queue.Clear();
            component.Clear();
            visited[start] = true;
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                component.Add(idx);
                int cx = idx % width;
                int cy = idx / width;
                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = cy + oy;
                    if (ny < 0 || ny >= height) continue;
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int nx = cx + ox;
                        if (nx < 0 || nx >= width) continue;
                        int nextIdx = ny * width + nx;
                        if (visited[nextIdx] || !accepted[nextIdx]) continue;
                        visited[nextIdx] = true;
                        queue.Enqueue(nextIdx);
                    }
                }
            }

            // Component-level weighted score
            float compScore = 0f;
            int strongSeeds = 0;
            for (int j = 0; j < component.Count; j++)
            {
                int idx = component[j];
                compScore += scoreMap[idx];
                if (scoreMap[idx] >= KEEP_CORE_THRESHOLD) strongSeeds++;
            }
            // compScore becomes the mean pixel score of the component. The Max guard is only
            // defensive, since a component always holds at least its start pixel.
            compScore /= Mathf.Max(1, component.Count);

            // Keep if enough core seeds or weighted score is reasonable
            bool keepComponent = strongSeeds > 0 || compScore >= KEEP_COMP_THRESHOLD;
            // A rejected component leaves keep false for all of its pixels, so it is erased from
            // the output.
            if (!keepComponent) continue;

            // Build membership and face-seed masks for this accepted component
            for (int j = 0; j < component.Count; j++)
            {
                int idx = component[j];
                inComponent[idx] = true;
            }

            queue.Clear();
            for (int j = 0; j < component.Count; j++)
            {
                int idx = component[j];
                // Dark and panel hints lower the seed bar from 0.58 to 0.50. For example, a
                // panel-hinted pixel scoring 0.52 seeds, while an unhinted pixel with the same
                // score does not.
                bool strongSeed = scoreMap[idx] >= KEEP_CORE_THRESHOLD
                    || (panelRoofHint != null && idx < panelRoofHint.Length && panelRoofHint[idx] && scoreMap[idx] >= 0.50f)
                    || (darkRoofHint  != null && idx < darkRoofHint.Length  && darkRoofHint[idx]  && scoreMap[idx] >= 0.50f);
                if (!strongSeed) continue;
                faceSeed[idx] = true;
                queue.Enqueue(idx);
            }

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                int cx = idx % width;
                int cy = idx / width;
                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = cy + oy;
                    if (ny < 0 || ny >= height) continue;
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int nx = cx + ox;
                        if (nx < 0 || nx >= width) continue;
                        int nextIdx = ny * width + nx;
                        if (!inComponent[nextIdx] || faceSeed[nextIdx]) continue;
                        // These hint lookups use the same bounds-checked pattern as the
                        // precomputation, so a null or short hint array reads as false.
                        bool wasLightHint = lightRoofHint != null && nextIdx < lightRoofHint.Length && lightRoofHint[nextIdx];
                        bool wasGreenHint = greenRoofHint != null && nextIdx < greenRoofHint.Length && greenRoofHint[nextIdx];
                        bool wasDarkHint  = darkRoofHint  != null && nextIdx < darkRoofHint.Length  && darkRoofHint[nextIdx];
                        bool wasPanelHint = panelRoofHint != null && nextIdx < panelRoofHint.Length && panelRoofHint[nextIdx];
                        bool hadHint = wasLightHint || wasGreenHint || wasDarkHint || wasPanelHint;
                        // Soft recruitment or score is moderate
                        bool recruit = scoreMap[nextIdx] >= 0.36f ||
                                       (scoreMap[nextIdx] >= 0.31f && (wasDarkHint || wasPanelHint)) ||
                                       (scoreMap[nextIdx] >= 0.40f && hadHint);
                        // A neighbour joins the face at score 0.36, or at 0.31 when it carries a
                        // dark or panel hint. Joining marks it in faceSeed, which also stops it
                        // being queued twice.
                        if (!recruit) continue;
                        faceSeed[nextIdx] = true;
                        queue.Enqueue(nextIdx);
                    }
                }
            }

            // The grown face of the component, seeds included, becomes its kept set before the
            // ring and safety steps run.
            for (int j = 0; j < component.Count; j++)
            {
                int idx = component[j];
                if (faceSeed[idx])
                {
                    keep[idx] = true;
                }
            }

            // Secondary ring-2 candidates: modest evidence that was missed by ring-1.
            // They are stored in a separate mask that gets OR-merged into the output.
            for (int j = 0; j < component.Count; j++)
            {
                // Only kept pixels scoring at least 0.56 can recruit. Their 8-neighbours qualify
                // only if they are outside the original mask, not road or hard vegetation, and
                // score at least 0.48. Such pixels go into recruited rather than accepted, so the
                // component scan is unaffected.
                int idx = component[j];
                if (!keep[idx]) continue;
                if (scoreMap[idx] < 0.56f) continue; // only expand from clearly strong pixels
                int cx = idx % width;
                int cy = idx / width;
                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = cy + oy;
                    if (ny < 0 || ny >= height) continue;
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int nx = cx + ox;
                        if (nx < 0 || nx >= width) continue;
                        int nextIdx = ny * width + nx;
                        // Candidate: not already accepted, not already keep
                        if (accepted[nextIdx] || keep[nextIdx]) continue;
                        if (roadLike[nextIdx] || hardVegetation[nextIdx]) continue;
                        if (scoreMap[nextIdx] < 0.48f) continue;
                        // Mark as candidate in a separate layer; don't touch accepted[] yet
                        recruited[nextIdx] = true;
                    }
                }
            }

            // Safety: handle a component whose face seeds cover too little of it
            int keepCount = 0;
            // keepCount counts only this component's members, because keep for other components is
            // set only from their own members.
            for (int j = 0; j < component.Count; j++)
            {
                if (keep[component[j]]) keepCount++;
            }
            // Promotion needs both a thin face and a mean above 0.48. At 50 pixels the bar is
            // max(5, 12) = 12. A kept component with no seed at all has an empty face, so with a
            // mean between 0.40 and 0.48 none of its pixels survive.
            if (keepCount < Mathf.Max(5, Mathf.RoundToInt(component.Count * 0.24f)) && compScore > 0.48f)
            {
                // Promote everything if face-seed clearly failed but score was decent
                for (int j = 0; j < component.Count; j++)
                {
                    keep[component[j]] = true;
                }
            }

            // Clear temp masks
            for (int j = 0; j < component.Count; j++)
            {
                // Clearing this component's entries restores the all-false state that the
                // inComponent and faceSeed tests rely on for the next component.
                int idx = component[j];
                inComponent[idx] = false;
                faceSeed[idx] = false;
            }
        }

        // Output keep + recruited candidates.
        for (int i = 0; i < total; i++)
        {
            // The final mask is the union of kept component pixels and ring recruits. Every other
            // pixel, including those of rejected components, becomes false.
            accepted[i] = keep[i] || recruited[i];
        }
    }

    /// <summary>
    /// Computes a [0,1] roof confidence score for a single pixel.
    /// High score = roof-like (warm palette, sharp edges, light/panel/dark hints).
    /// Low score  = vegetation, road, flat ground.
    /// </summary>
    private static float ComputeRoofConfidence(
        int idx,
        bool[] roadLike,
        bool[] nearRoad,
        bool[] hardVegetation,
        float[] roofPalette,
        float[] gradient,
        float[] exg,
        float[] texVar,
        bool lightRoofHint,
        bool greenRoofHint,
        bool darkRoofHint,
        bool panelRoofHint,
        float roofPaletteMin,
        float edgeThreshold,
        float greenReject)
    {
        // The score is a weighted sum clamped to [0, 1]. Palette and edge terms are each
        // normalised and capped at 1, hints add fixed bonuses, and negative evidence subtracts
        // fixed penalties.
        float score = 0f;

        // Roof palette contribution (strongest signal)
        float paletteNorm = roofPalette[idx] / Mathf.Max(0.12f, roofPaletteMin * 1.35f);
        // The floors of 0.12 and 0.05 keep the divisors positive when the thresholds are zero. For
        // example, roofPaletteMin 0.3 gives a divisor of 0.405, so a palette of 0.3 contributes
        // 0.74 * 0.58 ≈ 0.43.
        float edgeNorm    = gradient[idx]    / Mathf.Max(0.05f, edgeThreshold * 2.0f);
        // Before clamping, the largest possible sum is 0.58 + 0.24 + 0.54 in hint bonuses = 1.36,
        // so a strong pixel with hints saturates at 1.
        score += Mathf.Clamp01(paletteNorm) * 0.58f;
        score += Mathf.Clamp01(edgeNorm)    * 0.24f;

        // Sensor-specific hint bonuses (each contributes independently, never "kill")
        if (lightRoofHint)  score += 0.10f;
        // Hints only add to the score. For example, 0.43 from palette plus 0.12 from an edge at
        // half its normalised bar plus 0.20 for a panel hint gives 0.75, above the 0.58 core
        // threshold.
        if (greenRoofHint)  score += 0.08f;
        if (darkRoofHint)   score += 0.16f;
        if (panelRoofHint)  score += 0.20f;

        // Negative evidence (reduce, never hard-block)
        if (roadLike[idx])                          score -= 0.6f;
        // A road-like pixel loses 0.6, more than the full palette term, so it can reach a high
        // score only with strong edges and several hints.
        if (nearRoad[idx])                          score -= 0.1f;
        if (hardVegetation[idx])                    score -= 0.2f;
        if (exg[idx] > greenReject * 1.3f)          score -= 0.16f;
        if (texVar[idx] > 0.0046f)                  score -= 0.14f;

        // The clamp keeps the result in [0, 1], so the sweep's fixed thresholds compare against a
        // bounded scale.
        return Mathf.Clamp01(score);
    }

    /// <summary>
    /// The result is a weighted luminance in [0, 1] using the ITU-R BT.601 coefficients, which sum
    /// to 1.
    /// </summary>
    private static float Luma(Color32 c)
        {
        float r = c.r / 255f;
        float g = c.g / 255f;
        float b = c.b / 255f;
        return r * 0.299f + g * 0.587f + b * 0.114f;
    }

    /// <summary>
    /// The output has the seed's length and is all false when the input is empty or invalid.
    /// Components of 8-connected seed pixels with fewer than minArea pixels are dropped, so a
    /// minArea of 1 or less keeps every component.
    /// </summary>
    private static bool[] ExtractLargeComponentsMask(bool[] seed, int width, int height, int minArea)
    {
        bool[] output = new bool[seed != null ? seed.Length : 0];
        if (seed == null || seed.Length == 0 || width <= 0 || height <= 0)
        {
            return output;
        }

        int total = width * height;
        bool[] visited = new bool[total];
        Queue<int> queue = new Queue<int>(128);
        List<int> component = new List<int>(128);

        for (int start = 0; start < total; start++)
        {
            if (!seed[start] || visited[start])
            {
                continue;
            }

            queue.Clear();
            component.Clear();
            visited[start] = true;
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                component.Add(idx);
                int cx = idx % width;
                int cy = idx / width;
                for (int oy = -1; oy <= 1; oy++)
                {
                    int ny = cy + oy;
                    if (ny < 0 || ny >= height)
                    {
                        continue;
                    }

                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0)
                        {
                            continue;
                        }

                        int nx = cx + ox;
                        if (nx < 0 || nx >= width)
                        {
                            continue;
                        }

                        int nextIdx = ny * width + nx;
                        if (visited[nextIdx] || !seed[nextIdx])
                        {
                            continue;
                        }

                        visited[nextIdx] = true;
                        queue.Enqueue(nextIdx);
                    }
                }
            }

            if (component.Count < minArea)
            {
                continue;
            }

            for (int i = 0; i < component.Count; i++)
            {
                output[component[i]] = true;
            }
        }

        return output;
    }

    /// <summary>
    /// The result is ground area in square metres covered by one sampled pixel, using a flat-Earth
    /// estimate. Longitude spacing is scaled by the cosine of the centre latitude, and a stride of
    /// 2 multiplies the single-pixel area by 4.
    /// </summary>
    private static double ComputeM2PerStridedPixel(TerrainTextureContext ctx, int stride)
    {
        if (ctx.Texture == null)
        {
            return 0.0;
        }

        int width = ctx.Texture.width;
        int height = ctx.Texture.height;
        if (width <= 0 || height <= 0)
        {
            return 0.0;
        }

        double centerLat = (ctx.SouthLat + ctx.NorthLat) * 0.5;
        // 111320 metres per degree of longitude holds at the equator and shrinks with
        // cos(latitude). Latitude uses a fixed 111111 metres per degree.
        double metersPerDegLon = 111320.0 * Math.Cos(centerLat * Math.PI / 180.0);
        double sceneWidthMeters = (ctx.EastLon - ctx.WestLon) * metersPerDegLon;
        double sceneHeightMeters = (ctx.NorthLat - ctx.SouthLat) * 111111.0;
        double metersPerPixelX = sceneWidthMeters / width;
        double metersPerPixelY = sceneHeightMeters / height;
        return metersPerPixelX * metersPerPixelY * stride * stride;
    }

    /// <summary>
    /// This applies a 3x3 Sobel operator with clamped borders. x and y must already be inside the
    /// image, because only the outer taps are clamped.
    /// </summary>
    private static float SobelMagnitudeFromLuma(float[] luma, int width, int height, int x, int y)
    {
        if (luma == null || luma.Length < width * height || width <= 2 || height <= 2)
        {
            return 0f;
        }

        int x0 = Mathf.Clamp(x - 1, 0, width - 1);
        int x1 = x;
        int x2 = Mathf.Clamp(x + 1, 0, width - 1);
        int y0 = Mathf.Clamp(y - 1, 0, height - 1);
        int y1 = y;
        int y2 = Mathf.Clamp(y + 1, 0, height - 1);

        float p00 = luma[y0 * width + x0];
        float p01 = luma[y0 * width + x1];
        float p02 = luma[y0 * width + x2];
        float p10 = luma[y1 * width + x0];
        float p12 = luma[y1 * width + x2];
        float p20 = luma[y2 * width + x0];
        float p21 = luma[y2 * width + x1];
        float p22 = luma[y2 * width + x2];

        float gx = (-p00 + p02) + (-2f * p10 + 2f * p12) + (-p20 + p22);
        float gy = (-p00 - 2f * p01 - p02) + (p20 + 2f * p21 + p22);
        // The 0.25 factor normalises a full step. For example, a left column of 0 and a right
        // column of 1 give gx = 1 + 2 + 1 = 4, and the magnitude becomes 1.
        return Mathf.Sqrt(gx * gx + gy * gy) * 0.25f;
    }

    /// <summary>
    /// This is the same clamped Sobel magnitude and 0.25 scaling as SobelMagnitudeFromLuma, applied
    /// to any single channel.
    /// </summary>
    private static float SobelMagnitudeFromChannel(float[] ch, int width, int height, int x, int y)
    {
        if (ch == null || ch.Length < width * height || width <= 2 || height <= 2)
        {
            return 0f;
        }

        int x0 = Mathf.Clamp(x - 1, 0, width - 1);
        int x2 = Mathf.Clamp(x + 1, 0, width - 1);
        int y0 = Mathf.Clamp(y - 1, 0, height - 1);
        int y2 = Mathf.Clamp(y + 1, 0, height - 1);
        float p00 = ch[y0 * width + x0];
        float p01 = ch[y0 * width + x];
        float p02 = ch[y0 * width + x2];
        float p10 = ch[y * width + x0];
        float p12 = ch[y * width + x2];
        float p20 = ch[y2 * width + x0];
        float p21 = ch[y2 * width + x];
        float p22 = ch[y2 * width + x2];
        float gx = (-p00 + p02) + (-2f * p10 + 2f * p12) + (-p20 + p22);
        float gy = (-p00 - 2f * p01 - p02) + (p20 + 2f * p21 + p22);
        return Mathf.Sqrt(gx * gx + gy * gy) * 0.25f;
    }

    /// <summary>
    /// The result is the population variance of luma in a square window whose radius is clamped to
    /// 1..3 and clipped at the image border. A radius of 2 reads up to 25 pixels, fewer at edges
    /// and corners.
    /// </summary>
    private static float LocalLumaVarianceFromLuma(float[] luma, int width, int height, int x, int y, int radius)
    {
        if (luma == null || luma.Length < width * height || width <= 0 || height <= 0)
        {
            return 0f;
        }

        radius = Mathf.Clamp(radius, 1, 3);
        int x0 = Mathf.Clamp(x - radius, 0, width - 1);
        int x1 = Mathf.Clamp(x + radius, 0, width - 1);
        int y0 = Mathf.Clamp(y - radius, 0, height - 1);
        int y1 = Mathf.Clamp(y + radius, 0, height - 1);
        float mean = 0f;
        float sq = 0f;
        int n = 0;
        for (int py = y0; py <= y1; py++)
        {
            int base0 = py * width;
            for (int px = x0; px <= x1; px++)
            {
                float l = luma[base0 + px];
                mean += l;
                sq += l * l;
                n++;
            }
        }

        // A window of one pixel, which only a 1x1 image produces, has no spread and returns 0.
        if (n <= 1)
        {
            return 0f;
        }

        mean /= n;
        // This uses the mean of squares minus the square of the mean. Max with 0 absorbs small
        // negative results from float cancellation in flat regions.
        return Mathf.Max(0f, sq / n - mean * mean);
    }

    /// <summary>
    /// This is a separable grey-scale erosion: a minimum over a (2r+1) by (2r+1) square, done as a
    /// horizontal pass into temp and then a vertical pass into output. Windows are clipped at
    /// borders. dq is reusable deque storage sized for the longer side.
    /// </summary>
    private static float[] BoxErode2D(float[] input, int width, int height, int radius)
    {
        int total = width * height;
        float[] temp = new float[total];
        float[] output = new float[total];
        int maxDim = Mathf.Max(width, height);
        int[] dq = new int[maxDim];

        // Horizontal pass
        for (int y = 0; y < height; y++)
        {
            int rowBase = y * width;
            SlidingMin1D(input, rowBase, 1, width, radius, temp, rowBase, 1, dq);
        }

        // Vertical pass
        for (int x = 0; x < width; x++)
        {
            SlidingMin1D(temp, x, width, height, radius, output, x, width, dq);
        }

        return output;
    }

    /// <summary>
    /// This is the maximum counterpart of BoxErode2D, with the same two passes, border clipping and
    /// shared deque buffer.
    /// </summary>
    private static float[] BoxDilate2D(float[] input, int width, int height, int radius)
    {
        int total = width * height;
        float[] temp = new float[total];
        float[] output = new float[total];
        int maxDim = Mathf.Max(width, height);
        int[] dq = new int[maxDim];

        // Horizontal pass
        for (int y = 0; y < height; y++)
        {
            int rowBase = y * width;
            SlidingMax1D(input, rowBase, 1, width, radius, temp, rowBase, 1, dq);
        }

        // Vertical pass
        for (int x = 0; x < width; x++)
        {
            SlidingMax1D(temp, x, width, height, radius, output, x, width, dq);
        }

        return output;
    }

    /// <summary>
    /// This computes a sliding minimum over [i - radius, i + radius] along a strided line, so the
    /// same routine serves both rows and columns. It uses a monotonic deque of indices stored in
    /// dq, which must hold at least n entries.
    /// </summary>
    private static void SlidingMin1D(float[] src, int srcStart, int srcStep, int n, int radius, float[] dst, int dstStart, int dstStep, int[] dq)
    {
        float[] lArr = new float[n];
        float[] rArr = new float[n];
        int head = 0, tail = -1;

        // Left-to-right pass
        for (int i = 0; i < n; i++)
        {
            while (head <= tail && dq[head] < i - radius) head++;
            float val = src[srcStart + i * srcStep];
            while (head <= tail && src[srcStart + dq[tail] * srcStep] >= val) tail--;
            dq[++tail] = i;
            // After the forward pass, lArr[i] holds the minimum of src over [i - radius, i].
            lArr[i] = src[srcStart + dq[head] * srcStep];
        }

        // Right-to-left pass
        head = 0; tail = -1;
        for (int i = n - 1; i >= 0; i--)
        {
            while (head <= tail && dq[head] > i + radius) head++;
            float val = src[srcStart + i * srcStep];
            while (head <= tail && src[srcStart + dq[tail] * srcStep] >= val) tail--;
            dq[++tail] = i;
            // The backward pass fills rArr[i] with the minimum over [i, i + radius]. The deque
            // restarts empty, and at most n pushes keep tail below n.
            rArr[i] = src[srcStart + dq[head] * srcStep];
        }

        // Combine limits
        for (int i = 0; i < n; i++)
        {
            // The minimum of the two half-windows is the minimum over the full clipped window. For
            // example, radius 1 at i = 0 covers indices 0 and 1.
            dst[dstStart + i * dstStep] = Mathf.Min(lArr[i], rArr[i]);
        }
    }

    /// <summary>
    /// This mirrors SlidingMin1D with the comparisons reversed, so the deque head holds the window
    /// maximum and each output is the maximum over [i - radius, i + radius].
    /// </summary>
    private static void SlidingMax1D(float[] src, int srcStart, int srcStep, int n, int radius, float[] dst, int dstStart, int dstStep, int[] dq)
    {
        float[] lArr = new float[n];
        float[] rArr = new float[n];
        int head = 0, tail = -1;

        // Left-to-right pass
        for (int i = 0; i < n; i++)
        {
            while (head <= tail && dq[head] < i - radius) head++;
            float val = src[srcStart + i * srcStep];
            while (head <= tail && src[srcStart + dq[tail] * srcStep] <= val) tail--;
            dq[++tail] = i;
            lArr[i] = src[srcStart + dq[head] * srcStep];
        }

        // Right-to-left pass
        head = 0; tail = -1;
        for (int i = n - 1; i >= 0; i--)
        {
            while (head <= tail && dq[head] > i + radius) head++;
            float val = src[srcStart + i * srcStep];
            while (head <= tail && src[srcStart + dq[tail] * srcStep] <= val) tail--;
            dq[++tail] = i;
            rArr[i] = src[srcStart + dq[head] * srcStep];
        }

        // Combine limits
        for (int i = 0; i < n; i++)
        {
            dst[dstStart + i * dstStep] = Mathf.Max(lArr[i], rArr[i]);
        }
    }

    /// <summary>
    /// The response to small bright or dark features is computed at half resolution. It is the
    /// larger of the white top-hat (signal minus opening) and the black top-hat (closing minus
    /// signal), which are then copied back to full size.
    /// </summary>
    private static float[] ComputeTopHatResponse(float[] channel, int width, int height, int radius)
    {
        // The image is sampled at every other pixel and the radius is halved, rounding up, to
        // match. For example, radius 3 becomes 2, and radius 1 stays 1.
        int dsWidth = Mathf.Max(1, width / 2);
        int dsHeight = Mathf.Max(1, height / 2);
        int dsRadius = Mathf.Max(1, (radius + 1) / 2);
        float[] downsampled = new float[dsWidth * dsHeight];
        for (int y = 0; y < dsHeight; y++)
        {
            int srcY = Mathf.Min(y * 2, height - 1);
            for (int x = 0; x < dsWidth; x++)
            {
                int srcX = Mathf.Min(x * 2, width - 1);
                downsampled[y * dsWidth + x] = channel[srcY * width + srcX];
            }
        }

        float[] eroded = BoxErode2D(downsampled, dsWidth, dsHeight, dsRadius);
        // Opening is erosion followed by dilation. It removes bright details narrower than the
        // window, so subtracting it leaves only those details.
        float[] opened = BoxDilate2D(eroded, dsWidth, dsHeight, dsRadius);

        float[] dilated = BoxDilate2D(downsampled, dsWidth, dsHeight, dsRadius);
        // Closing is dilation followed by erosion. It fills dark details narrower than the window,
        // so closing minus signal isolates them.
        float[] closed = BoxErode2D(dilated, dsWidth, dsHeight, dsRadius);

        float[] dsWhiteResp = new float[dsWidth * dsHeight];
        for (int i = 0; i < dsWhiteResp.Length; i++)
        {
            float whiteTopHat = Mathf.Max(0f, downsampled[i] - opened[i]);
            float closingDark = Mathf.Max(0f, closed[i] - downsampled[i]);
            dsWhiteResp[i] = Mathf.Max(whiteTopHat, closingDark);
        }

        float[] output = new float[width * height];
        for (int y = 0; y < height; y++)
        {
            // Each half-resolution value covers a 2x2 block. The clamp handles odd sizes: width 5
            // gives dsWidth 2, and x = 4 maps to index 1.
            int srcY = Mathf.Min(y / 2, dsHeight - 1);
            for (int x = 0; x < width; x++)
            {
                int srcX = Mathf.Min(x / 2, dsWidth - 1);
                output[y * width + x] = dsWhiteResp[srcY * dsWidth + srcX];
            }
        }

        return output;
    }

    /// <summary>
    /// This writes into the caller's output a square (Chebyshev) dilation of seed, with radius
    /// clamped to 0..4. Radius 0 copies the seed. Otherwise the output is cleared and every seed
    /// pixel marks its clipped (2r+1) by (2r+1) block.
    /// </summary>
    private static void BuildDilatedMask(bool[] seed, bool[] output, int width, int height, int radius)
    {
        if (seed == null || output == null || seed.Length == 0 || output.Length < seed.Length || width <= 0 || height <= 0)
        {
            return;
        }

        radius = Mathf.Clamp(radius, 0, 4);
        if (radius <= 0)
        {
            Array.Copy(seed, output, seed.Length);
            return;
        }

        // Clearing first is required because the loop below only sets pixels to true, and the
        // caller's array may still hold an earlier mask.
        for (int i = 0; i < output.Length; i++)
        {
            output[i] = false;
        }

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int idx = y * width + x;
                if (!seed[idx])
                {
                    continue;
                }

                for (int oy = -radius; oy <= radius; oy++)
                {
                    int ny = y + oy;
                    if (ny < 0 || ny >= height)
                    {
                        continue;
                    }

                    int base0 = ny * width;
                    for (int ox = -radius; ox <= radius; ox++)
                    {
                        int nx = x + ox;
                        if (nx < 0 || nx >= width)
                        {
                            continue;
                        }

                        output[base0 + nx] = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The thresholds treat h, s, v and r, g, b as values on a 0 to 1 scale. The score is the
    /// maximum over several colour classes. Hard classes score 1 when matched, so any match gives
    /// 1, and the three soft classes are capped at 0.85, 0.75 and 0.55.
    /// </summary>
    private static float ScoreRoofPalettePixel(float h, float s, float v, float r, float g, float b)
    {
        float brightNeutral = v > 0.56f && s < 0.26f ? 1f : 0f;
        float neutralRoof = v > 0.24f && v < 0.82f && s < 0.32f && Mathf.Abs(r - g) < 0.18f && Mathf.Abs(g - b) < 0.18f ? 1f : 0f;
        float brickRoof = h > 0.02f && h < 0.10f && s > 0.22f && s < 0.86f && v > 0.16f && v < 0.92f && r > g * 0.96f ? 1f : 0f;
        float darkRoof = v > 0.08f && v < 0.46f && s < 0.34f && Mathf.Abs(r - g) < 0.12f && Mathf.Abs(g - b) < 0.12f ? 1f : 0f;
        float orangeTile = h > 0.08f && h < 0.17f && s > 0.10f && s < 0.58f && v > 0.26f && v < 0.95f ? 1f : 0f;
        float tealMetal = h > 0.48f && h < 0.66f && s > 0.08f && s < 0.45f && v > 0.20f && v < 0.86f && b >= g * 0.92f ? 1f : 0f;
        float grayGreen = h > 0.18f && h < 0.44f && s > 0.08f && s < 0.42f && v > 0.10f && v < 0.58f ? 1f : 0f;
        // The panel term rises as saturation falls below 0.34 and brightness rises above 0.16. For
        // example, s 0.14 and v 0.46 give 0.5 * 0.51 = 0.255, which weighs 0.19 in the maximum.
        float panelRoof = Mathf.Clamp01((0.34f - s) * 2.5f) * Mathf.Clamp01((v - 0.16f) * 1.7f);
        float clayTile = h > 0.01f && h < 0.19f ? Mathf.Clamp01((s - 0.10f) * 1.4f) * Mathf.Clamp01(v * 1.2f) : 0f;

        return Mathf.Clamp01(Mathf.Max(brightNeutral,
            Mathf.Max(neutralRoof,
                Mathf.Max(brickRoof,
                    Mathf.Max(darkRoof,
                        Mathf.Max(orangeTile,
                            Mathf.Max(tealMetal,
                                Mathf.Max(grayGreen * 0.85f,
                                    Mathf.Max(panelRoof * 0.75f, clayTile * 0.55f)))))))));
    }

    /// <summary>
    /// A pixel counts as road-like if it falls in any one of three bands: warm low-to-mid
    /// brightness, low-saturation warm-hued dark pixels, or bright near-neutral pixels.
    /// </summary>
    private static bool IsRoadLikePixel(float h, float s, float v, float r, float g, float b)
    {
        bool warmAsphalt = h > 0.03f && h < 0.16f && s > 0.06f && s < 0.44f && v > 0.07f && v < 0.56f;
        bool redMarking = h > 0.01f && h < 0.19f && s < 0.22f && v > 0.08f && v < 0.42f;
        bool paintMarking = v > 0.78f && s < 0.18f && Mathf.Abs(r - g) < 0.12f && Mathf.Abs(g - b) < 0.12f;
        return warmAsphalt || redMarking || paintMarking;
    }

    /// <summary>
    /// For one component, this returns the mean gradient over all its pixels and the share of
    /// boundary pixels whose gradient reaches boundaryThreshold. memberSet must be indexed like
    /// gradient and mark exactly the component. Both outputs stay 0 for empty or invalid input.
    /// </summary>
    private static void AnalyzeComponentEdgeProfile(
        List<int> component,
        int width,
        int height,
        float[] gradient,
        float boundaryThreshold,
        bool[] memberSet,
        out float boundaryEdgeRatio,
        out float meanGradient)
    {
        boundaryEdgeRatio = 0f;
        meanGradient = 0f;
        if (component == null || component.Count == 0 || gradient == null || gradient.Length < width * height)
        {
            return;
        }

        int boundaryCount = 0;
        int boundaryStrong = 0;
        float gradSum = 0f;

        for (int i = 0; i < component.Count; i++)
        {
            int idx = component[i];
            int px = idx % width;
            int py = idx / width;
            float g = gradient[idx];
            gradSum += g;

            // A pixel is interior only when all four axis neighbours are members. Pixels on the
            // image border lack a neighbour, so they always count as boundary.
            bool up = py < height - 1 && memberSet[idx + width];
            bool down = py > 0 && memberSet[idx - width];
            bool right = px < width - 1 && memberSet[idx + 1];
            bool left = px > 0 && memberSet[idx - 1];
            bool interior = up && down && right && left;
            if (interior)
            {
                continue;
            }

            boundaryCount++;
            if (g >= boundaryThreshold)
            {
                boundaryStrong++;
            }
        }

        meanGradient = gradSum / Mathf.Max(1f, component.Count);
        // For example, a 3x3 block has 8 boundary pixels and 1 interior pixel. If 6 boundary
        // pixels reach the threshold, the ratio is 0.75.
        boundaryEdgeRatio = boundaryStrong / Mathf.Max(1f, boundaryCount);
    }
    }
