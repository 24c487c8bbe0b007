/*
 * Builds the string-keyed telemetry context dictionary attached to plugin events. Create resolves
 * a document, either the one passed in or the active MDI document, and checks that the exact
 * instance is still open. It then passes the document's Name as the lookup key, along with a
 * drawing id and a wizard session id, to CreateForDocument. A missing or closed document gets a
 * context with no key. CreateForDocument always sets the fixed source, surface, version,
 * environment and correlation entries, then adds session, actor and command entries from
 * PluginTelemetrySessionContextService only when they are non-blank. The drawing id, wizard
 * session id, version and environment are found by reflection over loaded assemblies, so a missing
 * type or member falls back to null or a default string.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace LORDETEC.Civil3D.Common.Services;

public static class PluginTelemetryContextFactory
{
    public static Dictionary<string, object> Create(Document? document = null)
    {
        // An explicit document wins; otherwise the active document is used, which is null when
        // DocumentManager itself is null.
        var resolvedDocument = document ?? Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager?.MdiActiveDocument;
        // A null or stale reference gets the document-free context, so no drawing id or session
        // lookup is run against it.
        if (!IsDocumentOpen(resolvedDocument))
        {
            return CreateForDocument(null);
        }

        // Document.Name is the key for the session-context lookups, and it is matched there after
        // trimming and without regard to case.
        return CreateForDocument(
            resolvedDocument.Name,
            GetDrawingId(resolvedDocument),
            GetWizardSessionId(resolvedDocument));
    }

    /// <summary>
    /// This is true only when the same instance, by reference and not by name, is found in
    /// DocumentManager's collection. An AutoCAD runtime, invalid-operation or COM exception during
    /// enumeration counts as not open.
    /// </summary>
    private static bool IsDocumentOpen(Document? document)
    {
        if (document == null)
        {
            return false;
        }

        try
        {
            var documents = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            if (documents == null)
            {
                return false;
            }

            foreach (var candidate in documents)
            {
                if (ReferenceEquals(candidate, document))
                {
                    return true;
                }
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// The five fixed entries are always present; every other key is added only when its value is
    /// non-blank, so consumers must treat them as optional.
    /// </summary>
    public static Dictionary<string, object> CreateForDocument(
        string? documentKey,
        string? drawingId = null,
        string? wizardSessionId = null)
    {
        var context = new Dictionary<string, object>
        {
            ["source"] = "civil3d_plugin",
            ["surface"] = "civil3d_plugin",
            ["plugin_version"] = GetPluginVersion(),
            ["environment"] = GetEnvironmentName(),
            ["plugin_correlation_id"] = LORDETEC.Civil3D.Common.Telemetry.PluginTelemetryCorrelation.ProcessId
        };

        if (!string.IsNullOrWhiteSpace(drawingId))
        {
            context["drawing_id"] = drawingId!;
        }

        // A frontend session id takes precedence and fills fe_session_id, wizard_session_id and
        // $session_id, ignoring wizardSessionId. For example, frontend "A" with wizard "B" sets
        // all three keys to "A". With no frontend id, the result is wizard_session_id =
        // $session_id = "B" and no fe_session_id.
        var frontendSessionId = PluginTelemetrySessionContextService.GetFrontendSessionId(documentKey);
        if (!string.IsNullOrWhiteSpace(frontendSessionId))
        {
            context["fe_session_id"] = frontendSessionId!;
            context["wizard_session_id"] = frontendSessionId!;
            // Keep PostHog's native session context bound to fe_session_id.
            context["$session_id"] = frontendSessionId!;
        }
        else if (!string.IsNullOrWhiteSpace(wizardSessionId))
        {
            context["wizard_session_id"] = wizardSessionId!;
            context["$session_id"] = wizardSessionId!;
        }

        // Each actor field is added independently, so a partially filled identity yields only its
        // non-blank keys.
        var actorIdentity = PluginTelemetrySessionContextService.GetActorIdentity(documentKey);
        if (actorIdentity != null)
        {
            if (!string.IsNullOrWhiteSpace(actorIdentity.DistinctId))
            {
                context["distinct_id"] = actorIdentity.DistinctId!;
            }

            if (!string.IsNullOrWhiteSpace(actorIdentity.UserId))
            {
                context["user_id"] = actorIdentity.UserId!;
            }

            if (!string.IsNullOrWhiteSpace(actorIdentity.Email))
            {
                context["actor_email"] = actorIdentity.Email!;
            }

            if (!string.IsNullOrWhiteSpace(actorIdentity.CompanyId))
            {
                context["company_id"] = actorIdentity.CompanyId!;
            }

            if (!string.IsNullOrWhiteSpace(actorIdentity.UserType))
            {
                context["user_type"] = actorIdentity.UserType!;
            }
        }

        // This is the last command recorded by SetActiveCommand for this document that has not
        // been cleared since.
        var activeCommand = PluginTelemetrySessionContextService.GetActiveCommand(documentKey);
        if (!string.IsNullOrWhiteSpace(activeCommand))
        {
            context["command_name"] = activeCommand!;
        }

        return context;
    }

    private static string? GetDrawingId(Document? document)
    {
        if (document == null)
        {
            return null;
        }

        // The call is resolved by type and method name at run time; a blank result is turned into
        // null.
        var persistentFileId = InvokeDocumentService(
            "LORDETEC.Civil3D.Common.Services.PersistentFileIdService",
            "GetPersistentFileId",
            document);
        if (!string.IsNullOrWhiteSpace(persistentFileId))
        {
            return persistentFileId;
        }

        return null;
    }

    private static string? GetWizardSessionId(Document? document)
    {
        return InvokeDocumentService(
            "LORDETEC.Civil3D.Common.Services.WizardStateService",
            "GetWizardSessionId",
            document);
    }

    /// <summary>
    /// Looks for a public static method taking a single Document. It returns null when the type or
    /// method is absent or the result is not a string. An exception thrown inside the invoked
    /// method surfaces wrapped in a TargetInvocationException.
    /// </summary>
    private static string? InvokeDocumentService(string typeName, string methodName, Document document)
    {
        var serviceType = FindType(typeName);
        if (serviceType == null)
        {
            return null;
        }

        var method = serviceType.GetMethod(
            methodName,
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(Document) },
            null);
        if (method == null)
        {
            return null;
        }

        return method.Invoke(null, new object[] { document }) as string;
    }

    private static string GetPluginVersion()
    {
        return ReadEnvironmentProperty("Version", "1.0.0");
    }

    private static string GetEnvironmentName()
    {
        return ReadEnvironmentProperty("EnvironmentType", "Development");
    }

    /// <summary>
    /// Reads the static Instance, then the named public instance property, and returns its
    /// ToString. Any missing step returns the fallback; for example, no Version property yields
    /// "1.0.0".
    /// </summary>
    private static string ReadEnvironmentProperty(string propertyName, string fallback)
    {
        var environmentManagerType = FindType("LORDETEC.Civil3D.Common.Environments.EnvironmentManager");
        if (environmentManagerType == null)
        {
            return fallback;
        }

        var instanceProperty = environmentManagerType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
        var instance = instanceProperty?.GetValue(null);
        if (instance == null)
        {
            return fallback;
        }

        var property = environmentManagerType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        var value = property?.GetValue(instance);
        if (value == null)
        {
            return fallback;
        }

        return value.ToString() ?? fallback;
    }

    /// <summary>
    /// Assemblies are scanned in the order the AppDomain reports them, and the first match wins.
    /// </summary>
    private static Type? FindType(string fullName)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType(fullName, throwOnError: false);
            if (type != null)
            {
                return type;
            }
        }

        return null;
    }
}
