/*
 * Draws a connected line in UI space out of stretched copies of an image prefab, one copy per gap
 * between consecutive points. SetPoints destroys any previous copies, creates new ones and calls
 * Draw, which sizes, rotates and places each copy and adds its length to sumOfLength. ClearLine
 * destroys the copies without redrawing.
 */
using UnityEngine;
using UnityEngine.UI;

public class UILine : MonoBehaviour
{
    public Color color;
    public float width;
    public float sumOfLength;
    public Image imagePrefab;
    Vector2[] points;
    Image[] images = new Image[0];

    /// <summary>
    /// Needs at least one point, since the segment array gets points.Length-1 slots; a single point
    /// gives no segments. sumOfLength is reset here because Draw only adds to it.
    /// </summary>
    public void SetPoints(Vector2[] _points)
    {
        sumOfLength =0f;
        if (images.Length > 0)
        {
            for (int i = 0; i < images.Length; i++)
            {
                Destroy(images[i].gameObject);
            }
        }
        points = _points;
        images = new Image[points.Length-1];

        for (int i = 0; i < images.Length; i++)
        {
            // Copies go under this object's parent, not under this object, so they sit in the same
            // space as the line's own transform.
            images[i] = Instantiate(imagePrefab, transform.parent);
            images[i].color = color;
        }

        Draw();
    }

    void Draw()
    {
        if (images.Length > 0)
        {
            for (int i = 1; i < points.Length; i++)
            {
                Vector2 start = points[i - 1];
                Vector2 end = points[i];

                Vector2 dist = end - start;

                // Width along x is the segment length, for example 5 for (0,0) to (3,4), and the
                // given width is the thickness.
                images[i - 1].rectTransform.sizeDelta = new Vector2(dist.magnitude, width);
                // A left-middle pivot makes the rotation swing around the start point, so the far
                // end lands on the next point.
                images[i - 1].rectTransform.pivot = new Vector2(0f, 0.5f);
                // For (0,0) to (3,4) this gives about 53.13 degrees.
                float angle = Mathf.Atan2(dist.y, dist.x) * Mathf.Rad2Deg;
                images[i - 1].rectTransform.rotation = Quaternion.Euler(0, 0, angle);

                sumOfLength += dist.magnitude;
                images[i - 1].rectTransform.anchoredPosition = new Vector2(start.x, start.y);
            }
        }
    }

    public void ClearLine()
    {
        if (images.Length > 0)
        {
            for (int i = 0; i < images.Length; i++)
            {
                Destroy(images[i].gameObject);
            }
        }
        images = new Image[0];
    }
}
