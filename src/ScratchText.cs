/*
 * Shows a hint beneath the viewer's text and removes it again. Show reads the viewer's plain and
 * rune text components by reflection and appends the hint after a zero-alpha tag, so the originals
 * make room for it without drawing it. It then clones the plain text object as an overlay with a
 * matte font material, which draws only the hint. Hide restores each text and destroys the clone
 * and material, and Show calls Hide first, so one instance holds one hint at a time.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace CylaTra.AxeClues;

internal sealed class ScratchText : IDisposable
{
  /// <summary>
  /// Embedded alpha or colour tags in the original would override the overlay's leading zero alpha,
  /// so they are stripped; "&lt;color=red&gt;Hi&lt;/color&gt;" becomes "Hi".
  /// </summary>
  private static readonly Regex ColorTags = new(@"</?color(?:=[^>]*)?>|<alpha=[^>]*>",
    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  private Component overlay;
  private Component plain;
  private Component runic;
  private string plainOriginal;
  private string runicOriginal;
  private string plainReserved;
  private string runicReserved;
  private Material material;

  internal void Show(TextViewer viewer, string clue)
  {
    Hide();
    plain = AccessTools.Field(typeof(TextViewer), "m_text")?.GetValue(viewer) as Component;
    runic = AccessTools.Field(typeof(TextViewer), "m_runeText")?.GetValue(viewer) as Component;
    if (plain == null) throw new MissingFieldException("TextViewer.m_text");
    plainOriginal = Get(plain, "text") as string ?? "";
    runicOriginal = runic == null ? null : Get(runic, "text") as string;

    // The clone shares the parent and layout settings, so its glyphs line up with the original's;
    // it stays inactive while configured.
    var host = UnityEngine.Object.Instantiate(plain.gameObject, plain.transform.parent, false);
    host.name = "MelveDex_ScratchText";
    host.SetActive(false);
    overlay = host.GetComponent(plain.GetType());
    // Only the text component stays enabled on the clone.
    foreach (var behaviour in host.GetComponents<Behaviour>())
      if (behaviour != overlay) behaviour.enabled = false;
    var font = Get(plain, "font");
    var source = font == null ? null : Get(font, "material") as Material;
    if (source == null) source = Get(plain, "fontSharedMaterial") as Material;
    if (source == null) throw new InvalidOperationException("Plain text material unavailable");
    // A copy, so disabling effects below leaves the shared font material untouched; Hide destroys
    // it.
    material = new Material(source)
      { name = "MelveDex_MatteScratch" };
    foreach (var keyword in new[] { "GLOW_ON", "OUTLINE_ON", "UNDERLAY_ON", "UNDERLAY_INNER" })
      material.DisableKeyword(keyword);
    foreach (var property in new[] { "_GlowPower", "_OutlineWidth", "_OutlineSoftness",
               "_UnderlaySoftness", "_UnderlayDilate" })
      if (material.HasProperty(property)) material.SetFloat(property, 0f);
    if (material.HasProperty("_FaceColor")) material.SetColor("_FaceColor", Color.white);
    Set(overlay, "fontSharedMaterial", material);
    Set(overlay, "color", Color.white);
    Set(overlay, "alpha", 1f);
    Set(overlay, "overrideColorTags", false);
    Set(overlay, "enableVertexGradient", false);
    Set(overlay, "raycastTarget", false);
    // Clears any character, word or line limits copied from the original, so the whole hint shows.
    Set(overlay, "maxVisibleCharacters", int.MaxValue);
    Set(overlay, "maxVisibleWords", int.MaxValue);
    Set(overlay, "maxVisibleLines", int.MaxValue);
    var marked = "\n\n<size=75%>" + clue + "</size>";
    // Text after the zero-alpha tag takes up layout space but stays transparent.
    plainReserved = plainOriginal + "<alpha=#00>" + marked;
    Set(plain, "text", plainReserved);
    if (runic != null)
    {
      runicReserved = runicOriginal + "<alpha=#00>" + marked;
      Set(runic, "text", runicReserved);
    }
    // The invisible copy of the original pushes the hint to the same position the reserved space
    // holds.
    Set(overlay, "text", "<alpha=#00>" + ColorTags.Replace(plainOriginal, "") +
      "<alpha=#FF><color=#BEC0B8>" + marked + "</color>");
    host.SetActive(true);
  }

  internal void Hide()
  {
    // Restores only if the text still holds the reserved string, so text the game set in the
    // meantime is kept.
    if (plain != null && Equals(Get(plain, "text"), plainReserved))
      Set(plain, "text", plainOriginal);
    if (runic != null && Equals(Get(runic, "text"), runicReserved))
      Set(runic, "text", runicOriginal);
    if (overlay != null)
    {
      // Deactivated at once because Destroy takes effect only at the end of the frame.
      overlay.gameObject.SetActive(false);
      UnityEngine.Object.Destroy(overlay.gameObject);
    }
    if (material != null) UnityEngine.Object.Destroy(material);
    overlay = plain = runic = null;
    material = null;
  }

  /// <summary>
  /// A missing property is skipped: Get returns null and Set does nothing.
  /// </summary>
  private static object Get(object target, string property) =>
    AccessTools.Property(target.GetType(), property)?.GetValue(target);

  private static void Set(object target, string property, object value) =>
    AccessTools.Property(target.GetType(), property)?.SetValue(target, value);

  public void Dispose() => Hide();
}
