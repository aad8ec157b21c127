// Stand-in for the Unity engine: ParticleSystem (settings kept through its module structs; particles aged and moved on the frame clock, drawn by nothing) and ParticleSystemRenderer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class Settings
        {
            public bool loop = true, playOnAwake = true, startRotation3D;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve gravityModifier = 0f, startSpeed = 5f, startLifetime = 5f, startSize = 1f, startRotation = 0f;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public float duration = 5f, simulationSpeed = 1f;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public bool shapeEnabled = true;
            public bool sizeEnabled;
            public MinMaxCurve size = 1f;
            public bool limitEnabled, dragBySize = true, dragByVelocity = true;
            public MinMaxCurve limit = 1f, drag = 0f;
            public float dampen;
            public bool colorEnabled;
            public MinMaxGradient color = new MinMaxGradient(Color.white);
        }

        [Serializable]
        internal struct Particle
        {
            public Vector3 position, velocity, rotation3D;
            public Color32 startColor;
            public float startSize, startLifetime, age, rotation;
        }

        internal Settings set = new Settings();
        List<Particle> particles = new List<Particle>();
        bool playing, paused;
        double clock = -1;

        public ParticleSystem()
        {
            // A particle system always comes with its renderer.
            if (gameObject != null && gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public bool isPlaying { get { Step(); return playing && !paused; } }
        public int particleCount { get { Step(); return particles.Count; } }

        public void Play() => Play(true);
        /// <summary>
        /// Only the flags change here. Nothing in this stub emits over time, so the emission rate,
        /// duration and loop are kept but never make particles, and only Emit adds any. Unity's
        /// Play starts emitting at the emission module's rate.
        /// </summary>
        public void Play(bool withChildren) { Step(); playing = true; paused = false; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Step();
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { particles.Clear(); playing = false; }
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren) => particles.Clear();

        /// <summary>Emits count particles at the system's position with the main module's start values.</summary>
        public void Emit(int count)
        {
            Step();
            Vector3 origin = set.simulationSpace == ParticleSystemSimulationSpace.World && transform != null ? transform.position : Vector3.zero;
            // Every particle starts at one origin and moves along one direction: forward in world
            // space, +z otherwise. The shape module is not applied, unlike Unity, whose shape
            // module (a cone by default) spreads the start positions and directions.
            Vector3 dir = set.simulationSpace == ParticleSystemSimulationSpace.World && transform != null ? transform.forward : new Vector3(0f, 0f, 1f);
            for (int i = 0; i < count; i++)
            {
                float r = Random.value;
                Add(new Particle
                {
                    position = origin,
                    velocity = dir * set.startSpeed.Evaluate(0f, r),
                    startColor = set.startColor.Evaluate(0f, r),
                    startSize = set.startSize.Evaluate(0f, r),
                    startLifetime = set.startLifetime.Evaluate(0f, r),
                    rotation = set.startRotation.Evaluate(0f, r) * Mathf.Rad2Deg,
                });
            }
        }

        /// <summary>Emits count particles; what the params set overrides the main module's start values.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Step();
            for (int i = 0; i < count; i++)
            {
                float r = Random.value;
                Add(new Particle
                {
                    position = emitParams.positionSet ? emitParams.position : (transform != null && set.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero),
                    velocity = emitParams.velocitySet ? emitParams.velocity : new Vector3(0f, 0f, set.startSpeed.Evaluate(0f, r)),
                    startColor = emitParams.startColorSet ? emitParams.startColor : set.startColor.Evaluate(0f, r),
                    startSize = emitParams.startSizeSet ? emitParams.startSize : set.startSize.Evaluate(0f, r),
                    startLifetime = emitParams.startLifetimeSet ? emitParams.startLifetime : set.startLifetime.Evaluate(0f, r),
                    rotation = emitParams.rotationSet ? emitParams.rotation : set.startRotation.Evaluate(0f, r) * Mathf.Rad2Deg,
                    rotation3D = emitParams.rotation3DSet ? emitParams.rotation3D : Vector3.zero,
                });
            }
        }

        void Add(Particle p)
        {
            if (particles.Count >= set.maxParticles) return;
            particles.Add(p);
        }

        /// <summary>Moves the system on by t seconds at once.</summary>
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);

        /// <summary>
        /// withChildren and fixedTimeStep are ignored. The time only ages and moves particles that
        /// already exist, so a restart leaves the system empty. Unity's Simulate also emits over
        /// the simulated time.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            if (restart) particles.Clear();
            Advance(t);
            paused = true; playing = true;
        }

        /// <summary>Ages the particles by the scaled time that passed since the last look (stopped systems let theirs live out; paused ones hold).</summary>
        void Step()
        {
            double now = Time.timeAsDouble;
            if (clock < 0) clock = now;
            float dt = (float)(now - clock);
            clock = now;
            if (!paused && dt > 0f && particles.Count > 0) Advance(dt * set.simulationSpeed);
        }

        void Advance(float dt)
        {
            // Gravity is fixed at 9.81 downward and scaled by gravityModifier. Unity scales
            // Physics.gravity instead, so changing Physics.gravity has no effect in this stub.
            Vector3 g = new Vector3(0f, -9.81f, 0f);
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.age += dt;
                if (p.age >= p.startLifetime) { particles.RemoveAt(i); continue; }
                float life = p.startLifetime > 0f ? p.age / p.startLifetime : 1f;
                // Curves are evaluated at lerp factor 0.5, so TwoConstants and TwoCurves give
                // every particle the midpoint. For example, a range of 0 to 2 always gives 1.
                // Unity picks a random value in the range for each particle.
                p.velocity += g * set.gravityModifier.Evaluate(life, 0.5f) * dt;
                if (set.limitEnabled)
                {
                    float lim = set.limit.Evaluate(life, 0.5f), speed = p.velocity.magnitude;
                    if (speed > lim && speed > 0f) p.velocity *= Mathf.Lerp(1f, lim / speed, set.dampen);
                    // Drag is not multiplied by particle size or speed here, so
                    // multiplyDragByParticleSize and multiplyDragByParticleVelocity have no
                    // effect, unlike Unity.
                    float drag = set.drag.Evaluate(life, 0.5f);
                    if (drag > 0f) p.velocity *= Mathf.Max(0f, 1f - drag * dt);
                }
                p.position += p.velocity * dt;
                particles[i] = p;
            }
        }

        public struct EmitParams
        {
            internal bool positionSet, velocitySet, startColorSet, startSizeSet, startLifetimeSet, rotationSet, rotation3DSet;
            Vector3 pos, vel, rot3;
            Color32 col;
            float sz, life, rot;

            public Vector3 position { get => pos; set { pos = value; positionSet = true; } }
            public Vector3 velocity { get => vel; set { vel = value; velocitySet = true; } }
            public Color32 startColor { get => col; set { col = value; startColorSet = true; } }
            public float startSize { get => sz; set { sz = value; startSizeSet = true; } }
            public float startLifetime { get => life; set { life = value; startLifetimeSet = true; } }
            public float rotation { get => rot; set { rot = value; rotationSet = true; } }
            public Vector3 rotation3D { get => rot3; set { rot3 = value; rotation3DSet = true; } }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public float Evaluate(float time) => Evaluate(time, 1f);

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f;
                    case ParticleSystemCurveMode.TwoCurves:
                        return curveMin != null && curveMax != null ? Mathf.Lerp(curveMin.Evaluate(time), curveMax.Evaluate(time), lerpFactor) * curveMultiplier : 0f;
                    default: return constantMax;
                }
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public Color Evaluate(float time) => Evaluate(time, 1f);

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    case ParticleSystemGradientMode.TwoGradients:
                        return gradientMin != null && gradientMax != null ? Color.Lerp(gradientMin.Evaluate(time), gradientMax.Evaluate(time), lerpFactor) : Color.white;
                    default: return colorMax;
                }
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool loop { get => ps.set.loop; set => ps.set.loop = value; }
            public bool playOnAwake { get => ps.set.playOnAwake; set => ps.set.playOnAwake = value; }
            public int maxParticles { get => ps.set.maxParticles; set => ps.set.maxParticles = Math.Max(0, value); }
            public float duration { get => ps.set.duration; set => ps.set.duration = value; }
            public float simulationSpeed { get => ps.set.simulationSpeed; set => ps.set.simulationSpeed = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.set.simulationSpace; set => ps.set.simulationSpace = value; }
            public MinMaxCurve gravityModifier { get => ps.set.gravityModifier; set => ps.set.gravityModifier = value; }
            public MinMaxCurve startSpeed { get => ps.set.startSpeed; set => ps.set.startSpeed = value; }
            public MinMaxCurve startLifetime { get => ps.set.startLifetime; set => ps.set.startLifetime = value; }
            public MinMaxCurve startSize { get => ps.set.startSize; set => ps.set.startSize = value; }
            public MinMaxCurve startRotation { get => ps.set.startRotation; set => ps.set.startRotation = value; }
            public bool startRotation3D { get => ps.set.startRotation3D; set => ps.set.startRotation3D = value; }
            public MinMaxGradient startColor { get => ps.set.startColor; set => ps.set.startColor = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.set.emissionEnabled; set => ps.set.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.set.rateOverTime; set => ps.set.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.set.shapeEnabled; set => ps.set.shapeEnabled = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.set.sizeEnabled; set => ps.set.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.set.size; set => ps.set.size = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.set.limitEnabled; set => ps.set.limitEnabled = value; }
            public MinMaxCurve limit { get => ps.set.limit; set => ps.set.limit = value; }
            public float dampen { get => ps.set.dampen; set => ps.set.dampen = value; }
            public MinMaxCurve drag { get => ps.set.drag; set => ps.set.drag = value; }
            public bool multiplyDragByParticleSize { get => ps.set.dragBySize; set => ps.set.dragBySize = value; }
            public bool multiplyDragByParticleVelocity { get => ps.set.dragByVelocity; set => ps.set.dragByVelocity = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.set.colorEnabled; set => ps.set.colorEnabled = value; }
            public MinMaxGradient color { get => ps.set.color; set => ps.set.color = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };

        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public float minParticleSize { get; set; }
        public Mesh mesh { get; set; }

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) => this.streams = new List<ParticleSystemVertexStream>(streams);
    }
}
