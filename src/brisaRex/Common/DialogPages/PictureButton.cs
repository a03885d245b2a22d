using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace brisaRex.Common.DialogPages
{
    /// <summary>
    /// Image button: paints ImageUp, ImageOver, ImageDown or ImageDisabled by mouse state and Enabled
    /// (ImageUp when one is null). It paints the image itself because Mono's PictureBox shows no
    /// 24bpp image. DialogResult is only carried: a click never sets the form's DialogResult, the
    /// Click handlers do.
    /// </summary>
    public class PictureButton : Control
    {
        private Image imageUp, imageOver, imageDown, imageDisabled;
        private bool isOver, isDown;

        public PictureButton()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        }

        public Image ImageUp { get { return imageUp; } set { imageUp = value; Invalidate(); } }
        public Image ImageOver { get { return imageOver; } set { imageOver = value; Invalidate(); } }
        public Image ImageDown { get { return imageDown; } set { imageDown = value; Invalidate(); } }
        public Image ImageDisabled { get { return imageDisabled; } set { imageDisabled = value; Invalidate(); } }

        [DefaultValue(DialogResult.None)]
        public DialogResult DialogResult { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            var image = !Enabled ? imageDisabled : isDown && isOver ? imageDown : isOver ? imageOver : null;
            if ((image = image ?? imageUp) != null)
            {
                e.Graphics.DrawImage(image, ClientRectangle);
            }
            base.OnPaint(e);
        }

        protected override void OnEnabledChanged(EventArgs e) { isDown = isOver = false; Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnMouseEnter(EventArgs e) { isOver = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { isOver = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { isDown = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { isDown = false; Invalidate(); base.OnMouseUp(e); }
    }
}
