/*
 * Lets the user drag out a rectangle over the control and reports it in screen coordinates. Start
 * arms the surface; a mouse down records the start point, each move updates the end point, and
 * Update sizes two grid columns and two rows so the middle cell covers the drag. Mouse up sets
 * complete, so every handler ignores input until Start is called again, and then raises
 * OnComplete. Releasing the right button during a drag collapses the rectangle and does not raise
 * the event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Logic
{
    public partial class MarqueeSurface : UserControl
    {
        public delegate void OnCompleteDelegate(Rect marquee);
        public event OnCompleteDelegate OnComplete;

        Point startingPoint;
        Point endingPoint;
        bool complete;
        bool mouseDown;

        public MarqueeSurface()
        {
            Initialized += new EventHandler(MarqueeSurface_Initialized);
            InitializeComponent();
        }

        void MarqueeSurface_Initialized(object sender, EventArgs e)
        {
            MouseDown += new MouseButtonEventHandler(MarqueeSurface_MouseDown);
            MouseUp += new MouseButtonEventHandler(MarqueeSurface_MouseUp);
            MouseMove += new MouseEventHandler(MarqueeSurface_MouseMove);
            MouseRightButtonUp += new MouseButtonEventHandler(MarqueeSurface_MouseRightButtonUp);
        }

        void MarqueeSurface_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        { //cancel out
            if(complete)
                return;
            if (!mouseDown)
                return;

            mouseDown = false;
            // Zeroing both points shrinks the middle cell to nothing. Complete stays false, so a
            // new drag can begin at once.
            endingPoint = new Point(0, 0);
            startingPoint = new Point(0, 0);
            Update();
        }

        void MarqueeSurface_MouseMove(object sender, MouseEventArgs e)
        {
            if (complete)
                return;
            if (!mouseDown)
                return;
            endingPoint = Mouse.GetPosition(this);
            Update();
        }

        void MarqueeSurface_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (complete)
                return;
            if (!mouseDown)
                return;
            mouseDown = false;
            endingPoint = Mouse.GetPosition(this);
            Update();
            complete = true;
            // The points are converted only after Update, because Update needs coordinates
            // relative to the control. For example, a start at (10,20) on a control whose origin
            // is on screen at (100,50) becomes (110,70) at 100% scaling.
            startingPoint = PointToScreen(startingPoint);
            endingPoint = PointToScreen(endingPoint);
            if (OnComplete != null)
                OnComplete(new Rect(startingPoint, endingPoint));
        }

        void MarqueeSurface_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (complete)
                return;
            mouseDown = true;
            startingPoint = Mouse.GetPosition(this);
        }

        public void Start()
        {
            complete = false;
            mouseDown = false;
            startingPoint = new Point(0, 0);
            endingPoint = new Point(0, 0);
            Update();
        }

        public void Update()
        {
            double x0 = startingPoint.X;
            double y0 = startingPoint.Y;
            double x1 = endingPoint.X;
            double y1 = endingPoint.Y;

            // The coordinates are ordered so a drag up or to the left still gives widths that are
            // not negative. For example, start (50,80) and end (20,30) give column0 20, column1
            // 30, row0 30 and row1 50.
            if (y0 > y1)
            {
                double temp = y0;
                y0 = y1;
                y1 = temp;
            }
            if (x0 > x1)
            {
                double temp = x0;
                x0 = x1;
                x1 = temp;
            }
            column0.Width = new GridLength(x0);
            column1.Width = new GridLength(x1 - x0);
            row0.Height = new GridLength(y0);
            row1.Height = new GridLength(y1 - y0);
        }
    }
}
