/*
 * Stores one serialized landing-leg joint set on a GameObject; it has no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace NomadGame {
    public sealed class NomadLandingCartridge : MonoBehaviour {
        public NomadLandingGear.Leg joints = new NomadLandingGear.Leg();
    }
}
