using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Last-built wrap geometry payload for one open drawing, so receive paths
    /// can revalidate instead of rebuilding unchanged geometry. A cached
    /// payload is reusable only when nothing that builds geometry has changed
    /// since it was built: the selection/project INPUT signature must match,
    /// and the drawing must be on the same revision of the same edit epoch.
    /// </summary>
    public static class WrapPreviewCache
    {
        /// <summary>
        /// Only one drawing's payload is held at a time; storing for another document replaces it.
        /// </summary>
        private static readonly object _gate = new object();

        private static string _documentKey;
        private static string _signature;
        private static string _json;
        private static string _version;

        private static string _revisionEpoch;
        private static long _revisionCounter;

        /// <summary>
        /// Builds a stable signature of the wrap inputs. Selection values and
        /// role keys are ordinal-sorted so reordering the same picks still
        /// reuses the cached payload; <paramref name="wizardMode"/> keeps 2D
        /// and 3D payloads apart.
        /// </summary>
        public static string ComputeSignature(
            Dictionary<string, List<string>> selectionByRole,
            string projectName,
            string wizardMode = null)
        {
            // Mode is normalised first, so null and "3D" share signatures while 2D stays separate;
            // example: "2D|Proj|curb=a,b;lot=c".
            string modeProject = WizardPreviewScope.Normalize(wizardMode)
                + "|" + (projectName ?? string.Empty);

            // No selection still yields a distinct signature ending in "|", tied to mode and
            // project.
            if (selectionByRole == null || selectionByRole.Count == 0)
            {
                return modeProject + "|";
            }

            var roles = selectionByRole
                .OrderBy(kvp => kvp.Key, StringComparer.Ordinal)
                .Select(kvp =>
                {
                    // Null value lists and null entries count as empty, so they sign the same as
                    // an empty list or empty string.
                    var values = (kvp.Value ?? new List<string>())
                        .Select(v => v ?? string.Empty)
                        .OrderBy(v => v, StringComparer.Ordinal);
                    return kvp.Key + "=" + string.Join(",", values);
                });

            return modeProject + "|" + string.Join(";", roles);
        }

        /// <summary>
        /// Returns true when the cached payload matches the document, the
        /// signature, and the drawing's current revision.
        /// </summary>
        /// <param name="revisionEpoch">The drawing's current edit-epoch id (from <see cref="DrawingRevisionTracker.CurrentEpoch"/>).</param>
        /// <param name="revisionCounter">The drawing's current revision counter (from <see cref="DrawingRevisionTracker.CurrentRevision"/>).</param>
        public static bool TryGet(string documentKey, string signature, string revisionEpoch, long revisionCounter, out string json, out string version)
        {
            json = null;
            version = null;

            // Without an active epoch no hit is possible, so edits made while tracking is stopped
            // can never reuse a payload.
            if (string.IsNullOrEmpty(documentKey) || string.IsNullOrEmpty(revisionEpoch))
            {
                return false;
            }

            lock (_gate)
            {
                // Every field must match; any drawing edit advances the counter and misses the
                // cache even with an identical selection.
                if (_documentKey == documentKey &&
                    _signature == signature &&
                    _revisionEpoch == revisionEpoch &&
                    _revisionCounter == revisionCounter &&
                    !string.IsNullOrEmpty(_json))
                {
                    json = _json;
                    version = _version;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Records <paramref name="json"/> as the cached payload for the given
        /// document, signature, version, and the drawing's current revision.
        /// </summary>
        public static void Store(string documentKey, string signature, string json, string version, string revisionEpoch, long revisionCounter)
        {
            // Empty payloads are not cached, keeping the existing entry; a null epoch may be
            // stored but can never be hit, because TryGet rejects it.
            if (string.IsNullOrEmpty(documentKey) || string.IsNullOrEmpty(json))
            {
                return;
            }

            lock (_gate)
            {
                _documentKey = documentKey;
                _signature = signature;
                _json = json;
                _version = version;
                _revisionEpoch = revisionEpoch;
                _revisionCounter = revisionCounter;
            }
        }

        /// <summary>
        /// Drops the cached payload for <paramref name="documentKey"/> when it
        /// matches the currently cached document.
        /// </summary>
        public static void Invalidate(string documentKey)
        {
            if (string.IsNullOrEmpty(documentKey))
            {
                return;
            }

            lock (_gate)
            {
                // Invalidating another document is a no-op so it cannot evict the drawing
                // currently cached.
                if (_documentKey != documentKey)
                {
                    return;
                }

                _documentKey = null;
                _signature = null;
                _json = null;
                _version = null;
                _revisionEpoch = null;
                _revisionCounter = 0;
            }
        }
    }
}
