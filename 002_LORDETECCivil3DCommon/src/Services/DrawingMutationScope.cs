using System;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Controls what paired-run mesh generation may write to the drawing.
    /// Grading Tool Logic uses a separate document/database from the Grading Viewer run, so
    /// read-only no longer depends on document-lock switching.
    /// </summary>
    public static class DrawingMutationScope
    {
        /// <summary>
        /// True inside an <see cref="EnterReadOnly"/> scope that has not been disposed.
        /// </summary>
        public static bool IsReadOnly => _readOnlyDepth > 0;

        /// <summary>
        /// Enters a paired-run read-only scope: document-history commit boundaries are
        /// suppressed for each labeling pass while Autodesk full edit-mode API locking stays
        /// off so non-active document runs do not sit in Grading Viewer at 0%, and
        /// Flatten-at-generation writes a COPIED mesh elevation (0, preserving tilted
        /// geometry) without flattening the provider-owned target surface. Disposing the token
        /// ends the scope.
        /// </summary>
        public static IDisposable EnterReadOnly()
        {
            // A depth counter, not a flag, lets scopes nest; each token releases exactly one
            // level.
            _readOnlyDepth++;
            return new ReadOnlyToken();
        }

        /// <summary>
        /// Resolves Flatten-at-generation intent against the active scope: Normal mode never
        /// changes geometry; Flat mode rewrites the entity when editable and zeroes only the
        /// copied mesh elevation (without flattening the provider-owned target) inside a
        /// read-only scope.
        /// </summary>
        /// <param name="flattenRequested">Whether Flatten-at-generation was requested.</param>
        public static FlattenMode ResolveFlatten(bool flattenRequested)
        {
            return ResolveFlatten(flattenRequested, IsReadOnly);
        }

        /// <summary>
        /// Pure resolution of Flatten-at-generation intent, parameterized on the scope
        /// flag to avoid the <see cref="ResolveFlatten(bool)"/>↔<see cref="IsReadOnly"/>
        /// recursion (reading the ambient flag inside the mode decision). Normal preserves
        /// geometry; otherwise editable → rewrite the entity; read-only → zero the copied
        /// mesh elevation (without flattening the provider-owned target surface).
        /// </summary>
        public static FlattenMode ResolveFlatten(bool flattenRequested, bool readOnly)
        {
            // Without a flatten request, geometry is always preserved whatever the scope.
            if (!flattenRequested) return FlattenMode.PreserveElevation;
            return readOnly ? FlattenMode.ZeroCopiedElevation : FlattenMode.RewriteEntity;
        }

        /// <summary>True when the resolved mode may write back the drawing entity (point elevations).</summary>
        public static bool WritesToEntity(FlattenMode mode) => mode == FlattenMode.RewriteEntity;

        /// <summary>True when the resolved mode flattens only its copied JSON geometry.</summary>
        public static bool ZeroesCopiedElevation(FlattenMode mode) => mode == FlattenMode.ZeroCopiedElevation;

        /// <summary>
        /// The Z a copied-geometry drain emits for a point under the resolved mode: 0
        /// under ZeroCopiedElevation, the point's own Z otherwise. Read-only drains have
        /// captured points (Z-free); the editable drain supplies actual Z to preserve.
        /// </summary>
        public static double ProjectCopiedZ(FlattenMode mode, double z)
        {
            // Only ZeroCopiedElevation changes Z; e.g. z 12.5 becomes 0.0 there and stays 12.5 in
            // the other modes.
            return ZeroesCopiedElevation(mode) ? 0.0 : z;
        }

        private sealed class ReadOnlyToken : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                // Disposing twice releases only once, so a repeated Dispose cannot end an outer
                // scope.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // Guarded so depth never goes negative, such as when a token is disposed on a
                // thread that never entered.
                if (_readOnlyDepth > 0)
                {
                    _readOnlyDepth--;
                }
            }
        }

        /// <summary>
        /// Per-thread: a scope entered on one thread is invisible to others, and a token must be
        /// disposed on its entering thread to reduce the right counter.
        /// </summary>
        [ThreadStatic]
        private static int _readOnlyDepth;
    }
}
