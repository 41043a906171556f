using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.SDK.Mappers;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Tools.DefinitionEditor;

/// <summary>
/// Helper for automatic component positioning in the canvas.
/// Prevents overlapping components and creates readable layouts.
/// </summary>
public static class AutoLayoutCalculator
{
    private const float DEFAULT_HORIZONTAL_SPACING = 200f;
    private const float DEFAULT_VERTICAL_SPACING = 100f;
    private const float DEFAULT_COMPONENT_WIDTH = 100f;
    private const float DEFAULT_COMPONENT_HEIGHT = 50f;
    private const float DEFAULT_START_X = 50f;
    private const float DEFAULT_START_Y = 50f;
    private const int MAX_COLLISION_ATTEMPTS = 20;

    /// <summary>
    /// Calculates a good position for a new component based on its connection context.
    /// If the component will connect from sources, places it to the right of sources.
    /// If it will connect to targets, places it to the left of targets.
    /// If it has both, places it between them.
    /// </summary>
    /// <param name="document">The Grasshopper document</param>
    /// <param name="sourceComponents">Components that will connect TO this new component (upstream)</param>
    /// <param name="targetComponents">Components that this new component will connect TO (downstream)</param>
    /// <param name="horizontalSpacing">Horizontal gap between components</param>
    /// <param name="verticalSpacing">Vertical gap used when resolving collisions</param>
    /// <returns>A position that avoids collisions with existing components</returns>
    public static PointF CalculatePosition(
        GH_Document document,
        List<IGH_DocumentObject> sourceComponents,
        List<IGH_DocumentObject> targetComponents,
        float horizontalSpacing = DEFAULT_HORIZONTAL_SPACING,
        float verticalSpacing = DEFAULT_VERTICAL_SPACING)
    {
        PointF position;

        var hasSources = sourceComponents != null && sourceComponents.Count > 0;
        var hasTargets = targetComponents != null && targetComponents.Count > 0;

        if (hasSources && hasTargets)
        {
            // Place between sources and targets
            position = CalculateMidpointPosition(sourceComponents, targetComponents, horizontalSpacing);
        }
        else if (hasSources)
        {
            // Place to the right of sources
            position = CalculateRightOfPosition(sourceComponents, horizontalSpacing);
        }
        else if (hasTargets)
        {
            // Place to the left of targets
            position = CalculateLeftOfPosition(targetComponents, horizontalSpacing);
        }
        else
        {
            // No connections specified, place to the right of the rightmost component
            position = CalculateDefaultPosition(document, horizontalSpacing);
        }

        // Check for collisions and find a free position
        position = ResolveCollisions(document, position, verticalSpacing);

        return position;
    }

    /// <summary>
    /// Calculates a default position to the right of all existing components.
    /// </summary>
    public static PointF CalculateDefaultPosition(GH_Document document, float horizontalSpacing = DEFAULT_HORIZONTAL_SPACING)
    {
        // Get all objects in the document
        var allObjects = DocumentMapper.GetAllObjects(document);

        if (allObjects == null || allObjects.Count == 0)
        {
            // Empty document, start at the default position
            return new PointF(DEFAULT_START_X, DEFAULT_START_Y);
        }

        // Find the rightmost edge of all components
        float maxX = float.MinValue;
        float avgY = 0;
        int count = 0;

        foreach (var obj in allObjects)
        {
            var bounds = GeometryMapper.GetBounds(obj);
            // Objects with no width are skipped for both the right edge and the average Y, so they
            // neither push the position right nor pull it vertically.
            if (bounds.Width > 0)
            {
                var right = bounds.Right;
                if (right > maxX)
                {
                    maxX = right;
                }
                // The Y used is each component's vertical centre, but the returned point is used
                // as a top-left corner, so the new component's top edge lines up with the average
                // centre.
                avgY += (bounds.Y + bounds.Height / 2); // Center Y of component
                count++;
            }
        }

        // Reached when every object has zero width; without this guard maxX would stay at
        // float.MinValue and the division below would divide by zero.
        if (count == 0)
        {
            return new PointF(DEFAULT_START_X, DEFAULT_START_Y);
        }

        avgY /= count;

        // Place new component to the right with spacing
        var position = new PointF(maxX + horizontalSpacing, avgY);

        return position;
    }

