/*
 * Plain data classes that hold map points grouped into areas and per-map server data with grid row
 * and column counts and collision point lists, plus a UI component that shifts its RectTransform
 * slightly along z when enabled.
 */
using System.Collections.Generic;
using UnityEngine;

public class MapAreaData
{
    public List<MapSphereData> areaData;
}

public class MapSphereData
{
    public Vector2 pointPos;
    public int pointGroup;
    public int orderIndex;
    public int collisionType;

    public MapSphereData(int group,Vector2 pos,int order,int collisionId)
    {
        this.pointGroup = group;
        this.pointPos = pos;
        this.orderIndex = order;
        this.collisionType = collisionId;
    }

}
public class MapServerInfoData
{
    public string mapId;
    public string mapName;
    public int rowCount;
    public int colCount;
    public List<MapServerAreaData> collisionDatas;
}
public class MapServerAreaData
{
    public List<Vector2> areaServerData;
}
/// <summary>
/// 用于解决打开框体的时候 会出现图片看不到的问题
/// </summary>
public class JoyStackccFuzhu : MonoBehaviour
{
    public void OnEnable()
    {
        RectTransform rec= transform.GetComponent<RectTransform>();
        // The offset is added on every enable rather than set, so it builds up: after three
        // enables the local z has risen by 0.03.
        rec.localPosition = rec.localPosition + new Vector3(0f, 0f, 0.01f);
    }
    
}
