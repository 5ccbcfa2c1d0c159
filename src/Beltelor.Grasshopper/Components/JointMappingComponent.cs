using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Beltelor.Core.Models;
using Beltelor.Core.Configs;

namespace Beltelor.Grasshopper.Components
{
    /// <summary>
    /// Translates joint angles between what a robot's URDF expects and what its
    /// firmware expects, using the robot config registry loaded from the directory
    /// of the installed .gha.
    ///
    /// The output is a <see cref="JointMapping"/> that also carries provenance —
    /// where that mapping came from and how it was verified.
    ///
    /// <para>The selection key is <c>"identity"</c> or
    /// <c>&lt;robot-id&gt;/&lt;dialect&gt;</c>; each mapping of a robot becomes a
    /// separate entry. A fresh component starts on Identity. The robot can be chosen
    /// through the dropdown created on placement, by wiring a <c>config</c> input, or
    /// by right-clicking → "Robot Config:" (Windows).</para>
    /// </summary>
    public class JointMappingComponent : GH_Component
    {
        private const string IdentityKey = "identity";
        /// <summary>
        /// Loaded per instance on first use. After a failed load this is an empty dictionary, so
        /// only Identity can be selected.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, LoadedRobotConfig>? _registry;
        private bool _registryLoaded;
        private string? _registryError;
        /// <summary>
        /// Static, so every instance shares one icon.
        /// </summary>
        private static Bitmap? _cachedIcon;

        // The current selection, e.g. "identity", "roarm-m2/vendor-urdf-to-esp32",
        // or "roarm-m3/identity". Kept as a single source of truth and resolved into
        // whichever robot + mapping the component uses. A fresh component starts on
        // Identity.
        private string? _selectionKey = IdentityKey;

        public JointMappingComponent()
            : base("Beltelor Joint Mapping", "Px-JointMap",
                "Translates joint angles between what the URDF says and what the robot's firmware " +
                "expects — sign flips, home offsets, that sort of thing.\n\n" +
                "Pick a robot in the dropdown that appears when you place this component. Leave it " +
                "on Identity for simulation, or for a robot whose firmware already agrees with its URDF.\n\n" +
                "Connect the output to Px-Serial and/or Px-ReadJoints.",
                "Beltelor", "IO")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("config", "config",
                "Which robot mapping to use. A dropdown is created for you when you place this " +
                "component; pick an entry there.\n\n" +
                "Leave it empty for Identity (angles pass straight through — simulation, or a robot " +
                "whose firmware already matches its URDF).\n\n" +
                "On Windows you can also right-click the component to choose.",
                GH_ParamAccess.item);
            // Optional, so a fresh component stays on Identity.
            pManager[0].Optional = true;
        }

