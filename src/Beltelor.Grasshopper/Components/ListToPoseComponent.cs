/*
 * Joins a list of text items into one comma-separated line. Each item is trimmed of surrounding
 * spaces, line breaks and commas, null and blank items are dropped, and the rest are joined with a
 * bare comma. Nothing checks that the items are numbers, and they pass through as text.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beltelor.Grasshopper.Components
{
    public class ListToPoseComponent : GH_Component
    {
        public ListToPoseComponent()
            : base(
                "Beltelor List to Pose",
                "Px-ListToPose",
                "Joins a list of joint angles into one comma-separated line of text.\n\n" +
                "For hand-writing or logging a pose: 0, -45, 90, 0, 12.5, 0. Blank entries and stray commas are cleaned up.",
                "Beltelor",
                "Utilities"
            )
        {}

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("numbers", "numbers", "The joint angles, one per item",
                GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("pose", "pose", "The angles as one comma-separated line",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var data = new List<string>();

            // If the list can't be read, pose stays empty.
            if (!DA.GetDataList(0, data))
                return;

            // An empty list gives an empty string, not a missing value, so whatever is downstream
            // still receives text.
            if (data == null || data.Count == 0)
            {
                DA.SetData(0, string.Empty);
                return;
            }

            // Trimming touches only the ends. [" 0,", "", "-45\r\n", null, "12.5"] becomes "0",
            // dropped, "-45", dropped, "12.5", and joins as "0,-45,12.5". An inner comma survives,
            // so "1,2" adds two values to the line. A tab isn't in the trim set, but an item made
            // only of whitespace is still dropped by the filter.
            var cleaned = data
                .Select(n => n?.Trim(' ', '\r', '\n', ','))
                .Where(n => !string.IsNullOrWhiteSpace(n));

            // The separator is a bare comma with no space.
            DA.SetData(0, string.Join(",", cleaned));
        }

        /// <summary>
        /// A new bitmap is decoded from the embedded base64 PNG on every read.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => new System.Drawing.Bitmap(new System.IO.MemoryStream(
            Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAAEgUlEQVQ4EX3BQUyTZxgH8P/TirX2K5SRgFXApPZrwMUoaGIcB5MZoyi4fniYtxXjDrrMGSXxJpkciImi4MUM4eLBxESmIm0RsaUT3bk17UHiDjonFMFCW1p43/eZNiPzAP5+JFmACZ8QwAADBIAABuM/BDA+IYABwv8YIAKRVIJgAkBEzAyAiFDAzACICAAzAyAiZkZBPp+3WCxYRlKJcDicySwkEnEUGF6vrnuwilwud+qnU72/9TY0NNy793s2u+ByuZiZpBLh0NjCwkI8EQfg/c6r6zq+qK+/b6PT+erVX5s2bZqeTp448SMzk1QiHB7LZLKJRBwAg1u8hq57sLpkMtlz/frfb940Nze/fvP69M+nmZmkEuHwWDaTTSQSVdVVx74/htWdOfPLtWvdUsobN24o5ulksq3tnN1ezMwklQyHwtlsNp6I4yOGYXh13YOVnD17tqvrSio1FwqFZmZnd2zfXl9fD4CZSSoRDo1VVlYOPhwUQgAwDMOje7CSnus908nk1q1fLy4u2u12wzCwjKQST0ZD1dXVD4eGpBAAvF6vrutYNj7+tKamtqysDIAQwu/337lzB0BTU9ORI83r19tQQFLJgbsDHo+nr79P07SSkhLDa+i6jmWRyNjLiYlWn89kMqPg7du3T0JPSh2lwyPDlzovWa1WZiapxHDwUXFx8cjISG1t7eGmw5pNAyCEAMDMoVAoHo87HI6Wlpbi4mIUXL58edu2bTOzM2vMawzDMJvNJJUYDj5KZ9KxaAyEurq6cCh09eq1yB8RVjw5OTk1NZVKpRwOh2J1qPGQrusAmPnBgwe9vb1ut1vTtI6ODpJKDAeH0+lMLBYFUFdXPxYZ67rSFYlEmNU/795NTU7Nzc05HA5mbjzU6NE9ABh4PDLS3d2t67rNZuvo6CCpRDAwnM6ko9EYwL4ffG63G4CQAgxmHh8ff/HihaZpR48etdvtKOjv73c6nfl8PplMtra2ms1mkkp8mP3AjHQmDaCiomKdZR0+E4lEXk5MtPp8JpMJBUP+oeRU0ufz3bp1y+VyNTQ0MDNJJR4/Ht1cvXlw6KEUEoBheD26B8uejj+traktKytDgRDi/v37GzZscLvd0Wh0//79AJiZpJIDdwe2bNlys+/m0tISgFMnT+7YUYeVJKeTBw82iqWlzs5Ov9/f09NjMplQQFLJgD+gadrj0VGlZE1N7b593250bsRKRkdHb9++vXfv3kQicf78+ZKSEhQwM0klg4HA/Hw6Got9VVp6/Pjx0tJSrGJmdqbtXNv79+/b29vr6+vxGZJKBAPD8/Pz0VjMrmkul2vPN3uqKquwksHBwfLy8t27d19ov3Dx14tYxswklQgGH83NzUWjUafTeaSpubyi3Gq1YiX+QCCfyzmdzlQqdeDAAXyGpBK5hTyAxcXFoqIim82GlUxOTj57/uzP58+lUpa1a0G0c+fO6qrqXbt2AWBmkkoQTESEL5JK5hZy2WwWy6xWa1FRkcViAcDMJJUAiPARYVWMTwgFTCBmJoCJwAAB+BfL0la2QhWw0wAAAABJRU5ErkJggg=="
                )));

        /// <summary>
        /// Fixed identifier that saved definitions use to find this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B8A91E13-AD56-425B-88E2-263B9BA63F56");
    }
}
