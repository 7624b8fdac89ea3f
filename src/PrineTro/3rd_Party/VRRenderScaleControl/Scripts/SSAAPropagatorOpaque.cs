/*
 * An empty component; it defines no fields or callbacks.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SSAAPropagatorOpaque : MonoBehaviour
{
}
