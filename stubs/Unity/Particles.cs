// Stand-in for the Unity engine: a particle system's colour modules and its live particles. Nothing moves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

public sealed class ParticleSystem : Component
{
    [SerializeField] MinMaxGradient startColor = new(Color.white);
    [SerializeField] bool lifetimeOn, speedOn, trailsOn;
    [SerializeField] MinMaxGradient lifetimeColor, speedColor, trailLifetimeColor, trailColor;
    [NonSerialized] readonly List<Particle> particles = new();

    public MainModule main => new(this);
    public ColorOverLifetimeModule colorOverLifetime => new(this);
    public ColorBySpeedModule colorBySpeed => new(this);
    public TrailModule trails => new(this);
    public int particleCount => particles.Count;

    /// <summary>New particles take the start colour (its first colour, for gradients).</summary>
    public void Emit(int count)
    {
        // Unity gives each new particle a random colour between colorMin and colorMax, or one
        // taken from the gradient. This stub gives every particle of one Emit call the same
        // colour: colorMin for two colours, otherwise the first key of gradient or gradientMin,
        // RandomColor included.
        var c = startColor.mode switch
        {
            ParticleSystemGradientMode.Color => startColor.color,
            ParticleSystemGradientMode.TwoColors => startColor.colorMin,
            ParticleSystemGradientMode.TwoGradients => startColor.gradientMin.colorKeys[0].color,
            _ => startColor.gradient.colorKeys[0].color,
        };
        // Particles here never age or die as Unity's do, so particleCount falls only through
        // SetParticles.
        for (var i = 0; i < count; i++) particles.Add(new Particle { startColor = c });
    }

    public int GetParticles(Particle[] buffer)
    {
        var n = Math.Min(buffer.Length, particles.Count);
        particles.CopyTo(0, buffer, 0, n);
        return n;
    }

    public void SetParticles(Particle[] buffer, int size)
    {
        particles.Clear();
        particles.AddRange(buffer.Take(size));
    }

    public struct Particle
    {
        public Color32 startColor;
    }

    public struct MainModule
    {
        readonly ParticleSystem ps;
        internal MainModule(ParticleSystem ps) => this.ps = ps;
        public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
    }

    public struct ColorOverLifetimeModule
    {
        readonly ParticleSystem ps;
        internal ColorOverLifetimeModule(ParticleSystem ps) => this.ps = ps;
        public bool enabled { get => ps.lifetimeOn; set => ps.lifetimeOn = value; }
        public MinMaxGradient color { get => ps.lifetimeColor; set => ps.lifetimeColor = value; }
    }

    public struct ColorBySpeedModule
    {
        readonly ParticleSystem ps;
        internal ColorBySpeedModule(ParticleSystem ps) => this.ps = ps;
        public bool enabled { get => ps.speedOn; set => ps.speedOn = value; }
        public MinMaxGradient color { get => ps.speedColor; set => ps.speedColor = value; }
    }

    public struct TrailModule
    {
        readonly ParticleSystem ps;
        internal TrailModule(ParticleSystem ps) => this.ps = ps;
        public bool enabled { get => ps.trailsOn; set => ps.trailsOn = value; }
        public MinMaxGradient colorOverLifetime { get => ps.trailLifetimeColor; set => ps.trailLifetimeColor = value; }
        public MinMaxGradient colorOverTrail { get => ps.trailColor; set => ps.trailColor = value; }
    }

    [Serializable]
    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode;
        public Color color, colorMin, colorMax;
        public Gradient gradient, gradientMin, gradientMax;

        public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
        public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
        public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
        public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        public static implicit operator MinMaxGradient(Color color) => new(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
    }
}
