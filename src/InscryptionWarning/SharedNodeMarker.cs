using UnityEngine;

namespace UITweaks.InscryptionWarning
{
    /// <summary>Marker component.</summary>
    internal sealed class SharedNodeMarker : MonoBehaviour { }
}
