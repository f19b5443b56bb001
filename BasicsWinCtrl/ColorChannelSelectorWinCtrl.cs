/*
 * A toggle-button picker for colour channels. Available and Selected hold the state, and each
 * selection change made here goes through the ColorChannels setter. The setter filters to
 * available channels, cuts to ColorChannelMax and refuses an empty result unless empty is allowed.
 * It then rebuilds the buttons and raises ColorChannelsChanged. The context menu items are cleared
 * and re-added each time the handler given to ContextMenuStripNew runs, so the single-channel
 * check mark is read from the current state.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Selects colour channels with one toggle button per available channel, at most
  /// ColorChannelMax at a time, and none only if ColorChannelsEmptyAllowed.
  /// </summary>
  public class ColorChannelSelectorWinCtrl : BaseControl
  {
    /// <summary>
    /// WrapContents false keeps all buttons in one row.
    /// </summary>
    private readonly FlowLayoutPanel Panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
    private ColorChannel[] Available = { ColorChannel.R, ColorChannel.G, ColorChannel.B };
    private ColorChannel[] Selected = { ColorChannel.R, ColorChannel.G, ColorChannel.B };
    private bool SingleOnly;

    public ColorChannelSelectorWinCtrl()
    {
      Controls.Add(Panel);
      ContextMenuStrip = ContextMenuStripNew((s, e) =>
      {
        ToolStripItemCollection I = (s as ContextMenuStrip).Items;
        I.Clear();
        AddMenuItem_InvertSelectRGB(I, I.Count);
        AddMenuItem_SingleColorChannelOnly(I, I.Count);
        // Subscribers are called after the two built-in items are inserted, so they can append
        // their own items at the end.
        ContextMenuStrip_Opening?.Invoke(s, e);
      });
      UpdateButtons();
    }

    public ColorChannel[] ColorChannelsAvailable
    {
      get { return (ColorChannel[])Available.Clone(); }
      // A null value becomes an empty list. Selected channels that are no longer available are
      // dropped here without raising ColorChannelsChanged and without checking
      // ColorChannelsEmptyAllowed.
      set { Available = value ?? new ColorChannel[0]; Selected = Array.FindAll(Selected, c => Array.IndexOf(Available, c) >= 0); UpdateButtons(); }
    }

    public int ColorChannelMax { get; set; } = 3;
    public bool ColorChannelsEmptyAllowed { get; set; } = true;

    public ArrayReadOnlyScalar<ColorChannel> ColorChannels
    {
      get { return new ArrayReadOnlyScalar<ColorChannel>((ColorChannel[])Selected.Clone()); }
      set
      {
        // FindAll keeps the given order and ColorChannelMax then cuts the tail. Example: with
        // Available R, G, B and ColorChannelMax 2, the channels B, A, G, R become B, G.
        ColorChannel[] V = value == null ? new ColorChannel[0] : Array.FindAll(~value, c => Array.IndexOf(Available, c) >= 0);
        if (V.Length > ColorChannelMax) Array.Resize(ref V, ColorChannelMax);
        // An empty result is ignored silently when empty is not allowed: Selected keeps its value
        // and no event is raised.
        if (V.Length == 0 && !ColorChannelsEmptyAllowed) return;
        Selected = V;
        UpdateButtons();
        ColorChannelsChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler ColorChannelsChanged;
    public event CancelEventHandler ContextMenuStrip_Opening;

    private void Toggle(ColorChannel c)
    {
      // Removing filters the channel out. Adding appends it, or replaces the whole selection in
      // single mode. Because the setter cuts to ColorChannelMax, adding at the limit changes
      // nothing. Example: with max 1, R selected and G clicked, R, G is cut back to R.
      if (Array.IndexOf(Selected, c) >= 0) ColorChannels = new ArrayReadOnlyScalar<ColorChannel>(Array.FindAll(Selected, x => x != c));
      else ColorChannels = new ArrayReadOnlyScalar<ColorChannel>(SingleOnly ? new[] { c } : Selected.Append(new[] { c }));
    }

    private void UpdateButtons()
    {
      Panel.Controls.Clear();
      foreach (ColorChannel c in Available)
      {
        ColorChannel cc = c;
        // Each button is labelled with the first letter of its channel's display name, and its
        // Checked state mirrors Selected.
        CheckBox B = new CheckBox { Appearance = Appearance.Button, Text = ColorChannelExtensions.DisplayNameOf(c).Substring(0, 1), Width = 24, Checked = Array.IndexOf(Selected, c) >= 0 };
        B.Click += (s, e) => Toggle(cc);
        Panel.Controls.Add(B);
      }
    }

    /// <summary>Adds "Invert selection" (of R, G, B) to the menu; returns the number of items added.</summary>
    public int AddMenuItem_InvertSelectRGB(ToolStripItemCollection tsic, int pos)
    {
      // The complement is taken within Available, in Available's order, and the setter then
      // applies the maximum and the empty rule. Example: inverting a selection of all three gives
      // an empty result, which is ignored when empty is not allowed.
      tsic.Insert(pos, ToolStripMenuItemNew("Invert selection", (s, e) =>
        ColorChannels = new ArrayReadOnlyScalar<ColorChannel>(Array.FindAll(Available, c => Array.IndexOf(Selected, c) < 0))));
      return 1;
    }

    /// <summary>Adds "Single colour channel only" to the menu; returns the number of items added.</summary>
    public int AddMenuItem_SingleColorChannelOnly(ToolStripItemCollection tsic, int pos)
    {
      tsic.Insert(pos, ToolStripMenuItemNew("Single color channel only", (s, e) =>
      {
        // Turning single mode on keeps only the first selected channel. Turning it off leaves the
        // selection as it is. The third argument passes SingleOnly as it stands when the menu is
        // built.
        SingleOnly = !SingleOnly;
        if (SingleOnly && Selected.Length > 1) ColorChannels = new ArrayReadOnlyScalar<ColorChannel>(new[] { Selected[0] });
      }, SingleOnly));
      return 1;
    }
  }
}