        /// <summary>
        /// When the component is placed, creates a value list wired to the <c>config</c>
        /// input. It lists Identity first, then every robot mapping in the registry by
        /// display name plus a (N DOF) badge and its provenance label. Nothing is created
        /// when the input is already wired or a non-Identity selection was persisted.
        /// (On Windows the same options are also under right-click → Robot Config.)
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);

            // Don't override a config that's already wired up.
            try
            {
                // A file that is opened with the input already wired keeps that wire, and no
                // second list is added.
                if (Params.Input[0].SourceCount > 0) return;
                // One source of truth with the Write/Read persistence path (see Write).
                if (_selectionKey != IdentityKey) return; // a persisted robot choice → leave it
                EnsureRegistryLoaded();

                var valueList = new GH_ValueList();
                valueList.CreateAttributes();
                // Places the list 240 units to the left of this component and 11 units up, so it
                // sits beside the input.
                valueList.Attributes.Pivot = new PointF(
                    Attributes.Pivot.X - 240f, Attributes.Pivot.Y - 11f);
                valueList.ListItems.Clear();
                valueList.NickName = "robot config";

                // Identity stays first as the safety default.
                valueList.ListItems.Add(new GH_ValueListItem("Identity (simulation)", "\"identity\""));

                // Populate from the registry. Several mappings can share one robot, so
                // each entry is keyed by robot id and mapping name.
                if (_registry != null)
                {
                    // Sorting keeps the dropdown, the right-click menu and the "Available" warning
                    // in the same order.
                    foreach (var kvp in _registry.OrderBy(k => k.Key))
                    {
                        var config = kvp.Value;
                        foreach (var mappingKvp in config.Mappings)
                        {
                            // The combo KEY is robot-qualified ("roarm-m2/vendor-urdf-to-esp32"
                            // etc.), so it must match the format ResolveMapping parses.
                            var dialectName = mappingKvp.Key;
                            // The key is built from RobotModelId, but ResolveMapping looks up the
                            // registry key. An entry only resolves when the registry is keyed by
                            // the same id.
                            var comboKey = $"{config.RobotModelId}/{dialectName}";
                            var displayLabel = $"{config.DisplayName} ({config.Dof} DOF)";
                            var mapping = mappingKvp.Value;
                            if (mapping.Provenance.HasValue)
                            {
                                displayLabel += " — " + ProvenanceLabels.ToDisplayLabel(mapping.Provenance.Value);
                            }
                            valueList.ListItems.Add(new GH_ValueListItem(displayLabel, $"\"{comboKey}\""));
                        }
                    }
                }

                document.AddObject(valueList, false, int.MaxValue);
                // Once wired, the list's text drives the selection on every solve.
                Params.Input[0].AddSource(valueList);
            }
            catch
            {
                // Don't let a list-creation failure break placing the component.
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("jointMap", "jointMap",
                "JointMapping object for the selected robot config.\nWire to Px-Serial and/or Px-ReadJoints.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            EnsureRegistryLoaded();

            string? configKey = null;
            // An unwired or blank input keeps the current selection (from the menu or the file)
            // rather than resetting it to Identity.
            if (DA.GetData(0, ref configKey) && !string.IsNullOrWhiteSpace(configKey))
            {
                // Trimming lets " roarm-m2/x " match. The change does not record an undo step,
                // unlike SetSelection.
                var trimmed = configKey.Trim();
                if (trimmed != _selectionKey)
                {
                    _selectionKey = trimmed;
                }
            }

            var mapping = ResolveMapping();
            if (mapping == null)
            {
                var requested = _selectionKey;
                // The key itself is not reset, so saving still writes the unresolved choice. It
                // resolves again once the registry contains it.
                mapping = JointMapping.Identity6;   // the selection is kept, so a save keeps the user's choice
                var availableKeys = new System.Collections.Generic.List<string> { IdentityKey };
                if (_registry != null)
                {
                    foreach (var kvp in _registry.OrderBy(k => k.Key))
                    {
                        foreach (var robotDialect in kvp.Value.Mappings)
                        {
                            availableKeys.Add($"{kvp.Value.RobotModelId}/{robotDialect.Key}");
                        }
                    }
                }
                var warning =
                    $"No robot config named '{requested}' — using Identity (angles pass straight " +
                    $"through). Available: {string.Join(", ", availableKeys)}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }

            // Surface what this mapping is sourced from.
            var provLabel = "";
            if (mapping.Provenance.HasValue)
            {
                provLabel = " · " + ProvenanceLabels.ToDisplayLabel(mapping.Provenance.Value);
            }
            // Verification is checked separately from Provenance, so a mapping can show either
            // label, both, or neither.
            if (mapping.Verification == ProvenanceMethod.VendorSimulatorVerification)
            {
                provLabel += " · oracle-verified";
            }
            else if (mapping.Verification == ProvenanceMethod.EmpiricalCalibration)
            {
                provLabel += " · live-verified";
            }
            // The text under the component reads like "Name · label · live-verified".
            Message = mapping.Name + provLabel;

            DA.SetData(0, mapping);

            // Surface registry-load warnings as runtime messages on this component.
            if (_registryError != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _registryError);
            // These are the loader's warnings from its most recent LoadAll. They are repeated on
            // every solve, not just the one that loaded.
            foreach (var warning in RobotConfigLoader.LastLoadWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }
        }

        /// <summary>
        /// Resolves the current selection to a concrete <see cref="JointMapping"/>. The
        /// selection key is <c>"identity"</c> or <c>"&lt;robot-id&gt;/&lt;dialect&gt;"</c>.
        /// Returns null if the selection can't be satisfied — the caller (SolveInstance)
        /// falls back to Identity with a warning.
        /// </summary>
        private JointMapping? ResolveMapping()
        {
            // This comparison is case-sensitive. "Identity" falls through, has no '/', and ends in
            // the Identity warning.
            if (_selectionKey == IdentityKey)
            {
                return JointMapping.Identity6;
            }

            // A count of 2 splits only at the first '/'. For example, "a/b/c" gives robot "a" and
            // dialect "b/c", so a robot id cannot contain '/'.
            var keyParts = _selectionKey!.Split(new[] { '/' }, 2);
            if (keyParts.Length != 2)
            {
                return null;
            }

            if (_registry == null)
            {
                return null;
            }

            if (!_registry.TryGetValue(keyParts[0], out var loadedRobot))
            {
                return null;
            }

            if (!loadedRobot.Mappings.TryGetValue(keyParts[1], out var mapping))
            {
                return null;
            }

            return mapping;
        }

        /// <summary>
        /// Lazily loads the robot config registry on first call. Falls back to an
        /// empty registry (which means only Identity is selectable) if loading fails.
        /// </summary>
        private void EnsureRegistryLoaded()
        {
            // The flag is set even after a failure, so a broken load is not retried on every
            // solve, only after "Reload Registry".
            if (_registryLoaded)
            {
                return;
            }

            try
            {
                // Cleared first so a successful reload drops the earlier error.
                _registryError = null;
                var ghaDir = GetGhaDirectory();
                _registry = RobotConfigLoader.LoadAll(ghaDir);
            }
            catch (Exception ex)
            {
                // Kept and shown by every solve: a load outside a solve (placement, menu) is not lost.
                _registryError = $"Failed to load robot config registry: {ex.Message}";
                _registry = new System.Collections.Generic.Dictionary<string, LoadedRobotConfig>();
            }

            _registryLoaded = true;
        }

        private string GetGhaDirectory()
        {
            // Returns the directory containing the running .gha.
            var location = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Yields an empty string when the location has no directory part.
            return Path.GetDirectoryName(location) ?? "";
        }

        /// <summary>
        /// Adds a "Robot Config:" radio list to the component's right-click menu.
        /// Picking an entry sets the in-component selection, which is kept across
        /// save/reload via <see cref="Write"/> / <see cref="Read"/>.
        ///
        /// <para>The handlers only update <c>_selectionKey</c> and call
        /// <c>ExpireSolution</c>; the selection resolves at the next
        /// <c>SolveInstance</c> from the registry in memory.</para>
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            EnsureRegistryLoaded();

            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Robot Config:", null, enabled: false);

            Menu_AppendItem(menu, "Identity (pass-through, simulation)",
                (s, e) => SetSelection(IdentityKey),
                true, _selectionKey == IdentityKey);

            if (_registry != null)
            {
                foreach (var kvp in _registry.OrderBy(k => k.Key))
                {
                    var config = kvp.Value;
                    Menu_AppendSeparator(menu);
                    // Robot header: make it clearer which robot's dialect follows.
                    var profileBadge = string.IsNullOrEmpty(config.ProfileId)
                        ? "" : $" · {config.ProfileId}";
                    Menu_AppendItem(menu, $"── {config.DisplayName} ({config.Dof} DOF{profileBadge}) ──",
                        null, enabled: false);

                    foreach (var m in config.Mappings)
                    {
                        // A fresh local on each pass, so each menu handler captures its own key.
                        var key = $"{config.RobotModelId}/{m.Key}";
                        // Provenance indicator in the dialect name — visible in the menu
                        // at selection time so users see the trust label before they pick.
                        var mapping = m.Value;
                        var provBadge = "";
                        if (mapping.Provenance.HasValue)
                        {
                            provBadge = " — " + ProvenanceLabels.ToDisplayLabel(mapping.Provenance.Value);
                        }
                        if (mapping.Verification == ProvenanceMethod.VendorSimulatorVerification)
                        {
                            provBadge += " (oracle-verified)";
                        }
                        Menu_AppendItem(menu, $"  {m.Key}{provBadge}",
                            (s, e) => SetSelection(key),
                            true, _selectionKey == key);
                    }
                }
            }

            Menu_AppendSeparator(menu);
            // Forgetting the cached registry is enough. The solve that ExpireSolution triggers
            // calls EnsureRegistryLoaded, which loads it again.
            Menu_AppendItem(menu, "↻ Reload Registry", (s, e) =>
            {
                // Forget the cached registry so it is loaded again on the next solve.
                _registryLoaded = false;
                _registry = null;
                ExpireSolution(true);
            });
        }

        /// <summary>
        /// Sets the in-component selection with an undo record and re-solves.
        /// Write/Read persist it for next load.
        /// </summary>
        private void SetSelection(string key)
        {
            // Re-picking the current entry records no undo step and does not re-solve.
            if (_selectionKey == key) return;
            // Recorded before the change, so undo restores the previous key.
            RecordUndoEvent("Change Joint Mapping Config");
            _selectionKey = key;
            ExpireSolution(true);
        }

        /// <summary>
        /// Persists the selection in the GH file. Survives save / close /
        /// reopen / undo.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetString("JointMappingKey", _selectionKey);
            return base.Write(writer);
        }

        /// <summary>
        /// Reads the string key first; falls back to the legacy Int32 preset for
        /// files saved by older builds.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            string? savedKey = null;
            // A missing or empty key leaves the constructor default, Identity.
            if (reader.TryGetString("JointMappingKey", ref savedKey) && !string.IsNullOrEmpty(savedKey))
            {
                _selectionKey = savedKey;
            }

            // Migration: older builds stored JointMappingPreset (Int32). If the
            // selection is still Identity and that value exists, map it through.
            int legacyChoice = 0;
            // Only used when no real key was read, so a stored string key always wins over the
            // legacy number.
            if (_selectionKey == IdentityKey && reader.TryGetInt32("JointMappingPreset", ref legacyChoice))
            {
                switch (legacyChoice)
                {
                    case 1: _selectionKey = "roarm-m2/vendor-urdf-to-esp32"; break;
                    case 2: _selectionKey = "roarm-m3/identity"; break;
                    default: _selectionKey = IdentityKey; break;  // 0 = identity, anything else falls back
                }
            }

            return base.Read(reader);
        }

        /// <summary>
        /// A small 24×24 icon drawn with System.Drawing in cyan: two brackets with an
        /// arrow between them. Cached; if drawing fails the embedded PNG is used
        /// instead so the palette never ends up blank.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (_cachedIcon != null) return _cachedIcon;

                // The surface is disposed when the getter exits, which is why a clone is cached
                // below.
                using var surface = new Bitmap(24, 24);
                try
                {
                    using (var g = System.Drawing.Graphics.FromImage(surface))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.Clear(Color.Transparent);
                        using (var cyan = new Pen(Color.FromArgb(255, 0, 180, 210), 2.0f))
                        {
                            // Left bracket.
                            g.DrawLine(cyan, 4, 4, 8, 4);
                            g.DrawLine(cyan, 4, 4, 4, 20);
                            g.DrawLine(cyan, 4, 20, 8, 20);

                            // Right bracket.
                            g.DrawLine(cyan, 16, 4, 20, 4);
                            g.DrawLine(cyan, 20, 4, 20, 20);
                            g.DrawLine(cyan, 16, 20, 20, 20);

                            // Arrow between them.
                            g.DrawLine(cyan, 9, 12, 15, 12);
                            g.DrawLine(cyan, 13, 9, 15, 12);
                            g.DrawLine(cyan, 13, 15, 15, 12);
                        }

                        _cachedIcon = (Bitmap)surface.Clone();
                    }
                }
                catch
                {
                    // Last-ditch: use the embedded fallback.
                    var ms = new MemoryStream(Convert.FromBase64String(FallbackIconPngBase64));
                    _cachedIcon = new Bitmap(ms);
                }

                return _cachedIcon;
            }
        }

        // Embedded PNG used if drawing the icon fails.
        private static readonly string FallbackIconPngBase64 =
            "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAXElEQVR42mNkYGD4z0AAMDAwMAAxI5AnAnEiAy6AJEYvRshisAnEmAgphixID8YvRhbEpxidT3F8iqPrKRE+pST7lNIiRT/FyE7pTyGyU/pTiKyU/hQiK6X/mYGYAQA0ByFReH0YQgAAAABJRU5ErkJggg==";

        /// <summary>
        /// Saved files refer to this component by this value, so it must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B3F7A1C2-D4E5-4F68-9A0B-1C2D3E4F5A6B");
    }
}
