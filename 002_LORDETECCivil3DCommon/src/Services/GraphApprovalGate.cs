using System;
using System.Threading;
using System.Windows.Threading;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using Core;

namespace LORDETEC.Civil3D.Common.Services
{
	/// <summary>
	/// Optional pause point between graph computation and undrivable-area drawing.
	/// Visualization is always streamed to the SPA; blocking approval runs only in DEBUG when the debugger is attached
	/// (or when an E2E request forces the next pause).
	/// </summary>
	public class GraphApprovalGate
	{
		private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
		private static readonly object _lock = new();
		private static GraphApprovalGate _active;
		private static int _forceNextApprovalForE2E;

		public static bool IsActive
		{
			get
			{
				lock (_lock)
				{
					return _active != null;
				}
			}
		}

		public static bool IsActiveForSession(string documentSessionId)
		{
			lock (_lock)
			{
				return _active?._originSession != null
					&& string.Equals(_active._originSession.Id, documentSessionId, StringComparison.Ordinal);
			}
		}

		internal static bool CanDrainInspectionOnCurrentThread()
		{
			lock (_lock)
			{
				return _active?._dispatcher != null && _active._dispatcher.CheckAccess();
			}
		}

		internal static bool CanInspectSession(CadDocumentSession session)
		{
			GraphApprovalGate active;
			lock (_lock)
			{
				active = _active;
			}

			if (active?._originSession == null
				|| !ReferenceEquals(active._originSession, session)
				|| !CadCommandGate.IsSessionCurrent(session))
			{
				return false;
			}

			string commandInProgress;
			string cmdNames;
			try
			{
				commandInProgress = session.Document.CommandInProgress?.Trim();
				cmdNames = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES") as string;
			}
			catch
			{
				return false;
			}

			var commands = (cmdNames ?? string.Empty)
				.Split([ '\'' ], StringSplitOptions.RemoveEmptyEntries);
			if (string.IsNullOrWhiteSpace(active._originCommand))
			{
				return commands.Length == 0 && string.IsNullOrWhiteSpace(commandInProgress);
			}

			return commands.Length == 1
				&& (string.IsNullOrWhiteSpace(commandInProgress) || string.Equals(
					commandInProgress,
					active._originCommand,
					StringComparison.OrdinalIgnoreCase))
				&& string.Equals(commands[0].Trim(), active._originCommand, StringComparison.OrdinalIgnoreCase);
		}

		private GraphApprovalResult _result = GraphApprovalResult.Cancelled;
		private CadDocumentSession _originSession;
		private string _originCommand;
		private Dispatcher _dispatcher;
		private DispatcherFrame _frame;
		private bool _completed;

		public static bool IsEnabled
		{
			get
			{
#if DEBUG
				return System.Diagnostics.Debugger.IsAttached;
#else
				return false;
#endif
			}
		}

		internal static void ForceNextApprovalForE2E()
		{
			Interlocked.Exchange(ref _forceNextApprovalForE2E, 1);
		}

