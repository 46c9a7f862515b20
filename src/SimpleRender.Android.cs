/*
 * Wraps an Android Canvas with drawing calls that take System.Drawing colors, points and sizes, so
 * callers can draw lines, arrows, shapes, paths, text and bitmaps without touching Android types.
 * Each draw call builds a fresh Paint through CreatePen or CreateBrush, draws once and then
 * disposes that Paint. The SrcCopy flag is read at Paint creation time and makes later pens and
 * brushes use the Src transfer mode. PortPath gathers lines and shapes into one Android Path,
 * which DrawPath and FillPath then stroke or fill with the Paint built here.
 */
using System;
using Android.Graphics;

namespace LansaLin
{
    internal class PortGraphics : DisposableClass
    {
        /// <summary>
        /// Owned by this wrapper: FreeRessources disposes it, so the caller must not use the Canvas
        /// after disposing the PortGraphics.
        /// </summary>
        private Canvas myGraphics;

        private bool mySrcCopy;
        /// <summary>
        /// One shared mode object is created up front and set on every Paint built while mySrcCopy
        /// is true; this class never disposes it.
        /// </summary>
        private PorterDuffXfermode mySrcCopyMode;

        public PortGraphics(Canvas g) : base()
        {
            this.myGraphics = g;

            this.mySrcCopy = false;
            this.mySrcCopyMode = new PorterDuffXfermode(PorterDuff.Mode.Src);
        }

        protected override void FreeRessources()
        {
            this.myGraphics.Dispose();
        }

        public void Clear(System.Drawing.Color c)
        {
            // Canvas.DrawColor blends with SrcOver, so drawing a transparent color would leave
            // pixels unchanged; the Clear mode is needed to actually reset them to zero alpha.
            if (c == System.Drawing.Color.Transparent)
            {
                this.myGraphics.DrawColor(Color.Transparent, PorterDuff.Mode.Clear);
                return;
            }
            this.myGraphics.DrawColor(PortBitmap.ToAndroidColor(c));
        }

        /// <summary>
        /// Write-only, and it affects only Paints created after it is set; shapes drawn earlier
        /// keep their mode.
        /// </summary>
        public bool SrcCopy { set { this.mySrcCopy = value; } }

        public void DrawPath(PortPath path, System.Drawing.Color color, int DotSize, bool smoothMode = false)
        {
            // DotSize becomes the stroke width in pixels.
            Paint pen = CreatePen(color, DotSize);
            {
                path.Draw2Graphics(this.myGraphics, pen);
            }
            pen.Dispose();
        }
        public void FillPath(PortPath path, System.Drawing.Color color)
        {
            Paint brush = CreateBrush(color);
            {
                path.Fill2Graphics(this.myGraphics, brush);
            }
            brush.Dispose();
        }

