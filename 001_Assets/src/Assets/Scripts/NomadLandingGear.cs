/*
 * Simulates retractable landing legs. Step measures the ground under each leg, either by raycast
 * or from the planet sphere, and averages clearance, normal and contact point. It then decides
 * whether the legs should be up, advances Retraction over a 5-second cycle, syncs the movement
 * audio, poses every leg and counts the legs in contact. Legs with a damper barrel use the
 * PoseLG01 rig and marker lights; the others pitch an upper arm and rocker and align a hydraulic
 * cylinder. RetractForSpace, DeployForBase and SetRemoteRetraction snap the state directly, while
 * Indicator and ReadyToPark report it.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NomadGame {
    public sealed class NomadLandingGear : MonoBehaviour {
        /// <summary>
        /// The non-serialized fields are runtime state written by Sample, Step and UpdateMarkers.
        /// </summary>
        [Serializable] public class Leg {
            public Transform mount,upper,rocker,shoe,cylinder,ram,damperBarrel,damperPiston;
            public MeshRenderer markers;
            public Light markerLight;
            [NonSerialized] public MaterialPropertyBlock markerProperties;
            [NonSerialized] public Color[] markerColors;
            [NonSerialized] public float markerLevel;
            public BoxCollider sole;
            /// <summary>
            /// `gap` is the distance from the leg's neutral sole point down to the surface along
            /// the ship's up axis, negative when the sole is below the surface; `preload` eases
            /// between 0 and 1.
            /// </summary>
            [NonSerialized] public float gap,preload;
            [NonSerialized] public bool supported;
            [NonSerialized] public Collider support;
            [NonSerialized] public Vector3 normal;
        }
        public Leg[] legs;
        public AudioSource movementAudio;
        bool wantUp;
        /// <summary>
        /// Null means automatic control; a value keeps the legs in that direction unless Step
        /// forces them down.
        /// </summary>
        bool? manualUp;
        /// <summary>
        /// The sign of the last Retraction change (-1, 0 or 1) that the audio reflects.
        /// </summary>
        int audioDirection;
        const float CycleSeconds=5f;
        const float SoleDepth=0.31f;
        public float Retraction { get; private set; }
        public int ContactCount { get; private set; }
        public float GroundClearance { get; private set; }
        public Vector3 GroundNormal { get; private set; }
        public Vector3 GroundPoint { get; private set; }
        public bool SurfaceMeasured { get; private set; }
        public bool DownLocked => Retraction<=.0001f;
        public float Wheelbase { get; private set; }     // ship forward-to-aft, fixed by geometry
        /// <summary>
        /// Parking needs the legs locked down, every leg in contact and every leg measured.
        /// </summary>
        public bool ReadyToPark=>DownLocked&&ContactCount==legs.Length&&SurfaceMeasured;
        /// <summary>
        /// Reports fully retracted at .9999 or more, then moving up or down by `wantUp`, then down
        /// but not ready, and otherwise the contact count over the leg count.
        /// </summary>
        public string Indicator=>!DownLocked?(Retraction>=.9999f?"RETRAS":
            wantUp?"SE RETRAGE":"COBOARĂ"):!ReadyToPark?"COBORÂT":
            $"SPRIJIN {ContactCount}/{legs.Length}";
        /// <summary>
        /// Snaps the legs fully up, drops any manual override, stops the audio and clears each
        /// leg's contact state.
        /// </summary>
        public void RetractForSpace() {
            wantUp=true; manualUp=null; Retraction=1;
            ContactCount=0;
            SurfaceMeasured=false;
            audioDirection=0;
            if(movementAudio) movementAudio.Stop();
            foreach(var leg in legs) {
                leg.supported=false;leg.support=null;leg.preload=0;Pose(leg,0);
            }
        }
        /// <summary>
        /// Snaps the legs down and stores a manual down, so Step will not raise them automatically
        /// at height.
        /// </summary>
        public void DeployForBase() {
            wantUp=false;manualUp=false;Retraction=0;
            ContactCount=0;
            SurfaceMeasured=false;
            audioDirection=0;
            if(movementAudio) movementAudio.Stop();
            foreach(var leg in legs) {
                leg.supported=false;leg.support=null;leg.preload=0;Pose(leg,0);
            }
        }
        /// <summary>
        /// Clamps the value, derives the direction from whether it is past .5 and stores that as a
        /// manual override; the contact count and audio are left alone.
        /// </summary>
        public void SetRemoteRetraction(float value) {
            Retraction=Mathf.Clamp01(value);
            wantUp=Retraction>.5f;
            manualUp=wantUp;
            foreach(var leg in legs) {
                leg.supported=false;leg.support=null;leg.preload=0;Pose(leg,0);
            }
        }
        /// <summary>
        /// Estimates clearance after rotating the ship by `rotationChange` about `pivot`: the
        /// average rise of the neutral sole points along `normal` is added to the last measured
        /// clearance projected by the cosine of up·normal; e.g. two legs rising .2 and -.1 add .05.
        /// </summary>
        public float ClearanceAfterRotation(Vector3 pivot,Quaternion rotationChange,Vector3 normal) {
            float rise=0;
            foreach(var leg in legs) {
                Vector3 offset=leg.mount.TransformPoint(neutralSole)-pivot;
                rise+=Vector3.Dot(rotationChange*offset-offset,normal);
            }
            return GroundClearance*Vector3.Dot(transform.up,normal)+rise/legs.Length;
        }
        public bool ToggleManual(NomadShipPhysics flight) {
            bool up=!wantUp;
            // Raising is refused while kinematic, landing or within 5 m of ground; lowering is
            // always accepted.
            if(up && (flight.Body.isKinematic||flight.Landing||GroundClearance<5)) return false;
            manualUp=up;wantUp=up;return true;
        }
        /// <summary>
        /// A reused 24-entry buffer that Sample fills for each leg.
        /// </summary>
        readonly RaycastHit[] hits=new RaycastHit[24];
        public void Step(NomadShipPhysics flight,NomadUniverse.Environment environment,float dt) {
            // Computed once, as the forward-to-aft spread of the neutral sole points in ship
            // space; it stays 0 with a single leg.
            if(Wheelbase<=0&&legs.Length>1) {
                float forward=float.NegativeInfinity,aft=float.PositiveInfinity;
                foreach(var leg in legs) {
                    float z=transform.InverseTransformPoint(
                        leg.mount.TransformPoint(neutralSole)).z;
                    forward=Mathf.Max(forward,z);aft=Mathf.Min(aft,z);
                }
                Wheelbase=forward-aft;
            }
            Vector3 up=transform.up;GroundNormal=Vector3.zero;GroundPoint=Vector3.zero;GroundClearance=0;
            int reading=0;
            foreach(var leg in legs) {
                Vector3 point=leg.mount.TransformPoint(neutralSole);
                // Legs without a reading are skipped, so the averages cover only measured legs.
                if(!Sample(leg,point,up,environment)) continue;
                GroundNormal+=leg.normal;GroundPoint+=point-up*leg.gap;
                GroundClearance+=leg.gap;reading++;
            }
            SurfaceMeasured=reading==legs.Length && reading>0;
            // When any leg is unmeasured, clearance falls back to the environment altitude even if
            // some legs hit.
            GroundNormal=reading>0?GroundNormal.normalized:environment.up;
            if(reading>0) GroundPoint/=reading;
            GroundClearance=SurfaceMeasured?GroundClearance/reading:environment.altitude;

            float descent=Mathf.Max(0,-Vector3.Dot(flight.Body.linearVelocity,environment.up));
            // Grows 5 m per m/s of descent within 4.5 to 30 m, e.g. descending at 3 m/s gives 19.5
            // m.
            float deployHeight=Mathf.Clamp(4.5f+descent*5,4.5f,30);
            // Near the ground, while kinematic, or while landing below 22 m, the legs are forced
            // down and the manual override is cleared.
            if(flight.Body.isKinematic||GroundClearance<deployHeight ||
                    (flight.Landing && GroundClearance<22)) {
                wantUp=false;
                manualUp=null;
            } else if(manualUp.HasValue) wantUp=manualUp.Value;
            else if(GroundClearance>Mathf.Max(9,deployHeight+3)) wantUp=true;
            float previousRetraction=Retraction;
            Retraction=Mathf.MoveTowards(Retraction,wantUp?1:0,dt/CycleSeconds);
            SyncMovementAudio(previousRetraction);
            ContactCount=0;
            foreach(var leg in legs) {
                // A leg is pressed when it is touching and the ship is landing, kinematic or
                // pushing down; preload then reaches 1 in about .7 s.
                bool pressed=DownLocked && leg.supported && leg.gap<.11f &&
                    (flight.Landing || flight.Body.isKinematic || flight.verticalInput<0);
                leg.preload=Mathf.MoveTowards(leg.preload,pressed?1:0,dt*1.4f);
                float kneel=leg.damperBarrel?flight.BoardingDrop:0;
                Pose(leg,kneel);
                // A contact counts when the gap lies between -.13 minus the kneel and .09.
                if(DownLocked&&leg.supported&&leg.gap>=-.13f-kneel && leg.gap<=.09f) ContactCount++;
            }
        }
        /// <summary>
        /// Acts only when the motion direction changes and starts the clip at the matching point,
        /// e.g. extending from a retraction of .3 starts 70% into the samples.
        /// </summary>
        void SyncMovementAudio(float previousRetraction) {
            if(!movementAudio || !movementAudio.clip) return;
            int direction=Retraction.CompareTo(previousRetraction);
            if(direction==audioDirection) return;
            audioDirection=direction;
            if(direction==0) {
                movementAudio.Stop();return;
            }
            float portion=direction>0?previousRetraction:1-previousRetraction;
            movementAudio.timeSamples=Mathf.RoundToInt(portion*
                (movementAudio.clip.samples-1));
            movementAudio.Play();
        }
        void OnDisable() {
            audioDirection=0;if(movementAudio) movementAudio.Stop();
        }
        bool Sample(Leg leg,Vector3 point,Vector3 up,NomadUniverse.Environment environment) {
            // The ray starts .85 above the sole point and reaches 24 units on all layers, ignoring
            // triggers, so the gap is the hit distance minus .85.
            int count=gameObject.scene.GetPhysicsScene().Raycast(point+up*.85f,-up,hits,24,
                ~0,QueryTriggerInteraction.Ignore);
            float best=Mathf.Infinity;leg.supported=false;leg.support=null;
            // Nearest hit wins; the ship's own colliders and steep faces are skipped.
            for(int i=0;i<count;i++) {
                var hit=hits[i];
                // Skips farther hits, the ship's own colliders and faces steeper than about 57°
                // from up.
                if(hit.distance>=best||hit.transform.IsChildOf(transform)||
                        Vector3.Dot(hit.normal,up)<.55f) continue;
                best=hit.distance;leg.gap=best-.85f;leg.normal=hit.normal;
                leg.supported=true;leg.support=hit.collider;
            }
            // Falls back to the planet sphere only on a landable planet below 23 m altitude.
            if(!leg.supported && environment.planet!=null && environment.planet.landable
                    && environment.altitude<23) {
                // Without a physics hit, fall back to the planet's spherical surface.
                Vector3 radial=point-environment.planet.body.position;
                leg.normal=radial.normalized;
                if(Vector3.Dot(leg.normal,up)>.55f) {
                    // Divides the height above the radius by the cosine to get the distance along
                    // the ship's up axis; `support` stays null here.
                    leg.gap=(radial.magnitude-environment.planet.radius)/Vector3.Dot(leg.normal,up);
                    leg.supported=true;
                }
            }
            return leg.supported;
        }
        static readonly Vector3 knee=new Vector3(0,-0.79f,0.65f);
        static readonly Vector3 ankle=new Vector3(0,-0.62f,0.47f);
        static readonly Vector3 basePin=new Vector3(0,0.27f,1.65f);
        static readonly Vector3 rodPin=new Vector3(0,-0.67f,0.42f);
        /// <summary>
        /// Works out to (0,-1.72,1.12) in mount space, the reference point for sampling, wheelbase
        /// and rotation clearance.
        /// </summary>
        static readonly Vector3 neutralSole=knee+ankle+Vector3.down*SoleDepth;
        void Pose(Leg leg,float kneel) {
            float travel=Mathf.SmoothStep(0,1,Retraction);
            float target=Mathf.Lerp(-.084f,-.006f,leg.preload);
            // Ground contact lifts the leg by -gap, from no less than the preload target up to
            // .118 plus the kneel, e.g. a gap of -.05 gives .05, and a gap of .2 clamps to the
            // target.
            float displacement=leg.supported?Mathf.Clamp(-leg.gap,target,.118f+kneel):target;
            Quaternion sole=leg.mount.rotation;
            // Near contact, the sole tilts toward the ground normal by at most 8° on damper rigs
            // and 12° on the others.
            if(DownLocked&&leg.supported&&leg.gap<.15f&&leg.gap>-.15f-kneel)
                sole=Quaternion.RotateTowards(Quaternion.identity,
                    Quaternion.FromToRotation(leg.mount.up,leg.normal),leg.damperBarrel?8:12)*sole;
            leg.sole.enabled=DownLocked;
            if(leg.damperBarrel) {
                PoseLG01(leg,travel,displacement,sole);
                UpdateMarkers(leg,travel);
                return;
            }
            // Pitches the rocker by the angle change of the ankle vector when its height shifts by
            // the displacement, fading to zero as the leg retracts.
            float rockerPitch=(Mathf.Asin((ankle.y+displacement)/ankle.magnitude)-
                Mathf.Asin(ankle.y/ankle.magnitude))*Mathf.Rad2Deg;
            rockerPitch*=1-travel;
            leg.upper.localRotation=Quaternion.Euler(-42*travel,0,0);
            leg.rocker.localRotation=Quaternion.Euler(-20*travel-rockerPitch,0,0);
            leg.shoe.rotation=sole;
            // The cylinder and ram face each other, rolled about the mount's right axis.
            Vector3 axis=(leg.ram.position-leg.cylinder.position).normalized;
            Vector3 right=leg.mount.right;
            leg.cylinder.rotation=Quaternion.LookRotation(
                axis,Vector3.Cross(axis,right));
            leg.ram.rotation=Quaternion.LookRotation(
                -axis,Vector3.Cross(-axis,right));
        }
        /// <summary>
        /// Captures the original emission colours once, then dims the markers to 12% over the last
        /// fifth of travel with a chase pattern, writing only when the level changes.
        /// </summary>
        static void UpdateMarkers(Leg leg,float travel) {
            if(!leg.markers) return;
            int emission=Shader.PropertyToID("_EmissionColor");
            if(leg.markerProperties==null) {
                leg.markerProperties=new MaterialPropertyBlock();
                leg.markerColors=Array.ConvertAll(leg.markers.sharedMaterials,
                    m=>m.GetColor(emission));
                leg.markerLevel=-1;
            }
            // Three sin² dips over the full travel, ranging the chase from .48 to 1.
            float chase=1-.52f*Mathf.Pow(Mathf.Sin(travel*Mathf.PI*3),2);
            float level=Mathf.Lerp(1,.12f,
                Mathf.SmoothStep(0,1,Mathf.InverseLerp(.8f,1,travel)))*chase;
            if(Mathf.Approximately(leg.markerLevel,level)) return;
            leg.markerLevel=level;
            for(int i=0;i<leg.markerColors.Length;i++) {
                // Each sub-material has its own property block index.
                leg.markers.GetPropertyBlock(leg.markerProperties,i);
                leg.markerProperties.SetColor(emission,leg.markerColors[i]*level);
                leg.markers.SetPropertyBlock(leg.markerProperties,i);
            }
            if(leg.markerLight) leg.markerLight.intensity=.85f*level;
        }
        /// <summary>
        /// Swings the upper arm from 121.6° to 181.5° and moves the ankle between the extended
        /// point, lowered by the displacement, and the stowed point; the rocker and ram aim along
        /// that line and the damper pair faces each other.
        /// </summary>
        public static void PoseLG01(Leg leg,float travel,float displacement,Quaternion soleRotation) {
            leg.upper.localRotation=Quaternion.Euler(Mathf.Lerp(121.6f,181.5f,travel),0,0);
            Vector3 localAnkle=Vector3.Lerp(
                new Vector3(0,-1.41f+displacement,1.12f),new Vector3(0,.035f,1.09f),travel);
            Vector3 ankle=leg.mount.TransformPoint(localAnkle);
            Vector3 axis=(ankle-leg.rocker.position).normalized;
            Vector3 right=leg.mount.right;
            leg.rocker.rotation=Quaternion.LookRotation(axis,Vector3.Cross(axis,right));
            leg.shoe.SetPositionAndRotation(ankle,soleRotation);
            leg.ram.rotation=Quaternion.LookRotation(-axis,Vector3.Cross(-axis,right));
            Vector3 cylinderAxis=(leg.damperPiston.position-leg.damperBarrel.position).normalized;
            leg.damperBarrel.rotation=Quaternion.LookRotation(cylinderAxis,
                Vector3.Cross(cylinderAxis,right));
            leg.damperPiston.rotation=Quaternion.LookRotation(-cylinderAxis,
                Vector3.Cross(-cylinderAxis,right));
        }
        /// <summary>
        /// Places the rig pivots at the same constants that define the neutral sole point.
        /// </summary>
        public static void SetPivots(Leg leg) {
            leg.rocker.localPosition=knee;
            leg.shoe.localPosition=ankle;
            leg.cylinder.localPosition=basePin;
            leg.ram.localPosition=rodPin;
        }
    }
}
