using System;
using System.Reflection;
using UnityEngine;

namespace CompassWaypointsClock
{
    internal sealed class ArrivalSound
    {
        private AudioSource source;
        private AudioClip clip;

        /// <summary>
        /// Builds a 0.24 s mono chime: 880 Hz plus a 1320 Hz overtone at 0.4 weight. At 44100 Hz
        /// that is 10584 samples.
        /// </summary>
        internal static float[] Samples(int rate)
        {
            var data = new float[(int)Math.Round(rate * 0.24)];
            for (var index = 0; index < data.Length; index++)
            {
                var time = index / (double)rate;
                // Sine-squared envelope rises from zero to a peak mid-clip and back to zero, so
                // the clip starts and ends without a click. The peak sum stays below 0.24 * 1.4,
                // about 0.34.
                var progress = Math.Sin(Math.PI * index / (data.Length - 1));
                data[index] = (float)(0.24 * progress * progress *
                    (Math.Sin(2 * Math.PI * 880 * time) + 0.4 * Math.Sin(2 * Math.PI * 1320 * time)));
            }
            return data;
        }

        internal void Play(GameObject owner, float volume)
        {
            // A zero or negative volume returns before any component or clip is created.
            if (volume <= 0) return;
            if (!source)
            {
                source = owner.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0;
                source.loop = false;
            }
            if (!clip)
            {
                var samples = Samples(44100);
                clip = AudioClip.Create("Waypoint arrival", samples.Length, 1, 44100, false);
                // Picks the SetData(float[], int) overload by reflection, with offset 0 writing
                // from the first sample.
                var setData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
                setData.Invoke(clip, new object[] { samples, 0 });
            }
            // Volume above 1 is clamped, so config values cannot overdrive the one-shot.
            source.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        internal void Dispose()
        {
            if (source) UnityEngine.Object.Destroy(source);
            if (clip) UnityEngine.Object.Destroy(clip);
        }
    }
}
