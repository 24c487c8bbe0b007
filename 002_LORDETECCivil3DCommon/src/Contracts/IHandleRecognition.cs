/*
 * Takes a BlockLotElements set in one void call, HandleLayersRecognition.
 */
namespace LORDETEC.Civil3D.Common.Contracts
{
    internal interface IHandleRecognition
    {
        void HandleLayersRecognition(BlockLotElements blockLotElements);
    }
}
