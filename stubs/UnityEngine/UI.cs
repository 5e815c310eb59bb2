// Stand-in for Unity's UnityEngine.UI.Image and UnityEngine.U2D.SpriteAtlas; called members only.
using System;

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
    }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        Sprite[] sprites;

        // Stand-in only: an atlas packed with these sprites.
        public SpriteAtlas(params Sprite[] sprites) { this.sprites = sprites; }

        public Sprite GetSprite(string name)
        {
            Sprite sprite = Array.Find(sprites, s => s.name == name);
            return sprite == null ? null : (Sprite)Instantiate(sprite);
        }
    }
}
