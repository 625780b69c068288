using UnityEngine;

namespace GK2Skateboard
{
    // Board sounds, made in code: a pop on the ollie, a knock on landing.
    // Played through the keeper's own SFX output, so the game's volume applies.
    class SkateAudio : MonoBehaviour
    {
        AudioSource source;
        AudioClip pop, land;

        public void Init()
        {
            AudioSource keeper = null;
            foreach (var s in transform.parent.GetComponentsInChildren<AudioSource>())
                if (s.outputAudioMixerGroup != null) { keeper = s; break; }
            source = gameObject.AddComponent<AudioSource>();
            source.outputAudioMixerGroup = keeper?.outputAudioMixerGroup;
            pop = MakeClip("SkatePop", 0.08f, 700f, 45f);
            land = MakeClip("SkateLand", 0.15f, 120f, 25f);
        }

        // A decaying tone.
        static AudioClip MakeClip(string name, float seconds, float hz, float decay)
        {
            const int Rate = 44100;
            var data = new float[(int)(seconds * Rate)];
            for (int i = 0; i < data.Length; i++)
                data[i] = Mathf.Exp(-decay * i / Rate) * Mathf.Sin(2f * Mathf.PI * hz * i / Rate);
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public void OnOllie() => source.PlayOneShot(pop, Plugin.Volume.Value);
        public void OnLand() => source.PlayOneShot(land, Plugin.Volume.Value);
    }
}
