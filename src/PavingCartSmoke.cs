using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using HarmonyLib;

namespace TelneTor
{
/// <summary>
/// Spark emitter built entirely in code on a child object. It starts off and is switched only
/// through SetActive.
/// </summary>
public class PavingCartSmoke : MonoBehaviour
{
    public Vector3 LocalOffset = new Vector3(0f, 0.8f, 0f); // above center of cart, local to cart transform

    private GameObject _smokeGO;
    private ParticleSystem _ps;

    private void Awake()
    {
        // Create a child GameObject to host particles so we can toggle independently
        _smokeGO = new GameObject("PavingCartSmoke");
        _smokeGO.transform.SetParent(this.transform, false);
        // LocalOffset is read once here in Awake, so changing it afterwards does not move the
        // emitter.
        _smokeGO.transform.localPosition = LocalOffset;

        Jotunn.Logger.LogInfo("Creating sparks particle effect for stone grinding");
        _ps = _smokeGO.AddComponent<ParticleSystem>();

        // Main module - faster, more dynamic sparks
        var main = _ps.main;
        main.loop = true;
        main.startLifetime = 0.8f;               // Shorter lifetime
        main.startSpeed = 4f;                     // Much faster initial speed
        main.startSize = 0.05f;                   // Smaller particles
        main.startColor = new Color(1f, 0.6f, 0.2f, 1f);  // More yellow background
        // In world space, sparks stay where they were emitted while the cart moves, leaving a
        // trail behind it.
        main.simulationSpace = ParticleSystemSimulationSpace.World; // Emit in world space

        // Emission module - more frequent particles
        var emission = _ps.emission;
        emission.rateOverTime = 15f;              // Many more particles
        // Each loop cycle starts with a burst of 3 to 8 sparks at time 0, on top of the steady 15
        // per second.
        emission.SetBursts(new[] {
           new ParticleSystem.Burst(0.0f, 3, 8, 1, 1.0f) // Initial burst of sparks
       });

        // Shape module - cone pointing upward
        var shape = _ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 30f;                       // Narrower cone for more focused sparks
        shape.radius = 0.15f;                   // Smaller base radius
        shape.rotation = new Vector3(-90f, 0f, 0f);  // Point upward

        // Add velocity over lifetime for dynamic movement
        var velocity = _ps.velocityOverLifetime;
        velocity.enabled = true;
        // Local space means this velocity follows the emitter's orientation, not world axes.
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.y = -2f;     // Slight downward pull
        velocity.radial = 0.3f;  // Outward spread

        // Size variation over lifetime
        var sizeMod = _ps.sizeOverLifetime;
        sizeMod.enabled = true;
        var sizeCurve = new AnimationCurve();
        sizeCurve.AddKey(0f, 1f);    // Start at full size
        sizeCurve.AddKey(1f, 0.2f);  // Shrink to 20% size
        // The size multiplier of 1 scales the curve, so a spark shrinks from 0.05 to 0.05 × 0.2 =
        // 0.01 by the end of its life.
        sizeMod.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

        // Color over lifetime for realistic spark glow effect
        var colorOverLifetime = _ps.colorOverLifetime;
        colorOverLifetime.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new GradientColorKey[] {
               new GradientColorKey(new Color(1f, 0.8f, 0.3f), 0.0f),
               new GradientColorKey(new Color(1f, 0.4f, 0.1f), 0.5f),
               new GradientColorKey(new Color(0.8f, 0.2f, 0.0f), 1.0f)
           },
            new GradientAlphaKey[] {
               new GradientAlphaKey(1.0f, 0.0f),
               new GradientAlphaKey(0.8f, 0.5f),
               new GradientAlphaKey(0.0f, 1.0f)
           }
        );
        colorOverLifetime.color = gradient;

        // Use basic sprite renderer for particles
        var psr = _ps.GetComponent<ParticleSystemRenderer>();
        if (psr != null)
        {
            psr.material = new Material(Shader.Find("Sprites/Default"));
        }

        // Starts disabled, with both emission and the child object off.
        SetActive(false); // start off
    }

    public void SetActive(bool on)
    {
        // Calls made before Awake or after destruction do nothing.
        if (_smokeGO == null || _ps == null) return;

        var emission = _ps.emission;
        emission.enabled = on;

        // The true argument includes child particle systems when playing and stopping.
        if (on && !_ps.isPlaying) _ps.Play(true);
        if (!on && _ps.isPlaying) _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);

        // Toggle the host object along with the emission
        _smokeGO.SetActive(on);
    }
}
}
