/*
 * Exposes one parameterless void action, AddFeatureLineLabelsAction, to callers.
 */
namespace LORDETEC.Civil3D.Common.Contracts
{
    public interface IHandleHighlightError
    {
        
        void AddFeatureLineLabelsAction();
    }
}
