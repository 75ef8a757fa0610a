using UnityEngine;

namespace AllInOneHost.Features
{
    // What Hub runs: the work of one frame, of one draw, and of one key press.
    internal interface IPart
    {
        void Frame();
        void Gui();
        void Pressed(KeyCode key);
    }
}
