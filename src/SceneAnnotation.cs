using System;
using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

[ExecuteInEditMode]
public class SceneAnnotation : MonoBehaviour, IComparable<SceneAnnotation>
{
    #region Variables

    public string headline = "Headline Goes Here";
    public TextAsset textAsset;
    public int id;

    #endregion

    #region Methods

    public void OnDrawGizmos()
    {
    }

    public int CompareTo(SceneAnnotation other)
    {
        int val = id.CompareTo(other.id); // id是int型，可以直接用CompareTo
        if (val == 0) // 必须要写，当id没指定时，id默认都为0，此时还要再用名字进行比较
            val = string.Compare(headline, other.headline, StringComparison.Ordinal);

        return val;
    }

    #endregion
}
