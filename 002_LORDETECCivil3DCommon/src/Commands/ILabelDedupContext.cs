namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// The state one labelling run shares between its label calls so that no point is labelled
    /// twice. Each surface gateway hands out its own kind (see CreateDedupContext) and reads only
    /// that kind back; the interface itself carries nothing.
    /// </summary>
    public interface ILabelDedupContext
    {
    }
}
