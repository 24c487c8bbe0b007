/*
 * Moves the CAD view to what a graph-inspect payload points at, either an entity handle or a plan
 * point. It first looks up the payload's document session. It returns DocumentChanged when the
 * session is gone and Cancelled when there is neither a handle nor a full X/Y pair, then logs the
 * request. A handle is focused through ZoomHelpers unless the payload prefers the point; otherwise
 * a zoom job is queued on CadCommandGate for that session. The work policy depends on whether
 * GraphApprovalGate is active for that session.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Services
{
    public static class GraphApprovalInspectionService
    {
        private static readonly GradingFeatureLinesLogger Logger = GradingFeatureLinesLogger.Instance;

        public static Task<CadWorkOutcome> Inspect(GraphInspectPayload payload)
        {
            // A null payload is treated the same as an unloaded session, as a document change
            // rather than a failure.
            if (payload == null || !CadCommandGate.TryGetSession(
                    payload.DocumentSessionId, out var session))
            {
                Logger.LogMessage(
                    "Graph inspection dropped because its document session is no longer loaded.",
                    LogLevel.Info);
                return Task.FromResult(CadWorkOutcome.DocumentChanged);
            }

            bool hasHandle = !string.IsNullOrWhiteSpace(payload.Handle);
            // A point needs both X and Y; Z is optional and counts as 0 when zooming.
            bool hasPoint = payload.X is not null && payload.Y is not null;
            if (!hasHandle && !hasPoint)
                return Task.FromResult(CadWorkOutcome.Cancelled);

            Logger.LogOperation("GraphApprovalInspectionService.Inspect",
                "Queued graph inspect for its originating session",
                new Dictionary<string, object>
                {
                    ["DocumentSessionId"] = session.Id,
                    ["Handle"] = payload.Handle ?? string.Empty,
                    ["X"] = payload.X,
                    ["Y"] = payload.Y,
                    ["Z"] = payload.Z,
                });

            // The per-session gate check chooses between the inspection policy and
            // RequireQuiescence, for both the handle path and the point path.
            var policy = GraphApprovalGate.IsActiveForSession(session.Id)
                ? CadWorkPolicy.GraphApprovalInspection
                : CadWorkPolicy.RequireQuiescence;
            // When both a handle and a point are present, the handle is used unless PreferPoint is
            // set; highlighting is turned off.
            if (!payload.PreferPoint && hasHandle)
            {
                return ZoomHelpers.FocusHandle(
                    session,
                    payload.Handle,
                    canHighlight: false,
                    policy: policy);
            }

            // The point path queues a job keyed by session id, passes CadWorkOutcome.Failed as its
            // outcome argument, and hands the task to Observe labelled "graph inspection".
            return CadCommandGate.Observe(
                CadCommandGate.EnqueueAsync(
                    session,
                    $"graph-inspect:{session.Id}",
                    doc =>
                    {
                        // The job is reached with PreferPoint set or with no handle, so a payload
                        // with a handle but no point lands here and returns false.
                        if (!hasPoint || payload.X is not double x || payload.Y is not double y)
                            return false;
                        // The half-side defaults to 10 and is floored at 0.5; for example, a span
                        // of 0.2 becomes 0.5, giving a 1-unit cube.
                        var half = payload.PlanHalfSpan() ?? 10.0;
                        half = Math.Max(half, 0.5);
                        Autodesk.AutoCAD.Geometry.Point2d beforeCenter;
                        double beforeHeight;
                        // The view is read before and after the zoom so the recorded event can
                        // tell whether it actually moved.
                        using (var before = doc.Editor.GetCurrentView())
                        {
                            beforeCenter = before.CenterPoint;
                            beforeHeight = before.Height;
                        }
                        // The extents form a cube of side 2*half around (x, y, z); for example,
                        // x=100 with half=10 spans 90 to 110.
                        var ok = ZoomHelpers.ZoomWorldToEye(doc.Editor,
                            new Autodesk.AutoCAD.DatabaseServices.Extents3d(
                                new Autodesk.AutoCAD.Geometry.Point3d(x - half, y - half, (payload.Z ?? 0) - half),
                                new Autodesk.AutoCAD.Geometry.Point3d(x + half, y + half, (payload.Z ?? 0) + half)));
                        Autodesk.AutoCAD.Geometry.Point2d afterCenter;
                        double afterHeight;
                        using (var after = doc.Editor.GetCurrentView())
                        {
                            afterCenter = after.CenterPoint;
                            afterHeight = after.Height;
                        }
                        // The view counts as changed only when the zoom succeeded and either the
                        // center moved or the height changed by more than 1e-6.
                        var viewChanged = ok && (beforeCenter.GetDistanceTo(afterCenter) > 1e-6
                            || Math.Abs(beforeHeight - afterHeight) > 1e-6);
                        // The gateActive entry reads GraphApprovalGate.IsActive, not the
                        // per-session check that chose the policy.
                        Civil3dE2EEventSink.Record(
                            "graph-approval-inspection-executed", doc,
                            new Dictionary<string, object?>
                            {
                                ["documentSessionId"] = session.Id,
                                ["preferPoint"] = payload.PreferPoint,
                                ["zoomed"] = ok,
                                ["viewChanged"] = viewChanged,
                                ["beforeCenterX"] = beforeCenter.X,
                                ["beforeCenterY"] = beforeCenter.Y,
                                ["beforeHeight"] = beforeHeight,
                                ["afterCenterX"] = afterCenter.X,
                                ["afterCenterY"] = afterCenter.Y,
                                ["afterHeight"] = afterHeight,
                                ["gateActive"] = GraphApprovalGate.IsActive,
                            });
                        // The job reports whether the zoom succeeded, not whether the view moved.
                        return ok;
                    },
                    CancellationToken.None,
                    policy,
                    CadWorkOutcome.Failed),
                "graph inspection");
        }
    }
}