		public GraphApprovalResult RequestApproval(GraphVisualizationData data)
		{
			var session = CadCommandGate.GetSession(DocumentManager.ActiveDocument);
			if (data != null)
			{
				data.DocumentSessionId = session?.Id;
			}

			var forceApproval = Interlocked.Exchange(ref _forceNextApprovalForE2E, 0) == 1;
			if (!forceApproval && !IsEnabled)
			{
				_logger.LogOperation("GraphApprovalGate.Skipped", "Graph approval skipped (debugger not attached or not a DEBUG build)");
				return GraphApprovalResult.Approved;
			}

			if (session == null)
			{
				return GraphApprovalResult.Cancelled;
			}

			lock (_lock)
			{
				if (_active != null)
				{
					_logger.LogOperation("GraphApprovalGate.RequestApproval", "Rejected nested graph approval request");
					return GraphApprovalResult.Cancelled;
				}

				_active = this;
				_originSession = session;
				_originCommand = GetCurrentCommand(session);
				_dispatcher = Dispatcher.CurrentDispatcher;
				_completed = false;
				_result = GraphApprovalResult.Cancelled;
			}

			try
			{
				_logger.LogOperation("GraphApprovalGate.RequestApproval", "Streaming computed graph for user approval", new System.Collections.Generic.Dictionary<string, object>
				{
					["Stage"] = data?.Stage,
					["LineWorkType"] = data?.LineWorkType,
					["NodeCount"] = data?.Nodes?.Count ?? 0,
					["EdgeCount"] = data?.Edges?.Count ?? 0,
					["CloseHangCount"] = data?.CloseHangs?.Count ?? 0,
					["NodeErrorCount"] = data?.NodeErrorCount ?? 0,
					["OverhangCount"] = data?.OverhangCount ?? 0,
					["UnderhangCount"] = data?.UnderhangCount ?? 0,
					["OverlapCount"] = data?.OverlapCount ?? 0
				});

				WebSocketServerManager.Server?.SendProgress(WebSocketTask.GraphComputed.Name, null, new System.Collections.Generic.Dictionary<string, object>
				{
					["graph"] = data
				});

				DocumentActivationManager.Enable();

				_frame = new DispatcherFrame();
				Dispatcher.PushFrame(_frame);
				return _result == GraphApprovalResult.Approved && CadCommandGate.IsSessionCurrent(_originSession)
					? GraphApprovalResult.Approved
					: GraphApprovalResult.Cancelled;
			}
			finally
			{
				lock (_lock)
				{
					if (ReferenceEquals(_active, this))
					{
						_active = null;
					}

					_originSession = null;
					_originCommand = null;
				}

				_frame = null;
				_dispatcher = null;
				CadCommandGate.OnGraphApprovalCompleted();
			}
		}

		public static bool Complete(string documentSessionId, bool approved)
		{
			GraphApprovalGate active;
			lock (_lock)
			{
				active = _active;
			}

			if (active?._originSession == null
				|| !string.Equals(active._originSession.Id, documentSessionId, StringComparison.Ordinal))
			{
				return false;
			}

			active.CompleteInternal(approved);
			return true;
		}

		internal static void CancelIfOriginChanged(CadDocumentSession currentSession)
		{
			GraphApprovalGate active;
			lock (_lock)
			{
				active = _active;
			}

			if (active?._originSession != null && !ReferenceEquals(active._originSession, currentSession))
			{
				active.CompleteInternal(false);
			}
		}

		internal static void CancelForSession(CadDocumentSession session)
		{
			GraphApprovalGate active;
			lock (_lock)
			{
				active = _active;
			}

			if (active?._originSession != null && ReferenceEquals(active._originSession, session))
			{
				active.CompleteInternal(false);
			}
		}

		internal static void CancelActive()
		{
			GraphApprovalGate active;
			lock (_lock)
			{
				active = _active;
			}

			active?.CompleteInternal(false);
		}

		private void CompleteInternal(bool approved)
		{
			if (_dispatcher != null && !_dispatcher.CheckAccess())
			{
				_dispatcher.BeginInvoke(new Action(() => CompleteInternal(approved)));
				return;
			}

			if (_completed)
				return;

			_completed = true;
			_result = approved ? GraphApprovalResult.Approved : GraphApprovalResult.Cancelled;
			if (_frame != null)
			{
				_frame.Continue = false;
			}
			_logger.LogOperation("GraphApprovalGate.Complete", approved ? "User approved graph" : "User cancelled at graph approval");
		}

		private static string GetCurrentCommand(CadDocumentSession session)
		{
			var commandInProgress = session?.Document?.CommandInProgress?.Trim();
			if (!string.IsNullOrWhiteSpace(commandInProgress))
			{
				return commandInProgress;
			}

			try
			{
				var cmdNames = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES") as string;
				var commands = (cmdNames ?? string.Empty)
					.Split(new[] { '\'' }, StringSplitOptions.RemoveEmptyEntries);
				return commands.Length == 1 ? commands[0].Trim() : null;
			}
			catch
			{
				return null;
			}
		}
	}
}
