/*
 * Defines the messages a video window service pushes back to its connected client.
 * IVideoWindowService names this interface as its callback contract, so the client implements
 * these methods and the service calls them over the same duplex session.
 */
using System.ServiceModel;

namespace EvlaNix
{
    public interface IVideoCallback
    {
        [OperationContract(IsOneWay = true)] void Captured(string uri);

        [OperationContract(IsOneWay = true)] void GetPlaylistCallBack();

        [OperationContract(IsOneWay = true)] void MediaClosed();

        [OperationContract(IsOneWay = true)] void MediaEnded();

        [OperationContract(IsOneWay = true)] void MediaOpend();

        [OperationContract(IsOneWay = true)] void NextCallback();

        [OperationContract(IsOneWay = true)] void PauseCallback();

        [OperationContract(IsOneWay = true)] void PlayCallback();

        [OperationContract(IsOneWay = true)] void PlaylistSelectedCallBack(string fullName);

        [OperationContract(IsOneWay = true)] void PrevCallback();

        [OperationContract(IsOneWay = true)] void ScreenChangeCallback();
        /// <summary>
        /// This is one-way, so the service sends the VideoStatus snapshot and carries on without
        /// waiting for the client to handle it.
        /// </summary>
        [OperationContract(IsOneWay = true)] void StatusChanged(VideoStatus status);

        [OperationContract(IsOneWay = true)] void StopCallback();
    }
}
