/*
 * Carries the outcome of validating a grading command: whether it may proceed, whether the JSON
 * exists, flags for invalid 2D and 3D attributes, an error title and message, a hold-up modal and
 * the pre file check gate decision.
 */
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Commands.Production
{
    public class GradingCommandValidationResult
    {
        public bool IsValid { get; set; }
        public bool JsonExists { get; set; }
        public bool HasInvalid2DAttributes { get; set; }
        public bool HasInvalid3DAttributes { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorTitle { get; set; }
        public Modal HoldUpModal { get; set; }

        /// <summary>Outcome of the pre file check gate.</summary>
        public PreFileCheckGateDecision PreFileCheckDecision { get; set; }
    }
}
