using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace HotPotato;

// The blast, the stun flash and the sparks, played on every client.
internal static class Fx
{
    internal static void Explosion(Vector3 pos)
    {
        Play(Registry.Explode, pos);
        var go = new GameObject("HotPotatoBlastLight");
        go.transform.position = pos + Vector3.up;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = Registry.GlowColor; l.range = 12f;
        l.shadows = LightShadows.None;
        var hd = go.AddComponent<HDAdditionalLightData>();
        hd.SetRange(12f);
        hd.SetColor(Registry.GlowColor, -1f);
        hd.EnableShadows(false);
        go.AddComponent<FadeLight>().Init(hd, 40000f, 0.6f);
        var sparks = ItemSparks(go.transform);
        Burst(sparks, pos, 40);
        Object.Destroy(sparks.gameObject, 2f);
    }

    // The stun grenade's own effect and sound, when the core was built from one.
    internal static void Flash(Vector3 pos)
    {
        if (Registry.FlashEffect != null)
            Object.Destroy(Object.Instantiate(Registry.FlashEffect, pos, Quaternion.identity), 5f);
        Play(Registry.FlashBang, pos);
    }

    // A world-space emitter of its own rather than a child, so sparks are not dragged along; the
    // caller destroys it.
    internal static ParticleSystem ItemSparks(Transform t)
    {
        var go = new GameObject("HotPotatoSparks");
        go.transform.position = t.position;
        return go.AddComponent<ParticleSystem>();
    }

    internal static void Burst(ParticleSystem ps, Vector3 pos, int count)
    {
        ps.transform.position = pos;
        ps.Emit(count);
    }

    // A one-shot at the spot through the game's mixer, at the local volume.
    static void Play(AudioClip clip, Vector3 pos)
    {
        if (clip == null) return;
        var go = new GameObject("HotPotatoSound");
        go.transform.position = pos;
        var a = go.AddComponent<AudioSource>();
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.maxDistance = 60f;
        a.outputAudioMixerGroup = Registry.Mixer;
        a.PlayOneShot(clip, Mathf.Clamp01(Plugin.Volume.Value));
        Object.Destroy(go, clip.length + 0.1f);
    }
}
