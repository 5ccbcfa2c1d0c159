/*
 * Supplies Grasshopper with the plugin's identity and display details: name, description, a fixed
 * Guid, author fields and a 24×24 icon. The icon is painted with GDI+ each time Icon is read. If
 * the drawing throws, an embedded PNG is decoded instead, so a failed drawing still yields a
 * bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Grasshopper.Kernel;

namespace Beltelor.Grasshopper
{
    /// <summary>
    /// Provides metadata about the Beltelor Grasshopper plugin
    /// </summary>
    public class BeltelorInfo : GH_AssemblyInfo
    {
        public override string Name => "Beltelor";

        public override string Description => "URDF-based robot control and kinematics solver for Grasshopper.";

        /// <summary>
        /// The Guid is parsed from fixed text, so every read yields the same value. Changing the
        /// text gives the assembly a different identity in Grasshopper.
        /// </summary>
        public override Guid Id => new Guid("B5D0F55B-A480-4D5C-B25C-DEF37813589D");

        public override Bitmap Icon
        {
            // Every read paints a new Bitmap instead of caching one.
            get
            {
                // Create a 24x24 robot icon with orange/red color
                var bmp = new Bitmap(24, 24);
                try
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        // Clearing to Transparent leaves the unpainted pixels see-through, so only
                        // the strokes are visible.
                        g.Clear(Color.Transparent);
                        var orangeRed = Color.FromArgb(255, 255, 120, 80);
                        using (var pen = new Pen(orangeRed, 1.8f))
                        {
                            // The two curves mirror each other about y = 12. This one runs from
                            // (21,4) to (3,11) and the next from (21,20) to (3,13), which leaves a
                            // 2-pixel gap at their left ends.
                            g.DrawBezier(pen, new PointF(21f, 4f), new PointF(14f, 5f), new PointF(8f, 9f), new PointF(3f, 11f));
                            g.DrawBezier(pen, new PointF(21f, 20f), new PointF(14f, 19f), new PointF(8f, 15f), new PointF(3f, 13f));
                            // The arc's box spans x 18–24 and y 4–20 and is centred on x = 21.
                            // Starting at -90° and sweeping 180° draws its right half from (21,4)
                            // to (21,20), which joins the right ends of the two curves.
                            g.DrawArc(pen, 18, 4, 6, 16, -90, 180);
                        }
                        var yellowOrange = Color.FromArgb(255, 255, 180, 50);
                        using (var pen = new Pen(yellowOrange, 1.2f))
                        {
                            // Same right-half pattern at smaller sizes in a thinner, lighter
                            // stroke: centre (15,12) spanning y 6–18 here, and centre (8,12)
                            // spanning y 8–16 below.
                            g.DrawArc(pen, 12, 6, 6, 12, -90, 180);
                            g.DrawArc(pen, 6, 8, 4, 8, -90, 180);
                        }
                    }
                }
                catch
                {
                    // Fallback if drawing fails
                    bmp.Dispose();
                    // The stream is not disposed because a Bitmap built from a stream needs that
                    // stream for the bitmap's lifetime.
                    var ms = new System.IO.MemoryStream(Convert.FromBase64String(
                        "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAAE10lEQVQ4EZXBX0zTRxwA8O+1/Ok6wWAAI2ByQCFRIQ3xKukSCTIDyeAFFJcxbIal58N4sTgM93vmBtgxE+ODnjUOSHyggxkjGZIhrlFWgwYL8kDLriUQJJEIHRHpH35LyJq4sCX6+aDYduzuL3e7urtj0Sh8PK1W29b2XW1tLRocHLx+/Xp/f396ejr8BxUAwf9bXV1tbGy02WyotLT03r17GRkZsIvf73c4HPPz8wCQn5/fetFeYCiEXV6/fl1TU4OOHj06OTkJu4yOjtbW1l682HriRAVCaGzsN4fjh8HBnysrq2AXQggihLjdv4fDkdTUVIhbW1srKCjQarUul4sxpqpqZ+f3p06djsWic3O+tLQ0iFtfX09OTj5edhwRQjjngUDAZrNB3K1bt6xW68GDB4eGhs6ePQug9vX119XVLSws3LwprNZmiBNCYIwZY4gQwjmXUlJKYUcsFmOMdXd3A4DD4SgrKwMAt9vd2toKAG1tbZxzrVYLO4QQGGPGGCKEcM6llJRSAFBV1Wg0Hjt2zOl0wg6MMQAEAgHYYbPZnjx54vV6NRoNAAhxA+NcxhgihHDOpZSUUgDY2nqn031itVrdbjdjLCcnJykpCQDC4fDi4mJHR0d5ebkQYnNzU6fTAYAQNzDOZYwhQgjnXEpJKQWASCSi0+mamprMZrPdbq+srBwYGACAM1+eGfl1pKenx+PxOJ3Ozc23SUnJACCEwBgzxhAhhHMupaSUwg4hxNTUVHp6+vLystlsbmr6BgBu3/7p8ePHWVlZq6urRqPRZrPBDiEExpgxhgghnHMpJaUU4rq6uhhjLS3fdnZ2PXs2qapACGlvb7969Srn/NKlSxAnhMAYK4qCCCGCCGccyklpRTigsFgUVFRcXHRlStXgsEFVVUxxhcuXPB6vdPT0xhjiBNCYIwVRUGEEM65lJJSCu959Gjc6XT29va+fDkLAEeOHLFYLOfONZWXn4D3CCEwxowxRAjhnEspKaUQFwqFUlJSlpaWxsbGEhMTEULhcLiioiInJycUCqWmpkKcEAJjrCgKIoRwzqWUlFL4h1pfX19UXLQvbV9RUbHP50MIGQyGmZmZN2/evPC+cA24EEKwQwiBMVYUBZlMpKODSykppRC3tLR44ECWy+Xy+325ubmqCoFAwGDIP326fnl5OTs7G+KEEBhjRVEQIYRzLqWklMK/9fb2Hjp0aGNjAwBSUlJmZ2ctFgsAqKqKEIIdQgiMsaIoyGQiHR1cSpmRmfnHxERJSUkkEllfX09ITIhGosFgsLKy8uH4Q0O+IRKJ+Hw+s9n8YPSByWTy+/0NXzV4PB6MsaIoyGQinPP5+T/X1tbm5uYyMzOzs7OHhoaam5uHh4cbGhru3Lmj0WgQQuFw+Pz58zMzM1NTU3a7/dq1aydPfv7q1UpeXh5jDJWUlPT19V12XLaesx4+fHhra8vj8ezdu3dlZUWv18/OzlZXV9+/f7+wsFCv1z9//rylpWV8fLy4uLi/v7+urran50e73W6xWFB7e3t+fp7XOx0KhUpLSzUaDXyY7e3tp0+f7tmzx2g0+v1+9NdGqPqLmsbGr83mz1ZWVuBj7N+/f2Jioq+vb3h4GMW2o5tv33HOR0ZGEhISEELwYVRVjUajVVVV7Yx9qtf/Dbh1RBmDMFBCAAAAAElFTkSuQmCC"));
                    bmp = new Bitmap(ms);
                }
                return bmp;
            }
        }

        public override string AuthorName => "Example Robotics";

        public override string AuthorContact => "https://plugin.example/";
    }
}
