/*
 * Base class for UI Toolkit panels. It takes the UIDocument root when enabled and offers a static
 * helper that shows or hides an element through its display style.
 */
using UnityEngine;

using UnityEngine.UIElements;

public class LocalUIBase : MonoBehaviour
{
    public VisualElement Root;

    public virtual void OnEnable()
    {
        // Needs a UIDocument on the same GameObject. Subclasses must call this before they use
        // Root.
        Root = GetComponent<UIDocument>().rootVisualElement;
    }

    void Start()
    {

    }

    void Update()
    {

    }

    public static void SetFlexVisiable(bool Visiable, VisualElement Element)
    {
        if (Visiable)
        {
            Element.style.display = DisplayStyle.Flex;
        }
        else
        {
            Element.style.display = DisplayStyle.None;
        }
    }
}
