/*
 * Recolors a UI graphic's mesh on each rebuild, blending between a bottom and a top color. Text
 * meshes whose vertex count is a multiple of four are colored per glyph quad. Any other mesh gets
 * one vertical blend across its full height. The property setters mark vertices dirty so a changed
 * color reaches the next rebuild.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("UI/Effects/Gradient", 15)]
public class Gradient : BaseMeshEffect
{
    [SerializeField]
    private Color32 m_TopColor = Color.white;
    [SerializeField]
    private Color32 m_BottomColor = Color.black;

    public Color32 topColor
    {
        get
        {
            return m_TopColor;
        }
        set
        {
            m_TopColor = value;
            graphic.SetVerticesDirty();
        }
    }

    public Color32 bottomColor
    {
        get
        {
            return m_BottomColor;
        }
        set
        {
            m_BottomColor = value;
            graphic.SetVerticesDirty();
        }
    }

    public override void ModifyMesh(VertexHelper vh)
    {
        if (!IsActive())
            return;

        var vertexCount = vh.currentVertCount;

        if (vertexCount > 0)
        {
            // Text glyphs come as four-vertex quads, so in this case each character gets its own
            // top-to-bottom gradient.
            if (graphic is Text && vertexCount % 4 == 0)
            {
                ApplyTextGradient(vh);
            }
            else
            {
                ApplyGradient(vh);
            }
        }
    }

    private void ApplyGradient(VertexHelper vh)
    {
        var vertexCount = vh.currentVertCount;

        UIVertex vertex = default(UIVertex);
        vh.PopulateUIVertex(ref vertex, 0);

        float minY = vertex.position.y;
        float maxY = vertex.position.y;

        // Both bounds start at vertex 0, and a new y cannot both exceed max and fall below min, so
        // else-if is enough.
        for (int i = 1; i < vertexCount; i++)
        {
            vh.PopulateUIVertex(ref vertex, i);
            float y = vertex.position.y;
            if (y > maxY)
            {
                maxY = y;
            }
            else if (y < minY)
            {
                minY = y;
            }
        }

        float range = maxY - minY;

        for (int i = 0; i < vertexCount; i++)
        {
            vh.PopulateUIVertex(ref vertex, i);
            // With minY 0 and maxY 100, a vertex at y 25 gets t = 0.25, a quarter of the way from
            // the bottom color to the top color. A flat mesh (range 0) is all bottom color.
            vertex.color = Color32.Lerp(m_BottomColor, m_TopColor, range > 0 ? (vertex.position.y - minY) / range : 0f);
            vh.SetUIVertex(vertex, i);
        }
    }

    private void ApplyTextGradient(VertexHelper vh)
    {
        var vertexCount = vh.currentVertCount;

        UIVertex vertex = default(UIVertex);

        for (int i = 0; i < vertexCount; i++)
        {
            vh.PopulateUIVertex(ref vertex, i);
            // Indices 0 and 1 of each quad take the top color, and indices 2 and 3 take the bottom
            // color.
            vertex.color = (i % 4) < 2 ? m_TopColor : m_BottomColor;
            vh.SetUIVertex(vertex, i);
        }
    }
}
