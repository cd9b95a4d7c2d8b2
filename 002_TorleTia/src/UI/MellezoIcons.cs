/*
 * Builds decorative icons as WPF drawings and framed slots as WPF controls. GetPageIcon draws a
 * shared octagonal base and then one glyph chosen by a page key. The result is frozen and cached
 * by key, so later calls return the same ImageSource instance. MakeFramedGameIcon builds a new
 * Border each call. The Border holds a Grid with either a picture or a text glyph, and its
 * brushes, border thickness, corner radius and corner marks are chosen by a MellezoFrameTier value.
 * All shared brushes, pens and geometries are built once in static initializers and frozen, so
 * every icon can reuse them.
 */
using System;
using System.Media;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TorleTia.UI
{
    /// <summary>
    /// Every member is static, so the brushes, pens, geometries and the icon cache are shared by
    /// all callers for the life of the process.
    /// </summary>
    public static class MellezoIcons
    {
        /// <summary>
        /// Parses a colour string with WPF's ColorConverter and freezes the brush. A frozen brush
        /// is read-only and can be shared among many drawings and across threads. A malformed
        /// string makes the converter throw, and inside the static field initializers below that
        /// would surface as a TypeInitializationException on first use of the class.
        /// </summary>
        private static System.Windows.Media.Brush Solid(string hex)
        {
            var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
        /// <summary>
        /// With the default coordinates, the gradient runs diagonally from the top-left to the
        /// bottom-right corner of whatever it fills. These are relative bounding-box units, so one
        /// brush fits shapes of any size. The brush is frozen for the same sharing reason as in Solid.
        /// </summary>
        private static System.Windows.Media.LinearGradientBrush Grad(string c1, string c2, double x1 = 0, double y1 = 0, double x2 = 1, double y2 = 1)
        {
            var g = new System.Windows.Media.LinearGradientBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c1), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c2), new System.Windows.Point(x1, y1), new System.Windows.Point(x2, y2));
            g.Freeze();
            return g;
        }
        /// <summary>
        /// Round joins and round caps make open strokes such as the spokes, crossed lines and legs
        /// in the glyphs end in rounded tips instead of square ones. The pen is frozen so it can
        /// sit in static fields.
        /// </summary>
        private static System.Windows.Media.Pen MakePen(System.Windows.Media.Brush b, double t)
        {
            var p = new System.Windows.Media.Pen(b, t) { LineJoin = System.Windows.Media.PenLineJoin.Round, StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round };
            p.Freeze();
            return p;
        }
        /// <summary>
        /// Parses WPF path markup (M, L, C, Q, Z commands) into a frozen Geometry. Bad markup
        /// throws at parse time, so a typo in a glyph string fails the first call that builds that
        /// glyph.
        /// </summary>
        private static System.Windows.Media.Geometry ParseGeo(string pathData)
        {
            var g = System.Windows.Media.Geometry.Parse(pathData);
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Finished page icons, keyed by the page key. The comparer ignores case, so "Login" and
        /// "login" share one entry. The entry is stored under whichever spelling was requested
        /// first.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.DrawingImage> _cache = new System.Collections.Generic.Dictionary<string, System.Windows.Media.DrawingImage>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Static initializers run in textual order. These brushes must stay above the pens that
        /// use them, or MakePen would receive a null brush and draw nothing.
        /// </summary>
        private static readonly System.Windows.Media.Brush GoldGrad    = Grad("#F2D283", "#A67725", 0, 0, 1, 1);
        private static readonly System.Windows.Media.Brush BronzeDark  = Grad("#3A2F1E", "#1A150E", 0, 0, 1, 1);
        private static readonly System.Windows.Media.Brush ObsInterior = Grad("#161D2B", "#0C1018", 0, 0, 1, 1);
        private static readonly System.Windows.Media.Brush JadeGrad    = Grad("#3CF2DC", "#11998E", 0, 0, 1, 1);
        private static readonly System.Windows.Media.Brush CrimsonGrad = Grad("#F26478", "#9E1B2E", 0, 0, 1, 1);
        private static readonly System.Windows.Media.Brush SapphireGrad= Grad("#60A5FA", "#1D4ED8", 0, 0, 1, 1);
        /// <summary>
        /// Flat brushes used for small accents. IvoryGold and GoldMid also colour the fallback text
        /// glyph in MakeFramedGameIcon, and JadeBright colours the ActiveSkill corner marks.
        /// </summary>
        private static readonly System.Windows.Media.Brush IvoryGold   = Solid("#F5E3B3");
        private static readonly System.Windows.Media.Brush GoldMid     = Solid("#D4A847");
        private static readonly System.Windows.Media.Brush JadeBright  = Solid("#28E0CE");

        /// <summary>
        /// Stroke widths range from 0.8 to 1.8 units in the 32-unit icon space. The outer octagon
        /// gets the heaviest stroke, and the faint inner octagon gets the thinnest.
        /// </summary>
        private static readonly System.Windows.Media.Pen PenGoldOuter   = MakePen(GoldGrad, 1.8);
        private static readonly System.Windows.Media.Pen PenGoldInner   = MakePen(Solid("#6E5528"), 0.8);
        private static readonly System.Windows.Media.Pen PenGoldLine    = MakePen(GoldGrad, 1.5);
        private static readonly System.Windows.Media.Pen PenGoldThin    = MakePen(GoldMid, 1.15);
        private static readonly System.Windows.Media.Pen PenJadeLine    = MakePen(JadeGrad, 1.55);
        private static readonly System.Windows.Media.Pen PenCrimson     = MakePen(CrimsonGrad, 1.5);

        /// <summary>
        /// Regular-looking octagon spanning 1.8 to 30.2 on both axes, with 7.7-unit corner cuts
        /// (9.5 − 1.8). The stroke of 1.8 is centred on the edge, so the drawn bounds reach from
        /// 0.9 to 31.1. Those bounds set the natural size of the DrawingImage.
        /// </summary>
        private static readonly System.Windows.Media.Geometry OctOuter = ParseGeo("M 9.5,1.8 L 22.5,1.8 L 30.2,9.5 L 30.2,22.5 L 22.5,30.2 L 9.5,30.2 L 1.8,22.5 L 1.8,9.5 Z");
        /// <summary>
        /// Second octagon inset by 2.2 units (4.0 − 1.8), drawn as an outline only, to give the
        /// base a double rim.
        /// </summary>
        private static readonly System.Windows.Media.Geometry OctInner = ParseGeo("M 10.6,4.0 L 21.4,4.0 L 28.0,10.6 L 28.0,21.4 L 21.4,28.0 L 10.6,28.0 L 4.0,21.4 L 4.0,10.6 Z");

        /// <summary>
        /// Builds the icon for a page key on first request and returns the cached instance
        /// afterwards. Glyph coordinates sit roughly within 6 to 26, inside the inner octagon, so
        /// every glyph is centred on the shared base.
        /// </summary>
        public static System.Windows.Media.ImageSource GetPageIcon(string key)
        {
            // Null and empty keys are both treated as "overview". They are cached under that key
            // as well.
            if (string.IsNullOrEmpty(key)) key = "overview";
            System.Windows.Media.DrawingImage cached;
            // The lookup happens before any drawing is built, so each key is drawn at most once.
            // The returned image is frozen, so callers cannot change the shared instance.
            if (_cache.TryGetValue(key, out cached)) return cached;

            // Children of a DrawingGroup are painted in the order they are added. The base goes
            // first so each glyph lands on top of it.
            var g = new System.Windows.Media.DrawingGroup();

            // 1. Ancient Octagram Base
            g.Children.Add(new System.Windows.Media.GeometryDrawing(ObsInterior, PenGoldOuter, OctOuter));
            // Outline only: the null brush leaves the obsidian fill from the outer octagon visible
            // through the inner one.
            g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldInner, OctInner));

            // 2. Hand-Crafted Page Glyph
            switch (key.ToLowerInvariant())
            {
                case "overview":
                    // Eight-point star: four long points reach 10 units from the centre (16 − 6),
                    // and four short inner vertices sit 2.6 units off each axis. A jade dot is
                    // then drawn over the middle.
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, null, ParseGeo("M 16,6 L 18.6,13.4 L 26,16 L 18.6,18.6 L 16,26 L 13.4,18.6 L 6,16 L 13.4,13.4 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 2.5, 2.5)));
                    break;
                case "login":
                    // Key bow: a stroked ring at (12.2, 16) with radius 4.2, so it ends at x 16.4.
                    // The shaft path starts exactly there, and the two teeth drop from it.
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(12.2, 16), 4.2, 4.2)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, ParseGeo("M 16.4,16 L 24.5,16 M 21.5,16 L 21.5,19.5 M 24.5,16 L 24.5,18.8")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(12.2, 16), 1.6, 1.6)));
                    break;
                case "autoconfig":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 6.2, 6.2)));
                    // Eight spokes around the ring. The straight ones run from 6.5 to 9.5 units
                    // out from the centre. The diagonal ones start at offsets of 6.7 on both axes,
                    // about 9.5 units out, so all eight begin at the same distance.
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, ParseGeo("M 16,6.5 L 16,9.5 M 16,22.5 L 16,25.5 M 6.5,16 L 9.5,16 M 22.5,16 L 25.5,16 M 9.3,9.3 L 11.4,11.4 M 20.6,20.6 L 22.7,22.7 M 22.7,9.3 L 20.6,11.4 M 11.4,20.6 L 9.3,22.7")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 2.8, 2.8)));
                    break;
                case "notifications":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, PenGoldThin, ParseGeo("M 16,7 C 11.5,7 10,11 10,16 L 8,21 L 24,21 L 22,16 C 22,11 20.5,7 16,7 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 23.2), 2.2, 2.2)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(23.5, 9.5), 2.0, 2.0)));
                    break;
                case "protection":
                    // Shield outline filled dark bronze; the gem on the next line is painted over
                    // its centre.
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(BronzeDark, PenGoldLine, ParseGeo("M 16,6.5 L 24,9.8 L 23,18.2 C 22.2,22.2 19.2,24.5 16,25.8 C 12.8,24.5 9.8,22.2 9,18.2 L 8,9.8 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, PenGoldThin, ParseGeo("M 16,11.2 L 19.2,15.5 L 16,20.5 L 12.8,15.5 Z")));
                    break;
                case "attack":
                    // The jade arc is added before the crossed blades, so the blades paint over it
                    // where they cross.
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenJadeLine, ParseGeo("M 8.5,15 C 11,9.5 21,9.5 23.5,15")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, ParseGeo("M 9,23 L 23,9 M 23,23 L 9,9")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, null, ParseGeo("M 21,8 L 25,7 L 24,11 Z M 11,8 L 7,7 L 8,11 Z")));
                    break;
                case "mastery":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, PenGoldThin, ParseGeo("M 16,7.5 C 19,12 19,16.5 16,20 C 13,16.5 13,12 16,7.5 Z")));
                    // Two closed leaves sharing the point (16, 20), filled in the mid gold so they
                    // read as separate from the gradient-filled centre petal added before them.
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldMid, PenGoldThin, ParseGeo("M 16,20 C 11,18.5 8.5,15 9.5,11 C 12.5,12.5 14.5,15.5 16,20 Z M 16,20 C 21,18.5 23.5,15 22.5,11 C 19.5,12.5 17.5,15.5 16,20 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 22.5), 3.6, 1.5)));
                    break;
                case "area":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 7.8, 7.8)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldThin, ParseGeo("M 16,6 L 16,10 M 16,22 L 16,26 M 6,16 L 10,16 M 22,16 L 26,16")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 2.8, 2.8)));
                    break;
                case "map":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldThin, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 8.2, 8.2)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, null, ParseGeo("M 16,6.5 L 18.2,13.8 L 25.5,16 L 18.2,18.2 L 16,25.5 L 13.8,18.2 L 6.5,16 L 13.8,13.8 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 2.1, 2.1)));
                    break;
                case "town":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, PenGoldThin, ParseGeo("M 6.5,12.5 Q 16,7.5 25.5,12.5 L 23.5,14.5 L 8.5,14.5 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, ParseGeo("M 10,14.5 L 10,24.5 M 22,14.5 L 22,24.5 M 14,14.5 L 14,24.5 M 18,14.5 L 18,24.5 M 8,24.5 L 24,24.5")));
                    // Jade door rectangle from x 14.5 to 17.5 and y 17.5 to 24. It sits between
                    // the pillars at 14 and 18 and stops just above the base line at 24.5.
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(14.5, 17.5, 3.0, 6.5))));
                    break;
                case "pickfilter":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(BronzeDark, PenGoldLine, ParseGeo("M 8,13 L 24,13 L 24,23.5 L 8,23.5 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, PenGoldThin, ParseGeo("M 8,13 Q 16,8 24,13 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(14.3, 15.2, 3.4, 3.8))));
                    // A small four-point sparkle centred at (23, 10.5), overlapping the lid's
                    // right corner.
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(IvoryGold, null, ParseGeo("M 23,7.5 L 24,9.8 L 26.2,10.5 L 24,11.2 L 23,13.5 L 22,11.2 L 19.8,10.5 L 22,9.8 Z")));
                    break;
                case "inventory":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(BronzeDark, PenGoldLine, ParseGeo("M 9,12 L 23,12 L 24.5,24 L 7.5,24 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, ParseGeo("M 12.5,12 C 12.5,7.5 19.5,7.5 19.5,12")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(14.0, 15.5, 4.0, 3.5))));
                    break;
                case "alchemy":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, ParseGeo("M 16,6 C 19.5,10 19.5,13 16,15 C 12.5,13 12.5,10 16,6 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, PenGoldThin, ParseGeo("M 9.5,15 L 22.5,15 C 23,20.5 20.5,24 16,24 C 11.5,24 9,20.5 9.5,15 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, ParseGeo("M 11.5,24 L 10,26 M 20.5,24 L 22,26")));
                    break;
                case "stall":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, PenGoldThin, ParseGeo("M 7,12.5 L 16,7.5 L 25,12.5 L 24,14.5 L 8,14.5 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, ParseGeo("M 9.5,14.5 L 9.5,24 M 22.5,14.5 L 22.5,24 M 8,21 L 24,21")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(12, 16.5), 1.6, 2.0)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(20, 16.5), 1.6, 2.0)));
                    break;
                case "trade":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, PenGoldThin, ParseGeo("M 8.5,20 C 9.5,16 12,13 14.5,13.5 C 16.5,14 18,12 20,13.5 L 23,11.5 L 24.5,13 L 22.5,16.5 L 22.5,23.5 L 20.5,23.5 L 20.5,19.5 L 13,19.5 L 12.5,23.5 L 10.5,23.5 L 10.5,20 Z")));
                    // RectangleGeometry with radii of 1.0 gives the rectangle rounded corners.
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(13.2, 11.2, 5.0, 3.2), 1.0, 1.0)));
                    break;
                case "pet":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 19.2), 4.6, 3.8)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(10.5, 13.5), 2.1, 2.5)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(14.3, 10.5), 2.0, 2.5)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(18.5, 10.5), 2.0, 2.5)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(21.8, 13.5), 2.1, 2.5)));
                    break;
                case "party":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 11.5), 3.0, 3.0)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, null, ParseGeo("M 11,22 C 11,17.5 21,17.5 21,22 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(9.5, 14), 2.2, 2.2)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(22.5, 14), 2.2, 2.2)));
                    break;
                case "union":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, PenGoldThin, ParseGeo("M 7.5,21.5 L 9,11.5 L 13.5,16 L 16,9.5 L 18.5,16 L 23,11.5 L 24.5,21.5 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 18.5), 1.9, 1.9)));
                    break;
                case "players":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(BronzeDark, PenGoldLine, ParseGeo("M 7,16 Q 16,8.5 25,16 Q 16,23.5 7,16 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 3.4, 3.4)));
                    // The dark pupil is added after the jade iris, so it paints over the iris
                    // centre and leaves a jade ring of width 2 (3.4 − 1.4).
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(ObsInterior, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 1.4, 1.4)));
                    break;
                case "guild":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, ParseGeo("M 10,7.5 L 10,25")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(CrimsonGrad, PenGoldThin, ParseGeo("M 11,8.5 L 23.5,8.5 L 21,13.5 L 23.5,18.5 L 11,18.5 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16.2, 13.5), 2.0, 2.0)));
                    break;
                case "academy":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, PenGoldThin, ParseGeo("M 7,14.5 L 16,9.5 L 25,14.5 L 16,19.5 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, ParseGeo("M 11,17 L 11,22 Q 16,24.5 21,22 L 21,17")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, ParseGeo("M 23.5,15 L 23.5,22 L 25,22 L 25,15 Z")));
                    break;
                case "quest":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, PenGoldThin, ParseGeo("M 10,8.5 L 22,8.5 L 22,23.5 L 10,23.5 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, ParseGeo("M 8.5,8.5 L 23.5,8.5 M 8.5,23.5 L 23.5,23.5")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, MakePen(ObsInterior, 1.2), ParseGeo("M 12.5,12.5 L 19.5,12.5 M 12.5,15.5 L 19.5,15.5 M 12.5,18.5 L 17.5,18.5")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(CrimsonGrad, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(19.5, 20), 2.0, 2.0)));
                    break;
                case "conditions":
                    // Two diamonds of the same size. The jade one is shifted by (+8, +4), so it
                    // overlaps the gold one, which was added first.
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, null, ParseGeo("M 12,9 L 17,14 L 12,19 L 7,14 Z")));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, ParseGeo("M 20,13 L 25,18 L 20,23 L 15,18 Z")));
                    break;
                case "sound":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(GoldGrad, PenGoldThin, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(13.5, 16), 5.5, 5.5)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenJadeLine, ParseGeo("M 20.5,12 Q 24,16 20.5,20 M 23,9.5 Q 27.5,16 23,22.5")));
                    break;
                case "keybindings":
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(BronzeDark, PenGoldLine, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(8, 9, 16, 14), 2.5, 2.5)));
                    // A single closed outline shaped like a capital F, drawn in jade on the key
                    // cap.
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, ParseGeo("M 12.5,13 L 19.5,13 L 19.5,15 L 14.8,15 L 14.8,16.5 L 18.5,16.5 L 18.5,18.3 L 14.8,18.3 L 14.8,20 L 12.5,20 Z")));
                    break;
                // Any key that is not listed gets a ring and diamond glyph. It is still cached
                // under its own key, so each distinct unknown key adds one entry.
                default:
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(null, PenGoldLine, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 7.0, 7.0)));
                    g.Children.Add(new System.Windows.Media.GeometryDrawing(JadeGrad, null, ParseGeo("M 16,11 L 19,16 L 16,21 L 13,16 Z")));
                    break;
            }

            // The group is frozen before it is wrapped, and the image is frozen after, so the
            // cached ImageSource is fully read-only and can be handed to any number of Image
            // controls.
            g.Freeze();
            var img = new System.Windows.Media.DrawingImage(g);
            img.Freeze();
            // The indexer assignment also overwrites an existing entry, so storing a key twice
            // replaces the earlier entry instead of throwing.
            _cache[key] = img;
            return img;
        }

        /// <summary>
        /// Returns a new, unfrozen Border each call; the caller owns it and must add it to a visual
        /// tree. The default border thickness is 1.6, and the tier switch may raise it. Size sets
        /// the inner grid. For example, with size 38 and thickness 1.6 the Border is 41.2 square
        /// (38 + 2 × 1.6). When an image is given, size must be at least 6, since the image gets
        /// size − 6 and a negative Width is rejected by WPF.
        /// </summary>
        public static System.Windows.Controls.Border MakeFramedGameIcon(System.Windows.Media.ImageSource mediaIcon, MellezoFrameTier tier, double size = 38, string fallbackGlyph = "★")
        {
            System.Windows.Media.Brush borderClr, bgClr;
            double thickness = 1.6;

            // Each named tier creates its own pair of gradient brushes on every call, rather than
            // sharing static ones. The SoxRare and UniqueRadar tiers get a thickness of 2.0, and
            // MagicBlue and ActiveSkill get 1.8.
            switch (tier)
            {
                case MellezoFrameTier.SoxRare:
                    borderClr = Grad("#FCE39C", "#B88424", 0, 0, 1, 1);
                    bgClr = Grad("#2B2110", "#141008", 0, 0, 1, 1);
                    thickness = 2.0;
                    break;
                case MellezoFrameTier.MagicBlue:
                    borderClr = Grad("#60A5FA", "#1E40AF", 0, 0, 1, 1);
                    bgClr = Grad("#101D33", "#0B111E", 0, 0, 1, 1);
                    thickness = 1.8;
                    break;
                case MellezoFrameTier.ActiveSkill:
                    borderClr = Grad("#3CF2DC", "#0E8C81", 0, 0, 1, 1);
                    bgClr = Grad("#0E2426", "#091418", 0, 0, 1, 1);
                    thickness = 1.8;
                    break;
                case MellezoFrameTier.UniqueRadar:
                    borderClr = Grad("#F26478", "#C89B3C", 0, 0, 1, 1);
                    bgClr = Grad("#2E1016", "#16090C", 0, 0, 1, 1);
                    thickness = 2.0;
                    break;
                // Any other tier value, including values not named here, gets flat brushes and
                // keeps the default thickness of 1.6 with no corner marks.
                default:
                    borderClr = Solid("#4E3E26");
                    bgClr = Solid("#111620");
                    break;
            }

            // The grid layers its children in the order added. The picture or glyph goes in first,
            // and any corner marks added later are drawn on top of it.
            var grid = new System.Windows.Controls.Grid { Width = size, Height = size };
            if (mediaIcon != null)
            {
                // The image is 6 units smaller than the grid, leaving a 3-unit gap on each side.
                // With size 38 the image is 32 square and sits from 3 to 35. Uniform stretch keeps
                // the picture's aspect ratio, so a non-square picture leaves extra empty space on
                // one axis.
                var itemImg = new System.Windows.Controls.Image
                {
                    Source = mediaIcon,
                    Width = size - 6,
                    Height = size - 6,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // Bitmap pictures are downscaled into this small box, and high-quality scaling
                // smooths that reduction. Vector drawings are unaffected.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(itemImg, System.Windows.Media.BitmapScalingMode.HighQuality);
                grid.Children.Add(itemImg);
            }
            else
            {
                // Without a picture, the fallback text is centred at 0.42 of the size. With size
                // 38 that gives a font size of 15.96. A size of zero would give a font size of
                // zero, which WPF rejects.
                grid.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = fallbackGlyph,
                    FontSize = size * 0.42,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = (tier == MellezoFrameTier.SoxRare) ? IvoryGold : GoldMid,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            }

            // Only these three tiers get corner marks. MagicBlue and the default tier get none.
            if (tier == MellezoFrameTier.SoxRare || tier == MellezoFrameTier.ActiveSkill || tier == MellezoFrameTier.UniqueRadar)
            {
                // ActiveSkill marks use the bright jade brush, and the SoxRare and UniqueRadar
                // marks use ivory gold.
                System.Windows.Media.Brush markBrush = tier == MellezoFrameTier.ActiveSkill ? JadeBright : IvoryGold;
                // Each mark is 3 by 3 with a margin of 1, so it covers 1 to 4 from its corner.
                // That mostly falls in the 3-unit gap around the picture and overlaps the picture
                // edge by 1 unit.
                grid.Children.Add(new System.Windows.Shapes.Rectangle { Width = 3, Height = 3, Fill = markBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new System.Windows.Thickness(1) });
                grid.Children.Add(new System.Windows.Shapes.Rectangle { Width = 3, Height = 3, Fill = markBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new System.Windows.Thickness(1) });
                grid.Children.Add(new System.Windows.Shapes.Rectangle { Width = 3, Height = 3, Fill = markBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new System.Windows.Thickness(1) });
                grid.Children.Add(new System.Windows.Shapes.Rectangle { Width = 3, Height = 3, Fill = markBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new System.Windows.Thickness(1) });
            }

            // The Border's size adds the thickness on both sides, so the grid keeps exactly its
            // requested size inside the border. UniqueRadar gets a corner radius of 8, and every
            // other tier gets 4.
            return new System.Windows.Controls.Border
            {
                Width = size + (thickness * 2),
                Height = size + (thickness * 2),
                Background = bgClr,
                BorderBrush = borderClr,
                BorderThickness = new System.Windows.Thickness(thickness),
                CornerRadius = new System.Windows.CornerRadius(tier == MellezoFrameTier.UniqueRadar ? 8 : 4),
                Child = grid
            };
        }
    }
}
