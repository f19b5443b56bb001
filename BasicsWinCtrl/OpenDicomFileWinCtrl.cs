/*
 * Lets the user pick a DICOM file, reads all its images through the engine from Dicom.Accessor,
 * and lists them in a checked list where the checks mark the selection. OpenFileDialog asks for a
 * path and hands it to OpenFile. OpenFile replaces the image array, the file label and the list
 * items together, then checks the first image. While multi selection is off, the ItemCheck handler
 * and the BitmapManagedMultiSelection setter keep at most one image checked. Errors and status go
 * out through ExceptionRequest and ProgressStatusRequest, so the methods do not throw.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Opens a DICOM file through the DICOM engine and lists its images (one per frame) for the
    /// user to select: one, or several with <see cref="BitmapManagedMultiSelection"/>.
    /// </summary>
    public class OpenDicomFileWinCtrl : BaseControl
    {
        #region Internal vars
        /// <summary>
        /// Replaced only after the engine has read the file and every image has its Uri, so a read
        /// that throws keeps the previous images.
        /// </summary>
        private BitmapManaged[] BitmapManagedArray_ = new BitmapManaged[0];
        private bool BitmapManagedMultiSelection_ = true;
        private readonly Button bt_Open = new Button() { Text = "Open Dicom file ...", Dock = DockStyle.Left, Width = 140 };
        private readonly Label lb_File = new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "No Dicom file opened." };
        /// <summary>
        /// Item i of the list stands for image i of BitmapManagedArray_, and
        /// BitmapManagedSelectedIndices relies on this matching order.
        /// </summary>
        private readonly CheckedListBox clb_Images = new CheckedListBox() { Dock = DockStyle.Fill, CheckOnClick = true };
        #endregion Internal vars

        #region Constructors
        public OpenDicomFileWinCtrl()
        {
            var pn_File = new Panel() { Dock = DockStyle.Top, Height = 28 };
            pn_File.Controls.Add(lb_File);
            pn_File.Controls.Add(bt_Open);
            Controls.Add(clb_Images);
            Controls.Add(pn_File);
            Size = new Size(420, 240);
            bt_Open.Click += (s, e) => OpenFileDialog();
            // Without multi selection checking an image unchecks the others.
            clb_Images.ItemCheck += (s, e) =>
            {
                // Unchecking the others raises ItemCheck again, but with NewValue Unchecked, so
                // this branch does not run again for them.
                if (!BitmapManagedMultiSelection_ && e.NewValue == CheckState.Checked)
                    for (int i = 0; i < clb_Images.Items.Count; i++)
                        if (i != e.Index) clb_Images.SetItemChecked(i, false);
            };
        }
        #endregion Constructors

        #region Properties
        /// <summary>Folder the file dialog starts in.</summary>
        public string Path { get; set; }

        public bool BitmapManagedMultiSelection
        {
            get { return BitmapManagedMultiSelection_; }
            set
            {
                BitmapManagedMultiSelection_ = value;
                // Keeps the first checked image and unchecks the rest; e.g. checks on 1, 3 and 4
                // leave only 1. ToArray copies the indices first because unchecking changes
                // CheckedIndices while it would be enumerated.
                if (!value)
                    foreach (int ix in clb_Images.CheckedIndices.Cast<int>().Skip(1).ToArray())
                        clb_Images.SetItemChecked(ix, false);
            }
        }

        /// <summary>The images of the opened file.</summary>
        public ArrayReadOnlyScalar<BitmapManaged> BitmapManagedArray
        {
            get { return (ArrayReadOnlyScalar<BitmapManaged>)BitmapManagedArray_; }
        }

        /// <summary>Indices of the selected images in <see cref="BitmapManagedArray"/>.</summary>
        public ArrayReadOnlyScalar<int> BitmapManagedSelectedIndices
        {
            get { return (ArrayReadOnlyScalar<int>)clb_Images.CheckedIndices.Cast<int>().ToArray(); }
        }
        #endregion Properties

        #region Public Methods
        public void OpenFileDialog()
        {
            // A null Path gives an empty InitialDirectory, which leaves the start folder to the
            // dialog.
            using (var ofd = new OpenFileDialog() { Filter = "Dicom files (*.dcm)|*.dcm|All files (*.*)|*.*", InitialDirectory = Path ?? string.Empty })
                if (ofd.ShowDialog(this) == DialogResult.OK)
                    OpenFile(ofd.FileName);
        }

        /// <summary>Reads the images of a DICOM file; the first one is selected.</summary>
        public void OpenFile(string FileName)
        {
            // Without an engine the request is reported and the previously opened file stays
            // shown.
            IDicom Engine = Dicom.Accessor;
            if (Engine == null)
            {
                ExceptionRequest(GetType().Name + ".OpenFile: No Dicom engine (" + Dicom.ModuleFileName + ") beside the program, unable to read '" + FileName + "'.");
                return;
            }
            try
            {
                BitmapManaged[] Images;
                using (Stream s = File.OpenRead(FileName))
                    Images = Engine.Read(s);
                // Each image gets the absolute path as Uri, so a relative FileName still locates
                // the file later, and Path becomes its folder, where the next dialog starts.
                string FullName = System.IO.Path.GetFullPath(FileName);
                foreach (BitmapManaged bmx in Images)
                    bmx.Uri = new Uri(FullName);
                BitmapManagedArray_ = Images;
                Path = System.IO.Path.GetDirectoryName(FullName);
                lb_File.Text = FullName;
                clb_Images.Items.Clear();
                foreach (BitmapManaged bmx in Images)
                    clb_Images.Items.Add(bmx.Name + " (" + bmx.Width + " x " + bmx.Height + ")");
                // The list was just cleared, so only the first image ends up checked; a file with
                // no images leaves nothing checked and reports "0 images".
                if (Images.Length > 0) clb_Images.SetItemChecked(0, true);
                ProgressStatusRequest("Dicom file with " + Images.Length + " image" + (Images.Length == 1 ? "" : "s") + " loaded from '" + FullName + "'.");
            }
            catch (Exception ex)
            {
                ExceptionRequest(GetType().Name + ".OpenFile: Exception reading Dicom file '" + FileName + "'.", ex);
            }
        }
        #endregion Public Methods
    }
}
