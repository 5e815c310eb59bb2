/*
 * Wraps a SpriteAtlas and keeps each sprite by name after the first lookup, since
 * SpriteAtlas.GetSprite makes a new clone on every call; destory destroys the kept clones and
 * empties the cache.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;

/// <summary>
/// A sprite atlas that keeps each sprite after its first lookup.
/// </summary>
public class AtlasTJ
{
    private SpriteAtlas atlas;
    private Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

    public AtlasTJ(SpriteAtlas atlas)
    {
        this.atlas = atlas;
    }

    public Sprite getSprite(string name)
    {
        Sprite sp;
        if (!sprites.TryGetValue(name, out sp))
        {
            sp = atlas.GetSprite(name);
            // A missing name stores null too, so the atlas isn't asked again.
            sprites[name] = sp;
        }
        return sp;
    }

    public void destory()
    {
        foreach (Sprite sp in sprites.Values)
        {
            if (sp)
            {
                Object.Destroy(sp);
            }
        }
        sprites.Clear();
    }
}
