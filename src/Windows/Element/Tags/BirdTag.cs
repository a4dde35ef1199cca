using System.Linq;
using System.Drawing;
using Tag;
using System.Xml.Serialization;

namespace VisualSpectrumView {
    public class BirdTag : BirdTagData {

        [XmlIgnore]
        public string Text { get; set; }

        [XmlIgnore]
        public int Y0 { get; set; }
        [XmlIgnore]
        public int Y1 { get; set; }
        [XmlIgnore]
        public int X0 { get; set; }
        [XmlIgnore]
        public int X1 { get; set; }
        [XmlIgnore]
        public bool Selected { get; set; }
        [XmlIgnore]
        public bool Active { get; set; }
        [XmlIgnore]
        public bool IsPlaying { get; set; }
        [XmlIgnore]
        public bool Marked { get; set; }

        private double m_pixelPerSecond;
        private Rectangle m_tagRect;// playback region
        private Rectangle m_textRect; // label
        private Rectangle m_outRect;
        private Rectangle m_dragRect;// resize region
        private Rectangle m_playRect;// play icon region
        private Rectangle m_vRect;  // viewing rect
        private static Font m_textFont = new Font("Arial", 8, FontStyle.Bold); // label

        public void SetRate(double pixelPerSecond) {
            m_pixelPerSecond = pixelPerSecond;
            // Each product is truncated separately. At 100 px/s, 2.5 s gives X0 = 250, and a 0.4 s
            // duration gives X1 = 290.
            X0 = (int)(base.TimeSecond * m_pixelPerSecond);
            X1 = X0 + (int)(base.Duration * m_pixelPerSecond);
            UpdateVRect();
        }

        public void UpdateVRect() {
            m_vRect.X = X0;
            m_vRect.Y = Y0;
            m_vRect.Width = X1 - X0;
            m_vRect.Height = Y1 - Y0;
        }

        public void InitTag(Rectangle r, double pixelPerSecond = -1)
        {
            X0 = r.X;
            Y0 = r.Y;
            X1 = r.X + r.Width;
            Y1 = r.Y + r.Height;
            UpdateVRect();
            if (pixelPerSecond > 0)
            {
                m_pixelPerSecond = pixelPerSecond;
            }
            // A non-positive argument keeps the stored rate. If no rate was ever set it is 0, and
            // these double divisions give infinity or NaN instead of throwing.
            TimeSecond = r.X / m_pixelPerSecond;
            Duration = r.Width / m_pixelPerSecond;
        }

        /// <summary>
        /// Call this after X0..Y1 change and before reading the Get*Rect results, otherwise those
        /// rects stay stale.
        /// </summary>
        public void UpdateShape(Graphics g) 
        {
            const int gripWid = 15;

            // The shape of BirdTag object is composed of 3 parts:
            //  1. tagRect is the entire tag (with playback icon)
            //  2. dragRect is the drag/size grip icon
            //  3. textRect is the label inside a bounding box (above the tag)
       
            // outRect is the bounding box.

            // textRect = (x0, y0), size is determined by the label.
            m_textRect.X = X0;
            m_textRect.Y = Y0;
            // The label box is measured with a fixed suffix, so it is wider than Text alone needs.
            string sText = Text + " (88/88)";
            SizeF f = g.MeasureString(sText, m_textFont);
            m_textRect.Width = (int)(f.Width);
            m_textRect.Height = (int)(f.Height);

            // tagRect = (x0, textRect.y + textRect.height + 2)
            m_tagRect.X = X0;
            // The tag starts 2 px below the label. If Y1 lies above that point, the height comes
            // out zero or negative.
            m_tagRect.Y = m_textRect.Y + m_textRect.Height + 2;
            m_tagRect.Height = Y1 - m_tagRect.Y;
            m_tagRect.Width = X1 - X0;

            // playback icon, place at top left
            m_playRect.X = m_tagRect.X + 5;
            m_playRect.Y = m_tagRect.Y + 3;
            m_playRect.Width = 16;
            m_playRect.Height = 16;
            // whole rect
            m_tagRect = Rectangle.Union(m_tagRect, m_playRect);

            //  dragRect = bottom right 15 x 15, but could be smaller
            m_dragRect.X = m_tagRect.X + m_tagRect.Width - 
                (m_tagRect.Width > gripWid ? gripWid : m_tagRect.Width);
            // The grip is clipped to the tag size. For a 100 px wide tag it starts at X + 85 and,
            // after the 4 px inset, is 11 px wide. A tag 4 px or smaller gets a grip of zero or
            // negative size.
            m_dragRect.Y = m_tagRect.Y + m_tagRect.Height - 
                (m_tagRect.Height > gripWid ? gripWid : m_tagRect.Height);
            m_dragRect.Width = m_tagRect.X + m_tagRect.Width - m_dragRect.X - 4;
            m_dragRect.Height = m_tagRect.Y + m_tagRect.Height - m_dragRect.Y - 4;

            // outer rect contains tagRect and textRect
            m_outRect = Rectangle.Union(m_tagRect, m_textRect);
        }

        public Rectangle GetOutRect() {
            return m_outRect;
        }

        public Rectangle GetTextRect() {
            return m_textRect;
        }

        public Rectangle GetDragRect() {
            return m_dragRect;
        }

        public Rectangle GetTagRect() {
            return m_tagRect;
        }

        public Rectangle GetVRect() {
            return m_vRect;
        }

        public Rectangle GetPlayRect() {
            return m_playRect;
        }

        public BirdTag() {

            Y0 = Y1 = 0;
            TimeSecond = 0;
            Duration = 0;
            base.Code = "";
            Text = "";
            Selected = Marked = false;
        }
    }
}