        public void DrawText(string text, System.Drawing.Point location, string FontName, System.Drawing.Color color, int DotSize)
        {
            Paint paint = new Paint();
            {
                paint.Color = PortBitmap.ToAndroidColor(color);

                // Text size is 1.5 times DotSize, and Canvas.DrawText takes y as the baseline, so
                // the baseline is placed half a text height below location.Y; for DotSize 8 the
                // size is 12 and the baseline is at Y + 6.
                paint.TextSize = DotSize * 1.5f;

                this.myGraphics.DrawText(text, location.X, location.Y + DotSize * 0.75f, paint);
            }
            paint.Dispose();
        }
        public void DrawLine(System.Drawing.Point pt1, System.Drawing.Point pt2, System.Drawing.Color color, int DotSize)
        {
            Paint pen = this.CreatePen(color, DotSize);
            {
                this.myGraphics.DrawLine(pt1.X, pt1.Y, pt2.X, pt2.Y, pen);
            }
            pen.Dispose();
        }
        public void DrawArrow(System.Drawing.Point pt1, System.Drawing.Point pt2, System.Drawing.Color color, int dotSize)
        {
            DrawLine(pt1, pt2, color, dotSize);
            // The head length and half-width both come from dotSize × 3, so thicker lines get
            // proportionally larger heads.
            System.Drawing.PointF[] poly = ArrowPoly(pt1, pt2, dotSize, 3);
            // The four points are turned into a closed Android path and filled with a brush, not
            // stroked.
            Android.Graphics.Path head = new Android.Graphics.Path();
            head.MoveTo(poly[0].X, poly[0].Y);
            for (int i = 1; i < poly.Length; i++)
            {
                head.LineTo(poly[i].X, poly[i].Y);
            }
            head.Close();
            Paint brush = CreateBrush(color);
            {
                this.myGraphics.DrawPath(head, brush);
            }
            brush.Dispose();
            head.Dispose();
        }
        /// <summary>
        /// Works on absolute axis distances, so angle stays between 0 and π/2, and picks the sign
        /// on each axis by comparing start and end. With M = LineWidth × ArrowMultiplier, point 1
        /// lies on the shaft M before the tip, and points 2 and 3 lie M to either side of point 1.
        /// Example: start (0,0), end (100,0), width 2, multiplier 3 gives M 6, point 1 (94,0),
        /// point 2 (94,6) and point 3 (94,-6). The result is tip, point 2, point 1, point 3.
        /// </summary>
        public static System.Drawing.PointF[] ArrowPoly(System.Drawing.PointF ArrowStart, System.Drawing.PointF ArrowEnd, int LineWidth, int ArrowMultiplier)
        {
            // 矢印の長さ
            System.Drawing.PointF arEnd = ArrowEnd;
            double delta = Math.Sqrt(Math.Pow((Math.Abs(ArrowStart.X - ArrowEnd.X)), 2) + Math.Pow((Math.Abs(ArrowStart.Y - ArrowEnd.Y)), 2));

            // 座標1〜3までの三角形を作る
            // 矢印全体の角度を求める
            double angle = Math.Atan2(Math.Abs(ArrowStart.Y - ArrowEnd.Y), Math.Abs(ArrowStart.X - ArrowEnd.X));

            // 先端の角度の大きさを決める
            int MoveElongation = LineWidth * ArrowMultiplier;

            // 座標1を求める（矢印先端の座標）
            double cordinate1_x;
            if (ArrowStart.X > ArrowEnd.X)
            {
                cordinate1_x = ArrowStart.X - Math.Cos(angle) * (delta - MoveElongation);
            }
            else
            {
                cordinate1_x = Math.Cos(angle) * (delta - MoveElongation) + ArrowStart.X;
            }
            double cordinate1_y;
            if (ArrowStart.Y > ArrowEnd.Y)
            {
                cordinate1_y = ArrowStart.Y - Math.Sin(angle) * (delta - MoveElongation);
            }
            else
            {
                cordinate1_y = Math.Sin(angle) * (delta - MoveElongation) + ArrowStart.Y;
            }

            //座標1
            System.Drawing.PointF arTriangle_1 = new System.Drawing.PointF((float)cordinate1_x, (float)cordinate1_y);

            // 座標2を求める（矢印底側片方の座標）
            //２つのツールの座標から出来る直角三角形の角度
            double tana = Math.Atan2(MoveElongation, delta - MoveElongation);
            //垂直な線から見た角度を出す（始点によって足したり引いたりする）
            double rad = (Math.PI * (90 - angle * 180 / Math.PI - tana * 180 / Math.PI) / 180);
            // rad_1 is the hypotenuse of the right triangle with legs delta − M along the shaft
            // and M across it, so it is the distance from the start to each base corner.
            double rad_1 = MoveElongation / Math.Sin(tana);
            double cordinate2_x;
            if (ArrowStart.X > ArrowEnd.X)
            {
                cordinate2_x = ArrowStart.X - Math.Sin(rad) * rad_1;
            }
            else
            {
                cordinate2_x = Math.Sin(rad) * rad_1 + ArrowStart.X;
            }
            double cordinate2_y;
            if (ArrowStart.Y > ArrowEnd.Y)
            {
                cordinate2_y = ArrowStart.Y - Math.Cos(rad) * rad_1;
            }
            else
            {
                cordinate2_y = Math.Cos(rad) * rad_1 + ArrowStart.Y;
            }

            //座標2
            System.Drawing.PointF arTriangle_2 = new System.Drawing.PointF((float)cordinate2_x, (float)cordinate2_y);

            // 座標3を求める（矢印底側片方の座標）
            double rad_2 = angle - tana;

            double cordinate3_x;
            if (ArrowStart.X > ArrowEnd.X)
            {
                cordinate3_x = ArrowStart.X - Math.Cos(rad_2) * rad_1;
            }
            else
            {
                cordinate3_x = Math.Cos(rad_2) * rad_1 + ArrowStart.X;
            }
            double cordinate3_y;
            if (ArrowStart.Y > ArrowEnd.Y)
            {
                cordinate3_y = ArrowStart.Y - Math.Sin(rad_2) * rad_1;
            }
            else
            {
                cordinate3_y = Math.Sin(rad_2) * rad_1 + ArrowStart.Y;
            }

            //座標3
            System.Drawing.PointF arTriangle_3 = new System.Drawing.PointF((float)cordinate3_x, (float)cordinate3_y);

            // 矢印を描く
            System.Drawing.PointF[] polyPoint = new System.Drawing.PointF[] { arEnd,  // 座標4矢印の反対側を３角形にくっつける
                                                                arTriangle_2,
                                                                arTriangle_1,
                                                                arTriangle_3 };
            return polyPoint;
        }


