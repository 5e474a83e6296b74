using UnityEngine;

/// <summary>Configurable settings for temporary platform vapor.</summary>
[System.Serializable]
public class PlatformSteamSettings
{
    /// <summary>
    /// Texture and material are optional; the color alpha and alpha both affect how visible the
    /// vapor is.
    /// </summary>
    public Texture2D texture;
    public Material material;
    public Color color = new Color(0.80f, 0.88f, 0.92f, 0.35f);
    [Range(0f, 1f)] public float alpha = 0.25f;
    [Min(0.01f)] public float lifetime = 0.55f;
    [Min(0f)] public float startSpeed = 0.06f;
    [Min(0f)] public float startSize = 0.18f;
    [Min(0f)] public float emissionRate = 8f;
    [Min(0f)] public float riseSpeed = 0.08f;
}

/// <summary>Configurable settings for platform spears.</summary>
[System.Serializable]
public class PlatformSpearSettings
{
    /// <summary>
    /// Minimum 2 keeps the horizontal hitbox at least twice its base width.
    /// </summary>
    [Min(2f)] public float horizontalHitboxMultiplier = 2f;
    [Min(0f)] public float preparationTime = 0.75f;
    [Min(0.01f)] public float launchSpeed = 12f;
    [Min(0f)] public float travelDistance = 20f;
    /// <summary>
    /// When set, the spear returns to its origin after travelling instead of staying at its end
    /// point.
    /// </summary>
    public bool teleportToOrigin = true;
}

/// <summary>How a platform fires its spear on its own; None starts no pattern.</summary>
public enum PlatformSpearPattern
{
    None,
    Repeating
}
