using UnityEngine;

namespace Moonmail2
{
    // The crew page's turning carrier. No carrier art ships, so it renders nothing and the menu
    // falls back to the roster's still preview.
    public sealed class MM2MenuCarrierPreview : MonoBehaviour
    {
        public CarrierKind Kind { get; private set; }
        public bool Showing { get; private set; }
        public Texture PreviewTexture { get { return null; } }

        public void Show(CarrierKind kind)
        {
            Kind = kind;
            Showing = true;
        }

        public void Hide()
        {
            Showing = false;
        }

        public void Draw(Rect stage)
        {
        }

        public void Dispose()
        {
            Showing = false;
        }
    }
}
