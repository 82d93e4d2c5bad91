using UnityEngine;

namespace Maui
{
    public class PowerUp : MonoBehaviour
    {
        public Box Bounds;
        public float bobAmplitude = 0.15f;
        public float bobSpeed = 2.38095238095f;
        public AudioClip PickupClip;

        private SpriteRenderer _haloRenderer;

        public bool Collected { get; private set; }
        private Vector3 _base;

        /// <summary>
        /// The bob is measured around the spawn position. Moving the object after Start would be
        /// undone on the next Update.
        /// </summary>
        private void Start() => _base = transform.position;

        private void Update()
        {
            if (Collected) return;
            // The phase is offset by x, so pickups set in a row do not bob in unison.
            float bob = Mathf.Sin(Time.time * bobSpeed + _base.x * 0.18f) * bobAmplitude;
            transform.position = _base + Vector3.up * bob;
        }

        public void Collect()
        {
            Collected = true;
            gameObject.SetActive(false);
        }

        public void Respawn()
        {
            Collected = false;
            gameObject.SetActive(true);
        }

        // Styling only: swap the placeholder square's SpriteRenderer to the theme icon. The
        // mechanics — Bounds, bob, pickup, respawn — are untouched.
        public void SetIcon(Sprite icon, Sprite halo = null)
        {
            if (icon == null) return;
            var sr = GetComponent<SpriteRenderer>();
            if (sr == null) return;
            sr.sprite = icon;
            // Reset to white so any tint from the placeholder square does not colour the icon.
            sr.color = Color.white;
            // Drawn above the halo, which uses order 0.
            sr.sortingOrder = 1;

            // Scale so the sprite fits the box; the shorter logical axis decides the fit.
            float scale = 1f;
            Vector2 size = icon.bounds.size;
            if (size.x > 0f && size.y > 0f)
            {
                // Fits inside Bounds and keeps the aspect ratio. Example: a 2×1 icon in a 1×1 box
                // scales by 0.5.
                scale = Mathf.Min(Bounds.w / size.x, Bounds.h / size.y);
                transform.localScale = new Vector3(scale, scale, 1f);
            }

            // Without a usable icon size the halo is compensated for a scale of 1, even though
            // localScale was left as it was.
            if (halo != null) SetHalo(halo, scale);
        }

        // Parented to this object so it inherits the bob.
        private void SetHalo(Sprite halo, float parentScale)
        {
            if (halo == null || parentScale <= 0f) return;
            // Made once and reused, so repeated SetIcon calls never stack halos.
            if (_haloRenderer == null)
            {
                var go = new GameObject("Halo");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.zero;
                _haloRenderer = go.AddComponent<SpriteRenderer>();
                _haloRenderer.sortingOrder = 0;
            }
            _haloRenderer.sprite = halo;
            _haloRenderer.color = new Color(1f, 0.95f, 0.88f, 0.6f);

            // Target a world size compensated for the parent scale, so the halo is ~1.45× the box
            // regardless of how SetIcon scaled it.
            float maxAxis = Mathf.Max(halo.bounds.size.x, halo.bounds.size.y);
            if (maxAxis <= 0f) return;
            float target = Mathf.Max(Bounds.w, Bounds.h) * 1.45f;
            // Dividing by parentScale undoes the parent's scale. Example: box 1, halo 2 units,
            // parent 0.5 gives s = 1.45, which is a world size of 1.45.
            float s = target / (maxAxis * parentScale);
            _haloRenderer.transform.localScale = new Vector3(s, s, 1f);
        }
    }
}
