/*
 * A Grasshopper boolean toggle that deserialises like the standard one but then forces its value
 * to false, so a definition opened from disk starts with the toggle off whatever state was saved.
 */
using System;
using System.IO;
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel.Special;

namespace Beltelor.Grasshopper.Components
{
    public class ResetToggleComponent : GH_BooleanToggle
    {
        public override string Name => "Beltelor Reset Toggle";
        public override string NickName => "Px-Reset";
        public override string Description => "A Boolean Toggle that always resets to False when the file is opened.";
        public override string Category => "Beltelor";
        public override string SubCategory => "Utilities";
        public override Guid ComponentGuid => new Guid("B8A1D3C4-749E-4F2A-A6C5-9E2B1F3D5E4C");

        public ResetToggleComponent()
        {
            this.Value = false;
        }

        public override bool Read(GH_IReader reader)
        {
            // Base reading runs first so the other saved settings are restored; the value is
            // overwritten afterwards, and the base result is returned unchanged.
            bool ok = base.Read(reader);
            this.Value = false;
            return ok;
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Provide an icon of a toggle or switch
                string base64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAz0lEQVR4nO2VsQrCMBCGv4i6FMng6JhFEF0CLi6dfA6hT+Bj+CA+QwdBdBWyufYdmsWhS1yMVCmoNJUi/tPBHfm4n7uccM7RpDqNvv4HtALQ9YG1Nvg4SSnF9zp4V1JK8aqm7Eb7OvDSmb4AJ0AAA2BtlDkGAwCFUSa+wabAFpg9F4Wy6AyMqhKhAEtgX5WoY1FfZ/oA9IAxMKkqqtNBYZSJjTILYAOsQgPK2gHzqsTHFvklikR0j9NhSpIn5DZ3gsc9FP6iNfUXif/J/H3AFegwOky8lZLdAAAAAElFTkSuQmCC";
                // The embedded PNG is decoded into a new Bitmap every time the icon is requested;
                // nothing is cached.
                byte[] data = Convert.FromBase64String(base64);
                var ms = new MemoryStream(data);
                return new Bitmap(ms);
            }
        }
    }
}