    /// <summary>
    /// Calculates position to the right of source components.
    /// </summary>
    private static PointF CalculateRightOfPosition(List<IGH_DocumentObject> sources, float horizontalSpacing)
    {
        // Find the rightmost edge and average Y of sources
        float maxX = float.MinValue;
        float avgY = 0;

        foreach (var src in sources)
        {
            var bounds = GeometryMapper.GetBounds(src);
            // Unlike the default placement, zero-width bounds are not skipped here, so they still
            // affect both the right edge and the average.
            var right = bounds.Right;
            if (right > maxX)
            {
                maxX = right;
            }
            avgY += (bounds.Y + bounds.Height / 2);
        }

        // Count is at least one here because callers only pass non-empty lists; the average is the
        // mean vertical centre, e.g. centres at 100 and 300 give 200.
        avgY /= sources.Count;

        // Place to the right of sources with spacing
        var position = new PointF(maxX + horizontalSpacing, avgY);

        return position;
    }

    /// <summary>
    /// Calculates position to the left of target components.
    /// </summary>
    private static PointF CalculateLeftOfPosition(List<IGH_DocumentObject> targets, float horizontalSpacing)
    {
        // Find the leftmost edge and average Y of targets
        float minX = float.MaxValue;
        float avgY = 0;

        foreach (var tgt in targets)
        {
            var bounds = GeometryMapper.GetBounds(tgt);
            if (bounds.Left < minX)
            {
                minX = bounds.Left;
            }
            avgY += (bounds.Y + bounds.Height / 2);
        }

        avgY /= targets.Count;

        // Place to the left of targets with spacing
        // Subtract typical component width plus spacing
        var position = new PointF(minX - horizontalSpacing - DEFAULT_COMPONENT_WIDTH, avgY);

        return position;
    }

    /// <summary>
    /// Calculates position between sources and targets.
    /// </summary>
    private static PointF CalculateMidpointPosition(
        List<IGH_DocumentObject> sources,
        List<IGH_DocumentObject> targets,
        float horizontalSpacing)
    {
        // Find rightmost edge of sources
        float sourceMaxX = float.MinValue;
        float sourceAvgY = 0;
        foreach (var src in sources)
        {
            var bounds = GeometryMapper.GetBounds(src);
            if (bounds.Right > sourceMaxX)
            {
                sourceMaxX = bounds.Right;
            }
            sourceAvgY += (bounds.Y + bounds.Height / 2);
        }
        sourceAvgY /= sources.Count;

        // Find leftmost edge of targets
        float targetMinX = float.MaxValue;
        float targetAvgY = 0;
        foreach (var tgt in targets)
        {
            var bounds = GeometryMapper.GetBounds(tgt);
            if (bounds.Left < targetMinX)
            {
                targetMinX = bounds.Left;
            }
            targetAvgY += (bounds.Y + bounds.Height / 2);
        }
        targetAvgY /= targets.Count;

        // Place midway between
        var midX = (sourceMaxX + targetMinX) / 2;
        // Y is the mean of the two group averages, so a single target weighs as much as many
        // sources.
        var midY = (sourceAvgY + targetAvgY) / 2;

        // Ensure we have enough space - if the gap is too small, adjust
        if (targetMinX - sourceMaxX < horizontalSpacing + DEFAULT_COMPONENT_WIDTH)
        {
            // Gap too small, place to the right of sources
            midX = sourceMaxX + horizontalSpacing;
        }

        return new PointF(midX, midY);
    }

