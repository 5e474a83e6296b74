/*
 * Loads the configured scene, replacing the current one, when Space is pressed through the Input
 * System. isLoading stops later presses from starting a second load.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public sealed class S_LoadSceneOnSpace : MonoBehaviour
{
    [SerializeField] private string sceneName = "Escena Demo";
    private bool isLoading;

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (isLoading || keyboard == null || !keyboard.spaceKey.wasPressedThisFrame) return;

        // A scene missing from the build list only logs an error and leaves isLoading false, so a
        // later press tries again.
        if (!Application.CanStreamedLevelBeLoaded(sceneName))
        {
            Debug.LogError($"No se puede cargar '{sceneName}'. Añade la escena a la lista de escenas del Build Profile y actívala.", this);
            return;
        }

        isLoading = true;
        SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
    }
}
