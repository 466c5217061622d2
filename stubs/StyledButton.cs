// Stand-in for the outside loading-circle control that the wizard pages set up: it draws
// NumberSpoke spokes between the two radii and, while Active, turns them every RotationSpeed ms.
namespace TorlevikApi
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    public class StyledButton : Control
    {
        public enum StylePresets
        {
            IE7
        }

        private readonly Timer timer = new Timer();
        private int leadSpoke = 0;

        public Color Color = Color.DarkGray;
        public int InnerCircleRadius = 8;
        public int OuterCircleRadius = 9;
        public int NumberSpoke = 24;
        public int SpokeThickness = 4;

        public StyledButton()
        {
            DoubleBuffered = true;
            timer.Interval = 100;
            timer.Tick += (sender, e) =>
            {
                leadSpoke = (leadSpoke + 1) % NumberSpoke;
                Invalidate();
            };
        }

        public bool Active
        {
            get { return timer.Enabled; }
            set { timer.Enabled = value; Invalidate(); }
        }

        public int RotationSpeed
        {
            get { return timer.Interval; }
            set { timer.Interval = value; }
        }

        public StylePresets StylePreset
        {
            set
            {
                NumberSpoke = 24;
                SpokeThickness = 4;
                InnerCircleRadius = 8;
                OuterCircleRadius = 9;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            PointF center = new PointF(Width / 2f, Height / 2f);
            for (int i = 0; i < NumberSpoke; i++)
            {
                // The lead spoke is drawn in full colour and those behind it fade out.
                int age = (leadSpoke - i + NumberSpoke) % NumberSpoke;
                int alpha = Active ? 255 - age * 200 / NumberSpoke : 60;
                double angle = 2 * Math.PI * i / NumberSpoke;
                using (Pen pen = new Pen(Color.FromArgb(alpha, Color), SpokeThickness))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    e.Graphics.DrawLine(pen,
                        center.X + (float)(InnerCircleRadius * Math.Cos(angle)), center.Y + (float)(InnerCircleRadius * Math.Sin(angle)),
                        center.X + (float)(OuterCircleRadius * Math.Cos(angle)), center.Y + (float)(OuterCircleRadius * Math.Sin(angle)));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
