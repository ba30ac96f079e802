/*
 * Empty component flagged so Unity also runs its callbacks in edit mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class GPUSkinningSampler : MonoBehaviour 
{
}