        public void DrawRectangle(int x, int y, int w, int h, System.Drawing.Color color, int DotSize)
        {
            Paint pen = CreatePen(color, DotSize);
            {
                // Android rectangles take left, top, right and bottom, so the width and height are
                // added to the origin to get the far edges.
                this.myGraphics.DrawRect(x, y, x + w, y + h, pen);
            }
            pen.Dispose();
        }
        public void DrawEllipse(int x, int y, int w, int h, System.Drawing.Color color, int DotSize)
        {
            Paint pen = CreatePen(color, DotSize);
            {
                this.myGraphics.DrawOval(x, y, x + w, y + h, pen);
            }
            pen.Dispose();
        }
        public void FillRectangle(int x, int y, int w, int h, System.Drawing.Color color)
        {
            Paint brush = CreateBrush(color);
            {
                this.myGraphics.DrawRect(x, y, x + w, y + h, brush);
            }
            brush.Dispose();
        }
        public void FillEllipse(int x, int y, int w, int h, System.Drawing.Color color)
        {
            Paint brush = CreateBrush(color);
            {
                this.myGraphics.DrawOval(x, y, x + w, y + h, brush);
            }
            brush.Dispose();
        }

        /// <summary>
        /// Builds a non-antialiased fill Paint; the caller owns it and must dispose it.
        /// </summary>
        private Paint CreateBrush(System.Drawing.Color color)
        {
            Paint paint = new Paint();
            {
                paint.SetStyle(Paint.Style.Fill);
                paint.Color = PortBitmap.ToAndroidColor(color);

                paint.AntiAlias = false;

                if (mySrcCopy) paint.SetXfermode(this.mySrcCopyMode);
            }
            return paint;
        }
        /// <summary>
        /// Same as CreateBrush but with stroke style and Width as the stroke width in pixels.
        /// </summary>
        private Paint CreatePen(System.Drawing.Color color, int Width)
        {
            Paint paint = new Paint();
            {
                paint.SetStyle(Paint.Style.Stroke);
                paint.StrokeWidth = Width;
                paint.Color = PortBitmap.ToAndroidColor(color);

                paint.AntiAlias = false;

                if (mySrcCopy) paint.SetXfermode(this.mySrcCopyMode);
            }
            return paint;
        }

        /// <summary>
        /// The two ints are where the bitmap's top-left corner lands on the destination. A null
        /// Paint is passed, so the SrcCopy setting is not applied here. Exceptions are logged and
        /// swallowed.
        /// </summary>
        public static void BitmapCopyTo(Bitmap src, PortGraphics dst, int SrcLeft, int SrcTop)
            => BitmapCopyTo(src, dst.myGraphics, SrcLeft, SrcTop);

        public static void BitmapCopyTo(Bitmap src, Canvas dst, int SrcLeft, int SrcTop)
        {
            try
            {
                dst.DrawBitmap(src, SrcLeft, SrcTop, null);
            }
            catch (Exception ex)
            {
                D.Dump(D.LEVEL.ERROR, ex);
            }
        }
    }

    /// <summary>
    /// Holds one Android Path that PortGraphics strokes or fills; FreeRessources disposes it.
    /// </summary>
    internal class PortPath : DisposableClass
    {
        private Android.Graphics.Path myPath;

        public PortPath() : base()
        {
            this.myPath = new Android.Graphics.Path();
        }
        protected override void FreeRessources()
        {
            this.myPath.Dispose();
        }
        public void AddLine(System.Drawing.Point pt1, System.Drawing.Point pt2)
        {
            // MoveTo starts a new subpath, so separate AddLine calls are not joined; use LineTo to
            // continue from the last point.
            this.myPath.MoveTo(pt1.X, pt1.Y);
            this.myPath.LineTo(pt2.X, pt2.Y);
        }
        public void AddLineArrow(System.Drawing.Point pt1, System.Drawing.Point pt2)
        {
            this.myPath.MoveTo(pt1.X, pt1.Y);
            this.myPath.LineTo(pt2.X, pt2.Y);
        }
        public void LineTo(System.Drawing.Point pt)
        {
            this.myPath.LineTo(pt.X, pt.Y);
        }
        public void AddRectangle(int x, int y, int w, int h)
        {
            // Width and height are converted to right and bottom edges, as in PortGraphics.
            this.myPath.AddRect(x, y, x + w, y + h, Android.Graphics.Path.Direction.Cw);
        }
        public void AddEllipse(int x, int y, int w, int h)
        {
            this.myPath.AddOval(x, y, x + w, y + h, Android.Graphics.Path.Direction.Cw);
        }
        public void Draw2Graphics(Canvas g, Paint pen)
        {
            g.DrawPath(this.myPath, pen);
        }
        public void Fill2Graphics(Canvas g, Paint brush)
        {
            // Sets the style on the Paint it is given, so that Paint stays in FillAndStroke style
            // after the call.
            brush.SetStyle(Paint.Style.FillAndStroke);
            g.DrawPath(this.myPath, brush);
        }
    }
}
