using UnityEngine;

namespace AllInOneHost.Game
{
    // A place and which way to face it.
    internal struct Pose
    {
        internal Vector3 At;
        internal Quaternion Facing;

        /// <summary>
        /// A struct: it is copied whole on each assignment.
        /// </summary>
        internal Pose(Vector3 at, Quaternion facing)
        {
            At = at;
            Facing = facing;
        }
    }
}
