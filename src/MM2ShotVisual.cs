using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// The parcel in flight and its trail. The trail fades for a moment after the flight ends;
    /// the duel's offline turn waits on that.
    /// </summary>
    public sealed class MM2ShotVisual : MonoBehaviour
    {
        const float FadeSeconds = 0.4f;
        MM2Duel owner;
        bool finished;
        float fadeLeft;

        public MM2Duel PresentationOwner { set { owner = value; } }
        public bool PresentationActive { get { return !finished || fadeLeft > 0f; } }

        public void Initialize(Color accent) { }

        public void SetPose(Vector3 position, Vector3 velocity)
        {
            transform.position = position;
        }

        public void Finish()
        {
            finished = true;
            fadeLeft = FadeSeconds;
        }

        void Update()
        {
            if (!finished || owner != null && owner.OfflinePresentationPaused) return;
            fadeLeft -= Time.deltaTime;
            if (fadeLeft <= 0f) Destroy(gameObject);
        }
    }
}
