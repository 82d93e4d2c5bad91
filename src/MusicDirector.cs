/*
 * Plays level music as an optional one-shot intro followed by a looping track on two AudioSources
 * created on first use. Play loads both clips from Resources and schedules them on the DSP clock
 * so the loop starts when the intro's bar count ends. Stop begins a volume fade that Update
 * advances each frame, ending in HardStop, which restores volume and clears the current key.
 */
using UnityEngine;

namespace Maui {
    public class MusicDirector : MonoBehaviour {
        AudioSource _intro, _loop;
        string _key;
        float _fadeFrom, _fadeT, _fadeDur;
        bool _fading;
        float _vol = 0.8f;

        void Awake() { Ensure(); }

        void Ensure() {
            if (_intro != null) return;
            _intro = gameObject.AddComponent<AudioSource>();
            _loop  = gameObject.AddComponent<AudioSource>();
            _intro.playOnAwake = _loop.playOnAwake = false;
            _intro.spatialBlend = _loop.spatialBlend = 0f;
            _intro.loop = false;
            _loop.loop = true;
        }

        public void Play(LevelData.MusicSpec s) {
            Ensure();
            if (s == null || !s.IsSet) { Stop(0.5f); return; }
            string key = s.intro + "|" + s.loop;
            // The same intro|loop pair that is still playing and not fading is left running, so
            // music continues without restarting.
            if (key == _key && !_fading && (_intro.isPlaying || _loop.isPlaying)) return;
            HardStop();
            var loopClip = Resources.Load<AudioClip>(s.loop);
            if (loopClip == null) { Debug.LogWarning("MusicDirector: loop clip not found in Resources: " + s.loop); return; }
            var introClip = string.IsNullOrEmpty(s.intro) ? null : Resources.Load<AudioClip>(s.intro);
            if (!string.IsNullOrEmpty(s.intro) && introClip == null)
                Debug.LogWarning("MusicDirector: intro clip not found in Resources: " + s.intro);
            _key = key;
            _vol = Mathf.Clamp01(s.volume);
            _intro.volume = _loop.volume = _vol;
            _loop.clip = loopClip;
            // The 0.15 s lead gives both scheduled starts a shared future reference time.
            double t0 = AudioSettings.dspTime + 0.15;
            if (introClip != null) {
                _intro.clip = introClip;
                _intro.PlayScheduled(t0);
                // Example: 4 bars × 4 beats × 60 / 120 bpm = 8 s; bpm is raised to at least 1 so
                // the division never uses zero.
                double introLen = s.introBars * s.beatsPerBar * 60.0 / Mathf.Max(1f, s.bpm);
                _loop.PlayScheduled(t0 + introLen);
            } else {
                _loop.PlayScheduled(t0);
            }
        }

        public void Stop(float fade) {
            Ensure();
            if (_key == null) return;
            if (fade <= 0f) { HardStop(); return; }
            // A fade already in progress keeps its original duration.
            if (_fading) return;
            _fading = true; _fadeT = 0f; _fadeDur = fade;
            _fadeFrom = _intro.isPlaying ? _intro.volume : _loop.volume;
        }

        void HardStop() { _intro.Stop(); _loop.Stop(); _intro.volume = _loop.volume = _vol; _fading = false; _key = null; }

        void Update() {
            if (!_fading) return;
            // Unscaled time keeps fading while Time.timeScale is 0.
            _fadeT += Time.unscaledDeltaTime;
            float k = Mathf.Lerp(_fadeFrom, 0f, Mathf.Clamp01(_fadeT / _fadeDur));
            _intro.volume = _loop.volume = k;
            if (_fadeT >= _fadeDur) HardStop();
        }
    }
}
