using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Features
{
    // The wings beat back and forth in antiphase about the y axis; a couple of seconds
    // after the first frame, the state of every renderer under the bird is logged once.
    internal sealed class FlapMotion : MonoBehaviour
    {
        internal Transform LeftWing;   // set by the builder when the bird is dressed
        internal Transform RightWing;
        private float _since = -1f;    // time of the first frame, for the delayed report
        private bool _reported;

        internal string Look = "";
        internal string Owner = ""; // kept for the report: whose bird this is

        private void LateUpdate()
        {
            float now = Time.time;
            // -1 marks the first frame not yet seen, since Time.time is never negative.
            if (_since < 0f) _since = now;
            if (!_reported && now - _since > 2f) Report();

            // flap runs from -34 to 34 at 7 rad/s, a beat of about 0.9 s. The left wing then spans
            // -68 to 0 degrees and the right 0 to 68, mirrored. At flap 0 they sit at -34 and 34.
            float flap = Mathf.Sin(now * 7f) * 34f;
            if (LeftWing != null) LeftWing.localRotation = Quaternion.Euler(0f, flap - 34f, 0f);
            if (RightWing != null) RightWing.localRotation = Quaternion.Euler(0f, 34f - flap, 0f);
        }

        private void Report()
        {
            // This is set before the try so that a throw still stops the report from running again
            // every frame.
            _reported = true;
            try
            {
                var lines = new List<string>();
                // Inactive children are included so that hidden pieces still show up in the log.
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    Material m = r.sharedMaterial;
                    string colour = m != null && m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor").ToString("0.00") : "-";
                    string shader = m != null && m.shader != null ? m.shader.name : "-";
                    lines.Add(r.name + " enabled " + r.enabled
                        + ", active " + r.gameObject.activeInHierarchy
                        + ", seen " + r.isVisible
                        + ", layer " + LayerMask.LayerToName(r.gameObject.layer)
                        + ", size " + r.bounds.size.ToString("0.00")
                        + ", shader " + shader
                        + ", colour " + colour);
                }
                HostPlugin.Journal.LogInfo("[wings] check on " + Owner + ": scale "
                    + transform.lossyScale.ToString("0.00") + "; " + string.Join(" | ", lines.ToArray()));
            }
            catch (System.Exception) { }
        }
    }
}
