/*
 * An empty sealed component that adds no behavior when attached.
 */
using UnityEngine;

public sealed class WaterServer : MonoBehaviour
{
}
