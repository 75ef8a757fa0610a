using TMPro;
using UnityEngine;

namespace AllInOneHost.Features
{
    // Restates the caption every rendered frame on every text label under it,
    // so whatever else writes those labels does not replace it.
    internal sealed class StickyCaption : MonoBehaviour
    {
        internal string Caption = string.Empty;
        private TMP_Text[] _shown;
        private void LateUpdate()
        {
            if (string.IsNullOrEmpty(Caption)) return;
            // Gathered once, inactive labels included; a label added later under this object is
            // never written.
            if (_shown == null) _shown = GetComponentsInChildren<TMP_Text>(true);
            for (var i = 0; i < _shown.Length; i++)
            {
                var label = _shown[i];
                // Writes only on a mismatch, and skips labels that have been destroyed.
                if (label != null && label.text != Caption) label.text = Caption;
            }
        }
    }
}
