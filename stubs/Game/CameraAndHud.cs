// Stand-in for the game's camera (MainCamera, MainCameraMovement, GodCam), its HUD (GUIManager, player-name template, stamina bar), language and Zorro.Core's Singleton.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() => Instance = (T)this;
    }
}

public sealed class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }
}

public sealed class MainCameraMovement : Singleton<MainCameraMovement>
{
    private bool isGodCam;
    public GodCam godcam = new GodCam();

    // While the god camera is on, it flies the camera and sets its field of view.
    private void LateUpdate()
    {
        if (!isGodCam) return;
        godcam.Fly(transform);
        godcam.DoFOV(transform, MainCamera.instance);
    }
}

public sealed class GodCam
{
    public Vector2 lookData;
    public float targetFov = 70f;
    public float force = 10f;
    public float drag = 5f;
    public float lookSens = 10f;
    public float lookDrag = 10f;
    private Vector3 _velocity;

    // W/A/S/D/Space/LeftControl push the camera at force, slowed by drag; the mouse turns lookData, which sets the rotation.
    public void Fly(Transform transform)
    {
        float dt = Time.unscaledDeltaTime;
        Vector3 push = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) push += transform.forward;
        if (Input.GetKey(KeyCode.S)) push -= transform.forward;
        if (Input.GetKey(KeyCode.D)) push += transform.right;
        if (Input.GetKey(KeyCode.A)) push -= transform.right;
        if (Input.GetKey(KeyCode.Space)) push += Vector3.up;
        if (Input.GetKey(KeyCode.LeftControl)) push -= Vector3.up;
        _velocity += push.normalized * force * dt;
        _velocity = Vector3.Lerp(_velocity, Vector3.zero, drag * dt);
        transform.position += _velocity * dt;

        lookData += new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")) * lookSens * 0.05f;
        Quaternion target = Quaternion.LookRotation(HelperFunctions.LookToDirection(new Vector3(lookData.x, lookData.y, 0f), Vector3.forward));
        transform.rotation = Quaternion.Slerp(transform.rotation, target, lookDrag * dt * 5f);
    }

    // Eases the camera's field of view toward targetFov.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoFOV(Transform transform, MainCamera cam)
    {
        cam.cam.fieldOfView = Mathf.Lerp(cam.cam.fieldOfView, targetFov, Time.deltaTime * 5f);
    }
}

public static class HelperFunctions
{
    // Yaw (x) and pitch (y, up positive) in degrees to a direction.
    public static Vector3 LookToDirection(Vector3 look, Vector3 forward) => Quaternion.Euler(-look.y, look.x, 0f) * forward;
}

public static class LocalizedText
{
    public enum Language
    {
        English,
        French,
        Italian,
        German,
        SpanishSpain,
        SpanishLatam,
        BRPortuguese,
        Russian,
        Ukrainian,
        SimplifiedChinese,
        TraditionalChinese,
        Japanese,
        Korean,
        Polish,
        Turkish,
    }

    /// <summary>
    /// The language is fixed at English in this stub and nothing here changes it, whereas the game
    /// follows the player's language setting.
    /// </summary>
    public static Language CURRENT_LANGUAGE = Language.English;
}

public sealed class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public UIPlayerNames playerNames;
    public RectTransform binocularOverlay;
    public RectTransform boardingPass;
    public RectTransform ui_rope;
    public GameObject emoteWheel;
    public RectTransform backpackWheel;
    public GameObject interactName;
    public GameObject interactPromptPrimary;
    public GameObject interactPromptSecondary;
    public GameObject interactPromptHold;
    public GameObject interactPromptLunge;
    public RectTransform strugglePrompt;
    public TextMeshProUGUI itemPromptMain;
    public TextMeshProUGUI itemPromptScroll;
    public TextMeshProUGUI itemPromptSecondary;
    public TextMeshProUGUI itemPromptDrop;
    public TextMeshProUGUI itemPromptThrow;
    public GameObject throwGO;
    public GameObject dyingBarObject;
    public GameObject dyingBarMushrooms;
    public GameObject spectatingObject;
    public GameObject spectatingInputs;
    public GameObject heroObject;
    public GameObject heroCanvasObject;
    public GameObject reticleDefault;
    public GameObject reticleX;
    public GameObject reticleClimb;
    public GameObject reticleClimbJump;
    public GameObject reticleThrow;
    public GameObject reticleReach;
    public GameObject reticleGrasp;
    public GameObject reticleSpike;
    public GameObject reticleRope;
    public GameObject reticleClimbTry;
    public GameObject reticleVine;
    public GameObject reticleBoost;
    public GameObject reticleShoot;
    public GameObject reticleKick;
    public InventoryItemUI[] items;
    public InventoryItemUI backpack;
    public InventoryItemUI temporaryItem;
    public List<UI_UseItemProgressFriend> friendUseItemProgressList = new List<UI_UseItemProgressFriend>();
    public CanvasGroup staminaCanvasGroup;
    public CanvasGroup mushroomsCanvasGroup;

    private void Awake() => instance = this;

    private void Update()
    {
        UpdateItems();
        UpdateItemPrompts();
        UpdateDyingBar();
        UpdateSpectate();
    }

    // Shows the item slots.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateItems()
    {
        // In this stub, updating the items only switches every slot on; nothing fills a slot with
        // an item.
        foreach (InventoryItemUI item in items) item.gameObject.SetActive(true);
    }

    // Shows the prompts of the held item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateItemPrompts()
    {
        itemPromptMain.gameObject.SetActive(true);
        itemPromptSecondary.gameObject.SetActive(true);
    }

    // Shows the dying bar while the local player is dead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDyingBar()
    {
        dyingBarObject.SetActive(LocalDead);
    }

    // Shows the spectating objects while the local player is dead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpectate()
    {
        spectatingObject.SetActive(LocalDead);
        spectatingInputs.SetActive(LocalDead);
    }

    private static bool LocalDead => Character.localCharacter != null && Character.localCharacter.data.dead;
}

public sealed class UIPlayerNames : MonoBehaviour
{
    public PlayerName[] playerNameText;
    public Sprite[] audioSprites;
    public Sprite mutedAudioSprite;
    public float audioImageTimeoutMax = 0.5f;
}

public sealed class PlayerName : MonoBehaviour
{
    public TextMeshProUGUI text;
    public Image audioImage;
    public GameObject hostStar;
}

/// <summary>
/// The inventory slot has no members in this stub, so it draws nothing of its own.
/// </summary>
public sealed class InventoryItemUI : MonoBehaviour
{
}

public sealed class UI_UseItemProgressFriend : MonoBehaviour
{
}

public sealed class StaminaBar : MonoBehaviour
{
    public float stamina = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // The stamina bar in this stub only clamps its own value to 0..1; it neither reads a
        // character's stamina nor draws anything.
        stamina = Mathf.Clamp01(stamina);
    }
}
