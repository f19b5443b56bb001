using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Registers an image (registrant, the overlay) to a reference: the reference is shown with the
  /// registrant over it, placed by the registration coordinate system that the user moves with
  /// the mouse or the tool buttons. The tool strip carries the registration tools; its menu can
  /// be extended through ContextMenuStrip_Tool_Opening.
  /// </summary>
  public class ImageRegistrationWinCtrl : BaseControl
  {
    public enum ToolAlignments { MouseButtons = 0, OverlayToReference = 1 }

    public ImageAreaWithAxisWinCtrl ImageAreaWithAxisWinCtrl_Registrant { get; } = new ImageAreaWithAxisWinCtrl { Dock = DockStyle.Fill };
    public ToolStrip ToolStripRegistrant { get; } = new ToolStrip { Dock = DockStyle.Top };
    public BaseControlLabelled BaseControlLabelled_Registrant { get; }
    private readonly ToolStripDropDownButton ToolButton = new ToolStripDropDownButton("Tools");
    private Control EmptyCtrl;

    public ImageRegistrationWinCtrl()
    {
      BaseControlLabelled_Registrant = new BaseControlLabelled(ImageAreaWithAxisWinCtrl_Registrant, "Registration") { Dock = DockStyle.Fill };
      Controls.Add(BaseControlLabelled_Registrant);
      ToolButton.DropDown = ContextMenuStripNew((s, e) =>
      {
        ToolStripItemCollection I = (s as ContextMenuStrip).Items;
        I.Clear();
        I.Add(ToolStripMenuItemNew("Tools shown", new ToolStripItem[]
        {
          ToolStripMenuItemNew("Move buttons", (ss, ee) => ToolShow(!ShowMove, ShowRotate, ShowStretch), ShowMove),
          ToolStripMenuItemNew("Rotate buttons", (ss, ee) => ToolShow(ShowMove, !ShowRotate, ShowStretch), ShowRotate),
          ToolStripMenuItemNew("Display scale", (ss, ee) => ToolShow(ShowMove, ShowRotate, !ShowStretch), ShowStretch, ToolShowStretchFactorImageUserChangeable),
        }));
        I.Add(ToolStripMenuItemNew("Reset registration", (ss, ee) => CoordinateSystemRegistration = new CoordinateSystemF()));
        ContextMenuStrip_Tool_Opening?.Invoke(s, e);
      });
      ToolStripRegistrant.Items.Add(ToolButton);
      Controls.Add(ToolStripRegistrant);
      ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemChanged += (s, e) =>
      {
        CoordinateSystemChanged?.Invoke(this, EventArgs.Empty);
        CoordinateSystemDataChanged?.Invoke(this, EventArgs.Empty);
      };
      ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlayChanged += (s, e) => StretchFactorRegistrantChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The transform from the reference's coordinates into the registrant's.</summary>
    public CoordinateSystemF CoordinateSystemRegistration
    {
      get { return ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystem; }
      set { ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystem = value; }
    }
    public event EventHandler CoordinateSystemChanged;
    /// <summary>The registration data changed (by the user or by assignment).</summary>
    public event EventHandler CoordinateSystemDataChanged;

    /// <summary>Display scale of the reference image (display pixels per image pixel).</summary>
    public PointF StretchFactorRegistrant
    {
      get { return ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay; }
      set { ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay = value; }
    }
    public event EventHandler StretchFactorRegistrantChanged;

    /// <summary>Display scale of the overlay relative to the reference image.</summary>
    public PointF StretchFactorOverlay => ImageAreaWithAxisWinCtrl_Registrant.StretchFactorRatioImageVsImageOverlay;

    private ToolAlignments ToolAlignment_ = ToolAlignments.MouseButtons;
    /// <summary>MouseButtons: the registrant is dragged with the mouse; OverlayToReference: it follows the tools only.</summary>
    public ToolAlignments ToolAlignment
    {
      get { return ToolAlignment_; }
      set { ToolAlignment_ = value; ImageAreaWithAxisWinCtrl_Registrant.ClientControl.OverlayDraggingAllowed = value == ToolAlignments.MouseButtons; }
    }

    private bool ShowMove = true, ShowRotate = true, ShowStretch = true;
    /// <summary>Shows or hides the move buttons, the rotate buttons and the display scale tool.</summary>
    public void ToolShow(bool Move, bool Rotate, bool StretchFactor)
    {
      ShowMove = Move; ShowRotate = Rotate; ShowStretch = StretchFactor;
      ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveLeft.Visible = ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveRight.Visible =
        ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveUp.Visible = ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveDown.Visible = Move;
      ImageAreaWithAxisWinCtrl_Registrant.ButtonRotateLeft.Visible = ImageAreaWithAxisWinCtrl_Registrant.ButtonRotateRight.Visible = Rotate;
    }

    public bool ToolShowStretchFactorImageUserChangeable { get; set; } = true;
    /// <summary>Whether the label shows the registrant's name by itself.</summary>
    public bool BaseControlLabelled_Registrant_AutoAssignText { get; set; } = true;
    /// <summary>Keeps the registration frame centred on the reference's centre cross.</summary>
    public bool FramePinnedToImageReferenceCenterCrossLocation { get; set; }

    public event CancelEventHandler ContextMenuStrip_Tool_Opening;

    /// <summary>Shows the empty-state control (a FilmQa EmptyWinCtrl found by its type name) in place of the images.</summary>
    public void ShowEmptyCtrl()
    {
      if (EmptyCtrl == null)
      {
        Type T = Type.GetType("FilmQaWinCtrl.EmptyWinCtrl") ?? GetType().Assembly.GetType("FilmQaWinCtrl.EmptyWinCtrl");
        EmptyCtrl = T != null ? Activator.CreateInstance(T) as Control : new Label { Text = "No image", TextAlign = ContentAlignment.MiddleCenter };
        EmptyCtrl.Dock = DockStyle.Fill;
        Controls.Add(EmptyCtrl);
      }
      EmptyCtrl.Visible = true;
      EmptyCtrl.BringToFront();
    }

    public void HideEmptyCtrl()
    { if (EmptyCtrl != null) EmptyCtrl.Visible = false; }
  }
}
