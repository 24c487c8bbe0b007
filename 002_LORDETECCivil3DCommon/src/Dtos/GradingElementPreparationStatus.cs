/*
 * Records one grading element's preparation status as a COM-visible property bag: the line and
 * issue it concerns, whether it is resolved, and how a command run against it ended.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Contracts;
using System;
using System.Runtime.InteropServices;

namespace LORDETEC.Civil3D.Common.Dtos
{
	/// <summary>
	/// With ClassInterfaceType.None no class interface is generated, so COM clients reach these
	/// members only through IGradingElementPreparationStatus.
	/// </summary>
	[Guid("DF83FE9C-BD3A-473F-9AF9-45C8A2F37990")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class GradingElementPreparationStatus : IGradingElementPreparationStatus
	{
		public string LineId { get; set; }
		public string LotLineIssueType { get; set; }
		public string IssueId { get; set; }
		public string Description { get; set; }
		public string Content { get; set; }
		public bool Resolved { get; set; } = false;
		public string FlagId { get; set; }
		public string OtherLineId { get; set; }
		public string CommandStatus { get; set; } = "None";
		public bool CommandSuccess { get; set; }
		public string CommandErrorMessage { get; set; }
		public double Distance { get; set; }
		public GradingErrorType? GradingErrorType { get; set; }
	}

}
