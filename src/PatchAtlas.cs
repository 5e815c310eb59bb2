/*
 * Finds a sprite in the hot-patch atlases in the order the PatchAtlas setting lists them,
 * returning the first match or null. The list is read once, and a missing setting makes it empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;

/// <summary>
/// The atlas bundles that come as hot patches, named in the PatchAtlas setting (comma-separated).
/// </summary>
public class PatchAtlas
{
    public static List<string> patches = new List<string>((GameConfig.getConfig("PatchAtlas") ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

    public static string getRelativeFile(string name)
    {
        return name + ".unz";
    }

    public static Sprite GetSprite(string name)
    {
        foreach (string patch in patches)
        {
            // A result that is null or is not a SpriteAtlas is skipped.
            SpriteAtlas atlas = ResourceManager.Load(patch) as SpriteAtlas;
            if (atlas)
            {
                Sprite sp = atlas.GetSprite(name);
                if (sp)
                {
                    return sp;
                }
            }
        }
        return null;
    }
}
