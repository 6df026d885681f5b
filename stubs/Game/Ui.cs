// Stand-in for the game's own assembly: the game object, environment clock, localization and the HUD pieces (messages, damage text, minimap, text viewer, inventory GUI, audio manager).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public void Start() { }
    /// <summary>
    /// The drop argument is ignored and the count is just a random value from amountMin to
    /// amountMax inclusive, with no scaling by world settings as in the game.
    /// </summary>
    public int ScaleDrops(GameObject drop, int amountMin, int amountMax) => Random.Range(amountMin, amountMax + 1);
    // A player object at the point, made the local player.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = spawnPoint;
        Player player = go.AddComponent<Player>();
        player.SetLocalPlayer();
        player.OnSpawned();
        return player;
    }
}

// The day cycle comes from the world clock; the day fraction 0.25..0.75 is day.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public string m_forceEnv = "Clear";
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public float GetDayFraction()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        return (float)(time % m_dayLengthSec / m_dayLengthSec);
    }
    public static bool IsDay() { float f = instance != null ? instance.GetDayFraction() : 0.5f; return f >= 0.25f && f <= 0.75f; }
    public static bool IsNight() => !IsDay();
    public static bool IsDaylight() => IsDay();
    /// <summary>
    /// Checks the names against the fixed m_forceEnv string only, with no changing weather
    /// environment behind it.
    /// </summary>
    public bool IsEnvironment(List<string> names) => names.Contains(m_forceEnv);
}

// Words are keyed without "$"; $tokens of letters, digits and _ are replaced, unknown ones stay.
public class Localization
{
    public static Localization instance { get; } = new Localization();
    static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    public string m_language = "English";

    public void SetupLanguage(string language) => m_language = language;
    public void AddWord(string key, string value) => m_words[key] = value;
    public string Localize(string text) => text == null ? null : s_token.Replace(text, m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static string LastMessage;
    static MessageHud s_instance;
    public static MessageHud instance => s_instance != null ? s_instance : (s_instance = new GameObject("MessageHud").AddComponent<MessageHud>());
    void Awake() => s_instance = this;
    /// <summary>
    /// Only stores the localized text in LastMessage and draws nothing on screen; type, amount and
    /// icon are ignored, while the game's HUD displays the message.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => LastMessage = Localization.instance.Localize(text);
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }
    public static string LastText;
    static DamageText s_instance;
    public static DamageText instance => s_instance != null ? s_instance : (s_instance = new GameObject("DamageText").AddComponent<DamageText>());
    void Awake() => s_instance = this;
    /// <summary>
    /// Only stores the text in LastText and draws nothing; type, position and the player flag are
    /// ignored, while the game's version spawns floating damage text.
    /// </summary>
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) => LastText = text;
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) => ShowText(type, pos, Mathf.Ceil(dmg).ToString(), player);
}

public class InventoryGui : MonoBehaviour
{
    static InventoryGui s_instance;
    public static InventoryGui instance => s_instance != null ? s_instance : (s_instance = new GameObject("InventoryGui").AddComponent<InventoryGui>());
    public Container m_currentContainer;
    public Recipe m_craftRecipe;
    void Awake() => s_instance = this;
    /// <summary>
    /// Only remembers the container; activeGroup is ignored and no inventory screen is opened,
    /// unlike the game's inventory GUI.
    /// </summary>
    public void Show(Container container, int activeGroup = 1) => m_currentContainer = container;
    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.m_inUse = false;
        m_currentContainer = null;
    }
    // Crafting the selected recipe, if enabled: its resources are taken and its item is added.
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null || !m_craftRecipe.m_enabled || !player.HaveRequirements(m_craftRecipe.m_resources)) return;
        player.ConsumeResources(m_craftRecipe.m_resources);
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
        public Transform m_uiElement;
    }
    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => UpdatePins();
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        UpdatePins();
        return pin;
    }
    // Each pin gets its UI element (an image of its icon) once.
    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement != null) continue;
            GameObject ui = new GameObject(pin.m_name);
            ui.transform.SetParent(transform);
            ui.AddComponent<Image>().sprite = pin.m_icon;
            pin.m_uiElement = ui.transform;
        }
    }
}

public class TextViewer : MonoBehaviour
{
    public enum Style { Rune, Intro, Raven }
    public static TextViewer instance;
    public static readonly int s_visibleID = Animator.StringToHash("visible");
    public Text m_topic, m_text, m_runeText;
    public Animator m_animator;
    public bool m_autoHide;
    public Vector3 m_openPlayerPos;
    public float m_showTime;

    void Awake()
    {
        instance = this;
        if (m_animator == null) m_animator = gameObject.AddComponent<Animator>();
        if (m_topic == null) m_topic = gameObject.AddComponent<Text>();
        if (m_text == null) m_text = gameObject.AddComponent<Text>();
        if (m_runeText == null) m_runeText = gameObject.AddComponent<Text>();
    }
    public void ShowText(Style style, string topic, string textId, bool autoHide)
    {
        m_topic.text = Localization.instance.Localize(topic);
        m_text.text = Localization.instance.Localize(textId);
        m_runeText.text = style == Style.Rune ? m_text.text : "";
        m_animator.SetBool(s_visibleID, true);
        m_autoHide = autoHide;
        if (autoHide && Player.m_localPlayer != null) m_openPlayerPos = Player.m_localPlayer.transform.position;
        m_showTime = 0f;
    }
    public bool IsVisible() => m_animator.GetBool(s_visibleID);
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    // The game's master mixer, with its SFX group.
    void Awake()
    {
        instance = this;
        if (m_masterMixer == null) { m_masterMixer = new AudioMixer { name = "Master" }; m_masterMixer.AddGroup("SFX"); }
    }
    void OnDestroy() { if (instance == this) instance = null; }
}
