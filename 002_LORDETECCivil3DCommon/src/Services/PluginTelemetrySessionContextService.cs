/*
 * Holds per-document telemetry context in process-wide static concurrent dictionaries: the
 * frontend session id, the actor identity and the active command. Keys are trimmed document names
 * compared without regard to case. A null or blank key turns every Set and Clear into a no-op and
 * makes every Get return null. Setting a session id or command also records it as the most recent
 * value, and clearing a document resets that value only when the removed entry equals it.
 * PluginTelemetryContextFactory reads the per-document values when building event context.
 */
using System;
using System.Collections.Concurrent;

namespace LORDETEC.Civil3D.Common.Services;

/// <summary>
/// Caches telemetry context that is only available from the frontend/wizard lifecycle.
/// Keys are per document (Document.Name).
/// </summary>
public static class PluginTelemetrySessionContextService
{
    /// <summary>
    /// The comparer ignores case, so "C:\A.dwg" and " c:\a.dwg" (after trimming) share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _frontendSessionIdByDocument =
        new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, ActorIdentityContext> _actorIdentityByDocument =
        new ConcurrentDictionary<string, ActorIdentityContext>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This is the last session id stored for any document; clearing another document's entry
    /// leaves it unchanged unless the values match.
    /// </summary>
    private static string? _mostRecentFrontendSessionId;

    // Transient command context: tracks which plugin command is currently executing.
    // Used for structured error telemetry -- NOT persisted to JSON.
    private static readonly ConcurrentDictionary<string, string> _activeCommandByDocument =
        new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tracks commands in the same way as the most recent session id.
    /// </summary>
    private static string? _mostRecentActiveCommand;

    public sealed class ActorIdentityContext
    {
        public string? DistinctId { get; set; }

        public string? UserId { get; set; }

        public string? Email { get; set; }

        public string? CompanyId { get; set; }

        public string? UserType { get; set; }
    }

    /// <summary>
    /// A blank session id is ignored, so an existing entry is kept rather than erased; a non-blank
    /// one overwrites it.
    /// </summary>
    public static void SetFrontendSessionId(string? documentKey, string? sessionId)
    {
        var normalizedDocumentKey = NormalizeDocumentKey(documentKey);
        if (normalizedDocumentKey == null || string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        _frontendSessionIdByDocument[normalizedDocumentKey] = sessionId!;
        _mostRecentFrontendSessionId = sessionId;
    }

    public static string? GetFrontendSessionId(string? documentKey)
    {
        var normalizedDocumentKey = NormalizeDocumentKey(documentKey);
        if (normalizedDocumentKey == null)
        {
            return null;
        }

        return _frontendSessionIdByDocument.TryGetValue(normalizedDocumentKey, out var sessionId)
            ? sessionId
            : null;
    }

    public static void ClearFrontendSessionId(string? documentKey)
    {
        var normalizedDocumentKey = NormalizeDocumentKey(documentKey);
        if (normalizedDocumentKey == null)
        {
            return;
        }

        // Suppose doc1 holds "S1" and doc2 holds "S2", with "S2" the most recent. Clearing doc1
        // leaves "S2" as the most recent value. Clearing doc2 sets it to null even though doc1
        // still holds "S1".
        if (_frontendSessionIdByDocument.TryRemove(normalizedDocumentKey, out var removed) &&
            string.Equals(_mostRecentFrontendSessionId, removed, StringComparison.OrdinalIgnoreCase))
        {
            _mostRecentFrontendSessionId = null;
        }
    }

    public static void SetActorIdentity(string? documentKey, ActorIdentityContext? identity)
    {
        var normalizedDocumentKey = NormalizeDocumentKey(documentKey);
        if (normalizedDocumentKey == null || identity == null)
        {
            return;
        }

        // A new object is stored with each field trimmed and blank fields set to null, so later
        // edits to the caller's instance do not reach the cache.
        _actorIdentityByDocument[normalizedDocumentKey] = new ActorIdentityContext
        {
            DistinctId = NormalizeValue(identity.DistinctId),
            UserId = NormalizeValue(identity.UserId),
            Email = NormalizeValue(identity.Email),
            CompanyId = NormalizeValue(identity.CompanyId),
            UserType = NormalizeValue(identity.UserType)
        };
    }

    public static ActorIdentityContext? GetActorIdentity(string? documentKey)
    {
        var normalizedDocumentKey = NormalizeDocumentKey(documentKey);
        if (normalizedDocumentKey == null)
        {
            return null;
        }

        return _actorIdentityByDocument.TryGetValue(normalizedDocumentKey, out var identity)
            ? identity
            : null;
    }

    public static void ClearActorIdentity(string? documentKey)
    {
        var normalizedDocumentKey = NormalizeDocumentKey(documentKey);
        if (normalizedDocumentKey == null)
        {
            return;
        }

        _actorIdentityByDocument.TryRemove(normalizedDocumentKey, out _);
    }

    /// <summary>
    /// A blank command name is ignored and does not clear the current command; use
    /// ClearActiveCommand for that.
    /// </summary>
    public static void SetActiveCommand(string? documentKey, string? commandName)
    {
        var normalizedDocumentKey = NormalizeDocumentKey(documentKey);
        if (normalizedDocumentKey == null || string.IsNullOrWhiteSpace(commandName))
        {
            return;
        }

        _activeCommandByDocument[normalizedDocumentKey] = commandName!;
        _mostRecentActiveCommand = commandName;
    }

    public static string? GetActiveCommand(string? documentKey)
    {
        var normalizedDocumentKey = NormalizeDocumentKey(documentKey);
        if (normalizedDocumentKey == null)
        {
            return null;
        }

        return _activeCommandByDocument.TryGetValue(normalizedDocumentKey, out var command)
            ? command
            : null;
    }

    public static void ClearActiveCommand(string? documentKey)
    {
        var normalizedDocumentKey = NormalizeDocumentKey(documentKey);
        if (normalizedDocumentKey == null)
        {
            return;
        }

        // Follows the same rule as ClearFrontendSessionId: the most recent command is dropped only
        // if it equals the removed one, compared without regard to case.
        if (_activeCommandByDocument.TryRemove(normalizedDocumentKey, out var removed) &&
            string.Equals(_mostRecentActiveCommand, removed, StringComparison.OrdinalIgnoreCase))
        {
            _mostRecentActiveCommand = null;
        }
    }

    /// <summary>
    /// This value is not tied to any document, and it can be null while other documents still hold
    /// entries.
    /// </summary>
    public static string? GetMostRecentFrontendSessionId()
    {
        return _mostRecentFrontendSessionId;
    }

    public static string? GetMostRecentActiveCommand()
    {
        return _mostRecentActiveCommand;
    }

    /// <summary>
    /// Only whitespace is trimmed here; differences in case are handled by the dictionaries'
    /// comparer.
    /// </summary>
    private static string? NormalizeDocumentKey(string? documentKey)
    {
        if (string.IsNullOrWhiteSpace(documentKey))
        {
            return null;
        }

        return documentKey!.Trim();
    }

    /// <summary>
    /// Whitespace-only values become null, so callers of GetActorIdentity never see blank strings.
    /// </summary>
    private static string? NormalizeValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value!.Trim();
    }
}
