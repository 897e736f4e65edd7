using System.Collections.Generic;
using UnityEngine;

public static class TransformDeepChildExtension
{
    /// <summary>
    /// Breadth first over the parent and everything below it; the first exact name match, or null.
    /// </summary>
    public static Transform FindDeepChild(this Transform aParent, string aName)
    {
        Queue<Transform> queue = new Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
        {
            Transform c = queue.Dequeue();
            if (c.name == aName)
                return c;
            foreach (Transform t in c)
                queue.Enqueue(t);
        }
        return null;
    }
}
