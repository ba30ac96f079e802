// Stand-in for the hot-updated game assembly (Assembly-CSharp): GameStart adds GameMain after
// loading it, and it reports its loading progress until 1, when the driver hands over.
using UnityEngine;

public class GameMain : MonoBehaviour
{
    float m_Progress;

    void Update()
    {
        m_Progress = Mathf.Clamp01(m_Progress + 0.25f);
        GetComponent<GameStart>().SetLoadingProgress(m_Progress);
        if (m_Progress >= 1f)
        {
            enabled = false;
        }
    }
}
