/*
 * Builds a short two-tone chime as a float buffer and plays it through an AudioSource that is
 * added to the owner on first use. The clip is also built on first use and reused after that.
 * Dispose destroys both, so a later Play rebuilds them.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CompassWaypointsClock
{
    // Short synthesized chime for arrivals; generated once and then reused.
    internal sealed class ArrivalSound
    {
        internal static float[] Samples(int rate)
        {
            // The chime lasts 0.24 s, so at 44100 Hz it holds 10584 samples.
            var count = (int)Math.Round(rate * 0.24);
            var samples = new float[count];
            for (var i = 0; i < count; i++)
            {
                var seconds = (double)i / rate;
                // The half-sine envelope goes from 0 at the first sample to 1 at the middle and
                // back to 0 at the last; squaring it softens the attack and release.
                var fade = Math.Sin(Math.PI * i / (count - 1));
                samples[i] = (float)(0.24 * fade * fade *
                    (Math.Sin(2 * Math.PI * 880 * seconds) +
                     0.4 * Math.Sin(2 * Math.PI * 1320 * seconds)));
            }
            return samples;
        }

        private AudioSource source;
        private AudioClip clip;

        internal void Play(GameObject owner, float volume)
        {
            // Zero or negative volume returns before any component or clip is created.
            if (volume <= 0f) return;
            if (!source)
            {
                source = owner.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                source.loop = false;
            }
            if (!clip)
            {
                var samples = Samples(44100);
                clip = AudioClip.Create("Waypoint arrival", samples.Length, 1, 44100, false);
                // SetData is called through reflection using its float[] and offset overload;
                // offset 0 writes from the start of the clip.
                var setData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
                setData.Invoke(clip, new object[] { samples, 0 });
            }
            source.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        internal void Dispose()
        {
            if (source) UnityEngine.Object.Destroy(source);
            if (clip) UnityEngine.Object.Destroy(clip);
        }
    }
}
