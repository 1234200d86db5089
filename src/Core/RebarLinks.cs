using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;

namespace RhinoRebar.Core
{
    // A drawing representation is a bar of its own group that stores a link (the master's group ID) to a
    // master bar. Mark, quantity, diameter, spacing and metadata are edited on the master and mirrored to
    // the representations, which carry their own bend. A master cannot itself be linked, and a bar with
    // representations of its own cannot be linked to another master.
    public static class RebarLinks
    {
        /// <summary>
        /// Hidden and locked objects are searched too, so links still resolve when bars are hidden
        /// or locked.
        /// </summary>
        private static readonly ObjectEnumeratorSettings AllObjects =
            new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true, HiddenObjects = true };

        public static RebarMetadata FindMaster(RhinoDoc doc, RebarMetadata rep)
        {
            // The first object in the master group with readable metadata counts as the master.
            if (doc == null || rep == null || !rep.IsLinked) return null;
            foreach (RhinoObject ro in RebarUpdater.FindObjectsByRebarGroupId(doc, rep.MasterGroupId))
                if (RebarMetadata.TryReadFrom(ro, out RebarMetadata m))
                    return m;
            return null;
        }

        // one entry per linked representation of the master, keyed by its group ID
        public static Dictionary<Guid, RebarMetadata> FindRepresentations(RhinoDoc doc, Guid masterGroupId)
        {
            var reps = new Dictionary<Guid, RebarMetadata>();
            if (doc == null || masterGroupId == Guid.Empty) return reps;
            foreach (RhinoObject ro in doc.Objects.GetObjectList(AllObjects))
            {
                if (!RebarMetadata.TryReadFrom(ro, out RebarMetadata m)) continue;
                // The master's own group is excluded, and each representation group is counted
                // once even across its several objects.
                if (m.MasterGroupId == masterGroupId && m.RebarGroupId != masterGroupId && !reps.ContainsKey(m.RebarGroupId))
                    reps[m.RebarGroupId] = m;
            }
            return reps;
        }

        // mark, quantity, diameter, spacing and the metadata block are the master's; a section bar takes the
        // master's total length as its bar length, and a representation keeps its own bend
        public static void ApplyMasterValues(RebarMetadata master, RebarMetadata rep)
        {
            if (master == null || rep == null) return;
            rep.Mark = master.Mark;
            rep.Diameter = master.Diameter;
            rep.Quantity = master.Quantity;
            rep.Spacing = master.Spacing;
            // Section bars have no distribution length; they take the master's total length as bar
            // length instead.
            rep.DistributionLength = rep.IsSectionBar ? 0 : master.DistributionLength;
            rep.Multiplier = master.Multiplier;
            rep.Partition = master.Partition;
            rep.Comment = master.Comment;
            if (rep.IsSectionBar)
            {
                // A master with no total length falls back to its own bar length.
                rep.BarLength = master.TotalLength > 0 ? master.TotalLength : master.BarLength;
                rep.DistributeBySpacing = false;
            }
        }

        // a master edit made directly to the data block reaches the linked representations
        public static void SyncRepresentations(RhinoDoc doc, RebarMetadata master)
        {
            // A linked bar is not a master, so it has nothing to mirror.
            if (doc == null || master == null || master.IsLinked) return;
            foreach (RebarMetadata rep in FindRepresentations(doc, master.RebarGroupId).Values)
            {
                ApplyMasterValues(master, rep);
                // When the object cannot be rebuilt, the metadata is still rewritten so the values
                // persist.
                if (!RebarUpdater.UpdateRebarObject(doc, rep, false))
                    RebarUpdater.RewriteMetadata(doc, rep);
            }
        }

        /// <summary>
        /// Returns null on success, otherwise the reason the link was refused.
        /// </summary>
        public static string Link(RhinoDoc doc, RebarMetadata master, RebarMetadata rep)
        {
            if (doc == null || master == null || rep == null) return "nothing to link";
            if (rep.RebarGroupId == master.RebarGroupId) return "it is the master itself";
            if (master.IsLinked) return "the master [" + master.Mark + "] is itself a linked drawing; pick its master or unlink it first";
            if (rep.MasterGroupId == master.RebarGroupId) return "it is already linked to this bar";
            // Blocks chains: a bar that is already a master cannot become a representation.
            if (FindRepresentations(doc, rep.RebarGroupId).Count > 0)
                return "bar [" + rep.Mark + "] has linked drawings of its own; unlink those first";
            rep.MasterGroupId = master.RebarGroupId;
            ApplyMasterValues(master, rep);
            if (!RebarUpdater.UpdateRebarObject(doc, rep, false))
                RebarUpdater.RewriteMetadata(doc, rep);
            return null;
        }

        public static bool Unlink(RhinoDoc doc, RebarMetadata rep)
        {
            if (doc == null || rep == null || !rep.IsLinked) return false;
            rep.MasterGroupId = Guid.Empty;
            // An unlinked bar gets a new mark of its own instead of keeping the master's.
            rep.Mark = MarkManager.MarkForNewBar(doc, rep);
            if (!RebarUpdater.UpdateRebarObject(doc, rep, false))
                RebarUpdater.RewriteMetadata(doc, rep);
            return true;
        }
    }
}
