/*
 * Stand-in for the game's texts and windows: Localization, RuneStone, TextViewer with its TextMesh
 * Pro text components, InventoryGui and TextsDialog, with only the members that the plugin calls,
 * plus what the host side uses to open, select and read them.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text { get; set; }
        public Material fontSharedMaterial { get; set; }
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) { m_words[key] = text; }

    /// <summary>
    /// Replaces each $word token that has a word; others stay. Example: with "day" = "Day",
    /// "$day 5 $moon" gives "Day 5 $moon".
    /// </summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public class RuneStone : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    /// <summary>
    /// A plain use keeps the stone's text among the local player's known texts and shows it in the
    /// rune viewer; holding the key does nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player.m_localPlayer.AddKnownText(m_topic, m_text);
        TextViewer.instance.ShowText(TextViewer.Style.Rune, m_topic, m_text, true);
        return true;
    }
}

/// <summary>
/// The text window: a plain text and a rune text, each on a child game object, both showing the
/// same text while the window is open.
/// </summary>
public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    TMPro.TMP_Text m_text;
    TMPro.TMP_Text m_runeText;

    public enum Style { Rune, Intro, Raven }

    void Awake()
    {
        instance = this;
        m_text = Child("Text");
        m_runeText = Child("RuneText");
        gameObject.SetActive(false);
    }

    TMPro.TMP_Text Child(string name)
    {
        TMPro.TMP_Text text = new GameObject(name).AddComponent<TMPro.TMP_Text>();
        text.transform.parent = transform;
        text.fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field"));
        return text;
    }

    public bool IsVisible() { return gameObject.activeInHierarchy; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(Style style, string topic, string textId, bool autoHide)
    {
        m_text.text = m_runeText.text = Localization.instance.Localize(textId);
        gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { gameObject.SetActive(false); }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    Container m_currentContainer;
    TextsDialog m_textsDialog;
    bool m_visible;

    void Awake()
    {
        instance = this;
        m_textsDialog = new GameObject("TextsDialog").AddComponent<TextsDialog>();
        m_textsDialog.transform.parent = transform;
        m_textsDialog.gameObject.SetActive(false);
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    /// <summary>Host side: opens the inventory, beside a chest or (with null) alone.</summary>
    public void Show(Container container) { m_currentContainer = container; m_visible = true; }

    /// <summary>Host side: opens the inventory's texts dialog, set up for the player.</summary>
    public TextsDialog OpenTexts(Player player) { Show(null); m_textsDialog.Setup(player); return m_textsDialog; }

    /// <summary>Closes the inventory, its chest and its texts dialog.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
        m_textsDialog.gameObject.SetActive(false);
    }
}

public class TextsDialog : MonoBehaviour
{
    List<TextInfo> m_texts = new List<TextInfo>();
    int m_selected = -1;

    public class TextInfo
    {
        public string m_topic;
        public string m_text;
    }

    /// <summary>
    /// Opens the dialog with one entry per known text, topic and text localized, none selected.
    /// </summary>
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        m_texts.Clear();
        m_selected = -1;
        foreach (KeyValuePair<string, string> text in player.KnownTexts)
            m_texts.Add(new TextInfo { m_topic = Localization.instance.Localize(text.Key), m_text = Localization.instance.Localize(text.Value) });
    }

    /// <summary>Host side: selects the entry at that place in the list.</summary>
    public void Select(int index) { m_selected = index; }

    int GetSelectedText() { return m_selected; }
}
