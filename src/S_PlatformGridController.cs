/*
 * Builds a rows-by-columns matrix of prefab copies under a named child container and answers
 * lookups by row and column. Regenerate clears that container and lays tiles out on the local X/Z
 * plane row by row, so each list index equals row * columns + column; GetPlatform, GetRow and
 * GetColumn depend on that order. In the editor, ticking generateTiles regenerates from
 * OnValidate. At play start, Awake either regenerates or, when generateOnPlay is off, refills the
 * list from the container's saved children. A static Instance is set in Awake and, during play, in
 * OnEnable.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Generates and controls a rows-by-columns matrix of predefined platform tiles.
/// Editor regeneration creates serialized tile children that play in built games.
/// </summary>
[ExecuteAlways]
public class S_PlatformGridController : MonoBehaviour
{
    [Header("Grid size")]
    [SerializeField, Min(0)] private int rows = 3;
    [SerializeField, Min(0)] private int columns = 3;

    [Header("Layout")]
    [SerializeField, Min(0f)] private float columnSpacing = 2f;
    [SerializeField, Min(0f)] private float rowSpacing = 2f;
    [SerializeField] private bool centerGrid = true;

    [Header("Platform prefab")]
    [SerializeField] private GameObject platformPrefab;

    [Header("Generation")]
    [SerializeField] private bool generateTiles;
    [SerializeField] private bool generateOnPlay = true;
    [SerializeField] private string generatedContainerName = "Generated Platforms";

    /// <summary>
    /// Kept in serialized scene data so the editor-built list survives saving; Regenerate and
    /// RebuildGeneratedPlatformCache clear and refill it.
    /// </summary>
    [SerializeField, HideInInspector] private List<GameObject> generatedPlatforms = new();

    private Transform generatedContainer;
    /// <summary>
    /// Re-entry guard for Regenerate, reset in its finally block so an exception cannot leave it
    /// stuck on.
    /// </summary>
    private bool isRegenerating;

    public static S_PlatformGridController Instance { get; private set; }
    public int Rows => rows;
    public int Columns => columns;
    public GameObject PlatformPrefab => platformPrefab;
    public int PlatformCount => generatedPlatforms.Count;

    private void Awake()
    {
        Instance = this;

        if (Application.isPlaying && generateOnPlay)
        {
            Regenerate();
        }
        else if (Application.isPlaying)
        {
            RebuildGeneratedPlatformCache();
        }
    }

    private void OnEnable()
    {
        if (Application.isPlaying)
        {
            Instance = this;
        }
    }

    private void OnDisable()
    {
        // Clears the slot only if this component still holds it, so disabling another copy does
        // not wipe a newer Instance.
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }

    private void OnValidate()
    {
        // Clamps sizes and spacings so negative values never reach Regenerate's loops or offset
        // math.
        rows = Mathf.Max(0, rows);
        columns = Mathf.Max(0, columns);
        columnSpacing = Mathf.Max(0f, columnSpacing);
        rowSpacing = Mathf.Max(0f, rowSpacing);

        if (!Application.isPlaying && generateTiles)
        {
            // generateTiles works as a one-shot button: it is reset first, so each tick triggers a
            // single regeneration.
            generateTiles = false;
            RequestRegenerate();
        }
    }

    private void RequestRegenerate()
    {
        Regenerate();
    }

    [ContextMenu("Regenerate grid")]
    public void Regenerate()
    {
        if (isRegenerating)
        {
            return;
        }

        isRegenerating = true;

        try
        {
            // Clearing runs before the validity check, so a missing prefab or a zero size leaves
            // no tiles and an empty list.
            ClearGeneratedPlatforms();

            if (platformPrefab == null || rows == 0 || columns == 0)
            {
                if (platformPrefab == null)
                {
                    Debug.LogError($"{name} requiere una referencia platformPrefab para generar la matriz.", this);
                }

                return;
            }

            generatedContainer = CreateGeneratedContainer();
            generatedPlatforms.Clear();

            // Centers the grid on the controller: with 3 columns and spacing 2, xOffset is
            // (3-1)*2*0.5 = 2, giving X positions -2, 0 and 2. Without centering, tile (0,0) sits
            // at the origin and the grid grows along +X and +Z.
            float xOffset = centerGrid ? (columns - 1) * columnSpacing * 0.5f : 0f;
            float zOffset = centerGrid ? (rows - 1) * rowSpacing * 0.5f : 0f;

            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    Vector3 localPosition = new(
                        column * columnSpacing - xOffset,
                        0f,
                        row * rowSpacing - zOffset);

                    // A null result is still added, which keeps every later tile at its row-major
                    // index.
                    GameObject platform = CreatePlatform(localPosition, row, column);
                    generatedPlatforms.Add(platform);
                }
            }
        }
        finally
        {
            isRegenerating = false;
        }
    }

    public GameObject GetPlatform(int row, int column)
    {
        // A count mismatch replaces the list with the container's children in hierarchy order.
        if (generatedPlatforms.Count != rows * columns)
        {
            RebuildGeneratedPlatformCache();
        }

        if (row < 0 || row >= rows || column < 0 || column >= columns)
        {
            return null;
        }

        // For example, with 4 columns, row 2 column 1 maps to index 2*4+1 = 9.
        int index = row * columns + column;
        return index >= 0 && index < generatedPlatforms.Count ? generatedPlatforms[index] : null;
    }

    /// <summary>
    /// As an iterator, this checks bounds only when enumeration starts. Entries can be null when
    /// GetPlatform finds no tile.
    /// </summary>
    public IEnumerable<GameObject> GetRow(int row)
    {
        if (row < 0 || row >= rows)
        {
            yield break;
        }

        for (int column = 0; column < columns; column++)
        {
            yield return GetPlatform(row, column);
        }
    }

    public IEnumerable<GameObject> GetColumn(int column)
    {
        if (column < 0 || column >= columns)
        {
            yield break;
        }

        for (int row = 0; row < rows; row++)
        {
            yield return GetPlatform(row, column);
        }
    }

    private GameObject CreatePlatform(Vector3 localPosition, int row, int column)
    {
        // Parenting to the container keeps tiles inside the subtree that ClearGeneratedPlatforms
        // destroys.
        GameObject platform = Instantiate(platformPrefab, generatedContainer);

        if (platform == null)
        {
            return null;
        }

        platform.name = $"Platform_{row}_{column}";
        platform.transform.localPosition = localPosition;
        // Overrides the prefab root's own rotation and scale, so only the computed position varies
        // between tiles.
        platform.transform.localRotation = Quaternion.identity;
        platform.transform.localScale = Vector3.one;

        return platform;
    }

    private Transform CreateGeneratedContainer()
    {
        GameObject container = new(generatedContainerName);
        // Passing false keeps the new object's identity local transform, so the container sits at
        // the controller's origin.
        container.transform.SetParent(transform, false);
        return container.transform;
    }

    private void ClearGeneratedPlatforms()
    {
        Transform existingContainer = FindGeneratedContainer();

        if (existingContainer == null)
        {
            generatedPlatforms.Clear();
            return;
        }

        // Iterate in reverse so scene removal does not disturb indices.
        for (int index = existingContainer.childCount - 1; index >= 0; index--)
        {
            DestroyGeneratedObject(existingContainer.GetChild(index).gameObject);
        }

        // The container is destroyed after its children, so none of them stays behind.
        DestroyGeneratedObject(existingContainer.gameObject);
        generatedContainer = null;
        generatedPlatforms.Clear();
    }

    private static void DestroyGeneratedObject(GameObject target)
    {
        // Destroy is deferred and usable only in play mode, so edit mode needs DestroyImmediate.
        if (Application.isPlaying)
        {
            Destroy(target);
        }
        else
        {
            DestroyImmediate(target);
        }
    }

    private Transform FindGeneratedContainer()
    {
        // Unity's overloaded null check treats a destroyed container as null, which falls through
        // to a lookup by name among direct children.
        if (generatedContainer != null)
        {
            return generatedContainer;
        }

        generatedContainer = transform.Find(generatedContainerName);
        return generatedContainer;
    }

    /// <summary>
    /// Rebuilds the cache from the serialized children of the generated
    /// container, so a playable EXE can use the same matrix layout as the editor.
    /// </summary>
    private void RebuildGeneratedPlatformCache()
    {
        generatedPlatforms.Clear();

        Transform container = FindGeneratedContainer();

        if (container == null)
        {
            Debug.LogError(
                $"{name} no encuentra el contenedor '{generatedContainerName}'. " +
                "Genera los tiles en el editor y guarda la escena antes de entrar en Play Mode.",
                this);
            return;
        }

        // Hierarchy order matches creation order, which is row-major, unless the children were
        // reordered by hand.
        for (int index = 0; index < container.childCount; index++)
        {
            generatedPlatforms.Add(container.GetChild(index).gameObject);
        }

        int expectedTiles = rows * columns;

        // A mismatch is only logged. The partial list stays in place, and GetPlatform returns null
        // for indices past its end.
        if (generatedPlatforms.Count != expectedTiles)
        {
            Debug.LogError(
                $"{name} encontró {generatedPlatforms.Count} plataformas, pero la matriz requiere {expectedTiles}. " +
                "Regenera los tiles en el editor.",
                this);
        }
    }
}
