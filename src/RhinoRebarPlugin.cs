using System;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoRebar.Core;
using RhinoRebar.UI;

namespace RhinoRebar
{
    /// <summary>
    /// Main plug-in entry point. Loaded by Rhino at startup.
    /// </summary>
    public class RhinoRebarPlugin : PlugIn
    {
        public static RhinoRebarPlugin Instance { get; private set; }

        /// <summary>
        /// Default metadata used for new rebars.
        /// </summary>
        public RebarMetadata DefaultMetadata { get; } = new RebarMetadata
        {
            Partition = "Default",
            Mark = "1",
            Diameter = 10,
            Cover = 30.0,
            Spacing = 150.0,
            Quantity = 1,
            Multiplier = 1,
            BarLength = 3000.0
        };

        public RhinoRebarPlugin()
        {
            Instance = this;
        }

        /// <summary>
        /// Loads the plug-in when Rhino starts.
        /// </summary>
        public override PlugInLoadTime LoadTime
        {
            get { return PlugInLoadTime.AtStartup; }
        }

        /// <summary>
        /// Runs once when the plug-in loads. Registers the panel and the event handler.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Read the license file before Rhino opens documents.
            RhinoRebar.Licensing.LicenseManager.Load();
            // Runs before the panel and the document handler exist, so both can read consent and
            // license state from the start.
            RhinoRebar.Analytics.UsageAnalytics.Load();
            // The license report waits for the first idle tick, after the UI is up. The handler
            // unsubscribes itself so the report runs only once per session.
            RhinoApp.Idle += ReportLicenseOnFirstIdle;

            // Subscribe to document events.
            EventHandler = new DocumentEventHandler();
            EventHandler.Register();

            // Register the Rebar Inspector panel.
            Panels.RegisterPanel(this,
                typeof(RebarInspectorPanel),
                "RhinoRebar",
                LoadPanelIcon());

            return LoadReturnCode.Success;
        }

        private static System.Drawing.Icon LoadPanelIcon()
        {
            const string resourceName = "RhinoRebar.EmbeddedResources.plugin-utility.ico";

            using (System.IO.Stream stream = typeof(RhinoRebarPlugin).Assembly.GetManifestResourceStream(resourceName))
            {
                // A missing resource gives a null icon rather than an exception, so the panel
                // still registers without one.
                return stream == null ? null : new System.Drawing.Icon(stream);
            }
        }

        private void ReportLicenseOnFirstIdle(object sender, EventArgs e)
        {
            // Unsubscribing comes first so the report cannot run a second time, even if it throws
            // or pumps further idle events.
            RhinoApp.Idle -= ReportLicenseOnFirstIdle;
            RhinoRebar.Licensing.LicenseManager.ReportAtStartup();
        }

        /// <summary>
        /// Runs when Rhino shuts down the plug-in.
        /// </summary>
        protected override void OnShutdown()
        {
            // EventHandler is null when OnLoad did not reach its assignment.
            EventHandler?.Unregister();
            base.OnShutdown();
        }

        /// <summary>Fires when the defaults are edited in the panel.</summary>
        public event System.Action DefaultsEditedInPanel;

        /// <summary>Fires when a command edits the defaults.</summary>
        public event System.Action DefaultsEditedByCommand;

        internal void RaiseDefaultsEditedInPanel()
        {
            DefaultsEditedInPanel?.Invoke();
        }

        internal void RaiseDefaultsEditedByCommand()
        {
            DefaultsEditedByCommand?.Invoke();
        }

        /// <summary>
        /// Creates metadata for a new rebar from current defaults + shape type.
        /// </summary>
        public RebarMetadata CreateMetadataFromDefaults(RhinoDoc doc, RebarShapeType shapeType)
        {
            // Clone so a new rebar never shares and mutates the defaults object.
            var meta = DefaultMetadata.Clone();
            meta.RebarGroupId = Guid.NewGuid();
            meta.ShapeType = shapeType.ToString();

            // Resolve the active partition.
            meta.Partition = RebarMetadata.ResolveActivePartition(doc, DefaultMetadata.Partition);

            // Longitudinal and circular bars default to a larger diameter.
            if (shapeType == RebarShapeType.Longitudinal
                || shapeType == RebarShapeType.CircularBars)
            {
                // The diameter is bumped only while the default is still the stock 10. A
                // user-chosen default, say 12, is kept as it is.
                if (DefaultMetadata.Diameter == 10)
                {
                    meta.Diameter = 16;
                }
            }

            return meta;
        }

        public DocumentEventHandler EventHandler { get; private set; }
    }
}
