/*
 * Drives the ship's engine, re-entry, sky and music effects each frame from the flight state on
 * `game`. Update takes `game.flight` and first calls UpdateThrusters, which turns each thruster's
 * power into flame shader values, light intensity, jet transforms and particle rates. Update then
 * samples the universe environment to ease `Heat` and applies it to re-entry particles, lighting,
 * fog, ambient colours and the music choice. OnGUI draws a warning frame from `Heat`. The arrays
 * `exhaust`, `cores`, `sparks`, `game.jets` and `game.thrusters` are indexed together by thruster
 * index.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace NomadGame {
    public sealed class NomadFlightEffects : MonoBehaviour {
        public NomadPlayground game;
        public ParticleSystem[] exhaust;
        public ParticleSystem[] cores;
        public ParticleSystem[] sparks;
        public Light[] engineLights;
        public Renderer[] engineThroats;
        public MeshRenderer[] maneuverThroats;
        public NomadLighting lighting;
        public ParticleSystem reentry;
        public Light reentryLight;
        public AudioSource music;
        public AudioClip exploration,alert,aftermath;
        /// <summary>
        /// The clip the music crossfades toward; it replaces `music.clip` only once the volume has
        /// faded nearly to zero.
        /// </summary>
        AudioClip desiredClip;
        /// <summary>
        /// Created lazily and shared by the engine throat emission and the maneuver glow.
        /// </summary>
        MaterialPropertyBlock throatProperties;
        MaterialPropertyBlock flameProperties;
        Renderer[] flameRenderers;
        NomadEngineGlow[] nozzleGlow;
        /// <summary>
        /// The `game.jets` array the per-jet caches were built for, compared by reference, so
        /// assigning a new array triggers a rebuild but editing the old one in place does not.
        /// </summary>
        Transform[] boundJets;
        /// <summary>
        /// A zero x component marks a jet with no maneuver throat.
        /// </summary>
        Vector2[] maneuverRadii;
        /// <summary>
        /// Eased toward its target so the main engines ramp up instead of snapping.
        /// </summary>
        float mainPlumeOutput;
        public float Heat { get; private set; }
        void OnEnable() {
            // Clearing these forces UpdateThrusters to rebuild its caches and recreate the
            // property block after re-enabling.
            boundJets=null;
            flameProperties=null;
            if(Application.isPlaying&&!GetComponent<NomadSpaceMotion>())
                gameObject.AddComponent<NomadSpaceMotion>();
        }
        void UpdateThrusters(NomadShipPhysics flight) {
            // Rebuilds the per-jet renderer, glow and maneuver-radius caches whenever the jet
            // array changes.
            if(boundJets!=game.jets||flameRenderers==null) {
                boundJets=game.jets;
                flameRenderers=new Renderer[game.jets.Length];
                nozzleGlow=new NomadEngineGlow[game.jets.Length];
                maneuverRadii=new Vector2[game.jets.Length];
                for(int i=0;i<flameRenderers.Length;i++) {
                    flameRenderers[i]=game.jets[i].GetComponent<Renderer>();
                    nozzleGlow[i]=game.thrusters[i].GetComponentInParent<NomadEngineGlow>();
                    if(nozzleGlow[i]) nozzleGlow[i].FitExhaust(exhaust[i],cores[i],sparks[i]);
                    if(maneuverThroats!=null&&i<maneuverThroats.Length&&maneuverThroats[i]) {
                        var throat=maneuverThroats[i];
                        // The matrix maps throat-local space into thruster-local space; summing
                        // absolute row entries times the mesh extents gives the throat's half-size
                        // along the thruster's x and y, e.g. an unrotated throat scaled by 2 with
                        // extents (.1,.1,.05) yields radii (.2,.2).
                        Vector3 extents=throat.GetComponent<MeshFilter>().sharedMesh.bounds.extents;
                        Matrix4x4 matrix=game.thrusters[i].worldToLocalMatrix*throat.localToWorldMatrix;
                        var radii=new Vector2(
                            Mathf.Abs(matrix.m00)*extents.x+Mathf.Abs(matrix.m01)*extents.y+Mathf.Abs(matrix.m02)*extents.z,
                            Mathf.Abs(matrix.m10)*extents.x+Mathf.Abs(matrix.m11)*extents.y+Mathf.Abs(matrix.m12)*extents.z);
                        maneuverRadii[i]=radii;
                        FitManeuverStream(exhaust[i],radii);
                        // The core stream fills 55% of the outer exhaust ellipse.
                        FitManeuverStream(cores[i],radii*0.55f);
                    }
                }
            }
            if(flameProperties==null) flameProperties=new MaterialPropertyBlock();
            // The main engines target .9 when boosting and .36 otherwise, and 0 when unpiloted,
            // without a body or kinematic.
            float mainTarget=flight.Piloted&&flight.Body&&!flight.Body.isKinematic?
                (flight.Boosting?0.9f:0.36f):0;
            // At 2.4 per second, a rise from 0 to .9 takes .375 s.
            mainPlumeOutput=Mathf.MoveTowards(mainPlumeOutput,mainTarget,Time.deltaTime*2.4f);
            for(int i=0;i<exhaust.Length;i++) {
                // A missing power entry counts as 0, and the value is scaled by available power
                // and zeroed while the body is kinematic.
                float p=flight.power!=null&&i<flight.power.Length?flight.power[i]:0;
                p=flight.Body&&!flight.Body.isKinematic?Mathf.Clamp01(p*flight.availablePower):0;
                // The thruster's role comes from its name prefix and selects the multipliers used
                // below.
                bool isMain=game.thrusters[i].name.StartsWith("MAIN"),isLift=game.thrusters[i].name.StartsWith("LIFT");
                // Gives a flicker of about .94 to 1; the i*3.7 offset keeps the jets out of step.
                float flicker=.94f+.06f*Mathf.PerlinNoise(Time.time*19,i*3.7f);
                NomadEngineGlow nozzle=nozzleGlow[i];
                if(isMain) {
                    // Main engines ignore their own power entry and follow the eased plume
                    // instead.
                    p=mainPlumeOutput*Mathf.Clamp01(flight.availablePower);
                } else if(nozzle) {
                    bool commanded=flight.thrustInput>0||flight.Landing||flight.brake||flight.PhotoCruise;
                    p=nozzle.PlumeOutput(p,commanded);
                }
                // A property block sets these per renderer without instancing the material.
                flameProperties.SetFloat("_Power",p*flicker);
                flameProperties.SetFloat("_Seed",i*.71f);
                flameRenderers[i].SetPropertyBlock(flameProperties);
                if(engineLights!=null&&i<engineLights.Length&&engineLights[i])
                    engineLights[i].intensity=p*flicker*(isMain?5:isLift?3:.3f);
                // Jets with an engine-glow component hand their exhaust to it; the else branch
                // sizes the jet and particles directly.
                if(nozzle) {
                    nozzle.SetPower(p*flicker);
                    nozzle.DriveExhaust(p,flight.Density,game.jets[i],
                        exhaust[i],cores[i],sparks[i]);
                } else {
                Transform jet=game.jets[i];
                Vector3 scale=game.thrusters[i].lossyScale;
                bool maneuver=maneuverRadii[i].x>0;
                float radius=isMain?.7f:isLift?.56f:.22f;
                if(game.nozzleRadii!=null&&i<game.nozzleRadii.Length&&game.nozzleRadii[i]>0)
                    radius=game.nozzleRadii[i]*.84f;
                float length;
                // Keep 12 cm of meshed plume outside the nozzle, regardless
                // of engine size.
                length=isMain?5:isLift?3:1.1f;
                // Dividing by the lossy scale keeps the offset at .12 world units, e.g. a parent z
                // scale of .5 gives a local offset of .24.
                jet.localPosition=Vector3.forward*(.12f/Mathf.Abs(scale.z));
                // The width is in world units, and the length is at least .01, so a main engine at
                // p=.5 gets a 2.5 m plume.
                jet.localScale=new Vector3(radius/Mathf.Abs(scale.x),
                    radius/Mathf.Abs(scale.y),
                    Mathf.Max(.01f,p*length)/Mathf.Abs(scale.z));
                // Maneuver jets override the sizing above: they sit centred on the throat, span
                // its ellipse diameter and reach .08 + 1.65*p in length.
                if(maneuver) {
                    var radii=maneuverRadii[i];
                    jet.localPosition=Vector3.zero;
                    jet.localScale=new Vector3(radii.x*2,radii.y*2,.08f+p*1.65f);
                    if(throatProperties==null) throatProperties=new MaterialPropertyBlock();
                    NomadEngineGlow.SetManeuverGlow(maneuverThroats[i],p*flicker,
                        throatProperties);
                }
                // Near-idle jets are hidden.
                jet.gameObject.SetActive(p>.01f);
                var emission=exhaust[i].emission;
                emission.rateOverTime=p*(isMain?800:isLift?650:150);
                var main=exhaust[i].main;
                main.startSpeed=(isMain?8+p*20:isLift?5+p*12:2+p*7)*flicker;
                main.startLifetime=isMain?.12f+p*.16f:isLift?.09f+p*.13f:.055f+p*.075f;
                if(cores!=null&&i<cores.Length&&cores[i]) {
                    var coreEmission=cores[i].emission;
                    coreEmission.rateOverTime=p*(isMain?500:isLift?450:120);
                    var coreMain=cores[i].main;
                    coreMain.startSpeed=isMain?7+p*12:3+p*8;
                    coreMain.startLifetime=isMain?.08f+p*.07f:.04f+p*.055f;
                }
                if(sparks!=null&&i<sparks.Length&&sparks[i]) {
                    var sparkEmission=sparks[i].emission;
                    // Sparks reach full rate at a density of 1/3 or more, vanish in vacuum and are
                    // never emitted by maneuver thrusters.
                    sparkEmission.rateOverTime=p*(isMain?32:isLift?18:0)*Mathf.Clamp01(flight.Density*3);
                }
                if(engineThroats!=null&&i<engineThroats.Length&&engineThroats[i]) {
                    if(throatProperties==null) throatProperties=new MaterialPropertyBlock();
                    throatProperties.SetColor("_EmissionColor",new Color(.15f,.55f,1)*p*3);
                    engineThroats[i].SetPropertyBlock(throatProperties);
                }
                }
            }
        }
        /// <summary>
        /// A unit radius scaled by the throat radii makes the emitter match the throat ellipse,
        /// with a narrow 3° cone and small particles.
        /// </summary>
        static void FitManeuverStream(ParticleSystem stream,Vector2 radii) {
            var shape=stream.shape;
            shape.radius=1;
            shape.scale=new Vector3(radii.x,radii.y,1);
            shape.angle=3;
            var main=stream.main;
            main.startSize=new ParticleSystem.MinMaxCurve(.032f,.085f);
        }
        void Update() {
            if(!game||!game.flight) return;
            NomadShipPhysics flight=game.flight;
            UpdateThrusters(flight);
            // Samples at the ship while piloting, otherwise at the player.
            NomadUniverse.Environment env=NomadUniverse.Instance.Sample(
                game.Piloting?game.ship.position:game.player.transform.position);
            // Grows with density times speed cubed, e.g. density 1 at speed 50 gives 125000/350000
            // ≈ .36, and is 0 when not piloting; at .7 per second Heat needs about 1.4 s to go
            // from 0 to 1.
            float target=game.Piloting?Mathf.Clamp01(env.density*Mathf.Pow(flight.Speed,3)/350000):0;
            Heat=Mathf.MoveTowards(Heat,target,Time.deltaTime*.7f);
            if(reentry) {
                var em=reentry.emission;
                em.rateOverTime=Heat*700;
                // canopy trail opposite its own motion; world space avoids stale transform math
                var vel=reentry.velocityOverLifetime;
                vel.enabled=true;
                vel.space=ParticleSystemSimulationSpace.World;
                // Particles drift against the ship's velocity at 35% of its speed.
                Vector3 drag=flight.Body?-flight.Body.linearVelocity*.35f:Vector3.zero;
                vel.x=drag.x; vel.y=drag.y; vel.z=drag.z;
            }
            if(reentryLight) reentryLight.intensity=Heat*5;
            Color sky=env.planet!=null?env.planet.skyColor:new Color(.2f,.3f,.5f);
            float night=lighting?lighting.NightBlend:0;
            sky=Color.Lerp(sky,new Color(.008f,.014f,.035f),night);
            // The atmosphere factor reaches 1 at an env.density of .5, e.g. .25 doubles to .5 and
            // smoothsteps to .5.
            float density=Mathf.SmoothStep(0,1,Mathf.Clamp01(env.density*2.0f));
            game.view.backgroundColor=Color.Lerp(new Color(.002f,.004f,.012f),sky,density);
            RenderSettings.fog=density>.01f;
            RenderSettings.fogColor=sky;
            RenderSettings.fogDensity=env.density*.0012f;
            // A transparent empty sky needs ordinary geometry to scatter light.
            // Deliberately subtle: base bounce in daylight, nearly none on night side.
            RenderSettings.ambientSkyColor=Color.Lerp(
                Color.Lerp(new Color(.46f,.57f,.68f),new Color(.06f,.085f,.14f),night),
                new Color(.035f,.045f,.07f),1-density);
            RenderSettings.ambientEquatorColor=Color.Lerp(new Color(.32f,.39f,.44f),
                new Color(.025f,.035f,.06f),night);
            RenderSettings.ambientGroundColor=Color.Lerp(new Color(.16f,.18f,.21f),
                new Color(.012f,.018f,.03f),night);
            if(music) {
                // Alert wins above .35 heat, then aftermath for 18 s after the last landing,
                // otherwise exploration.
                desiredClip=Heat>.35f?alert:Time.time-flight.LastLandingTime<18?aftermath:exploration;
                // A mismatched clip fades from .18 to 0 in about .9 s, switches, then fades back
                // up to .18.
                music.volume=Mathf.MoveTowards(music.volume,desiredClip==music.clip?.18f:0,Time.deltaTime*.2f);
                if(music.volume<.005f&&desiredClip!=music.clip) { music.clip=desiredClip; music.Play(); }
            }
        }
        void OnGUI() {
            // The frame is hidden below 10% heat and during photo cruise.
            if(Heat<.1f||(game&&game.PhotoCruise)) return;
            var old=GUI.color;
            // Alpha peaks at .25 when Heat is 1.
            GUI.color=new Color(1,.17f,.02f,Heat*.25f);
            // Four 22-pixel strips frame the screen edges.
            GUI.DrawTexture(new Rect(0,0,Screen.width,22),Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0,Screen.height-22,Screen.width,22),Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0,0,22,Screen.height),Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(Screen.width-22,0,22,Screen.height),Texture2D.whiteTexture);
            // The colour is restored first, so the label is not drawn in the tinted colour.
            GUI.color=old;
            GUI.Label(new Rect(Screen.width/2-120,24,240,30),"REINTRARE / INCALZIRE "+Mathf.RoundToInt(Heat*100)+"%");
        }
    }
}
