/*
 * Identifies boundary layers by JSON name and routes edge buckets keyed by those names. A name
 * counts as a boundary when it appears in PipelinePriority, but only pond top of bank and limit of
 * exclusion have a profile that pulls edges from lot elements. The helpers chain together:
 * partitioning yields the boundary names, the canonical pick and its siblings feed the mirror
 * step, and that step copies matching edges between buckets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Wrappers;

/// <summary>
/// Pairs a JSON layer name with a selector over lot elements; the private constructor limits
/// instances to the two static fields.
/// </summary>
public sealed class BoundaryLayer3DProfile
{
    public string JsonLayerName { get; }

    public Func<BlockLotElements, List<GeometryWrapperBase>?> GetEdges { get; }

    private BoundaryLayer3DProfile(
        string jsonLayerName,
        Func<BlockLotElements, List<GeometryWrapperBase>?> getEdges)
    {
        JsonLayerName = jsonLayerName;
        GetEdges = getEdges;
    }

    /// <summary>
    /// Each selector reads Item1 of its tuple and yields null when the tuple is null, so callers
    /// must handle a null list.
    /// </summary>
    public static readonly BoundaryLayer3DProfile PondTopOfBank = new(
        LayerManager.POND_TOP_OF_BANK_JSON_NAME,
        elements => elements.PondTopOfBanks?.Item1);

    public static readonly BoundaryLayer3DProfile LimitOfExclusion = new(
        LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME,
        elements => elements.LimitOfExclusions?.Item1);
}

public static class BoundaryLayer3DProfiles
{
    public static readonly IReadOnlyList<BoundaryLayer3DProfile> All = new List<BoundaryLayer3DProfile>
    {
        BoundaryLayer3DProfile.PondTopOfBank,
        BoundaryLayer3DProfile.LimitOfExclusion
    };

    /// <summary>
    /// The order sets the canonical pick: pond top of bank beats limit of grade, which beats limit
    /// of exclusion. Limit of grade has no entry in All.
    /// </summary>
    public static readonly IReadOnlyList<string> PipelinePriority = new[]
    {
        LayerManager.POND_TOP_OF_BANK_JSON_NAME,
        LayerManager.LIMIT_OF_GRADE_JSON_NAME,
        LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME
    };

    /// <summary>
    /// Matches ignoring case, so limit of grade counts as a boundary even though
    /// FindByJsonLayerName returns null for it.
    /// </summary>
    public static bool IsBoundaryLayerJsonName(string? jsonName)
    {
        if (string.IsNullOrEmpty(jsonName))
        {
            return false;
        }

        foreach (var profileJsonName in PipelinePriority)
        {
            if (string.Equals(profileJsonName, jsonName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Boundary inputs must remain closed feature lines for surface laydown.</summary>
    public static bool RequiresClosedFeatureLine(string? jsonName)
        => IsBoundaryLayerJsonName(jsonName);

    /// <summary>Layers eligible for boundary self-touching validation.</summary>
    public static bool IsBoundaryValidationEligibleJsonName(string? jsonName)
        => IsBoundaryLayerJsonName(jsonName);

    public static BoundaryLayer3DProfile? FindByJsonLayerName(string? jsonName)
    {
        if (string.IsNullOrEmpty(jsonName))
        {
            return null;
        }

        return All.FirstOrDefault(profile => string.Equals(
            jsonName,
            profile.JsonLayerName,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both outputs are always new lists, empty for null input; null and empty names are dropped,
    /// while order and duplicates are kept.
    /// </summary>
    public static void PartitionJsonLayerNames(
        IReadOnlyList<string>? jsonNames,
        out List<string> boundaryJsonNames,
        out List<string> otherJsonNames)
    {
        boundaryJsonNames = new List<string>();
        otherJsonNames = new List<string>();

        if (jsonNames == null)
        {
            return;
        }

        foreach (var jsonName in jsonNames.Where(name => !string.IsNullOrEmpty(name)))
        {
            if (IsBoundaryLayerJsonName(jsonName))
            {
                boundaryJsonNames.Add(jsonName);
            }
            else
            {
                otherJsonNames.Add(jsonName);
            }
        }
    }

    /// <summary>
    /// Picks by priority, not input order: a list with both exclusion and pond top of bank names
    /// gives pond top of bank. If no name is in the priority list, the first input name is returned
    /// as given.
    /// </summary>
    public static string? SelectCanonicalBoundaryJsonName(IReadOnlyList<string>? boundaryJsonNames)
    {
        if (boundaryJsonNames == null || boundaryJsonNames.Count == 0)
        {
            return null;
        }

        var selected = PipelinePriority.FirstOrDefault(priority => boundaryJsonNames.Any(name =>
            string.Equals(name, priority, StringComparison.OrdinalIgnoreCase)));

        if (!string.IsNullOrEmpty(selected))
        {
            return selected;
        }

        return boundaryJsonNames[0];
    }

    /// <summary>
    /// Keeps every name that differs from the canonical one, ignoring case, with order and
    /// duplicates intact.
    /// </summary>
    public static IReadOnlyList<string> GetSiblingBoundaryJsonNames(
        string? canonicalJsonLayerName,
        IReadOnlyList<string>? boundaryJsonNames)
    {
        if (string.IsNullOrEmpty(canonicalJsonLayerName) || boundaryJsonNames == null)
        {
            return Array.Empty<string>();
        }

        return boundaryJsonNames
            .Where(name => !string.Equals(name, canonicalJsonLayerName, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Edge wrappers report their own HandleId; other geometry falls back to its object handle
    /// string, and a null edge gives null.
    /// </summary>
    public static string? GetSourceIdentity(GeometryWrapperBase? edge)
    {
        if (edge is EdgeWrapperBase e)
        {
            return e.HandleId;
        }

        return edge?.ObjectId.Handle.ToString();
    }

    /// <summary>Mirrors edges whose source identity was extracted on <paramref name="canonicalJsonLayerName"/>
    /// onto sibling profile buckets so both validation/elevation reads share cached state.</summary>
    public static void MirrorSiblingBoundaryBuckets(
        Dictionary<string, List<GeometryWrapperBase>>? edges,
        string? canonicalJsonLayerName,
        IReadOnlyList<string>? siblingJsonLayerNames,
        ISet<string>? sourceHandles)
    {
        if (edges is null || string.IsNullOrEmpty(canonicalJsonLayerName) || siblingJsonLayerNames == null ||
            siblingJsonLayerNames.Count == 0 || sourceHandles == null || sourceHandles.Count == 0)
        {
            return;
        }

        if (!edges.TryGetValue(canonicalJsonLayerName, out var canonical) || canonical == null)
        {
            return;
        }

        // Only edges whose source identity is in sourceHandles are copied, and buckets share the
        // same object references.
        var duplicates = canonical
            .Where(edge => edge is not null && sourceHandles.Contains(GetSourceIdentity(edge)!))
            .ToList();

        if (duplicates.Count == 0)
        {
            return;
        }

        // Missing sibling buckets are created. Matches are appended without checking the bucket's
        // contents, so each call adds them again.
        foreach (var siblingName in siblingJsonLayerNames.Where(sibling => !string.IsNullOrEmpty(sibling)))
        {
            if (!edges.TryGetValue(siblingName, out var siblingEdges) || siblingEdges == null)
            {
                siblingEdges = new List<GeometryWrapperBase>();
                edges[siblingName] = siblingEdges;
            }

            siblingEdges.AddRange(duplicates);
        }
    }
}
