using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Services
{
	/// <summary>
	/// Thin service that builds the lot-line connection graph and forwards error highlighting to
	/// the supplied error handler.
	/// </summary>
	public class ValidationService
	{
		private readonly GradingFeatureLinesLogger _logger;
		private readonly IProgressReportingService _progressService;

		/// <summary>
		/// Initializes a new instance of the ValidationService class.
		/// </summary>
		/// <param name="progressService">Progress reporting service</param>
		public ValidationService(IProgressReportingService progressService)
		{
			_logger = GradingFeatureLinesLogger.Instance;
			_progressService = progressService;
		}

		/// <summary>
		/// Computes the node adjacency graph network from block lot elements.
		/// </summary>
		/// <param name="blockLotElements">Block and lot element wrappers containing grading lines to be analyzed</param>
		/// <returns>GraphWrapper containing the computed adjacency network and topology</returns>
		public GraphWrapper ComputeNodeAdjacency(ref BlockLotElements blockLotElements)
		{
			_logger.LogOperation("ValidationService.ComputeNodeAdjacency", "Computing node adjacency graph network", new Dictionary<string, object>
			{
				["TotalLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0,
				["ValidLotLines"] = blockLotElements?.LotLines?.Item1?.Count(l => l.ObjectId.IsValid) ?? 0
			});

			// Cancellation is checked before, between and after the graph steps; every cancelled
			// path returns null, so callers must handle a null graph.
			if (ChecksCancellation.IsCancellationRequested())
			{
				return null; // Early exit if cancelled
			}

			// Create NodeAdjacencyHandler with block lot elements
			var nodeAdjacencyHandler = new NodeAdjacencyHandler(blockLotElements);
			// Handle only selects the action to run; ExecuteAction does the graph build, so the
			// two calls must stay in this order.
			nodeAdjacencyHandler.Handle(GraphActionType.ComputeNodeAdjacency);

			if (ChecksCancellation.IsCancellationRequested())
			{
				return null; // Early exit before execution
			}

			// Execute the action to build the graph network
			nodeAdjacencyHandler.ExecuteAction();

			// A cancel raised during the build discards the finished graph rather than returning
			// it.
			if (ChecksCancellation.IsCancellationRequested())
			{
				return null;
			}

			// Every value is null-guarded, so logging never throws when the handler produced no
			// graph.
			_logger.LogOperation("ValidationService.ComputeNodeAdjacency.Complete", "Node adjacency computation completed", new Dictionary<string, object>
			{
				["AdjacencyListCount"] = nodeAdjacencyHandler.GraphNetwork?.AdjacencyList?.Count ?? 0,
				["GraphTolerance"] = nodeAdjacencyHandler.GraphNetwork?.GlobalTolerance ?? 0.0,
				["CreatedNodeCount"] = nodeAdjacencyHandler.GraphNetwork?.NodeCreateCount ?? 0,
				["ReusedNodeCount"] = nodeAdjacencyHandler.GraphNetwork?.NodeReuseCount ?? 0,
				["ToleranceMergeCount"] = nodeAdjacencyHandler.GraphNetwork?.NodeToleranceMergeCount ?? 0
			});

			// Get the computed graph network
			return nodeAdjacencyHandler.GraphNetwork;
		}

		/// <summary>
		/// Highlights validation errors for grading feature lines
		/// </summary>
		public void HighlightErrors(ref BlockLotElementsStructure blockLotElements, ProcessType errorType, bool displayFlags, GradingFeatureLinesErrorHandler errorHandler)
		{
			// Highlighting is done entirely by the handler; blockLotElements goes through by ref
			// so the handler's changes reach the caller.
			errorHandler.HighlightErrorsByType(ref blockLotElements, displayFlags, errorType);
		}
	}
}
