using UnityEngine;

/// <summary>
/// Added to MapRoot by Bootstrap; nothing in the game uses it, so its purpose cannot be inferred and it is empty.
/// </summary>
public class TerrainSectorBuilder : MonoBehaviour
{
}
