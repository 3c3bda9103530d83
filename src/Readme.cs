using System;
using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

public class Readme : ScriptableObject
{
    #region Variables

    public Texture2D icon;
    public string title;
    public Section[] sections;

    public bool loadedLayout;

    #endregion

    #region Classes

    [Serializable]
    public class Section
    {
        public string heading;

        public string text;

        public string linkText;
        public string url;
    }

    #endregion
}
