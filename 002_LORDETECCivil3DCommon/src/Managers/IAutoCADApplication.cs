/*
 * One method, Quit, makes up the whole of this host-application contract.
 */
namespace LORDETEC.Civil3D.Common.Managers
{
    public interface IAutoCADApplication
    {
        void Quit();
    }
}
