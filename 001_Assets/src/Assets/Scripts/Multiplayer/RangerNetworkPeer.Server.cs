using Unity.Netcode;
using UnityEngine;

namespace NomadGame.Multiplayer
{
    public sealed partial class RangerNetworkPeer
    {
        // The owner's published flight: taken only when valid, newer than the last accepted one, not sooner than the
        // server allows and, after a reset, only once the owner stands again at the pose the server gave it.
        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable, RequireOwnership = true)]
        private void PublishRpc(RangerFlightState state)
        {
            // Server time, not the sender's clock, gates the rate: at most one state is accepted
            // per 25 ms.
            double now = NetworkManager.ServerTime.Time;
            if (!state.Valid || state.Sequence <= lastAccepted || now < nextAccepted) return;
            if (resetPending)
            {
                // 4 is a squared distance, so the owner must be within 2 units of the reset pose.
                if ((RangerTrainingGround.Absolute(state) - RangerTrainingGround.Absolute(resetPose)).sqrMagnitude > 4f) return;
                resetPending = false;
            }
            lastAccepted = state.Sequence;
            nextAccepted = now + 0.025d;
            State.Value = state;
        }
    }
}
