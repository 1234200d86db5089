using System;
using System.Collections.Generic;
using Rhino;
using RhinoRebar.Core;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// Keeps a bar-shape command's metadata in step with the editing panel while the command waits for its
    /// next point. The panel writes into the plugin-wide working defaults, so the command re-reads those
    /// defaults whenever the panel has signalled an edit and applies just the fields that changed.
    ///
    /// A field is only overwritten when the panel actually moved it away from its value at command start or
    /// at the previous refresh, otherwise the command's own mix-and-match defaults would be wiped out.
    /// </summary>
    internal sealed class LiveDefaults : IDisposable
    {
        private readonly RebarMetadata _meta;
        /// <summary>
        /// _last is a snapshot of the panel values at the previous check, so only real edits since
        /// then are picked up.
        /// </summary>
        private RebarMetadata _last;

        public Action OnApplied { get; set; }

        public LiveDefaults(RebarMetadata meta)
        {
            _meta = meta;
            // The snapshot is taken before subscribing, so panel values that already existed at
            // command start are never applied.
            _last = Defaults.Clone();
            RhinoRebarPlugin.Instance.DefaultsEditedInPanel += Apply;
        }

        private static RebarMetadata Defaults => RhinoRebarPlugin.Instance.DefaultMetadata;

        /// <summary>
        /// Fields are compared one by one, so an edit to one field never overwrites the command's
        /// own values in the other fields.
        /// </summary>
        private void Apply()
        {
            RebarMetadata panel = Defaults;
            var changed = new List<string>();

            if (panel.Partition != _last.Partition)
            {
                _meta.Partition = panel.Partition;
                changed.Add("Partition=" + panel.Partition);
            }
            if (panel.Mark != _last.Mark)
            {
                _meta.Mark = panel.Mark;
                changed.Add("Mark=" + panel.Mark);
            }
            // Cover, spacing and length are compared exactly, so any change at all, even a tiny
            // one, counts as an edit.
            if (panel.Diameter != _last.Diameter)
            {
                _meta.Diameter = panel.Diameter;
                changed.Add($"Diameter={panel.Diameter}");
            }
            if (panel.Cover != _last.Cover)
            {
                _meta.Cover = panel.Cover;
                changed.Add($"Cover={panel.Cover:0.#}");
            }
            if (panel.Spacing != _last.Spacing)
            {
                _meta.Spacing = panel.Spacing;
                changed.Add($"Spacing={panel.Spacing:0}");
            }
            if (panel.Quantity != _last.Quantity)
            {
                _meta.Quantity = panel.Quantity;
                changed.Add($"Quantity={panel.Quantity}");
            }
            if (panel.BarLength != _last.BarLength)
            {
                _meta.BarLength = panel.BarLength;
                changed.Add($"Length={panel.BarLength:0}");
            }
            if (panel.Multiplier != _last.Multiplier)
            {
                _meta.Multiplier = panel.Multiplier;
                changed.Add($"Multiplier={panel.Multiplier}");
            }
            if (panel.HookType != _last.HookType)
            {
                _meta.HookType = panel.HookType;
                changed.Add("Hooks=" + StirrupHookNames.Display(panel.HookType));
            }

            // The snapshot is refreshed even when nothing changed, so the next check compares
            // against the latest panel values.
            _last = panel.Clone();
            if (changed.Count == 0)
            {
                return;
            }

            // OnApplied runs before the redraw, so the caller can rebuild its preview from the
            // updated metadata.
            OnApplied?.Invoke();
            RhinoApp.WriteLine("RhinoRebar: applied from panel: " + string.Join(", ", changed));
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Must be called when the command ends, otherwise the plug-in's event keeps this instance
        /// alive and its Apply keeps changing finished metadata.
        /// </summary>
        public void Dispose()
        {
            RhinoRebarPlugin.Instance.DefaultsEditedInPanel -= Apply;

            // The command may have changed shared working values - let any panel re-read them.
            RhinoRebarPlugin.Instance.RaiseDefaultsEditedByCommand();
        }
    }
}