    /// <summary>
    /// Checks if a position would collide with any existing component.
    /// </summary>
    /// <param name="document">The document to check</param>
    /// <param name="position">The position to check</param>
    /// <returns>True if there would be a collision</returns>
    private static bool HasCollision(GH_Document document, PointF position)
    {
        // Create a test bounds for a new component at this position
        var testBounds = new RectangleF(position.X, position.Y, DEFAULT_COMPONENT_WIDTH, DEFAULT_COMPONENT_HEIGHT);

        var allObjects = DocumentMapper.GetAllObjects(document);
        if (allObjects == null)
        {
            return false;
        }

        foreach (var obj in allObjects)
        {
            var objBounds = GeometryMapper.GetBounds(obj);
            // Any object whose bounds touch the test rectangle counts, including objects with zero
            // width, which the default placement ignores.
            if (objBounds.IntersectsWith(testBounds))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves collisions by trying vertical offsets.
    /// </summary>
    private static PointF ResolveCollisions(GH_Document document, PointF position, float verticalSpacing)
    {
        // If no collision, return as-is
        if (!HasCollision(document, position))
        {
            return position;
        }

        // Try moving down
        for (int attempt = 1; attempt <= MAX_COLLISION_ATTEMPTS; attempt++)
        {
            var testPosition = new PointF(position.X, position.Y + attempt * verticalSpacing);
            if (!HasCollision(document, testPosition))
            {
                return testPosition;
            }
        }

        // Try moving up
        for (int attempt = 1; attempt <= MAX_COLLISION_ATTEMPTS; attempt++)
        {
            var testPosition = new PointF(position.X, position.Y - attempt * verticalSpacing);
            if (!HasCollision(document, testPosition))
            {
                return testPosition;
            }
        }

        // If still no free position found, return original with a warning
        DevelopmentLogger.LogWarning("AutoLayoutCalculator", "ResolveCollisions", "Could not resolve collision after max attempts");
        return position;
    }

    /// <summary>
    /// Calculates position for a new operation based on its connections.
    /// This is the main entry point for auto-layout calculations.
    /// </summary>
    /// <param name="operation">The operation to calculate position for</param>
    /// <param name="context">The operation context</param>
    /// <param name="pendingConnections">Operations that will connect to/from this operation</param>
    /// <returns>The calculated position</returns>
    public static PointF CalculatePositionForOperation(
        EditOperation operation,
        OperationContext context,
        List<EditOperation> pendingConnections)
    {
        // If operation already has a position, return it
        if (operation.Position != null)
        {
            return operation.Position.ToPointF();
        }

        // If auto-layout is disabled, use default position
        if (!context.Options.AutoLayout)
        {
            return CalculateDefaultPosition(context.Document, context.Options.HorizontalSpacing);
        }

        // Analyze connections
        var sourceComponents = new List<IGH_DocumentObject>();
        var targetComponents = new List<IGH_DocumentObject>();

        // Find connections where this operation is involved
        if (pendingConnections != null)
        {
            foreach (var conn in pendingConnections)
            {
                // A connection where the operation is the source is checked first, so a
                // self-connection is treated only as a downstream one.
                if (conn.Source?.OperationId == operation.OperationId)
                {
                    // This operation is the source, so target is a downstream component
                    var target = context.ResolveComponentReference(conn.Target?.InstanceGuid, conn.Target?.OperationId, out _, out _);
                    // References that cannot be resolved are dropped silently; if none resolve,
                    // the operation falls back to default placement right of everything.
                    if (target != null)
                    {
                        targetComponents.Add(target);
                    }
                }
                else if (conn.Target?.OperationId == operation.OperationId)
                {
                    // This operation is the target, so source is an upstream component
                    var source = context.ResolveComponentReference(conn.Source?.InstanceGuid, conn.Source?.OperationId, out _, out _);
                    if (source != null)
                    {
                        sourceComponents.Add(source);
                    }
                }
            }
        }

        // Calculate position based on connections
        return CalculatePosition(
            context.Document,
            sourceComponents.Count > 0 ? sourceComponents : null,
            targetComponents.Count > 0 ? targetComponents : null,
            context.Options.HorizontalSpacing,
            context.Options.VerticalSpacing);
    }
}
