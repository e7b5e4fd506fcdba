/*
 * Builds small icon bitmaps from vector drawing code by pairing a size with a draw routine and
 * passing both to Render. Ribbon icons take a caller-chosen colour. They lay their strokes out on
 * a 24-unit design grid scaled by u = s / 24, and each draws with a pen from MakePen. Wizard,
 * Excel and About paint fixed-colour filled artwork whose proportions are fractions of s. DrawArc
 * serves the refresh icon and DrawArrowRight the wizard icon. The draw routines only issue calls
 * on the DrawingContext they are given, and they keep no state between calls apart from the static
 * colour fields.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalviLia.UI
{
    internal static partial class IconFactory
    {
        /// <summary>
        /// Each Ribbon method captures color in a lambda, so its three-argument draw routine fits
        /// the two-argument (dc, s) callback that Render accepts. Every routine builds its own pen
        /// and brushes on each call, so separate calls share no drawing objects.
        /// </summary>
        public static BitmapSource RibbonWand(int size, Color color)
            => Render(size, (dc, s) => DrawRibbonWand(dc, s, color));

        public static BitmapSource RibbonFileSpreadsheet(int size, Color color)
            => Render(size, (dc, s) => DrawRibbonFileSpreadsheet(dc, s, color));

        public static BitmapSource RibbonList(int size, Color color)
            => Render(size, (dc, s) => DrawRibbonList(dc, s, color));

        public static BitmapSource RibbonInfo(int size, Color color)
            => Render(size, (dc, s) => DrawRibbonInfo(dc, s, color));

        public static BitmapSource RibbonPackage(int size, Color color)
            => Render(size, (dc, s) => DrawRibbonPackage(dc, s, color));

        public static BitmapSource RibbonIfc(int size, Color color)
            => Render(size, (dc, s) => DrawRibbonIfc(dc, s, color));

        public static BitmapSource RibbonGlobe(int size, Color color)
            => Render(size, (dc, s) => DrawRibbonGlobe(dc, s, color));

        public static BitmapSource RibbonRefreshCw(int size, Color color)
            => Render(size, (dc, s) => DrawRibbonRefreshCw(dc, s, color));

        public static BitmapSource RibbonRuler(int size, Color color)
            => Render(size, (dc, s) => DrawRibbonRuler(dc, s, color));

        /// <summary>
        /// Thickness is one sixteenth of s, with a floor of 1. For example, s = 32 gives 2 and s =
        /// 16 gives 1, and s = 8 would give 0.5, which the floor raises to 1. Round caps and joins
        /// let separate DrawLine segments that meet at a shared vertex read as one continuous
        /// outline. Freezing the brush and pen makes them unmodifiable, so WPF does not need to
        /// track changes to them.
        /// </summary>
        private static Pen MakePen(double s, Color color)
        {
            double thickness = Math.Max(1.0, s * 0.0625);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            var pen = new Pen(brush, thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Draws a diagonal stick from grid (3, 21) to (17, 7), two plus-shaped sparkles and a
        /// filled dot. Every coordinate is a grid value multiplied by u.
        /// </summary>
        private static void DrawRibbonWand(DrawingContext dc, double s, Color color)
        {
            Pen pen = MakePen(s, color);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            // u maps the 24-unit grid to pixels. At s = 32, u is about 1.333, so grid point (3,
            // 21) lands at (4, 28).
            double u = s / 24.0;

            // Wand stick
            dc.DrawLine(pen, new System.Windows.Point(3 * u, 21 * u), new System.Windows.Point(17 * u, 7 * u));

            // Sparkle 1 (top-right, large)
            double cx1 = 20 * u, cy1 = 4 * u;
            // The arm is half of each sparkle stroke, so the large sparkle spans 5 grid units each
            // way and the small one 3.
            double arm = 2.5 * u;
            dc.DrawLine(pen, new System.Windows.Point(cx1 - arm, cy1), new System.Windows.Point(cx1 + arm, cy1));
            dc.DrawLine(pen, new System.Windows.Point(cx1, cy1 - arm), new System.Windows.Point(cx1, cy1 + arm));

            // Sparkle 2 (bottom-left, small)
            double cx2 = 6 * u, cy2 = 14 * u;
            double arm2 = 1.5 * u;
            dc.DrawLine(pen, new System.Windows.Point(cx2 - arm2, cy2), new System.Windows.Point(cx2 + arm2, cy2));
            dc.DrawLine(pen, new System.Windows.Point(cx2, cy2 - arm2), new System.Windows.Point(cx2, cy2 + arm2));

            // Tip dot
            double r = pen.Thickness * 0.75;
            dc.DrawEllipse(brush, null, new System.Windows.Point(20 * u, 12 * u), r, r);
        }

        /// <summary>
        /// Traces the page outline as five separate segments, with the top-right corner cut
        /// diagonally from (14, 2) to (18, 7). Two further lines draw the fold's inner edges, down
        /// from (14, 2) to (14, 7) and across to the right side.
        /// </summary>
        private static void DrawRibbonFileSpreadsheet(DrawingContext dc, double s, Color color)
        {
            Pen pen = MakePen(s, color);
            double u = s / 24.0;
            double left = 4 * u;
            double top = 2 * u;

            // File body with folded top-right corner
            double tr = 14 * u;
            // fold is used as a y coordinate: the point 7 units down where the diagonal cut meets
            // the right edge at x = 18.
            double fold = 7 * u;
            double right = 18 * u;
            double bottom = 22 * u;
            dc.DrawLine(pen, new System.Windows.Point(left, top), new System.Windows.Point(tr, top));
            dc.DrawLine(pen, new System.Windows.Point(tr, top), new System.Windows.Point(right, fold));
            dc.DrawLine(pen, new System.Windows.Point(right, fold), new System.Windows.Point(right, bottom));
            dc.DrawLine(pen, new System.Windows.Point(right, bottom), new System.Windows.Point(left, bottom));
            dc.DrawLine(pen, new System.Windows.Point(left, bottom), new System.Windows.Point(left, top));
            // Top-right small fold corner
            dc.DrawLine(pen, new System.Windows.Point(tr, top), new System.Windows.Point(tr, fold));
            dc.DrawLine(pen, new System.Windows.Point(tr, fold), new System.Windows.Point(right, fold));

            // Grid: 3 horizontal + 1 vertical
            double gridLeft = 6.5 * u, gridRight = 15.5 * u;
            double vLine = 11 * u;
            dc.DrawLine(pen, new System.Windows.Point(gridLeft, 10 * u), new System.Windows.Point(gridRight, 10 * u));
            dc.DrawLine(pen, new System.Windows.Point(gridLeft, 14 * u), new System.Windows.Point(gridRight, 14 * u));
            dc.DrawLine(pen, new System.Windows.Point(gridLeft, 18 * u), new System.Windows.Point(gridRight, 18 * u));
            dc.DrawLine(pen, new System.Windows.Point(vLine, 10 * u), new System.Windows.Point(vLine, 20 * u));
        }

        /// <summary>
        /// Draws three rows at y = 6, 12 and 18. Each row is a line from x = 8 to 21 plus a filled
        /// bullet at x = 3 with radius 0.9u, which is 1.2 pixels at s = 32.
        /// </summary>
        private static void DrawRibbonList(DrawingContext dc, double s, Color color)
        {
            Pen pen = MakePen(s, color);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            double u = s / 24.0;

            double dotR = 0.9 * u;
            // Adding or removing entries here changes the row count. The values are grid units and
            // are multiplied by u inside the loop.
            double[] ys = { 6, 12, 18 };
            foreach (int yi in ys)
            {
                dc.DrawLine(pen, new System.Windows.Point(8 * u, yi * u), new System.Windows.Point(21 * u, yi * u));
                dc.DrawEllipse(brush, null, new System.Windows.Point(3 * u, yi * u), dotR, dotR);
            }
        }

        /// <summary>
        /// The outlined circle of radius 10 around (12, 12) spans grid 2 to 22. The filled dot of
        /// radius 1.5 at y = 8 ends at 9.5, which leaves a gap before the stem starts at 11.
        /// </summary>
        private static void DrawRibbonInfo(DrawingContext dc, double s, Color color)
        {
            Pen pen = MakePen(s, color);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            double u = s / 24.0;

            // Circle
            dc.DrawEllipse(null, pen, new System.Windows.Point(12 * u, 12 * u), 10 * u, 10 * u);
            // Stem
            dc.DrawLine(pen, new System.Windows.Point(12 * u, 11 * u), new System.Windows.Point(12 * u, 16 * u));
            // Dot on top
            dc.DrawEllipse(brush, null, new System.Windows.Point(12 * u, 8 * u), 1.5 * u, 1.5 * u);
        }

        /// <summary>
        /// Draws an isometric box wireframe: a diamond top face, three vertical edges and two
        /// bottom edges. The back edges are never drawn.
        /// </summary>
        private static void DrawRibbonPackage(DrawingContext dc, double s, Color color)
        {
            Pen pen = MakePen(s, color);
            double u = s / 24.0;

            // Box corners
            System.Windows.Point top = new System.Windows.Point(12 * u, 2 * u);
            System.Windows.Point upRight = new System.Windows.Point(22 * u, 7.5 * u);
            System.Windows.Point downRight = new System.Windows.Point(12 * u, 13 * u);
            System.Windows.Point downLeft = new System.Windows.Point(2 * u, 7.5 * u);
            System.Windows.Point bottom = new System.Windows.Point(12 * u, 23 * u);
            System.Windows.Point lowerLeft = new System.Windows.Point(2 * u, 17.5 * u);
            System.Windows.Point lowerRight = new System.Windows.Point(22 * u, 17.5 * u);

            // Top face
            dc.DrawLine(pen, top, upRight);
            dc.DrawLine(pen, upRight, downRight);
            dc.DrawLine(pen, downRight, downLeft);
            dc.DrawLine(pen, downLeft, top);
            // Front edge and sides
            dc.DrawLine(pen, downRight, bottom);
            dc.DrawLine(pen, downLeft, lowerLeft);
            dc.DrawLine(pen, upRight, lowerRight);
            // Bottom edges
            dc.DrawLine(pen, lowerLeft, bottom);
            dc.DrawLine(pen, lowerRight, bottom);
            // Band across the top face
            dc.DrawLine(pen, new System.Windows.Point(7 * u, 4.75 * u), new System.Windows.Point(17 * u, 10.25 * u));
        }

        /// <summary>
        /// Draws the same wireframe layout as DrawRibbonPackage, with nine edges and no band. It is
        /// narrower, spanning x = 3 to 21 instead of 2 to 22, and its top vertex is one unit lower
        /// at y = 3.
        /// </summary>
        private static void DrawRibbonIfc(DrawingContext dc, double s, Color color)
        {
            Pen pen = MakePen(s, color);
            double u = s / 24.0;

            // Cube corners (3D wireframe)
            System.Windows.Point top = new System.Windows.Point(12 * u, 3 * u);
            System.Windows.Point upRight = new System.Windows.Point(21 * u, 8 * u);
            System.Windows.Point downRight = new System.Windows.Point(12 * u, 13 * u);
            System.Windows.Point downLeft = new System.Windows.Point(3 * u, 8 * u);
            System.Windows.Point bottom = new System.Windows.Point(12 * u, 23 * u);
            System.Windows.Point lowerLeft = new System.Windows.Point(3 * u, 18 * u);
            System.Windows.Point lowerRight = new System.Windows.Point(21 * u, 18 * u);

            // Top face
            dc.DrawLine(pen, top, upRight);
            dc.DrawLine(pen, upRight, downRight);
            dc.DrawLine(pen, downRight, downLeft);
            dc.DrawLine(pen, downLeft, top);
            // Left and right vertical edges
            dc.DrawLine(pen, downLeft, lowerLeft);
            dc.DrawLine(pen, upRight, lowerRight);
            // Center spine (front edge)
            dc.DrawLine(pen, downRight, bottom);
            // Bottom edges
            dc.DrawLine(pen, lowerLeft, bottom);
            dc.DrawLine(pen, lowerRight, bottom);
        }

        /// <summary>
        /// The equator runs exactly across the outer circle's diameter, from 2 to 22. The meridian
        /// ellipse shares the circle's vertical radius of 10 but is only 4 wide, so it touches the
        /// circle at its top and bottom.
        /// </summary>
        private static void DrawRibbonGlobe(DrawingContext dc, double s, Color color)
        {
            Pen pen = MakePen(s, color);
            double u = s / 24.0;

            // Outer circle
            dc.DrawEllipse(null, pen, new System.Windows.Point(12 * u, 12 * u), 10 * u, 10 * u);
            // Equator
            dc.DrawLine(pen, new System.Windows.Point(2 * u, 12 * u), new System.Windows.Point(22 * u, 12 * u));
            // Longitude ellipse (compressed horizontally)
            dc.DrawEllipse(null, pen, new System.Windows.Point(12 * u, 12 * u), 4 * u, 10 * u);
        }

        /// <summary>
        /// Both arcs use centre (12, 12) and radius 8. The first runs counter-clockwise on screen
        /// from 30° round to 330°, leaving a 60° opening on the right-hand side. The second covers
        /// 210° to 330° on the same circle.
        /// </summary>
        private static void DrawRibbonRefreshCw(DrawingContext dc, double s, Color color)
        {
            Pen pen = MakePen(s, color);
            double u = s / 24.0;
            double cx = 12 * u, cy = 12 * u;
            double radius = 8 * u;

            // First arc: starts at 30°, sweeps 300°
            DrawArc(dc, pen, cx, cy, radius, 30, 300);
            // Second arc: starts at 210°, sweeps 120°
            DrawArc(dc, pen, cx, cy, radius, 210, 120);

            // Arrowhead at 30°
            double angRad1 = 30 * System.Math.PI / 180.0;
            double bpX1 = cx + radius * System.Math.Cos(angRad1);
            double bpY1 = cy - radius * System.Math.Sin(angRad1);
            double ah = 3 * u;
            dc.DrawLine(pen, new System.Windows.Point(bpX1, bpY1), new System.Windows.Point(bpX1 - ah, bpY1));
            dc.DrawLine(pen, new System.Windows.Point(bpX1, bpY1), new System.Windows.Point(bpX1, bpY1 + ah));

            // Arrowhead at 210°
            double angRad2 = 210 * System.Math.PI / 180.0;
            double bpX2 = cx + radius * System.Math.Cos(angRad2);
            double bpY2 = cy - radius * System.Math.Sin(angRad2);
            dc.DrawLine(pen, new System.Windows.Point(bpX2, bpY2), new System.Windows.Point(bpX2 + ah, bpY2));
            dc.DrawLine(pen, new System.Windows.Point(bpX2, bpY2), new System.Windows.Point(bpX2, bpY2 - ah));
        }

        private static void DrawRibbonRuler(DrawingContext dc, double s, Color color)
        {
            Pen pen = MakePen(s, color);
            double u = s / 24.0;

            // Diagonal ruler band
            dc.DrawLine(pen, new System.Windows.Point(3 * u, 19 * u), new System.Windows.Point(19 * u, 3 * u));
            dc.DrawLine(pen, new System.Windows.Point(5 * u, 21 * u), new System.Windows.Point(21 * u, 5 * u));
            // Edges
            dc.DrawLine(pen, new System.Windows.Point(3 * u, 19 * u), new System.Windows.Point(5 * u, 21 * u));
            dc.DrawLine(pen, new System.Windows.Point(19 * u, 3 * u), new System.Windows.Point(21 * u, 5 * u));
            // Tick marks
            dc.DrawLine(pen, new System.Windows.Point(6 * u, 16 * u), new System.Windows.Point(8 * u, 18 * u));
            dc.DrawLine(pen, new System.Windows.Point(9 * u, 13 * u), new System.Windows.Point(10.5 * u, 14.5 * u));
            dc.DrawLine(pen, new System.Windows.Point(12 * u, 10 * u), new System.Windows.Point(14 * u, 12 * u));
            dc.DrawLine(pen, new System.Windows.Point(15 * u, 7 * u), new System.Windows.Point(16.5 * u, 8.5 * u));
        }

        /// <summary>
        /// Angles are in degrees, counter-clockwise from the positive x axis. Y is subtracted
        /// because screen y grows downward, so a positive sweepDeg turns counter-clockwise on
        /// screen and a negative one clockwise.
        /// </summary>
        private static void DrawArc(DrawingContext dc, System.Windows.Media.Pen pen,
            double cx, double cy, double r, double startDeg, double sweepDeg)
        {
            // End points come from polar coordinates with y negated. For example, start 30°, r = 8
            // and centre (12, 12) give a start point of about (18.93, 8). A sweep of exactly 0 or
            // 360 puts the end on the start, and WPF draws no arc between identical points.
            double startRad = startDeg * System.Math.PI / 180.0;
            double endRad = (startDeg + sweepDeg) * System.Math.PI / 180.0;
            double startX = cx + r * System.Math.Cos(startRad);
            double startY = cy - r * System.Math.Sin(startRad);
            double endX = cx + r * System.Math.Cos(endRad);
            double endY = cy - r * System.Math.Sin(endRad);
            // An ArcSegment defined only by its end point and radius has two candidate arcs in
            // each direction, so this flag picks the longer one. For the 300° sweep it is true;
            // for the 120° sweep it is false.
            bool isLargeArc = System.Math.Abs(sweepDeg) > 180;

            // Size (r, r) makes the arc circular, so the rotation angle of 0 has no visible
            // effect. The final true makes the segment stroked.
            var arcSeg = new ArcSegment(
                new System.Windows.Point(endX, endY),
                new System.Windows.Size(r, r), 0, isLargeArc,
                sweepDeg >= 0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise, true);

            // false leaves the figure open, so no chord is drawn from the end back to the start.
            // DrawGeometry gets a null brush, so only the pen stroke appears.
            var figure = new PathFigure(new System.Windows.Point(startX, startY), new[] { arcSeg }, false);
            var geo = new PathGeometry(new[] { figure });
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }

        /// <summary>
        /// These colours are shared by DrawWizard and DrawExcel. COrange fills the wizard header
        /// and circle, and COrange2 outlines them. CGreen fills the spreadsheet header and its
        /// text. CSheet and CBorder paint every sheet, CRowAlt tints the middle body row, and CGrid
        /// colours the grid lines.
        /// </summary>
        private static readonly System.Windows.Media.Color COrange = System.Windows.Media.Color.FromRgb(0xC8, 0x52, 0x0A);
        private static readonly System.Windows.Media.Color COrange2 = System.Windows.Media.Color.FromRgb(0xA0, 0x3E, 0x06);
        private static readonly System.Windows.Media.Color CGreen = System.Windows.Media.Color.FromRgb(0x1F, 0x7A, 0x3C);
        private static readonly System.Windows.Media.Color CSheet = System.Windows.Media.Color.FromRgb(0xF6, 0xF6, 0xF6);
        private static readonly System.Windows.Media.Color CBorder = System.Windows.Media.Color.FromRgb(0xBB, 0xBB, 0xBB);
        private static readonly System.Windows.Media.Color CRowAlt = System.Windows.Media.Color.FromRgb(0xE8, 0xF2, 0xFF);
        private static readonly System.Windows.Media.Color CGrid = System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC);

        // Text colours used by the UI
        public static readonly System.Windows.Media.Color TextHi = System.Windows.Media.Color.FromRgb(0xE8, 0xE9, 0xEC);
        public static readonly System.Windows.Media.Color TextMute = System.Windows.Media.Color.FromRgb(0x70, 0x74, 0x7A);

        /// <summary>
        /// Wizard and Excel take no colour, so their draw methods are passed directly without a
        /// lambda. Both default to a size of 32.
        /// </summary>
        public static BitmapSource Wizard(int size = 32) => Render(size, DrawWizard);
        public static BitmapSource Excel(int size = 32) => Render(size, DrawExcel);

        private static void DrawWizard(DrawingContext dc, double s)
        {
            // At s = 32 the sheet sits at (0.64, 1.92) with size 22.4 × 28.16 and corner radius
            // 2.72. It fills only the left 70% of the width, so the circle drawn later can overlap
            // its lower-right corner.
            double margin = s * 0.02;
            double sheetW = s * 0.70;
            double sheetH = s * 0.88;
            double sheetX = margin;
            double sheetY = s * 0.06;
            double r = s * 0.085;

            // soft shadow
            dc.DrawRoundedRectangle(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x28, 0, 0, 0)),
                null,
                new System.Windows.Rect(sheetX + 1, sheetY + 1.5, sheetW, sheetH),
                r, r);

            // wizard sheet
            dc.DrawRoundedRectangle(
                new System.Windows.Media.SolidColorBrush(CSheet),
                new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(CBorder), 0.6),
                new System.Windows.Rect(sheetX, sheetY, sheetW, sheetH),
                r, r);

            // orange header strip
            double headerH = s * 0.215;
            var geomHeader = new System.Windows.Media.RectangleGeometry(
                new System.Windows.Rect(sheetX, sheetY, sheetW, headerH));
            dc.PushClip(geomHeader);
            dc.DrawRoundedRectangle(
                new System.Windows.Media.SolidColorBrush(COrange),
                null,
                new System.Windows.Rect(sheetX, sheetY, sheetW, headerH + r),
                r, r);
            dc.Pop();

            // subtle divider at bottom of header
            dc.DrawLine(
                new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(COrange2), 0.7),
                new System.Windows.Point(sheetX, sheetY + headerH),
                new System.Windows.Point(sheetX + sheetW, sheetY + headerH));

            // two faint grid rows in the sheet body
            double bodyTop = sheetY + headerH;
            double bodyH = sheetH - headerH;
            double rowH = bodyH / 3.0;
            dc.DrawRectangle(
                new System.Windows.Media.SolidColorBrush(CRowAlt), null,
                new System.Windows.Rect(sheetX + 0.6, bodyTop + rowH, sheetW - 1.2, rowH));
            var gridPen = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(CGrid), 0.5);
            dc.DrawLine(gridPen,
                new System.Windows.Point(sheetX + 1.5, bodyTop + rowH),
                new System.Windows.Point(sheetX + sheetW - 1.5, bodyTop + rowH));
            dc.DrawLine(gridPen,
                new System.Windows.Point(sheetX + 1.5, bodyTop + 2 * rowH),
                new System.Windows.Point(sheetX + sheetW - 1.5, bodyTop + 2 * rowH));

            // vertical divider
            double vx = sheetX + sheetW * 0.36;
            dc.DrawLine(gridPen,
                new System.Windows.Point(vx, bodyTop + 0.5),
                new System.Windows.Point(vx, sheetY + sheetH - 1.5));

            // orange circle overlapping bottom-right of the sheet
            double cx = s * 0.815;
            double cy = s * 0.79;
            double cr = s * 0.195;
            dc.DrawEllipse(
                new System.Windows.Media.SolidColorBrush(COrange),
                new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(COrange2), 0.8),
                new System.Windows.Point(cx, cy), cr, cr);

            // arrow inside the circle pointing right (wizard / next)
            DrawArrowRight(dc, cx, cy, cr, System.Windows.Media.Colors.White, s * 0.062);
        }

        /// <summary>
        /// Follows DrawWizard's steps, but with a square sheet of 88% of s inset by 6% on the top
        /// and left: at s = 32 it spans 1.92 to 30.08 on both axes. A green header and "XL" text
        /// replace the orange header and circle.
        /// </summary>
        private static void DrawExcel(DrawingContext dc, double s)
        {
            double margin = s * 0.06;
            double sheetW = s * 0.88;
            double sheetH = s * 0.88;
            double sheetX = margin;
            double sheetY = margin;
            double r = s * 0.085;

            // soft shadow
            dc.DrawRoundedRectangle(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x28, 0, 0, 0)),
                null,
                new System.Windows.Rect(sheetX + 1, sheetY + 1.5, sheetW, sheetH),
                r, r);

            // spreadsheet sheet
            dc.DrawRoundedRectangle(
                new System.Windows.Media.SolidColorBrush(CSheet),
                new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(CBorder), 0.6),
                new System.Windows.Rect(sheetX, sheetY, sheetW, sheetH),
                r, r);

            // green header strip
            double headerH = s * 0.215;
            var geomHeader = new System.Windows.Media.RectangleGeometry(
                new System.Windows.Rect(sheetX, sheetY, sheetW, headerH));
            dc.PushClip(geomHeader);
            dc.DrawRoundedRectangle(
                new System.Windows.Media.SolidColorBrush(CGreen),
                null,
                new System.Windows.Rect(sheetX, sheetY, sheetW, headerH + r),
                r, r);
            dc.Pop();

            // The divider along the header's bottom edge uses a fixed darker green instead of a
            // named colour field.
            dc.DrawLine(
                new System.Windows.Media.Pen(
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x16, 0x5C, 0x2E)), 0.7),
                new System.Windows.Point(sheetX, sheetY + headerH),
                new System.Windows.Point(sheetX + sheetW, sheetY + headerH));

            // two grid rows
            double bodyTop = sheetY + headerH;
            double bodyH = sheetH - headerH;
            double rowH = bodyH / 3.0;
            dc.DrawRectangle(
                new System.Windows.Media.SolidColorBrush(CRowAlt), null,
                new System.Windows.Rect(sheetX + 0.6, bodyTop + rowH, sheetW - 1.2, rowH));
            var gridPen = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(CGrid), 0.5);
            dc.DrawLine(gridPen,
                new System.Windows.Point(sheetX + 1.5, bodyTop + rowH),
                new System.Windows.Point(sheetX + sheetW - 1.5, bodyTop + rowH));
            dc.DrawLine(gridPen,
                new System.Windows.Point(sheetX + 1.5, bodyTop + 2 * rowH),
                new System.Windows.Point(sheetX + sheetW - 1.5, bodyTop + 2 * rowH));

            // vertical divider
            double vx = sheetX + sheetW * 0.36;
            dc.DrawLine(gridPen,
                new System.Windows.Point(vx, bodyTop + 0.5),
                new System.Windows.Point(vx, sheetY + sheetH - 1.5));

            // "XL" text, bottom-right
            double xlSize = s * 0.26;
            var ft = new System.Windows.Media.FormattedText(
                "XL",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                    System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold,
                    System.Windows.FontStretches.Normal),
                xlSize,
                new System.Windows.Media.SolidColorBrush(CGreen),
                96.0);

            dc.DrawText(ft, new System.Windows.Point(sheetX + sheetW - ft.Width - s * 0.06, sheetY + sheetH - ft.Height - s * 0.04));
        }

        /// <summary>
        /// About also needs no colour parameter and defaults to a size of 32.
        /// </summary>
        public static BitmapSource About(int size = 32) => Render(size, DrawAbout);

        /// <summary>
        /// Paints a dark rounded square over the whole canvas, with corner radius 15% of s. A
        /// diamond lattice is drawn on top with three pens, and a light dot marks its top vertex.
        /// </summary>
        private static void DrawAbout(DrawingContext dc, double s)
        {
            var color = System.Windows.Media.Color.FromRgb(0x7E, 0xC8, 0xFF);
            var color2 = System.Windows.Media.Color.FromRgb(0x29, 0x84, 0xC8);

            // rounded background
            dc.DrawRoundedRectangle(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0D, 0x1B, 0x2A)),
                null,
                new System.Windows.Rect(0, 0, s, s),
                s * 0.15, s * 0.15);

            // The outer diamond uses a stroke of 0.062 s, and the inner lines use pen2 and pen3 at
            // 0.055 s. Only LineJoin is set on these pens, so their line ends keep the default
            // caps.
            double thickness = s * 0.062;
            var pen = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(color), thickness);
            pen.LineJoin = System.Windows.Media.PenLineJoin.Round;

            var pen2 = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(color2), s * 0.055);
            pen2.LineJoin = System.Windows.Media.PenLineJoin.Round;

            var pen3 = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x4D, 0xA8, 0xE8)), s * 0.055);
            pen3.LineJoin = System.Windows.Media.PenLineJoin.Round;

            // lattice diamond points
            var pN = new System.Windows.Point(s * 0.50, s * 0.12);
            var pE = new System.Windows.Point(s * 0.84, s * 0.32);
            var pS = new System.Windows.Point(s * 0.50, s * 0.52);
            var pW = new System.Windows.Point(s * 0.16, s * 0.32);
            var pSE = new System.Windows.Point(s * 0.84, s * 0.72);
            var pC = new System.Windows.Point(s * 0.50, s * 0.90);
            var pSW = new System.Windows.Point(s * 0.16, s * 0.72);

            // outer diamond
            dc.DrawLine(pen, pN, pE);
            dc.DrawLine(pen, pE, pS);
            dc.DrawLine(pen, pS, pW);
            dc.DrawLine(pen, pW, pN);
            // inner lines
            dc.DrawLine(pen2, pW, pSW);
            dc.DrawLine(pen2, pS, pC);
            dc.DrawLine(pen3, pE, pSE);
            dc.DrawLine(pen2, pSW, pC);
            dc.DrawLine(pen3, pC, pSE);

            // dot at the top corner
            double dotR = s * 0.055;
            var white = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xB8, 0xE8, 0xFF));
            dc.DrawEllipse(white, null, pN, dotR, dotR);
        }

        /// <summary>
        /// Draws a shaft and a filled triangular head along the horizontal line through cy, with
        /// every length scaled by rad. In the wizard's call at s = 32 (rad 6.24, centre x 26.08),
        /// the shaft runs from 22.46 to 27.33, and the head runs from 27.02 back to its tip at
        /// 29.95, with a half-height of 2.87.
        /// </summary>
        private static void DrawArrowRight(DrawingContext dc, double cx, double cy, double rad, System.Windows.Media.Color color, double thickness)
        {
            // Here start is the right end of the shaft and end is the left end. The line is drawn
            // from end to start, so the round StartLineCap sits on the left tail. The shaft
            // reaches 0.20 rad while the head's back is at 0.15 rad, so the flat right end
            // overlaps the head by 0.05 rad.
            double start = cx + rad * 0.20;
            double end = cx - rad * 0.58;
            var pen = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(color), thickness);
            pen.StartLineCap = System.Windows.Media.PenLineCap.Round;
            pen.EndLineCap = System.Windows.Media.PenLineCap.Flat;
            pen.LineJoin = System.Windows.Media.PenLineJoin.Round;
            dc.DrawLine(pen, new System.Windows.Point(end, cy), new System.Windows.Point(start, cy));
            // arrow head
            var geom = new System.Windows.Media.StreamGeometry();
            using (var ctx = geom.Open())
            {
                double headTip = cx + rad * 0.62;
                double headBack = cx + rad * 0.15;
                double halfH = rad * 0.46;
                ctx.BeginFigure(new System.Windows.Point(headTip, cy), true, true);
                ctx.LineTo(new System.Windows.Point(headBack, cy - halfH), true, false);
                ctx.LineTo(new System.Windows.Point(headBack, cy + halfH), true, false);
            }
            geom.Freeze();
            dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(color), null, geom);
        }
    }
}
