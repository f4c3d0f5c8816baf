// Stand-in for the game's own code: the docs pages and window, tooltips and the colored button.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class DocLoader
{
    public static Dictionary<string, string> pages = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string LoadDoc(string doc) => pages.TryGetValue(doc, out string text) ? text : "";
}

public class DocsWindow : MonoBehaviour
{
    public string shownText;
    public string shownDoc;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadDoc(string doc)
    {
        shownDoc = doc;
        shownText = DocLoader.LoadDoc(doc);
        gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OpenAndGoTo(string doc)
    {
        Resources.FindObjectsOfTypeAll<DocsWindow>().FirstOrDefault()?.LoadDoc(doc);
    }
}

public interface ITooltipHandler
{
    TooltipInfo GetTooltipInfo(Action updateCallback);
    void TooltipGone();
}

public class TooltipInfo
{
    public enum Anchor { Below, Above, Left, Right }

    public string text;
    public float delay;
    public Vector3 position;
    public Anchor anchor;
    public string title;

    public TooltipInfo(string text, float delay, Vector3 position, Anchor anchor, string title)
    {
        this.text = text;
        this.delay = delay;
        this.position = position;
        this.anchor = anchor;
        this.title = title;
    }
}

// Points the tooltip system at the object whose ITooltipHandler answers for this one.
public class TooltipAccessor : MonoBehaviour
{
    public GameObject tooltipHandler;
}

public class ColoredButton : MonoBehaviour
{
    public string tooltipDescription;

    public void SetTooltipDescription(string key) => tooltipDescription = key;
}
