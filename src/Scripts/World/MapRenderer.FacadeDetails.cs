/*
 * Builds decorative detail for map buildings out of scaled Unity primitives, and also holds two
 * small geo helpers that read a probe's latitude and longitude from text and estimate distances
 * between coordinates. CreateBuildingFacadeDetails is the entry for mapped buildings: it
 * classifies the building kind, lays a plinth around the whole footprint, then walks each
 * footprint edge for windows and trim bands, and finally adds an entrance canopy or entry steps
 * and corner pilasters. The Infill helpers each add one piece (facade, roof slab, setback, awning,
 * pitched roof, forecourt, driveway, yard) placed relative to a position and a road direction.
 * Random-looking choices come from Hash keyed by a seed or the building Id, compared against
 * thresholds or used as blend factors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using static GameSettings;

public partial class MapRenderer : MonoBehaviour
{
	/// <summary>
	/// Uses regular expressions instead of a JSON parser and takes the first "latitude" and
	/// "longitude" matches anywhere in the text. Both outputs start at zero, so a false result
	/// leaves zeros unless the latitude parsed and only the longitude failed, in which case lat
	/// keeps its parsed value. Invariant culture makes "." the decimal mark whatever the device
	/// locale is.
	/// </summary>
	private bool TryExtractProbeLatLon(string text, out double lat, out double lon)
	{
		lat = 0.0;
		lon = 0.0;
		var latMatch = System.Text.RegularExpressions.Regex.Match(text, "\"latitude\"\\s*:\\s*([-0-9.]+)");
		var lonMatch = System.Text.RegularExpressions.Regex.Match(text, "\"longitude\"\\s*:\\s*([-0-9.]+)");
		if (!latMatch.Success || !lonMatch.Success) return false;
		return double.TryParse(latMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lat)
			&& double.TryParse(lonMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lon);
	}

	/// <summary>
	/// Flat-plane approximation for short spans: one degree of latitude is taken as 111320 m, and
	/// longitude degrees shrink by the cosine of the mean latitude. Example: 0.001° of latitude
	/// gives 111.32 m, while 0.001° of longitude at 60° latitude gives 111.32 × 0.5 = 55.66 m.
	/// </summary>
	private static double GeoDistanceMeters(double latA, double lonA, double latB, double lonB)
	{
		const double metersPerDegLat = 111320.0;
		var metersPerDegLon = metersPerDegLat * Math.Cos(((latA + latB) * 0.5) * Math.PI / 180.0);
		var dx = (lonA - lonB) * metersPerDegLon;
		var dz = (latA - latB) * metersPerDegLat;
		return Math.Sqrt(dx * dx + dz * dz);
	}

	/// <summary>
	/// Unity's cylinder primitive is 2 units tall, so a Y scale of 0.55 makes the post 1.1 m high,
	/// and centring it at elev + 0.55 puts its base exactly on elev. The 0.14 scale gives a 14 cm
	/// diameter.
	/// </summary>
	private void CreateClosurePost(Vector3 position, Transform parent, string name, float elev)
	{
		var post = CreateLightPrimitive(PrimitiveType.Cylinder, name, parent);
		post.name = name;
		post.transform.position = new Vector3(position.x, elev + 0.55f, position.z);
		post.transform.localScale = new Vector3(0.14f, 0.55f, 0.14f);
		post.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, new Color(0.84f, 0.78f, 0.6f));
	}

	/// <summary>
	/// Window placement uses only body.position plus world offsets along dir (the front) and normal
	/// (sideways), so the body must already face roadDir for the windows to sit on its front face,
	/// 4 cm proud of it. Example: commercial, width 10, height 12 gives rows = round(3.33) = 3 and
	/// cols = round(3.57) = 4, window heights 2.62, 5.85 and 9.08, and along offsets −2.85, −0.95,
	/// 0.95 and 2.85.
	/// </summary>
	private void CreateInfillFacade(Transform body, float width, float depth, float height, Vector3 roadDir, Transform parent, int seed, bool commercial)
	{
		var dir = roadDir.normalized;
		var normal = Vector3.Cross(Vector3.up, dir);
		var frontZ = depth * 0.5f + 0.04f;
		var rows = Mathf.Clamp(Mathf.RoundToInt(height / (commercial ? 3.6f : 3.1f)), 1, commercial ? 6 : 3);
		var cols = Mathf.Clamp(Mathf.RoundToInt(width / (commercial ? 2.8f : 2.3f)), 2, commercial ? 8 : 5);
		// Top window row stops 1.3 m (commercial) or 1.0 m below the roofline, and the bottom row
		// starts at 1 m.
		var baseY = height - (commercial ? 1.3f : 1.0f);
		for (int row = 0; row < rows; row++)
		{
			var t = rows == 1 ? 0.5f : (row + 0.5f) / rows;
			var y = Mathf.Lerp(1.0f, baseY, t);
			for (int col = 0; col < cols; col++)
			{
				var u = cols == 1 ? 0.5f : (col + 0.5f) / cols;
				var along = Mathf.Lerp(-width * 0.38f, width * 0.38f, u);
				// The same hash value decides whether a residential window is skipped (under 0.18)
				// and blends its glass tint.
				var r = Hash(seed, row * 31 + col * 11, 787);
				if (!commercial && r < 0.18f) continue;
				var window = CreateLightPrimitive(PrimitiveType.Cube, $"InfillWindow_{seed}_{row}_{col}", parent);
				window.name = $"InfillWindow_{seed}_{row}_{col}";
				window.transform.position = body.position + normal * along + dir * frontZ + Vector3.up * y;
				window.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
				window.transform.localScale = commercial
					? new Vector3(Mathf.Max(0.8f, width / cols * 0.72f), 0.9f, 0.08f)
					: new Vector3(Mathf.Max(0.55f, width / cols * 0.56f), 0.75f, 0.08f);
				window.GetComponent<MeshRenderer>().material = CloneMat(matGlass, Color.Lerp(new Color(0.54f, 0.68f, 0.76f), new Color(0.7f, 0.76f, 0.8f), r));
			}
		}

		// Commercial fronts get one dark fascia band at 1.25 m spanning 90% of the width.
		if (commercial)
		{
			var band = CreateLightPrimitive(PrimitiveType.Cube, $"InfillBand_{seed}", parent);
			band.name = $"InfillBand_{seed}";
			band.transform.position = body.position + dir * frontZ + Vector3.up * 1.25f;
			band.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
			band.transform.localScale = new Vector3(width * 0.9f, 0.24f, 0.12f);
			band.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, new Color(0.36f, 0.34f, 0.34f));
		}
	}

	/// <summary>
	/// The slab is 0.56 thick and centred 0.28 above height, so its underside rests on the top of
	/// the body; it overhangs by 4% in width and depth.
	/// </summary>
	private void CreateInfillRoofSlab(Vector3 position, Vector3 roadDir, float width, float depth, float height, Transform parent, int seed, Color roofColor)
	{
		var cap = CreateLightPrimitive(PrimitiveType.Cube, $"InfillRoof_{seed}", parent);
		cap.name = $"InfillRoof_{seed}";
		cap.transform.position = position + new Vector3(0f, height + 0.28f, 0f);
		cap.transform.rotation = Quaternion.LookRotation(roadDir, Vector3.up);
		cap.transform.localScale = new Vector3(width * 1.04f, 0.56f, depth * 1.04f);
		cap.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, roofColor);
	}

	/// <summary>
	/// The upper storey's height is 26% of the body, clamped to 2.2–4.8: height 10 gives 2.6, 30
	/// gives 4.8, 5 gives 2.2. It shifts sideways by up to ±0.8 m and its centre sits 0.2 m low, so
	/// it sinks into the body instead of floating above it.
	/// </summary>
	private void CreateInfillSetback(Vector3 position, Vector3 roadDir, float width, float depth, float height, Transform parent, int seed, Color roofColor)
	{
		var upperHeight = Mathf.Clamp(height * 0.26f, 2.2f, 4.8f);
		var upperWidth = width * Mathf.Lerp(0.56f, 0.78f, Hash(seed, 41, 809));
		var upperDepth = depth * Mathf.Lerp(0.55f, 0.78f, Hash(seed, 43, 811));
		var side = Vector3.Cross(Vector3.up, roadDir.normalized) * Mathf.Lerp(-0.8f, 0.8f, Hash(seed, 47, 821));
		var upper = CreateLightPrimitive(PrimitiveType.Cube, $"InfillUpper_{seed}", parent);
		upper.name = $"InfillUpper_{seed}";
		upper.transform.position = position + side + new Vector3(0f, height + upperHeight * 0.5f - 0.2f, 0f);
		upper.transform.rotation = Quaternion.LookRotation(roadDir, Vector3.up);
		upper.transform.localScale = new Vector3(upperWidth, upperHeight, upperDepth);
		upper.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, Color.Lerp(roofColor, Color.white, 0.18f));
	}

	/// <summary>
	/// Placed at 52% of depth along the road direction, just past the front face at half depth, 2.8
	/// m up and projecting 1.4 m; the tint blends between a red and a blue by hash.
	/// </summary>
	private void CreateShopAwning(Vector3 position, Vector3 roadDir, float width, float depth, Transform parent, int seed)
	{
		var dir = roadDir.normalized;
		var awningColor = Color.Lerp(new Color(0.78f, 0.32f, 0.2f), new Color(0.2f, 0.44f, 0.72f), Hash(seed, 53, 827));
		var awning = CreateLightPrimitive(PrimitiveType.Cube, $"InfillAwning_{seed}", parent);
		awning.name = $"InfillAwning_{seed}";
		awning.transform.position = position + dir * (depth * 0.52f) + new Vector3(0f, 2.8f, 0f);
		awning.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
		awning.transform.localScale = new Vector3(width * 0.82f, 0.16f, 1.4f);
		awning.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, awningColor);
	}

	/// <summary>
	/// Each slab is first turned to face dir and then rolled ±24° about that forward axis, giving
	/// two planes that lean into a ridge. Ridge height is random between 1.1 and 2.1 but only
	/// raises the slabs by 36% of it; for example, 1.5 lifts them 0.54 above height.
	/// </summary>
	private void CreatePitchedInfillRoof(Vector3 position, Vector3 roadDir, float width, float depth, float height, Transform parent, int seed, Color roofColor)
	{
		var dir = roadDir.normalized;
		var side = Vector3.Cross(Vector3.up, dir);
		var ridge = Mathf.Lerp(1.1f, 2.1f, Hash(seed, 59, 839));
		var slabScale = new Vector3(width * 0.58f, 0.22f, depth * 1.06f);
		var left = CreateLightPrimitive(PrimitiveType.Cube, $"InfillRoofL_{seed}", parent);
		left.name = $"InfillRoofL_{seed}";
		left.transform.position = position - side * (width * 0.16f) + new Vector3(0f, height + ridge * 0.36f, 0f);
		left.transform.rotation = Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(0f, 0f, 24f);
		left.transform.localScale = slabScale;
		left.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, roofColor);
		var right = CreateLightPrimitive(PrimitiveType.Cube, $"InfillRoofR_{seed}", parent);
		right.name = $"InfillRoofR_{seed}";
		right.transform.position = position + side * (width * 0.16f) + new Vector3(0f, height + ridge * 0.36f, 0f);
		right.transform.rotation = Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(0f, 0f, -24f);
		right.transform.localScale = slabScale;
		right.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, roofColor);
	}

	/// <summary>
	/// The forecourt centre sits at 0.68 × depth in front of the position with a 2.8 m long slab.
	/// For depth 8 that spans 4.04–6.84 m, starting just past the front face at 4 m; it is 5 cm
	/// thick and raised 3 cm.
	/// </summary>
	private void CreateInfillForecourt(Vector3 position, Vector3 roadDir, float width, float depth, Transform parent, int seed)
	{
		var dir = roadDir.normalized;
		var court = CreateLightPrimitive(PrimitiveType.Cube, $"InfillForecourt_{seed}", parent);
		court.name = $"InfillForecourt_{seed}";
		court.transform.position = position + dir * (depth * 0.68f) + new Vector3(0f, 0.03f, 0f);
		court.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
		court.transform.localScale = new Vector3(width * 0.88f, 0.05f, 2.8f);
		court.GetComponent<MeshRenderer>().material = CloneMat(matSidewalk, new Color(0.6f, 0.58f, 0.54f));
	}

	/// <summary>
	/// About the first hash cutoff: values under 0.35 add no driveway. A second hash picks the left
	/// or right side, and the strip is as wide as its sideways offset, so it covers 0.11–0.33 of
	/// the width from the centre.
	/// </summary>
	private void CreateInfillDriveway(Vector3 position, Vector3 roadDir, float width, float depth, Transform parent, int seed)
	{
		if (Hash(seed, 67, 1301) < 0.35f) return;
		var dir = roadDir.normalized;
		var side = Vector3.Cross(Vector3.up, dir);
		var tracks = Hash(seed, 71, 1307) > 0.5f ? 1 : -1;
		var drive = CreateLightPrimitive(PrimitiveType.Cube, $"InfillDriveway_{seed}", parent);
		drive.name = $"InfillDriveway_{seed}";
		drive.transform.position = position + dir * (depth * 0.7f) + side * (width * 0.22f * tracks) + new Vector3(0f, 0.025f, 0f);
		drive.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
		drive.transform.localScale = new Vector3(width * 0.22f, 0.04f, 3.0f);
		drive.GetComponent<MeshRenderer>().material = CloneMat(matSidewalk, new Color(0.52f, 0.52f, 0.5f));
	}

	private void CreateSmallFrontYard(Vector3 position, Vector3 roadDir, float width, float depth, Transform parent, int seed)
	{
		var dir = roadDir.normalized;
		var yardCenter = position + dir * (depth * 0.62f);
		var grass = CreateLightPrimitive(PrimitiveType.Cube, $"InfillYard_{seed}", parent);
		grass.name = $"InfillYard_{seed}";
		grass.transform.position = yardCenter + new Vector3(0f, 0.02f, 0f);
		grass.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
		grass.transform.localScale = new Vector3(width * 0.72f, 0.04f, 2.2f);
		grass.GetComponent<MeshRenderer>().material = CloneMat(matPark, new Color(0.36f, 0.52f, 0.24f));
		// The shrub is a flattened sphere: 0.8 tall and centred 0.55 up, so its bottom sits 0.15
		// above the yard centre.
		if (Hash(seed, 61, 853) > 0.38f)
		{
			var shrub = CreateLightPrimitive(PrimitiveType.Sphere, $"InfillYardShrub_{seed}", parent);
			shrub.name = $"InfillYardShrub_{seed}";
			shrub.transform.position = yardCenter + new Vector3(0f, 0.55f, 0f);
			shrub.transform.localScale = new Vector3(1f, 0.8f, 1f);
			shrub.GetComponent<MeshRenderer>().material = CloneMat(matPark, new Color(0.32f, 0.48f, 0.2f));
		}
	}

	/// <summary>
	/// A closing vertex that repeats the first within 0.1 m is dropped so the wraparound edge isn't
	/// counted twice. Footprints with fewer than three distinct corners, or buildings under 2.5 m,
	/// get no detail. Kinds outside the three lists still get windows, because only industrial
	/// suppresses them, but no trim, steps or canopy.
	/// </summary>
	private void CreateBuildingFacadeDetails(OSMWay building, List<Vector3> footprint, float baseHeight, float height, Color wallColor, Color roofColor, Transform parent)
	{
		int vertexCount = footprint.Count;
		if (vertexCount > 1 && Vector3.Distance(footprint[0], footprint[vertexCount - 1]) < 0.1f)
			vertexCount--;
		if (vertexCount < 3 || height < 2.5f) return;
		string buildingKind = GetBuildingKind(building);
		bool residential = buildingKind == "house" || buildingKind == "detached" || buildingKind == "semidetached_house" ||
		                   buildingKind == "terrace" || buildingKind == "residential" || buildingKind == "apartments";
		bool commercial = buildingKind == "commercial" || buildingKind == "office" || buildingKind == "retail" ||
		                  buildingKind == "supermarket";
		bool industrial = buildingKind == "industrial" || buildingKind == "warehouse" || buildingKind == "garage" || buildingKind == "garages";
		var plinthHeight = residential ? 0.26f : 0.4f;
		var plinthColor = Color.Lerp(wallColor, new Color(0.28f, 0.28f, 0.28f), 0.35f);
		var trimColor = Color.Lerp(wallColor, Color.white, 0.24f);
		var glassColor = commercial ? new Color(0.58f, 0.72f, 0.8f) : new Color(0.66f, 0.73f, 0.77f);
		// The plinth is laid once for the whole footprint before the edge loop, with its own
		// shorter minimum edge length of 1.8 m.
		CreateFacadePlinth(building, footprint, baseHeight, plinthHeight, plinthColor, parent);
		for (int i = 0; i < vertexCount; i++)
		{
			var start = footprint[i];
			var delta = footprint[(i + 1) % vertexCount] - start;
			float length = delta.magnitude;
			// Edges under 2.2 m are skipped, which also keeps the 0.8 m corner margin in
			// CreateFacadeWindows a valid range.
			if (length < 2.2f) continue;
			var dir = delta / length;
			var outward = GetOutwardNormalForEdge(footprint, i);
			int maxFloors = commercial ? 8 : residential ? 4 : 3;
			maxFloors = Mathf.Min(maxFloors, MaxBuildingFloors);
			// Example: residential at height 10 gives round(3.33) = 3 bands; commercial at 30
			// gives round(8.82) = 9, capped to 8 and then to MaxBuildingFloors.
			int floorBand = Mathf.Clamp(Mathf.RoundToInt(height / (commercial ? 3.4f : residential ? 3.0f : 4.2f)), 1, maxFloors);
			if (!industrial)
				CreateFacadeWindows(building, i, start, dir, outward, length, baseHeight, height, floorBand, glassColor, parent, commercial, residential);
			if (commercial || residential)
			{
				if (length > 4.5f)
				{
					CreateFacadeTrimBand(building, i, start, dir, outward, length, baseHeight + height, trimColor, parent);
				}
			}
		}
		if (commercial)
		{
			CreateBuildingEntranceCanopy(building, footprint, baseHeight, trimColor, glassColor, parent);
		}
		else if (residential)
		{
			CreateResidentialEntrySteps(building, footprint, baseHeight, parent);
		}
		if ((commercial || residential) && height > 9f)
		{
			CreateVerticalCornerPilasters(building, footprint, baseHeight, height, trimColor, parent);
		}
	}

	private Material CreateBuildingWallMaterial(string buildingKind, Color wallColor)
	{
		// Kinds not listed fall back to the residential facade, and churches and schools share
		// brick.
		Material facadeMat = buildingKind switch
		{
			"industrial" or "warehouse" or "garage" or "garages" => matFacadeIndustrial,
			"commercial" or "office" or "retail" or "supermarket" => matFacadeCommercial,
			"house" or "detached" or "semidetached_house" or "terrace" or "residential" or "apartments" => matFacadeResidential,
			"school" or "university" or "church" or "cathedral" => matBrick,
			_ => matFacadeResidential
		};
		// An unassigned material slot falls back to matBuilding before the tinted material is
		// fetched.
		var mat = GetCachedMaterial(facadeMat != null ? facadeMat : matBuilding, wallColor);
		SetDoubleSided(mat);
		return mat;
	}

	private Material CreateRoofMaterial(string buildingKind, Color roofColor)
	{
		// Only pitched-roof house kinds and churches get tile, so apartments and residential
		// blocks receive the flat roof material.
		Material roofMat = buildingKind == "house" || buildingKind == "detached" || buildingKind == "semidetached_house"
		                   || buildingKind == "terrace" || buildingKind == "church" || buildingKind == "cathedral" ? matRoofTile : matRoofFlat;
		var mat = GetCachedMaterial(roofMat != null ? roofMat : matBuilding, roofColor);
		SetDoubleSided(mat);
		return mat;
	}

	/// <summary>
	/// Setting the cull property to 0 (CullMode.Off) renders both faces, and only properties the
	/// shader declares are touched.
	/// </summary>
	private static void SetDoubleSided(Material mat)
	{
		if (mat.HasProperty("_Cull"))
			mat.SetFloat("_Cull", 0f);
		if (mat.HasProperty("_CullMode"))
			mat.SetFloat("_CullMode", 0f);
	}

	private void CreateFacadePlinth(
		OSMWay building,
		List<Vector3> footprint,
		float baseHeight,
		float plinthHeight,
		Color color,
		Transform parent)
	{
		int vertexCount = footprint.Count;
		if (vertexCount > 1 && Vector3.Distance(footprint[0], footprint[vertexCount - 1]) < 0.1f)
			vertexCount--;

		for (int i = 0; i < vertexCount; i++)
		{
			var start = footprint[i];
			var end = footprint[(i + 1) % vertexCount];
			var delta = end - start;
			float length = delta.magnitude;
			if (length < 1.8f) continue;

			var dir = delta / length;
			var outward = GetOutwardNormalForEdge(footprint, i);
			var plinth = CreateLightPrimitive(PrimitiveType.Cube, $"BuildingPlinth_{building.Id}_{i}", parent);
			plinth.name = $"BuildingPlinth_{building.Id}_{i}";
			// The plinth centre is the edge midpoint pushed 6 cm outward and lifted half the
			// plinth height above the base, so it stands on baseHeight; the extra 4 cm of length
			// helps close corner gaps.
			plinth.transform.position = (start + end) * 0.5f + outward * 0.06f + Vector3.up * (baseHeight + plinthHeight * 0.5f);
			plinth.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
			plinth.transform.localScale = new Vector3(0.12f, plinthHeight, length + 0.04f);
			plinth.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, color);
		}
	}

	/// <summary>
	/// Example: residential edge 9 m, height 9, 3 floors gives floorStep 3 and windowHeight
	/// clamp(1.2) = 1.1. Bays = floor(4.09) = 4 with bayStep 1.8, giving offsets 1.8, 3.6, 5.4 and
	/// 7.2 ± 0.18, and window width clamp(9 / 5.2 × 0.42) ≈ 0.73.
	/// </summary>
	private void CreateFacadeWindows(
		OSMWay building,
		int edgeIndex,
		Vector3 start,
		Vector3 dir,
		Vector3 outward,
		float length,
		float baseHeight,
		float height,
		int floors,
		Color glassColor,
		Transform parent,
		bool commercial,
		bool residential)
	{
		float inset = commercial ? 0.95f : 1.05f;
		float floorStep = height / floors;
		float windowHeight = commercial ? Mathf.Clamp(floorStep * 0.52f, 0.85f, 1.5f) : Mathf.Clamp(floorStep * 0.4f, 0.65f, 1.1f);
		int bays = Mathf.Clamp(Mathf.FloorToInt(length / (commercial ? 2.7f : 2.2f)), 1, commercial ? 9 : 6);
		float bayStep = length / (bays + 1);

		for (int floor = 0; floor < floors; floor++)
		{
			float y = baseHeight + inset + floor * floorStep;
			// Floors whose window would reach within 0.35 m of the roofline are dropped. In the
			// example, the top floor at 7.05 + 1.1 = 8.15 stays under 8.65.
			if (y + windowHeight > baseHeight + height - 0.35f) continue;

			for (int bay = 0; bay < bays; bay++)
			{
				float offset = bayStep * (bay + 1);
				float jitter = Mathf.Lerp(-0.18f, 0.18f, Hash((int)building.Id, edgeIndex * 101 + floor * 17 + bay * 13, 911));
				offset += jitter;
				// Keeps every window at least 0.8 m from either corner after jitter.
				offset = Mathf.Clamp(offset, 0.8f, length - 0.8f);
				var windowPos = start + dir * offset + outward * 0.08f + Vector3.up * (y + windowHeight * 0.5f);
				var window = CreateLightPrimitive(PrimitiveType.Cube, $"BuildingWindow_{building.Id}_{edgeIndex}_{floor}_{bay}", parent);
				window.name = $"BuildingWindow_{building.Id}_{edgeIndex}_{floor}_{bay}";
				window.transform.position = windowPos;
				window.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
				float windowWidth = commercial ? Mathf.Clamp(length / (bays + 0.8f) * 0.52f, 0.8f, 1.7f) : Mathf.Clamp(length / (bays + 1.2f) * 0.42f, 0.48f, 1.0f);
				window.transform.localScale = new Vector3(0.08f, windowHeight, windowWidth);
				window.GetComponent<MeshRenderer>().material = CloneMat(matGlass, Color.Lerp(glassColor, Color.white, commercial ? 0.12f : 0.06f));

				// The shutter check hashes only the building and bay, not the edge, so a given bay
				// index gets the same decision on every ground-floor edge.
				if (residential && floor == 0 && Hash((int)building.Id, bay, 919) > 0.52f)
				{
					CreateWindowShutter(windowPos, dir, outward, window.transform.localScale.y, window.transform.localScale.z, parent, building.Id, edgeIndex, bay);
				}
			}
		}
	}

	/// <summary>
	/// Adds two shutters, for side −1 and +1, each offset 32% of the window width along the edge
	/// and 18% of it wide, sitting 2 cm in front of the glass. A 0.73 m window gets shutters 0.13 m
	/// wide centred 0.23 m out.
	/// </summary>
	private void CreateWindowShutter(Vector3 windowPos, Vector3 dir, Vector3 outward, float height, float width, Transform parent, long buildingId, int edgeIndex, int bay)
	{
		var shutterColor = new Color(0.46f, 0.38f, 0.28f);
		float pan = width * 0.32f;
		for (int side = -1; side <= 1; side += 2)
		{
			var shutter = CreateLightPrimitive(PrimitiveType.Cube, $"WindowShutter_{buildingId}_{edgeIndex}_{bay}_{side}", parent);
			shutter.name = $"WindowShutter_{buildingId}_{edgeIndex}_{bay}_{side}";
			shutter.transform.position = windowPos + dir * pan * side + outward * 0.02f;
			shutter.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
			shutter.transform.localScale = new Vector3(0.05f, height * 0.92f, width * 0.18f);
			shutter.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, shutterColor);
		}
	}

	private void CreateFacadeTrimBand(
		OSMWay building,
		int edgeIndex,
		Vector3 start,
		Vector3 dir,
		Vector3 outward,
		float length,
		float topY,
		Color trimColor,
		Transform parent)
	{
		var band = CreateLightPrimitive(PrimitiveType.Cube, $"BuildingTrim_{building.Id}_{edgeIndex}", parent);
		band.name = $"BuildingTrim_{building.Id}_{edgeIndex}";
		// The band is centred on the edge, 8 cm outward and 0.28 m below topY, and runs 8 cm
		// longer than the edge.
		band.transform.position = start + dir * (length * 0.5f) + outward * 0.08f + Vector3.up * (topY - 0.28f);
		band.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
		band.transform.localScale = new Vector3(0.08f, 0.18f, length + 0.08f);
		band.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, trimColor);
	}

	private void CreateBuildingEntranceCanopy(OSMWay building, List<Vector3> footprint, float baseHeight, Color trimColor, Color glassColor, Transform parent)
	{
		// A negative index means no usable edge, and edges under 5 m get no entrance. Example: a
		// 12 m longest edge gives a canopy clamp(4.08) = 4.08 m long, 1 m out from the wall and
		// 2.7 m up.
		if (GetLongestEdgeIndex(footprint, out float longest, out Vector3 start, out Vector3 dir, out Vector3 outward) < 0 || longest < 5f) return;
		var center = start + dir * (longest * 0.5f);
		var canopy = CreateLightPrimitive(PrimitiveType.Cube, $"EntranceCanopy_{building.Id}", parent);
		canopy.name = $"EntranceCanopy_{building.Id}";
		canopy.transform.position = center + outward * 1.0f + Vector3.up * (baseHeight + 2.7f);
		canopy.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
		canopy.transform.localScale = new Vector3(0.16f, 0.18f, Mathf.Clamp(longest * 0.34f, 2.2f, 5.5f));
		canopy.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, trimColor);

		var doors = CreateLightPrimitive(PrimitiveType.Cube, $"EntranceDoors_{building.Id}", parent);
		doors.name = $"EntranceDoors_{building.Id}";
		// Doors are 2.2 tall and centred at 1.18, so their bottom sits 8 cm above the base.
		doors.transform.position = center + outward * 0.08f + Vector3.up * (baseHeight + 1.18f);
		doors.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
		doors.transform.localScale = new Vector3(0.08f, 2.2f, 1.45f);
		doors.GetComponent<MeshRenderer>().material = CloneMat(matGlass, glassColor);
	}

	private void CreateResidentialEntrySteps(OSMWay building, List<Vector3> footprint, float baseHeight, Transform parent)
	{
		// Needs a longest edge of at least 3.2 m. Two treads follow, the second 0.38 m further out
		// and 0.09 m higher, each as wide as 18% of the edge clamped to 0.9–1.6 m; a 6 m edge
		// gives 1.08 m.
		if (GetLongestEdgeIndex(footprint, out float longest, out Vector3 start, out Vector3 dir, out Vector3 outward) < 0 || longest < 3.2f) return;
		var center = start + dir * (longest * 0.5f);
		var stepColor = new Color(0.56f, 0.54f, 0.5f);
		for (int i = 0; i < 2; i++)
		{
			var step = CreateLightPrimitive(PrimitiveType.Cube, $"EntryStep_{building.Id}_{i}", parent);
			step.name = $"EntryStep_{building.Id}_{i}";
			step.transform.position = center + outward * (0.55f + i * 0.38f) + Vector3.up * (baseHeight + 0.06f + i * 0.09f);
			step.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
			step.transform.localScale = new Vector3(0.18f, 0.12f, Mathf.Clamp(longest * 0.18f, 0.9f, 1.6f));
			step.GetComponent<MeshRenderer>().material = CloneMat(matBuilding, stepColor);
		}
	}
}
