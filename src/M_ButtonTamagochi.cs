/*
 * Turns a scene object into a button the player presses to trigger a pet care action or a step in
 * the sleep or feeding mini-game. The type field chooses both the prompt text and which owner
 * handles the press. The Bind methods let a mini-game attach this button at runtime. Interact
 * always checks CanInteract first. Mini-game buttons defer to their owner, while care buttons talk
 * to a PetController that is looked up lazily and cached.
 */
using UnityEngine;

public class M_ButtonTamagochi : MonoBehaviour
{
    public enum ButtonType
    {
        Eat,
        Play,
        Sleep,
        TurnLight,
        FoodBowl,
        FoodTarget
    }

    public ButtonType type;
    [SerializeField] private PetController petController;
    [SerializeField] private S_PetSleepMiniGame lightMiniGame;
    [SerializeField] private S_PetFeedMiniGame foodMiniGame;

    /// <summary>
    /// Used by the feeding mini-game to attach this button: target true makes it the FoodTarget,
    /// false the FoodBowl, and either replaces any type set in the Inspector.
    /// </summary>
    public void BindFoodMiniGame(S_PetFeedMiniGame owner, bool target)
    {
        foodMiniGame = owner;
        type = target ? ButtonType.FoodTarget : ButtonType.FoodBowl;
    }


    public void BindLightMiniGame(S_PetSleepMiniGame owner)
    {
        lightMiniGame = owner;
        type = ButtonType.TurnLight;
    }

    public string InteractionPrompt
    {
        get
        {
            switch (type)
            {
                case ButtonType.Eat: return "Press E to feed";
                case ButtonType.Play: return "Press E to play";
                case ButtonType.Sleep: return "Press E to sleep";
                case ButtonType.TurnLight: return "Press E to turn off the lights";
                case ButtonType.FoodBowl: return "Press E to pick up the food";
                case ButtonType.FoodTarget: return "Press E to feed your pet";
                default: return "";
            }
        }
    }

    /// <summary>
    /// Mini-game buttons defer to their owner's check. Care buttons require a controller that is
    /// enabled, unpaused, running at a speed above zero, initialized and in the Waiting state.
    /// Outside play mode this is always false.
    /// </summary>
    public bool CanInteract
    {
        get
        {
            if (type == ButtonType.TurnLight)
            {
                return Application.isPlaying &&
                       isActiveAndEnabled &&
                       lightMiniGame != null &&
                       lightMiniGame.CanUseSwitch(this);
            }

            if (type == ButtonType.FoodBowl || type == ButtonType.FoodTarget)
            {
                return Application.isPlaying &&
                       isActiveAndEnabled &&
                       foodMiniGame != null &&
                       foodMiniGame.CanInteract(this);
            }

            PetController controller = ResolveController();
            return Application.isPlaying &&
                   isActiveAndEnabled &&
                   controller != null &&
                   controller.isActiveAndEnabled &&
                   !controller.Paused &&
                   controller.SimulationSpeed > 0f &&
                   controller.Logic != null &&
                   controller.Logic.IsInitialized &&
                   controller.Logic.CurrentState == PetLogic.State.Waiting;
        }
    }

   public bool Interact()
{
    // Checking CanInteract first also fills petController through ResolveController, and the care
    // cases below rely on that field without a null check.
    if (!CanInteract) return false;

    switch (type)
    {
        case ButtonType.Eat:
            return petController.TryCareAction(PetLogic.CareAction.Feed);

        case ButtonType.Play:
            return petController.TryCareAction(PetLogic.CareAction.Play);

        case ButtonType.Sleep:
            return petController.TryCareAction(PetLogic.CareAction.Sleep);

        case ButtonType.TurnLight:
            return lightMiniGame.TryTurnOff(this);

        case ButtonType.FoodBowl:
        case ButtonType.FoodTarget:
            return foodMiniGame.TryInteract(this);

        default:
            return false;
    }
}

    /// <summary>
    /// Takes the Inspector reference if set, then PetController.instance, then a scene search, and
    /// caches the result. If none is found it stays null, so the next call searches again.
    /// </summary>
    private PetController ResolveController()
    {
        if (petController == null)
        {
            petController = PetController.instance != null
                ? PetController.instance
                : FindFirstObjectByType<PetController>();
        }

        return petController;
    }
}
