/*
 * Runs the WRAPGEOMETRY command. Callers queue a request with EnqueueRequest before the command
 * fires. Execute dequeues one request, builds a 2D work instance from any pending wizard payload
 * and starts the wrap as a UI async task. During the wrap, each callback counts items per role and
 * sends throttled progress over the WebSocket server. A missing document or an exception during
 * setup is reported through the injector's failure notice.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Contracts;
using global::Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Re-runs the pre-2D-checks wrap on the existing lot-layout layers without
    /// rebuilding the lot layout, reporting per-layer progress while wrapping.
    /// </summary>
    public class WrapSelectedGeometryCommand
    {
        public const string CommandName = "WRAPGEOMETRY";
        public const string Parameter = "WRAPGEOMETRY ";

        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Requests are handed over through a static thread-safe queue because the command method
        /// takes no arguments; each Execute consumes at most one.
        /// </summary>
        private static readonly ConcurrentQueue<WrapRequest> _pendingRequests = new ConcurrentQueue<WrapRequest>();

        private sealed class WrapRequest
        {
            internal bool ForceRewrap { get; set; }

            internal string WizardMode { get; set; }
        }

        /// <summary>
        /// The request is only picked up by a later WRAPGEOMETRY run, in first-in, first-out order.
        /// </summary>
        public static void EnqueueRequest(bool forceRewrap, string wizardMode)
        {
            _pendingRequests.Enqueue(new WrapRequest
            {
                ForceRewrap = forceRewrap,
                WizardMode = wizardMode
            });
        }

        [CommandMethod(CommandName, CommandFlags.NoUndoMarker)]
        public void Execute()
        {
            if (!_pendingRequests.TryDequeue(out var request))
            {
                // With no queued request the command still runs with defaults: no forced rewrap
                // and a null wizard mode.
                request = new WrapRequest();
            }

            bool forceRewrap = request.ForceRewrap;
            string wizardMode = request.WizardMode;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                WrapSelectedGeometryInjector.NotifyFailed();
                return;
            }

            try
            {
                // The settings list is empty; configuration comes from the pending wizard payload
                // when one exists.
                var work = new GradingFeatureLines2DWork(doc, new List<SettingModel>());
                var extractedConfig = WizardStateService.GetPendingWizard2DPayload(doc);
                if (extractedConfig != null)
                {
                    work.ApplyWizardPayload(extractedConfig);
                }

                var perRoleCount = new Dictionary<string, int>();
                var throttle = new WrapProgressThrottle(System.TimeSpan.FromMilliseconds(150));

                var lordetec_wrapgeometry = new AsyncTask(() =>
                {
                    work.WrapSelectedGeometryForPreview((role, cadLayer) =>
                    {
                        if (string.IsNullOrEmpty(role))
                        {
                            // Callbacks without a role are neither counted nor reported.
                            return;
                        }
                        // The count rises on every callback before the throttle check, so
                        // suppressed messages still count: if calls 1 to 6 are held back, the
                        // seventh one sent reports 7.
                        perRoleCount.TryGetValue(role, out int n);
                        perRoleCount[role] = ++n;
                        if (!throttle.ShouldEmit(role))
                        {
                            return;
                        }
                        WebSocketServerManager.Server?.SendProgress(
                            "WrapLayer",
                            n,
                            new Dictionary<string, object>
                            {
                                { "layerType", role },
                                { "layerName", cadLayer ?? string.Empty },
                                { "count", n }
                            });
                    }, forceRewrap, wizardMode);
                });

                lordetec_wrapgeometry.OnStartOperationWithUIAsync();
            }
            catch (System.Exception ex)
            {
                // Failures while building the work instance or starting the task are logged and
                // then reported as a failed wrap.
                _logger.LogError("WrapSelectedGeometryCommand.Execute", "Failed to wrap selected geometry", ex);
                WrapSelectedGeometryInjector.NotifyFailed();
            }
        }
    }
}
